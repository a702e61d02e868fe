/*
 * Installs the app on one site by driving the browser through the site's add-an-app page. It opens
 * the page filtered to the app, clicks the app tile, switches into the trust dialog's iframe and
 * clicks its allow button. Execute runs these four steps in that order and stops at the first that
 * returns false, since each step works on the page state the previous one left. Each step records
 * a deploy step number, or a warning or failure, on the BatchSite. The first and last steps also
 * set IsWAAInstalled.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using log4net;
using OpenQA.Selenium;
using OpenQA.Selenium.PhantomJS;
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Client.UserProfiles;
using System.Threading;

namespace EAT.Business.Simulator
{
    public class DeployAppProcess : BatchSimulatorProcess
    {
        /// <summary>
        /// This relative path is appended to the site URL, and its fragment carries the search
        /// query for the app.
        /// </summary>
        private string AppPathForWAA = "/_layouts/15/addanapp.aspx#qry=Cysarex Advanced Analytics";

        private By WAAField = By.XPath("//div[@title='Cysarex Advanced Analytics']/../..");

        /// <summary>
        /// This CSS selector targets the app's title div for the script click. WAAField points two
        /// levels above that div and is only polled.
        /// </summary>
        private string AppFieldForWAA = "div[title='Cysarex Advanced Analytics']";

        private By TrustItFrame = By.XPath("//h1[@title='Do you trust Cysarex Advanced Analytics?']/../../..//iframe");

        private By TrustItField = By.Id("ctl00_PlaceHolderMain_BtnAllow");

        private string TrustItFieldId = "ctl00_PlaceHolderMain_BtnAllow";

        private By WAAInfoField = By.XPath("//div/a[@title='Cysarex Advanced Analytics']/..");
        
        public DeployAppProcess(BatchSiteEntity bsite, AdminUserEntity userInfo, IWebDriver driver
            , Boolean updateStatus = true)
            : base(bsite, userInfo, driver, updateStatus)
        {
        }

        /// <summary>
        /// Clears the site entity before every deploy run.
        /// </summary>
        public override bool Before()
        {
            this.BatchSite.SiteEntity.Clear();
            return true;
        }

        public override bool Execute()
        {
            Logger.InfoFormat("Start to deploy app for site {0}", BatchSite.Url);
            if (this.GoToAddAnAppPage())
            {
                if (this.ClickInstallBtnAndCheckTrustItFrame())
                {
                    if (this.GotoTrustItFrameAndCheckBtn())
                    {
                        return this.ClickTrustItBtn();
                    }
                }
            }

            return false;
        }

        public Boolean GoToAddAnAppPage()
        {
            this.UpdateSiteStatus(EATConstants.Step_Deploy_Login);

            string convertUrl =  BatchSite.Url + this.AppPathForWAA;
            WebDriver.Navigate().GoToUrl(convertUrl);
            Logger.Debug("First Go to WAA installation path:" + convertUrl + " , Driver URL:" + WebDriver.Url);
            
            // If the tile does not show on the first load, the page is reloaded once.
            if (!this.PollForElementState(WAAField))
            {
                Logger.Debug("Second Go to WAA installation path:" + convertUrl + " , Driver URL:" + WebDriver.Url);
                WebDriver.Navigate().GoToUrl(convertUrl);
            }

            if (this.PollForElementState(WAAField))
            {
                return true;
            }

            // A missing tile is treated as already installed, so IsWAAInstalled becomes true even
            // though the step reports a warning and Execute returns false.
            this.UpdateSiteStatus(
                JsonUtil.buildWarnInfo("Error occurred during deploy WAA.", "Can not find WAA app. Maybe it has been deployed in another process."));
            this.BatchSite.SiteEntity.IsWAAInstalled = true;
            return false;
        }

        public Boolean ClickInstallBtnAndCheckTrustItFrame()
        {
            string url = BatchSite.Url;
            this.UpdateSiteStatus(EATConstants.Step_Deploy_AddAnApp);

            // The tile is clicked through injected JavaScript using document.querySelector, not
            // through a driver element click.
            Logger.Debug("Click WAA app to install it for site: " + url);
            ((IJavaScriptExecutor)WebDriver).ExecuteScript(
                "document.querySelector(\"" + this.AppFieldForWAA + "\").click()");

            this.UpdateSiteStatus(EATConstants.Step_Deploy_AppField);

            if (this.PollForElementState(TrustItFrame))
            {
                return true;
            }

            this.UpdateSiteStatus(JsonUtil.buildFailedInfo("ClickInstallBtnAndCheckTrustItFrame", "Can not find trust it frame."));
            return false;
        }

        public Boolean GotoTrustItFrameAndCheckBtn()
        {
            string url = BatchSite.Url;
            Logger.Debug("SwitchTo TrustFrame for site: " + url);
            // After this switch, lookups such as TrustItField resolve inside the trust iframe, not
            // in the main page.
            WebDriver.SwitchTo().Frame(WebDriver.FindElement(TrustItFrame));

            this.UpdateSiteStatus(EATConstants.Step_Deploy_TrustIt);

            if (this.PollForElementState(TrustItField))
            {
                Logger.Debug("Click TrustItField for site: " + url);
                return true;
            }

            this.UpdateSiteStatus(JsonUtil.buildFailedInfo("GotoTrustItFrameAndCheckBtn", "Can not find trust it field."));
            return false;
        }

        public Boolean ClickTrustItBtn()
        {
            // The allow button is clicked by id through JavaScript. The driver then returns to the
            // main document so that WAAInfoField is searched there.
            string url = BatchSite.Url;
            ((IJavaScriptExecutor)WebDriver).ExecuteScript("document.getElementById('" + TrustItFieldId + "').click()");
            WebDriver.SwitchTo().DefaultContent();
            // Both flags are reset once the install is submitted, whatever the result.
            BatchSite.SiteEntity.IsAppChecked = false;
            BatchSite.SiteEntity.IsWAAConfigLoaded = false;

            // Success means the app link appears within 30 * 1000 = 30000 ms, or the browser lands
            // on a URL containing viewlsts.aspx. Otherwise the step ends with a timeout warning
            // and IsWAAInstalled set to false.
            if (this.PollForElementState(WAAInfoField, 30 * 1000)
                || WebDriver.Url.Contains("viewlsts.aspx"))
            {
                Logger.Info("Get WAA info Field, Deploy process is completed! for site: " + url);
                this.UpdateSiteStatus(EATConstants.Step_Deploy_End);

                BatchSite.SiteEntity.IsWAAInstalled = true;
                return true;
            }

            Logger.Info("Deploy process is completed, but not sure success or failed. for site: " + url);
            this.UpdateSiteStatus(EATConstants.Step_Deploy_End
                , JsonUtil.buildWarnInfo("Check Deploy Result Timeout", "Please refresh the site collection to get the APP status."));

            BatchSite.SiteEntity.IsWAAInstalled = false;
            return false;
        }
    }
}
