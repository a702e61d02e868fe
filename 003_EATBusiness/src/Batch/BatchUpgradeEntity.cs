/*
 * Upgrades the app on each listed site to the chosen package, as one batch. The constructor stores
 * AppName before it adds and saves the sites. Execute passes each site, with AppName, to the
 * service's UpgradeApp through RunSites, and End saves and mails the result.
 */
using System.Collections.Generic;

using EAT.Commons.Constants;
using EAT.Commons.Constants.Batch;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using EAT.Business.Basic;
using EAT.Business.Service;

namespace EAT.Business.Batch
{
    /// <summary>
    /// 把站点上的WAA升级到选择的版本
    /// </summary>
    public class BatchUpgradeEntity : ExtendedBatchEntity
    {
        private string _appName;

        /// <summary>
        /// 选择的App包文件名
        /// </summary>
        public string AppName
        {
            get { return _appName; }
            set { _appName = value; }
        }

        public BatchUpgradeEntity(AdminUserEntity userInfo, List<string> urls, string appName)
        {
            this.BatchType = BatchTypes.Upgrade;
            base.Init(userInfo);
            this.SPService = SharePointServiceFactory.GetInstance().CreateService(userInfo);
            this.AppName = appName;
            this.AddSites(urls);
            this.SaveBatch();
        }

        public override void Execute()
        {
            this.RunSites(SystemUtil.GetInstance().ParallelMaxLoadVersion, (batchSite) =>
            {
                // Only a site still at Step_Not_Start is upgraded, because
                // ServerSharePointService.UpgradeApp does not check the step itself. When
                // UpgradeApp answers false, a failed error naming the site's URL is added to the
                // site's status.
                if (batchSite.CurrentStep == EATConstants.Step_Not_Start
                    && !SPService.UpgradeApp(batchSite, this.AppName))
                {
                    batchSite.UpdateStatus(JsonUtil.buildFailedError("Upgrade app", "Failed to upgrade the app on " + batchSite.Url + "."));
                }
            });
        }

        public override void End()
        {
            base.End();
            this.SaveAndSendMail();
        }
    }
}
