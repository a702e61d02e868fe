/*
 * Reads the installed WAA version of each listed site. If the service offers a web simulator, the
 * whole batch is handed to it; otherwise the service is asked site by site in parallel. Only a
 * primary batch saves its log and sends mail at the end.
 */
using System.Collections.Generic;

using EAT.Commons.Constants.Batch;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using EAT.Business.Basic;
using EAT.Business.Service;

namespace EAT.Business.Batch
{
    /// <summary>
    /// 读取站点上已安装的WAA版本
    /// </summary>
    public class BatchLoadVersionEntity : ExtendedBatchEntity
    {
        private bool _singlePhantomJSDriver;

        public BatchLoadVersionEntity(AdminUserEntity userInfo, List<string> urls)
        {
            this.BatchType = BatchTypes.LoadVersion;
            base.Init(userInfo);
            this.SPService = SharePointServiceFactory.GetInstance().CreateService(userInfo);
            this.AddSites(urls);
            this.SaveBatch();
        }

        /// <summary>
        /// 后台读取（列出站点、同步数据时）只用一个PhantomJS，且不作为主批处理
        /// </summary>
        public void SetSinglePhantomJSDriver(bool singlePhantomJSDriver)
        {
            this._singlePhantomJSDriver = singlePhantomJSDriver;
            // Passing true makes the batch non-primary, so End skips saving and mail; passing
            // false makes it primary again.
            this.IsPrimary = !singlePhantomJSDriver;
        }

        public override void Execute()
        {
            IWebSimulator webSimulator = SPService.GetWebSimulator();
            if (webSimulator != null)
            {
                // The simulator path returns at once, so RunSites and its per-site status handling
                // are not used for this batch.
                webSimulator.LoadInstalledAppVersion(this, this._singlePhantomJSDriver, true);
                return;
            }

            this.RunSites(SystemUtil.GetInstance().ParallelMaxLoadVersion, (batchSite) =>
            {
                // The site is set to status value 4 before the read and to 8 after it, and any
                // message is attached at 8.
                batchSite.UpdateStatus(4, null);
                string version = SPService.GetInstalledWAAVersion(batchSite.Url, true);
                // A null or empty version is reported as an error whose text depends on
                // IsWAAInstalled, read after the version call; a version that is found passes null
                // as the message.
                batchSite.UpdateStatus(8, string.IsNullOrEmpty(version)
                    ? JsonUtil.buildFailedError("Error: Unable to retrieve WAA version", batchSite.SiteEntity.IsWAAInstalled ? "No version is recorded for this site." : "App is not installed for this site.")
                    : null);
            });
        }

        public override void End()
        {
            base.End();
            if (this.IsPrimary)
            {
                this.SaveAndSendMail();
            }
        }
    }
}
