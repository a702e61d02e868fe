/*
 * Runs the app's life cycle on SharePoint Server sites. Deploy, undeploy and upgrade call
 * SPAppManager on a client context of the site, packages come from the tenant's packages folder,
 * and the App Catalog is read and written through the client object model. Each change is followed
 * by RefreshSiteStatus. After a deploy or upgrade, the package's version is written to the site's
 * configuration, where ReadInstalledVersion reads it back.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using Microsoft.SharePoint.Client;

namespace EAT.Business.Service
{
    /// <summary>
    /// Route Server (SharePoint Server): the app's life cycle goes through SPAppManager and the client object
    /// model; the installed version is the one recorded in the site's configuration ("WAA Version").
    /// </summary>
    public class ServerSharePointService : SharePointService
    {
        private const string AppCatalogList = "Apps for SharePoint";

        public ServerSharePointService(AdminUserEntity admin) : base(admin)
        {
        }

        public override String GetRoute()
        {
            return EATConstants.RouteServer;
        }

        public override IWebSimulator GetWebSimulator()
        {
            return null;
        }

        protected override ICredentials CreateCredentials(string userAccount, SecureString password)
        {
            return new NetworkCredential(userAccount, password);
        }

        protected override string ReadInstalledVersion(SiteEntity site)
        {
            return LoadAppVersionFromConfig(site);
        }

        /// <summary>
        /// The version of the App Catalog's item whose title is one of AppNames and whose file is one of AppFileNames.
        /// </summary>
        protected override string ReadUploadedVersion()
        {
            using (ClientContext context = CreateContext(GetAppCatalogAddress()))
            {
                // All catalog items are fetched and filtered in memory. When several items match,
                // only the first one's version is reported. Null comes back when none matches or
                // when the match's AppVersion is not text.
                ListItemCollection items = context.Web.Lists.GetByTitle(AppCatalogList).GetItems(CamlQuery.CreateAllItemsQuery());
                context.Load(items);
                context.ExecuteQuery();
                ListItem app = items.FirstOrDefault(i => EATConstants.AppNames.Contains(i["Title"] as string)
                    && EATConstants.AppFileNames.Contains(i["FileLeafRef"] as string));
                return app == null ? null : app["AppVersion"] as string;
            }
        }

        public override Boolean UploadToAppCatalog(String appFileName)
        {
            string catalog = GetAppCatalogAddress();
            using (ClientContext context = CreateContext(catalog))
            using (FileStream stream = System.IO.File.OpenRead(Path.Combine(GetWAAPackagesDic(), appFileName)))
            {
                Microsoft.SharePoint.Client.File.SaveBinaryDirect(context,
                    new Uri(catalog).AbsolutePath.TrimEnd('/') + "/AppCatalog/" + appFileName.Split('-')[0] + ".app", stream, true);
            }
            GetTenant().WAAVersion = null;
            // Every path that returns answers true; a missing file or a failed upload throws
            // instead.
            return true;
        }

        /// <summary>
        /// The chosen package of the tenant's packages folder, or the newest one when none is chosen.
        /// </summary>
        private string GetPackagePath(string appName)
        {
            DirectoryInfo packages = new DirectoryInfo(GetWAAPackagesDic());
            // With no name, the newest *.app by last write time is taken. A given name is used as
            // a search pattern, so wildcards work and the first match is taken. The result is null
            // when nothing matches, which callers turn into a failed step.
            FileInfo package = string.IsNullOrEmpty(appName)
                ? packages.GetFiles("*.app").OrderByDescending(f => f.LastWriteTime).FirstOrDefault()
                : packages.GetFiles(appName).FirstOrDefault();
            return package == null ? null : package.FullName;
        }

        /// <summary>
        /// The version in a package name of the form name-version.app.
        /// </summary>
        private static string VersionOf(string packagePath)
        {
            string name = Path.GetFileNameWithoutExtension(packagePath);
            return name.Substring(name.IndexOf('-') + 1);
        }

        private bool Install(BatchSiteEntity bsite, string appName, int endStep)
        {
            string package = GetPackagePath(appName);
            // Even without a package, the site is moved to endStep, carrying the failed error.
            if (package == null)
            {
                bsite.UpdateStatus(endStep, JsonUtil.buildFailedError("Error occurred during deploy WAA.", "No app package is found."));
                return false;
            }
            using (ClientContext context = CreateContext(bsite.Url))
            {
                SPAppManager.Deploy(context, package);
            }
            RefreshSiteStatus(bsite.Url);
            // The version stored in the configuration comes from the package's file name, and
            // ReadInstalledVersion then reports that value.
            bsite.UpdateStatus(endStep, UpdateVersionToConfig(bsite.SiteEntity, VersionOf(package)));
            return true;
        }

        public override void DeployApp(BatchSiteEntity bsite, string appName = null)
        {
            // Only a site at Step_Not_Start is worked on; at any other step the call changes
            // nothing.
            if (bsite.CurrentStep == EATConstants.Step_Not_Start)
            {
                bsite.UpdateStatus(EATConstants.Step_Deploy_Start, null);
                // If the app is already there, the site ends at Step_Deploy_End with a warning
                // rather than a failure, and nothing is deployed.
                if (RefreshSiteStatus(bsite.Url).IsWAAInstalled)
                {
                    bsite.UpdateStatus(EATConstants.Step_Deploy_End,
                        JsonUtil.buildWarnInfo("Error occurred during deploy WAA.", "Can not find WAA app. Maybe it has been deployed in another process."));
                    return;
                }
                Install(bsite, appName, EATConstants.Step_Deploy_End);
            }
        }

        public override void UndeployApp(BatchSiteEntity bsite)
        {
            if (bsite.CurrentStep == EATConstants.Step_Not_Start)
            {
                bsite.UpdateStatus(EATConstants.Step_Undeploy_Start, null);
                // A site without the app ends at Step_Undeploy_End with a warning. Otherwise the
                // app is removed and the step ends with no message.
                if (!RefreshSiteStatus(bsite.Url).IsWAAInstalled)
                {
                    bsite.UpdateStatus(EATConstants.Step_Undeploy_End,
                        JsonUtil.buildWarnInfo("Failed to undeploy WAA", "Can not find WAA app field. Maybe it has been unintalled."));
                    return;
                }
                using (ClientContext context = CreateContext(bsite.Url))
                {
                    SPAppManager.Undeploy(context);
                }
                RefreshSiteStatus(bsite.Url);
                bsite.UpdateStatus(EATConstants.Step_Undeploy_End, null);
            }
        }

        public override bool UpgradeApp(BatchSiteEntity bsite, string appName = null)
        {
            // There is no step check here, unlike DeployApp and UndeployApp; BatchUpgradeEntity
            // calls this only for sites at Step_Not_Start.
            bsite.UpdateStatus(3, null);
            string package = GetPackagePath(appName);
            if (package == null)
            {
                bsite.UpdateStatus(JsonUtil.buildFailedError("Error occurred during upgrade WAA.", "No app package is found."));
                return false;
            }
            // A site without the app gets a fresh install from the same package choice, ending at
            // the same step 6 as an upgrade.
            if (!RefreshSiteStatus(bsite.Url).IsWAAInstalled)
            {
                return DeployAppForUpgrade(bsite, appName);
            }
            using (ClientContext context = CreateContext(bsite.Url))
            {
                SPAppManager.Upgrade(context, package);
            }
            RefreshSiteStatus(bsite.Url);
            bsite.UpdateStatus(6, UpdateVersionToConfig(bsite.SiteEntity, VersionOf(package)));
            return true;
        }

        public override bool DeployAppForUpgrade(BatchSiteEntity bsite)
        {
            return DeployAppForUpgrade(bsite, null);
        }

        /// <summary>
        /// Installs the chosen package (the newest one when none is chosen) on a site that does not have the app.
        /// </summary>
        private bool DeployAppForUpgrade(BatchSiteEntity bsite, string appName)
        {
            bsite.UpdateStatus(5, null);
            return Install(bsite, appName, 6);
        }
    }
}
