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
        public void DefaultAppCatalogAddressFollowsTheRoute()
        {
            Assert.Equal("https://contoso.sharepoint.com/sites/appcatalog",
                new TenantCollectionsEntity("https://contoso-admin.sharepoint.com").GetDefaultAppCatalogAddress(EATConstants.RouteOnline));
            Assert.Equal("http://sharepoint/sites/appcatalog",
                new TenantCollectionsEntity("http://sharepoint:2013").GetDefaultAppCatalogAddress(EATConstants.RouteServer));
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
