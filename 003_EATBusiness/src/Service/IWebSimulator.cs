/*
 * Browser-driven app operations for batch sites: deploy, undeploy and upgrade, read the installed
 * or uploaded catalog version, and upload an app file. One LoadInstalledAppVersion overload fills
 * a batch entity; the other returns one site's version string.
 */
using EAT.Commons.Entities;
using EAT.Business.Batch;
using System;

namespace EAT.Business.Service
{
    public interface IWebSimulator
    {
        void DeployApp(BatchSiteEntity bsite);
        
        void UndeployApp(BatchSiteEntity bsite);

        void LoadInstalledAppVersion(BatchLoadVersionEntity batchLoadVersionEntity, Boolean singlePhantomJSDriver = false, Boolean reload = true);

        String LoadInstalledAppVersion(SiteEntity siteEntity);

        String GetUploadAppCatalogWAAVersion();

        Boolean UploadApp(String appFileName);

        bool UpgradeApp(BatchSiteEntity bsite);
        
        bool DeployAppForUpgrade(BatchSiteEntity bsite);
    }
}
