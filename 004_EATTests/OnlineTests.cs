/*
 * Runs the app life cycle on the Online route through the running site: deploying, undeploying and
 * upgrading from the app catalog, reading installed versions, uploading to the catalog, and a
 * sign-in failure inside a batch. The constructor resets SharePoint, checks that the Online
 * sign-in succeeds and clears the cache; Dispose closes the session. Batches are started and
 * awaited with the helpers of AppTests, and installed versions are read with a GET to
 * GetInstalledWAAVersion. The last test uses the service directly, with shortened timeouts from
 * the shared properties that it restores afterwards.
 */
using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Threading;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// Route Online: the app's life cycle, versions and the App Catalog through SeleniumWebSimulator, the PhantomJS
    /// stand-in and the SharePoint stand-in's pages.
    /// </summary>
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds an instance per test, so every test gets its own session.
        /// </summary>
        private readonly WebSession session = new WebSession();

        public OnlineTests()
        {
            TestSetup.ResetSharePoint();
            // The sign-in answer is checked, since every test here depends on the Online route
            // being signed in.
            Assert.Equal("success", session.SignIn("Online")["MsgType"]);
            session.Post("ClearCache");
        }

        public void Dispose()
        {
            session.Dispose();
        }

        private string Version(string url)
        {
            // The URL goes unencoded into the query; the answer is a JSON object whose WAAVersion
            // is returned.
            return (string)((Dictionary<string, object>)WebSession.Parse(session.Get("/Default/GetInstalledWAAVersion?url=" + url)))["WAAVersion"];
        }

        [Fact]
        public void DeployBatchInstallsTheAppFromTheCatalog()
        {
            string hr = TestSetup.Site("hr");
            Dictionary<string, object> batch = AppTests.RunBatch(session, "CreateBatchDeploy", "urls", hr);
            Assert.Equal("Completed", AppTests.SiteOf(batch, hr)["Status"]);
            Assert.Equal(true, session.PostJson("RefreshSite", "url", hr)["IsWAAInstalled"]);
            Assert.Equal("1.0.0.3", Version(hr));
        }

        [Fact]
        public void UndeployBatchRemovesTheApp()
        {
            string marketing = TestSetup.Site("marketing");
            Dictionary<string, object> batch = AppTests.RunBatch(session, "CreateBatchUndeploy", "urls", marketing);
            Assert.Equal("Completed", AppTests.SiteOf(batch, marketing)["Status"]);
            Assert.Equal(false, session.PostJson("RefreshSite", "url", marketing)["IsWAAInstalled"]);
        }

        [Fact]
        public void UpgradeBatchInstallsTheCatalogsVersion()
        {
            string engineering = TestSetup.Site("engineering");
            Assert.Equal("1.0.0.2", session.PostJson("LoadSite", "url", engineering)["WAAVersion"]);
            Dictionary<string, object> batch = AppTests.RunBatch(session, "CreateUpgradeRequest", "urls", engineering);
            Assert.Equal("Completed", AppTests.SiteOf(batch, engineering)["Status"]);
            Assert.Equal("1.0.0.3", Version(engineering));
        }

        [Fact]
        public void VersionsAreReadFromTheAppDetailsPage()
        {
            string sales = TestSetup.Site("sales"), hr = TestSetup.Site("hr");
            // Loading sites starts a load-version batch in the background; the loop polls
            // GetBatchs up to 120 times, 500 ms apart, until a LoadVersion batch is Completed, and
            // if none appears SiteOf fails on the null batch.
            session.PostJson("LoadSites", "index", "0");
            Dictionary<string, object> background = null;
            for (int i = 0; i < 120 && (background == null || (string)background["BatchState"] != "Completed"); i++)
            {
                Thread.Sleep(500);
                background = ((object[])WebSession.Parse(session.Post("GetBatchs"))).Cast<Dictionary<string, object>>().FirstOrDefault(b => (string)b["BatchType"] == "LoadVersion");
            }
            Assert.Equal("1.0.0.2", AppTests.SiteOf(background, TestSetup.Site("engineering"))["WAAVersion"]);

            Dictionary<string, object> batch = AppTests.RunBatch(session, "CreateBatchLoadVersion", "urls", sales, "urls", hr);
            Assert.Equal("1.0.0.3", AppTests.SiteOf(batch, sales)["WAAVersion"]);
            Assert.Equal("Error", AppTests.SiteOf(batch, hr)["Status"]);
        }

        [Fact]
        public void UploadToAppCatalogChangesTheUploadedVersion()
        {
            // Stored packages are removed here because this class's constructor does not clear
            // them.
            foreach (object package in (object[])WebSession.Parse(session.Post("GetWAAPackages")))
            {
                session.Post("RemoveAppFile", "deleteFileName", (string)package);
            }
            Assert.Equal("1.0.0.3", session.PostJson("GetUploadedAppVersion", "reload", "true")["version"]);
            AppTests.Upload(session, AppTests.Package("CysarexAdvancedAnalytics", "1.0.0.8"));
            Assert.Equal("success", session.PostJson("UploadToAppCatalog", "appFileName", "CysarexAdvancedAnalytics-1.0.0.8.app")["MsgType"]);
            Assert.Equal("1.0.0.8", session.PostJson("GetUploadedAppVersion", "reload", "false")["version"]);
        }

        [Fact]
        public void AWrongPasswordEndsTheSitesWithTheSignInErrorWithinTheTimeout()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteOnline);
            // PropertiesUtil is a shared instance, so the old timeouts are kept and written back
            // in finally, and later tests do not inherit the short values.
            PropertiesUtil properties = PropertiesUtil.GetInstance();
            string login = properties.Get("Timeout.Login"), findElement = properties.Get("Timeout.FindElement");
            // A login timeout of 8000 ms and an element timeout of 3000 ms keep the failing
            // sign-in short; the elapsed time must then be between 8 and 40 seconds.
            properties.Add("Timeout.Login", "8000");
            properties.Add("Timeout.FindElement", "3000");
            SecureString wrong = new SecureString();
            wrong.AppendChar('x');
            // A one-character password replaces the signed-in admin's password, so the batch's
            // login fails.
            service.GetAdmin().PassWord = wrong;
            try
            {
                BaseBatchEntity batch = service.GetBatchMgr().CreateLoadVersionBatch(new List<string> { TestSetup.Site("sales") });
                Stopwatch watch = Stopwatch.StartNew();
                batch.Run(null);
                Assert.InRange(watch.ElapsedMilliseconds, 8000, 40000);
                BatchSiteEntity site = batch.GetSite(TestSetup.Site("sales"));
                Assert.Equal(EATConstants.BatchSiteStatusError, site.Status);
                // The site ends in Error with exactly one message, the sign-in failure.
                Assert.Equal("Can't login to O365.", site.StatusDesc.Single().MsgContent);
            }
            finally
            {
                properties.Add("Timeout.Login", login);
                properties.Add("Timeout.FindElement", findElement);
            }
        }
    }
}
