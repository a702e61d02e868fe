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
            // counts the page's requests that have not been answered yet
            ((IJavaScriptExecutor)browser).ExecuteScript("window.pending = 0; var send = XMLHttpRequest.prototype.send;"
                + "XMLHttpRequest.prototype.send = function (body) { window.pending++; this.addEventListener('loadend', function () { window.pending--; }); send.call(this, body); };");
            SignIn(TestSetup.Password);
            Click("clearCache");
            Click("loadSites");
            Assert.Equal(6, Rows("sites"));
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

        private void Wait(Func<bool> done, string what)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), what);
        }

        /// <summary>
        /// Clicks (by id, or a CSS selector) and waits until the page has its answers.
        /// </summary>
        private void Click(string target)
        {
            browser.FindElement(target.Contains(" ") ? By.CssSelector("#" + target) : By.Id(target)).Click();
            Wait(() => Convert.ToInt32(((IJavaScriptExecutor)browser).ExecuteScript("return window.pending;")) == 0, target);
        }

        private string Message(string kind)
        {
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
            Click("selectAll");
            browser.FindElement(By.CssSelector("#attributes input[value=TrackEnabled]")).Click();
            Click("filterSites");
            Assert.Empty(browser.FindElements(By.CssSelector("#sites input:checked")));
            Click("filterSites");
            Assert.Contains("No site collection matched", Message("success"));

            browser.FindElement(By.LinkText(TestSetup.Site("hr"))).Click();
            Click("loadSite");
            Assert.Contains("\"IsWAAInstalled\": false", Output());
            Click("loadApp");
            Assert.Contains("\"IsWAAConfigLoaded\": \"0\"", Output());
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
            Click("addConfigItem");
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
            Assert.Equal("Uninstall Cysarex: Completed.", Message("success"));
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
            Click("getBatchs");
            Assert.Equal(4, Rows("batchs"));
            Click("getLastBatch");
            Click("batchSites button");
            Assert.Contains(TestSetup.Site("marketing"), Output());
            Click("batchs button:nth-of-type(4)");
            Assert.Contains("in progress", Message("error"));
            Click("batchs button:nth-of-type(3)");
            Click("batchs button:nth-of-type(2)");
            Assert.Contains("Successfully triggered", Message("success"));
            Click("getBatchFiles");
            Assert.Single(browser.FindElements(By.LinkText("Working.txt")));

            for (int i = 0; i < 10 && browser.FindElements(By.CssSelector("#packages li")).Count > 0; i++)
            {
                Click("packages button");
            }
            Assert.Empty(browser.FindElements(By.CssSelector("#packages li")));
            string package = Path.Combine(Path.GetTempPath(), "CysarexAdvancedAnalytics.app");
            File.WriteAllBytes(package, AppTests.Package("CysarexAdvancedAnalytics", "1.0.0.9"));
            browser.FindElement(By.Name("appPackages")).SendKeys(package);
            Click("uploadForm button");
            Assert.Contains("CysarexAdvancedAnalytics-1.0.0.9.app", browser.FindElement(By.Id("packages")).Text);
            Click("packages button:nth-of-type(2)");
            Click("reload");
            Click("getUploadedAppVersion");
            Assert.Contains("1.0.0.9", Output());
            Click("packages button");

            Click("getAuditLogFiles");
            Assert.Contains("audit_" + DateTime.Now.ToString("yyyyMMdd") + ".log", browser.FindElement(By.Id("auditLogFiles")).Text);
            Click("syncLater");
            Assert.Contains("it will run after 1 hour(s)", Message("success"));
            Click("logout");
            Assert.Contains("Logout system successfully", Message("success"));
        }
    }
}
