/*
 * Implements the online route by passing version reads, App Catalog uploads and app deploy,
 * undeploy and upgrade to one IWebSimulator per service instance. The base class does the
 * client-object-model work with SharePointOnlineCredentials. GetWebSimulator creates the simulator
 * lazily, under a lock on the service. Every call here then reuses that simulator, including the
 * version reads the base class triggers.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using System;
using System.Net;
using System.Security;
using Microsoft.SharePoint.Client;

namespace EAT.Business.Service
{
    /// <summary>
    /// Route Online (SharePoint Online): the app's life cycle, its versions and the App Catalog go through
    /// the SharePoint pages, driven by the IWebSimulator.
    /// </summary>
    public class OnlineSharePointService : SharePointService
    {
        private IWebSimulator _webSimulator;

        public OnlineSharePointService(AdminUserEntity admin) : base(admin)
        {
        }

        public override String GetRoute()
        {
            return EATConstants.RouteOnline;
        }

        public override IWebSimulator GetWebSimulator()
        {
            // The lock makes sure concurrent callers on this service end up with one
            // SeleniumWebSimulator, built for the admin current at first use.
            lock (this)
            {
                if (_webSimulator == null)
                {
                    _webSimulator = new SeleniumWebSimulator(GetAdmin());
                }
                return _webSimulator;
            }
        }

        protected override ICredentials CreateCredentials(string userAccount, SecureString password)
        {
            return new SharePointOnlineCredentials(userAccount, password);
        }

        protected override string ReadInstalledVersion(SiteEntity site)
        {
            return GetWebSimulator().LoadInstalledAppVersion(site);
        }

        protected override string ReadUploadedVersion()
        {
            return GetWebSimulator().GetUploadAppCatalogWAAVersion();
        }

        public override Boolean UploadToAppCatalog(String appFileName)
        {
            // The tenant's cached uploaded version is cleared before uploading, so the next
            // GetUploadedAppVersion reads it again from the App Catalog.
            GetTenant().WAAVersion = null;
            return GetWebSimulator().UploadApp(appFileName);
        }

        public override void DeployApp(BatchSiteEntity bsite, string appName = null)
        {
            // The simulator is given only the batch site; the optional appName goes no further.
            GetWebSimulator().DeployApp(bsite);
        }

        public override void UndeployApp(BatchSiteEntity bsite)
        {
            GetWebSimulator().UndeployApp(bsite);
        }

        public override bool UpgradeApp(BatchSiteEntity bsite, string appName = null)
        {
            return GetWebSimulator().UpgradeApp(bsite);
        }

        public override bool DeployAppForUpgrade(BatchSiteEntity bsite)
        {
            return GetWebSimulator().DeployAppForUpgrade(bsite);
        }
    }
}
