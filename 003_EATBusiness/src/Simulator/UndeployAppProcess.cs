/*
 * Removes the WAA app from one site through its Site Contents page by driving the browser as a
 * user would. Execute runs three steps in order and stops at the first failure: find the app tile
 * on the view list page, open its callout to reach a Remove link (falling back to the More options
 * menu), then click Remove with browser alert and confirm dialogs suppressed and wait for the app
 * to show as disabled. Each step writes a progress status for the site, and the site entity's
 * IsWAAInstalled flag is set from what the page showed. Before calls Clear on the site entity
 * ahead of these steps.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using log4net;
using OpenQA.Selenium;
using OpenQA.Selenium.PhantomJS;
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint.Client.UserProfiles;
using System.Threading;

namespace EAT.Business.Simulator
{
    public class UndeployAppProcess : BatchSimulatorProcess
    {
        /// <summary>
        /// Relative path appended to the site URL to open the Site Contents list.
        /// </summary>
        private string ViewListPage = "/_layouts/15/viewlsts.aspx";

        /// <summary>
        /// Selects the parent of the app's link, the tile container used for the presence check and
        /// for sending Escape.
        /// </summary>
        private By WAAInfoField = By.XPath("//div/a[@title='Cysarex Advanced Analytics']/..");

        /// <summary>
        /// CSS selector used inside injected script; the script clicks the third ancestor of the
        /// first match to open the app's callout.
        /// </summary>
        private string RemoveFieldForWAA = "a.ms-vl-apptitle[title='Cysarex Advanced Analytics']";

        /// <summary>
        /// Not readonly: GotoAppInfoToCheckRemoveField may replace it with the More options menu
        /// entry, and ClickRemoveField then clicks whichever locator it holds; the change stays on
        /// this instance.
        /// </summary>
        private By RemoveField = By.XPath("//a[contains(@class,'ms-calloutLink')][@title='Remove']");

        /// <summary>
        /// Matches the app link once it carries the disabled class, taken here as the sign that
        /// removal went through.
        /// </summary>
        private By DisabledField = By.XPath("//a[contains(@class,'ms-vl-disabledapp')][@title='Cysarex Advanced Analytics']");

        private By MoreOptionsForUninstall = By.XPath("//a[@title='More options']");

        private By RemoveFieldFromMoreOptions = By.XPath("//div[@class='ms-core-menu-label'][./span[text()='Remove']]");

        public UndeployAppProcess(BatchSiteEntity bsite, AdminUserEntity userInfo, IWebDriver driver
            , Boolean updateStatus = true)
            : base(bsite, userInfo, driver, updateStatus)
        {

        }

        public override bool Before()
        {
            this.BatchSite.SiteEntity.Clear();
            return true;
        }

        public override Boolean Execute()
        {
            Logger.InfoFormat("Start to undeploy app for site {0}", BatchSite.Url);

            if (this.GotoViewsToCheckAppInfo())
            {
                if (this.GotoAppInfoToCheckRemoveField())
                {
                    return this.ClickRemoveField();
                }
            }

            return false;
        }

        public bool GotoViewsToCheckAppInfo()
        {
            string url = BatchSite.Url;
            this.UpdateSiteStatus(EATConstants.Step_Undeploy_Login);

            string viewListpage = url + this.ViewListPage;
            Logger.Debug("Goto Site Contents View List page for site: " + url);
            WebDriver.Navigate().GoToUrl(viewListpage);

            this.UpdateSiteStatus(EATConstants.Step_Undeploy_ContentsView);

            if (this.PollForElementState(WAAInfoField))
            {
                return true;
            }

            Logger.Debug("Not found WAA Info Field for site: " + url);

            // A missing tile is reported as a warning and the entity is marked not installed,
            // since the app may already be gone.
            this.UpdateSiteStatus(
                JsonUtil.buildWarnInfo("Failed to undeploy WAA", "Can not find WAA app field. Maybe it has been unintalled."));
            BatchSite.SiteEntity.IsWAAInstalled = false;
            return false;
        }

        public Boolean GotoAppInfoToCheckRemoveField()
        {
            string url = BatchSite.Url;
            this.UpdateSiteStatus(EATConstants.Step_Undeploy_WAAInfoField);

            Logger.Debug("Click WAAInfo Field to find Remove field for site: " + url);
            ((IJavaScriptExecutor)WebDriver).ExecuteScript(
                "document.querySelectorAll(\"" + this.RemoveFieldForWAA + "\")[0].parentNode.parentNode.parentNode.click()");
            // If the first click did not bring up a displayed Remove link within the poll timeout,
            // Escape is sent to the tile to close any open callout and the click is repeated once.
            if (!this.PollForElementState(RemoveField))
            {
                Logger.Debug("Once again, Click WAAInfo Field to find Remove field for site: " + url);
                this.WebDriver.FindElement(WAAInfoField).SendKeys(Keys.Escape);
                ((IJavaScriptExecutor)WebDriver).ExecuteScript(
                    "document.querySelectorAll(\"" + this.RemoveFieldForWAA + "\")[0].parentNode.parentNode.parentNode.click()");
            }

            // Second fallback: open the More options menu and, if its Remove entry appears, use it
            // as RemoveField from here on.
            if (!this.PollForElementState(RemoveField))
            {
                Logger.Debug("Try to find more action field for site: " + url);
                if (this.PollForElementState(this.MoreOptionsForUninstall))
                {
                    this.WebDriver.FindElement(this.MoreOptionsForUninstall).Click();
                    if (this.PollForElementState(RemoveFieldFromMoreOptions))
                    {
                        RemoveField = RemoveFieldFromMoreOptions;
                    }
                }
            }

            this.UpdateSiteStatus(EATConstants.Step_Undeploy_WAAInfoTitle);

            // Final check with whichever locator is now set; a miss fails the step and keeps
            // IsWAAInstalled true because the app was still seen.
            if (this.PollForElementState(RemoveField))
            {
                return true;
            }

            Logger.Debug("Not found Remove Field for site: " + url);

            this.UpdateSiteStatus(
                JsonUtil.buildFailedError("Failed to undeploy WAA", "Can not find Remove Field."));
            BatchSite.SiteEntity.IsWAAInstalled = true;
            return false;
        }

        public Boolean ClickRemoveField()
        {
            string url = BatchSite.Url;
            this.UpdateSiteStatus(EATConstants.Step_Undeploy_RemoveField);

            ((IJavaScriptExecutor)WebDriver).ExecuteScript("window.alert = function(msg){};");
            ((IJavaScriptExecutor)WebDriver).ExecuteScript("window.confirm = function(msg){return true;};");

            // The alert and confirm overrides injected above make any removal prompt accept at
            // once, so the click is not blocked by a modal dialog.
            Logger.Debug("Click Remove Field for site: " + url);
            WebDriver.FindElement(RemoveField).Click();

            // Waits a fixed 50 seconds, not the configured timeout, for the disabled app link.
            if (this.PollForElementState(DisabledField, 50 * 1000))
            {
                Logger.Info("Get Disabled Field, Undeploy process is completed, for site: " + url);
                this.UpdateSiteStatus(EATConstants.Step_Undeploy_End);
                BatchSite.SiteEntity.IsWAAInstalled = false;
                return true;
            }

            Logger.InfoFormat("Not find Disabled Field for site {0}, Undeploy process is completed, but not sure it success or not.", url);

            // On timeout the outcome is unknown: the entity is still marked not installed, but
            // false is returned so Run stops the chain.
            this.UpdateSiteStatus(JsonUtil.buildWarnInfo("Check Undeploy Result Timeout", "Please refresh the site collection to get the APP status."));
            BatchSite.SiteEntity.IsWAAInstalled = false;
            return false;
        }
    }
}
