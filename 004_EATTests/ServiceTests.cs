using EAT.Business.Batch;
using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Pagination;
using EAT.Commons.Utilities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// Sign-in, site collections, site status and configuration reading through the service that
    /// SharePointServiceFactory makes, against the SharePoint stand-in.
    /// </summary>
    public class ServiceTests
    {
        private static List<string> Urls(Pagination page)
        {
            return page.Data.Cast<object>().Select(vo => (string)vo.GetType().GetProperty("Url").GetValue(vo)).ToList();
        }

        [Theory]
        [InlineData("Online")]
        [InlineData("Server")]
        public void SignInAndOutOnEachRoute(string route)
        {
            TestSetup.ResetSharePoint();
            ISharePointService service = SharePointServiceFactory.GetInstance().CreateService(route);
            string message;
            Assert.True(service.Login(TestSetup.SharePointUrl, TestSetup.Account, TestSetup.Password, out message), message);
            Assert.Equal(route, service.GetAdmin().Route);
            Assert.Same(CacheManager.GetTenant(TestSetup.SharePointUrl).GetAdminUser(TestSetup.Account), service.GetAdmin());
            Assert.True(service.GetAdmin().IsLogin);
            service.Logout();
            Assert.False(service.GetAdmin().IsLogin);
        }

        [Fact]
        public void SiteCollectionsAreLoadedInPagesWithTheirAppStatus()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            List<string> urls;
            Pagination page = service.LoadSiteCollections(4, out urls);
            Assert.Equal(new[] { TestSetup.Site("finance"), TestSetup.Site("appcatalog") }, urls);
            Assert.Equal(4, page.StartIndex);
            Assert.Empty(page.Data);

            page = service.LoadSiteCollections(0, out urls);
            Assert.Equal(6, urls.Count);
            Assert.Equal(6, page.Total);
            Assert.True(service.GetSiteEntity(TestSetup.Site("marketing")).IsWAAInstalled);
            Assert.False(service.GetSiteEntity(TestSetup.Site("hr")).IsWAAInstalled);
            Assert.Equal(new[] { TestSetup.Site("marketing"), TestSetup.Site("sales"), TestSetup.Site("engineering") },
                service.GetAppInstalledSites(urls));
        }

        [Fact]
        public void SearchAndFilterWorkOnTheCachedSites()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            Assert.Null(service.Search(0));
            List<string> urls;
            service.LoadSiteCollections(0, out urls);
            urls.ForEach(url => service.LoadAppConfigsWithJudgment(service.GetSiteEntity(url)));

            Assert.Equal(new[] { TestSetup.Site("sales") }, Urls(service.Search("SAL")));
            Assert.Equal(new[] { TestSetup.Site("sales") }, Urls(service.Search(0)));
            Assert.Equal(new[] { TestSetup.Site("hr"), TestSetup.Site("finance"), TestSetup.Site("appcatalog") },
                Urls(service.SearchByCondition("", "false", null)));
            Assert.Equal(new[] { TestSetup.Site("marketing") },
                Urls(service.SearchByCondition("", "true", new List<string> { "TrackEnabled", "HostedJSEnabled" })));
            Assert.Equal(new[] { TestSetup.Site("marketing"), TestSetup.Site("engineering") },
                service.FilterByAppProperties(new List<string> { "ValidDCSEnabled" }, urls));
        }

        [Fact]
        public void SiteStatusAndConfigurationComeFromTheSite()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            SiteEntity sales = service.LoadSiteStatus(TestSetup.Site("sales"));
            Assert.True(sales.IsWAAInstalled && sales.IsAppChecked);
            Assert.Equal("1.0.0.3", service.GetInstalledWAAVersion(sales.Url));

            service.LoadAppConfigs(sales.Url);
            Assert.True(sales.IsWAAConfigLoaded);
            Assert.False(sales.TrackEnabled || sales.HostedJSEnabled || sales.UserProfileCollectionEnabled || sales.ValidDCSEnabled);
            Assert.Equal("not-a-dcs-id", sales.WTPlugins.Single(p => p.Title == "DCS ID").WTPluginsValue);
            SiteEntity marketing = service.GetSiteEntity(TestSetup.Site("marketing"));
            service.LoadAppConfigs(marketing.Url);
            Assert.Contains("site: '" + marketing.Url + "'", marketing.CysarexLoadJs);

            Assert.Equal(new[] { "Enable Tracking", "Use Hosted JS" }, service.GetWTConfigForProcess(marketing).Select(c => c.Title));
            Assert.ThrowsAny<System.Exception>(() => service.GetWTConfigForProcess(service.GetSiteEntity(TestSetup.Site("hr"))));
            SiteEntity defaults = service.GetSiteWithDefaultConfig(marketing);
            Assert.Equal("0", defaults.WTUserProfile.Single(c => c.Title == "Enable User Profile Collection").WTUserProfileValue);
        }

        [Fact]
        public void RefreshReadsTheAppStatusAgain()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            SiteEntity sales = service.LoadSiteStatus(TestSetup.Site("sales"));
            using (Microsoft.SharePoint.Client.ClientContext context = new Microsoft.SharePoint.Client.ClientContext(sales.Url))
            {
                context.Credentials = new System.Net.NetworkCredential(TestSetup.Account, TestSetup.Password);
                SPAppManager.Undeploy(context);
            }
            Assert.True(service.LoadSiteStatus(sales.Url).IsWAAInstalled);
            Assert.False(service.RefreshSiteStatus(sales.Url).IsWAAInstalled);
            Assert.Null(sales.WAAInstanceId);
        }

        [Fact]
        public void PreferencesAreKeptForTheUserAndTheTenant()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            Assert.Equal(ResultMsg.TypeSuccess, service.SetUserPreference(true, "admin@cysarex.local", TestSetup.SharePointUrl + "/sites/appcatalog").MsgType);
            PreferenceUtil.CreateInstance(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Preference.properties"));
            AdminUserEntity reloaded = new AdminUserEntity(TestSetup.Account);
            Assert.True(reloaded.UserPreference.IsReceive);
            Assert.Equal("admin@cysarex.local", reloaded.UserPreference.MailAddress);
            Assert.Equal(TestSetup.SharePointUrl + "/sites/appcatalog", service.GetAppCatalogAddress());
            service.SetUserPreference(false, "", null);
        }

        [Fact]
        public void SyncNowReloadsTheSitesAndLaterWaits()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            ISync sync = SyncManager.GetInstance().GetSync(service.GetAdmin());
            sync.Start(1);
            Assert.Empty(sync.GetDetails());
            Assert.Null(service.Search(0));

            sync.Start(0);
            Assert.Empty(sync.GetDetails());
            Assert.Equal(6, service.Search(0).Total);
            Thread.Sleep(1000);
            BaseBatchEntity loadApp = service.GetAdmin().BatchUpdateList.Single(b => b.BatchType == "LoadConfig");
            Assert.Equal(3, loadApp.DicBatchUpdateSite.Count);
            Assert.Contains("Sync action is completed. Totally 6 records are loaded.",
                File.ReadAllText(service.GetBatchMgr().GetBatchFiles().Single(f => f.EndsWith("Working.txt"))));
            sync.Stop();
        }
    }
}
