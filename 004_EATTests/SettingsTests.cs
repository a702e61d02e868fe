using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using System;
using System.IO;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// The settings files and what is kept per tenant and per user across restarts.
    /// </summary>
    public class SettingsTests
    {
        public SettingsTests()
        {
            TestSetup.ResetSharePoint();
        }

        [Fact]
        public void PropertiesAreReadFromTheirFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "# comment", "MaxCount.Batch = 3", "Url=http://a/b?c=d", "Size=2.5", "Bad=x" });
            try
            {
                PropertiesUtil properties = PropertiesUtil.CreateInstance(file);
                Assert.Equal(3, properties.GetInt("MaxCount.Batch"));
                Assert.Equal("http://a/b?c=d", properties.Get("Url"));
                Assert.Equal(2.5, properties.GetDouble("Size"));
                Assert.Null(properties.GetLong("Bad"));
                Assert.Null(properties.Get("# comment"));
            }
            finally
            {
                PropertiesUtil.CreateInstance(Path.Combine(TestSetup.Root, "002_EATPresentation", "System.properties"))
                    .Add(EATConstants.KEY_PhantomJS_Path, Path.Combine(TestSetup.Root, "002_EATPresentation", EATConstants.VAL_PhantomJS_Path));
                File.Delete(file);
            }
        }

        [Fact]
        public void UserPreferenceIsKeptInItsFile()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Preference.properties");
            new AdminUserEntity("someone@cysarex.onmicrosoft.com").writePreference(true, "someone@cysarex.local");

            PreferenceUtil.CreateInstance(file);
            UserPreference preference = new AdminUserEntity("someone@cysarex.onmicrosoft.com").UserPreference;
            Assert.True(preference.IsReceive);
            Assert.Equal("someone@cysarex.local", preference.MailAddress);
            Assert.Contains("someone@cysarex.onmicrosoft.com=Y,someone@cysarex.local", File.ReadAllText(file));
        }

        [Fact]
        public void DefaultAppCatalogAddressFollowsTheRoute()
        {
            Assert.Equal("https://contoso.sharepoint.com/sites/appcatalog",
                new TenantCollectionsEntity("https://contoso-admin.sharepoint.com").GetDefaultAppCatalogAddress(EATConstants.RouteOnline));
            Assert.Equal("http://sharepoint/sites/appcatalog",
                new TenantCollectionsEntity("http://sharepoint:2013").GetDefaultAppCatalogAddress(EATConstants.RouteServer));
        }

        [Fact]
        public void AppCatalogAddressIsKeptPerTenant()
        {
            ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);
            service.SetUserPreference(false, "", TestSetup.SharePointUrl + "/sites/appcatalog/");

            Assert.Equal(TestSetup.SharePointUrl + "/sites/appcatalog", new TenantCollectionsEntity(TestSetup.SharePointUrl).GetAppCatalogAddress(EATConstants.RouteServer));
            Assert.Equal("https://other.sharepoint.com/sites/appcatalog", new TenantCollectionsEntity("https://other-admin.sharepoint.com").GetAppCatalogAddress(EATConstants.RouteOnline));
        }

        [Fact]
        public void AuditLogWritesADatedFilePerTenant()
        {
            AuditManager audit = new TenantAuditManager(TestSetup.SharePointUrl, TestSetup.Account, "127.0.0.1");
            audit.Log("Login in");

            string file = Path.Combine(audit.AuditRepository, "audit_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.EndsWith("127.0.0.1_8091", audit.AuditRepository);
            Assert.Contains(TestSetup.Account + " [127.0.0.1], Login in", File.ReadAllText(file));

            string old = Path.Combine(audit.AuditRepository, "audit_20000101.log");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-SystemUtil.GetInstance().GetAuditLogKeepDays() - 1));
            new TenantAuditManager(TestSetup.SharePointUrl, TestSetup.Account, "127.0.0.1");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(file));
        }
    }
}
