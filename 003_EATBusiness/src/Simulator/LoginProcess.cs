/*
 * Runs a login-only batch step: it records step 1, then runs the base admin login and returns its
 * result.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using OpenQA.Selenium;
using System;

namespace EAT.Business.Simulator
{
    public class LoginProcess : BatchSimulatorProcess
    {
        public LoginProcess(BatchSiteEntity bsite, AdminUserEntity userInfo, IWebDriver driver
            , Boolean updateStatus = true)
            : base(bsite, userInfo, driver, updateStatus)
        {
        }

        public override bool Execute()
        {
            Logger.DebugFormat("Go to Admin Page {0} and turn to login page ...", UserInformation.AdminUrl);
            // Step 1 is recorded only when UpdateStatus is true; otherwise the base helper drops
            // it and records only the result.
            this.UpdateSiteStatus(1);
            if (Login(DateTime.Now))
            {
                return true;
            }

            Logger.DebugFormat("Login failed for site {0} ", BatchSite.Url);
            return false;
        }
    }
}
