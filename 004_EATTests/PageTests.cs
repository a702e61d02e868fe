using OpenQA.Selenium;
using OpenQA.Selenium.PhantomJS;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// The Index page in a browser (the PhantomJS stand-in): its buttons reach the controller's actions and show the answers.
    /// </summary>
    public class PageTests : IDisposable
    {
        private readonly IWebDriver browser;

        public PageTests()
        {
            TestSetup.ResetSharePoint();
            browser = new PhantomJSDriver(Path.Combine(TestSetup.Root, "002_EATPresentation", "PhantomJS"));
            browser.Navigate().GoToUrl(TestSetup.SiteUrl + "/");
            SignIn("wrong");
            Assert.Contains("password does not match", Message("error"));
            SignIn(TestSetup.Password);
            Wait(() => Rows("sites") == 6);
        }

        public void Dispose()
        {
            browser.Dispose();
        }

        private void SignIn(string password)
        {
            browser.FindElement(By.Name("url")).Clear();
            browser.FindElement(By.Name("url")).SendKeys(TestSetup.SharePointUrl);
            browser.FindElement(By.Name("username")).Clear();
            browser.FindElement(By.Name("username")).SendKeys(TestSetup.Account);
            browser.FindElement(By.Name("password")).Clear();
            browser.FindElement(By.Name("password")).SendKeys(password);
            browser.FindElement(By.CssSelector("input[value=Server]")).Click();
            Click("loginForm button");
        }

        private void Wait(Func<bool> done, string what = null)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), what);
        }

        /// <summary>
        /// Clicks (by id, or a CSS selector) and waits for the answer.
        /// </summary>
        private void Click(string target)
        {
            ((IJavaScriptExecutor)browser).ExecuteScript("document.getElementById('message').className = 'waiting'; document.getElementById('output').textContent = '';");
            browser.FindElement(target.Contains(" ") || target.Contains("[") ? By.CssSelector("#" + target) : By.Id(target)).Click();
            Wait(() => browser.FindElement(By.Id("message")).GetAttribute("class") != "waiting" || browser.FindElement(By.Id("output")).Text != "",
                target + ": " + browser.FindElement(By.Id("message")).Text);
        }

        private string Message(string kind)
        {
            Wait(() => browser.FindElement(By.Id("message")).GetAttribute("class") != "waiting");
            Assert.Equal(kind, browser.FindElement(By.Id("message")).GetAttribute("class"));
            return browser.FindElement(By.Id("message")).Text;
        }

        private string Output()
        {
            return browser.FindElement(By.Id("output")).Text;
        }

        private int Rows(string table)
        {
            return browser.FindElements(By.CssSelector("#" + table + " tr")).Count;
        }

        private void Type(string id, string text)
        {
            browser.FindElement(By.Id(id)).Clear();
            browser.FindElement(By.Id(id)).SendKeys(text);
        }

        private void Select(params string[] sites)
        {
            foreach (string site in sites)
            {
                browser.FindElement(By.CssSelector("#sites input[value='" + TestSetup.Site(site) + "']")).Click();
            }
        }

        [Fact]
        public void SitesSearchAndStatus()
        {
            Type("searchText", "nothing-like-this");
            Click("search");
            Assert.Equal(0, Rows("sites"));
            Assert.Equal("no site collections", browser.FindElement(By.Id("pageInfo")).Text);
            Type("searchText", "");
            browser.FindElement(By.CssSelector("#waaIsInstalled option[value=false]")).Click();
            Click("searchByCondition");
            Assert.Equal(3, Rows("sites"));
            Click("prevPage");
            Assert.Equal(3, Rows("sites"));
            browser.FindElement(By.Id("selectAll")).Click();
            browser.FindElement(By.CssSelector("#attributes input[value=TrackEnabled]")).Click();
            Click("filterSites");
            Assert.Empty(browser.FindElements(By.CssSelector("#sites input:checked")));
            Click("filterSites");
            Assert.Contains("No site collection matched", Message("success"));

            browser.FindElement(By.LinkText(TestSetup.Site("hr"))).Click();
            Click("loadSite");
            Assert.Contains("\"IsWAAInstalled\": false", Output());
            Click("refreshSite");
            Click("loadApp");
            Assert.Contains("\"IsWAAConfigLoaded\"", Output());
            Type("siteUrl", TestSetup.Site("engineering"));
            Click("installedVersion");
            Assert.Contains("1.0.0.2", Output());
        }

        [Fact]
        public void ConfigurationIsReadSavedExportedImportedAndUninstalled()
        {
            Type("siteUrl", TestSetup.Site("marketing"));
            Click("getConfig");
            Click("getConfig");
            Assert.Equal(4, Rows("config"));
            Click("getConfigForProcess");
            Assert.Equal(2, Rows("config"));
            browser.FindElement(By.CssSelector("#configType option[value=wtplugins]")).Click();
            Click("getDefaultConfig");
            browser.FindElement(By.Id("addConfigItem")).Click();
            browser.FindElements(By.CssSelector("#config input")).First().SendKeys("x");
            Click("saveConfig");
            Assert.Contains("Save plugins successfully", Message("success"));
            Type("cysarexLoadJs", "window.cysarexConfig = {};");
            Click("saveScript");
            Assert.Contains("Successfully retrieved", Message("success"));

            string file = Path.Combine(Path.GetTempPath(), "WAAConfigurations.xml");
            File.WriteAllText(file, "<WAAConfig><WTPlugins><ConfigItem><Title>Heatmap</Title><Value>1</Value><Group>Plugins</Group></ConfigItem></WTPlugins></WAAConfig>");
            browser.FindElement(By.Name("configFile")).SendKeys(file);
            Click("importForm button");
            Assert.Equal(1, Rows("config"));
            Click("uninstallCysarex");
            Assert.Contains("Completed success", Message("success"));
            Click("uninstallCustomAction");
            Click("uninstallAssetsList");
            Click("uninstallAssetsList");
            Assert.Contains("does not exist", Message("error"));
        }

        [Fact]
        public void BatchesPackagesAndSettings()
        {
            Type("appCatalogAddress", TestSetup.Site("appcatalog"));
            Click("setUserPreference");
            Assert.Contains("Save preference successfully", Message("success"));

            Select("marketing", "hr");
            Click("createBatchLoadVersion");
            Assert.Equal(2, Rows("batchSites"));
            Click("createBatch");
            Assert.NotEqual("", browser.FindElement(By.Id("batchNo")).GetAttribute("value"));
            Click("getBatchs");
            Assert.True(Rows("batchs") >= 2);
            Click("getLastBatch");
            Click("batchSites button");
            Assert.Contains(TestSetup.Site("marketing"), Output());
            Click("batchs button:nth-of-type(4)");
            Assert.Contains("in progress", Message("error"));
            Click("batchs button:nth-of-type(3)");
            Click("batchs button:nth-of-type(2)");
            Assert.Contains("Successfully triggered", Message("success"));
            Click("getLoadAppBatch");
            Click("getBatchFiles");
            Wait(() => browser.FindElements(By.LinkText("Working.txt")).Count == 1);

            string package = Path.Combine(Path.GetTempPath(), "CysarexAdvancedAnalytics.app");
            File.WriteAllBytes(package, AppTests.Package("CysarexAdvancedAnalytics", "1.0.0.9"));
            browser.FindElement(By.Name("appPackages")).SendKeys(package);
            Click("uploadForm button");
            Wait(() => browser.FindElement(By.Id("packages")).Text.Contains("CysarexAdvancedAnalytics-1.0.0.9.app"));
            Click("packages button:nth-of-type(2)");
            browser.FindElement(By.Id("reload")).Click();
            Click("getUploadedAppVersion");
            Assert.Contains("1.0.0.9", Output());
            Click("packages button");
            Type("versionNumber", "3.0.0.0");
            Click("saveVersionNumber");

            Click("getAuditLogFiles");
            Wait(() => browser.FindElements(By.CssSelector("#auditLogFiles a")).Count > 0);
            Click("syncLater");
            Assert.Contains("it will run after 1 hour(s)", Message("success"));
            Click("syncNow");
            Click("clearCache");
            Click("logout");
            Assert.Contains("Logout system successfully", Message("success"));
        }
    }
}
