/*
 * Serves as the base for browser automation steps run against one batch site. It holds the
 * WebDriver, the BatchSite being processed and the admin credentials. It provides the admin
 * sign-in and helpers that write progress steps and results onto the BatchSite. Subclasses
 * override Execute, and Before where needed, and call Login or the status helpers as they go. The
 * UpdateStatus flag, set at construction, decides whether step numbers are recorded.
 */
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using OpenQA.Selenium;
using System;
using System.Linq;

namespace EAT.Business.Simulator
{
    public abstract class BatchSimulatorProcess : SimulatorProcess
    {
        public AdminUserEntity UserInformation { get; set; }

        public BatchSiteEntity BatchSite { get; set; }

        /// <summary>
        /// Locators for the sign-in page: the login flow types into the two credential fields and
        /// then clicks the button.
        /// </summary>
        private By UserAccountField = By.Id("cred_userid_inputtext");
        private By PassWordField = By.Id("cred_password_inputtext");

        private By BtnLoginField = By.Id("cred_sign_in_button");
        private By HomeTitleField = By.Id("O365_MainLink_Logo");

        /// <summary>
        /// After sign-in, the admin home page counts as loaded when either the URL contains
        /// AdminHomePageLink or SiteCollectionsTab appears.
        /// </summary>
        private By SiteCollectionsTab = By.Id("Ribbon.TenantAdmin.SiteCollections-title");
        private string AdminHomePageLink = "online/SiteCollections.aspx";

        public Boolean UpdateStatus = true;

        public BatchSimulatorProcess(BatchSiteEntity bsite, AdminUserEntity userInfo, IWebDriver driver
            , Boolean updateStatus = true)
        {
            this.WebDriver = driver;
            this.BatchSite = bsite;
            this.UserInformation = userInfo;
            this.UpdateStatus = updateStatus;
        }

        /// <summary>
        /// Login retries by calling itself with the same timeStart until the elapsed time reaches
        /// the limit. The limit is Timeout.Login in milliseconds, or TIMEOUT_LOGIN when that
        /// property is unset. For example, with a limit of 60000 and passes that fail after 25 s
        /// each, the fourth call sees 75 s elapsed and records a timeout failure. An exception ends
        /// the attempt at once with a failure status and no retry.
        /// </summary>
        public bool Login(DateTime timeStart)
        {
            long timeOut = PropertiesUtil.GetInstance().GetLong("Timeout.Login") ?? TIMEOUT_LOGIN;
            if ((DateTime.Now - timeStart).TotalMilliseconds >= timeOut)
            {
                UpdateSiteStatus(JsonUtil.buildFailedInfo("Login", "Login has timed out."));
                return false;
            }

            try
            {
                WebDriver.Navigate().GoToUrl(UserInformation.AdminUrl);
                if (this.PollForElementState(UserAccountField))
                {
                    Logger.DebugFormat("Admin Page {0} is loaded and will login now ...", UserInformation.AdminUrl);
                    
                    WebDriver.FindElement(UserAccountField).SendKeys(UserInformation.UserAccount);
                    WebDriver.FindElement(UserAccountField).SendKeys(Keys.Tab);
                    // The stored password is converted to plain text only at the moment it is
                    // typed.
                    WebDriver.FindElement(PassWordField).SendKeys(UserInformation.PassWord.ConvertToUnsecureString());

                    if (this.PollForElementClass(BtnLoginField, "disabled_button"))
                    {
                        this.WebDriver.FindElement(BtnLoginField).Click();
                        if(WebDriver.Url.Contains(AdminHomePageLink)
                            || this.PollForElementState(SiteCollectionsTab))
                        {
                            Logger.InfoFormat("Login to Admin Page {0} successfully and home page is loaded.", UserInformation.AdminUrl);
                            return true;
                        }

                        Logger.InfoFormat("After click login button in Admin Page {0}, the Home Title Field is not found.", UserInformation.AdminUrl);
                    }

                    Logger.InfoFormat("Login button is still disabled.");
                }
            }
            catch (Exception e)
            {
                UpdateSiteStatus(JsonUtil.buildFailedInfo("Login", e.Message));
                return false;
            }

            Logger.InfoFormat("Admin Page {0} is not loaded and try login again.", UserInformation.AdminUrl);
            return Login(timeStart);
        }

        /// <summary>
        /// When UpdateStatus is false, the step number is dropped and only the result is recorded.
        /// UpdateSiteStep always records the step.
        /// </summary>
        public void UpdateSiteStatus(int stepNum, ResultMsg ret = null)
        {
            if (UpdateStatus)
            {
                BatchSite.UpdateStatus(stepNum, ret);
            }
            else
            {
                BatchSite.UpdateStatus(ret);
            }
        }

        public void UpdateSiteStep(int stepNum, ResultMsg ret = null)
        {
            BatchSite.UpdateStatus(stepNum, ret);
        }

        public void UpdateSiteStatus(ResultMsg ret)
        {
            BatchSite.UpdateStatus(ret);
        }
    }
}
