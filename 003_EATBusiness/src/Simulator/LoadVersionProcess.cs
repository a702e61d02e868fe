/*
 * Reads the installed WAA version of one site by opening the site's app monitoring details page in
 * the shared web driver and taking the text of the version properties element. The result is kept
 * in InstalledVersionNumber and, when not empty, copied into the site entity's WAAVersion. The
 * site's Status is set to the loading marker while the page is read and is reset to an empty
 * string on both the found and not-found paths.
 */
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using OpenQA.Selenium;
using OpenQA.Selenium.PhantomJS;
using System;
using System.Web;
using Microsoft.SharePoint.Client.UserProfiles;
using System.Security;
using Microsoft.SharePoint.Client;
using EAT.Commons.Constants;

namespace EAT.Business.Simulator
{
    public class LoadVersionProcess : BatchSimulatorProcess
    {
        /// <summary>
        /// Element on the app monitoring details page whose visible text is read as the version.
        /// </summary>
        private By VersionIdField = By.Id("ctl00_PlaceHolderMain_appVersionProperties");

        public string InstalledVersionNumber { get; set; }

        public LoadVersionProcess(BatchSiteEntity bsite, AdminUserEntity userInfo, IWebDriver driver
            , Boolean updateStatus = true)
            : base(bsite, userInfo, driver, updateStatus)
        {

        }

        public override Boolean Execute()
        {
            Logger.Info("Load intalled WAA version by LoadVersionProcess for site: " + this.BatchSite.Url);
            return this.loadInstalledAppVersion();
        }

        public Boolean loadInstalledAppVersion()
        {
            // Reset first so that a skipped or failed run never leaves the version from an earlier
            // call for callers to read.
            InstalledVersionNumber = null;

            SiteEntity siteEntity = BatchSite.SiteEntity;
            if (siteEntity == null
                || !siteEntity.IsWAAInstalled)
            {
                return false; // not install or not find
            }

            siteEntity.Status = EATConstants.SiteStatusLoading;

            string appInfoURL = siteEntity.Url +
                "/_layouts/15/AppMonitoringDetails.aspx?AppInstanceId=" + siteEntity.WAAInstanceId;
            WebDriver.Navigate().GoToUrl(appInfoURL);

            // Waits up to the configured find-element timeout for a displayed match; on timeout
            // the status is cleared and false is returned, so no version is recorded.
            if (this.PollForElementState(VersionIdField))
            {
                InstalledVersionNumber = this.WebDriver.FindElement(VersionIdField).Text;
            }
            else
            {
                Logger.InfoFormat("Not find Version Id Field for site {0} ", siteEntity.Url);
                siteEntity.Status = string.Empty;
                return false;
            }

            // An empty text leaves the entity's previous WAAVersion in place, yet the method still
            // reports success.
            if (!string.IsNullOrEmpty(InstalledVersionNumber))
            {
                siteEntity.WAAVersion = InstalledVersionNumber;
            }

            siteEntity.Status = string.Empty;

            return true;
        }
    }
}
