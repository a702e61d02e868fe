/*
 * Deploys the chosen app package to each listed site in parallel, then saves the batch log and
 * sends mail.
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
    /// 在站点上安装WAA
    /// </summary>
    public class BatchDeployEntity : ExtendedBatchEntity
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

        public BatchDeployEntity(AdminUserEntity userInfo, List<string> urls, string appName)
        {
            this.BatchType = BatchTypes.Deploy;
            base.Init(userInfo);
            // The service is created before AddSites, which looks sites up through it, and
            // SaveBatch runs last, so the batch is registered with its sites already attached.
            this.SPService = SharePointServiceFactory.GetInstance().CreateService(userInfo);
            this.AppName = appName;
            this.AddSites(urls);
            this.SaveBatch();
        }

        public override void Execute()
        {
            // Deploy reuses the ParallelMaxLoadVersion limit as its degree of parallelism.
            this.RunSites(SystemUtil.GetInstance().ParallelMaxLoadVersion, (batchSite) => SPService.DeployApp(batchSite, this.AppName));
        }

        public override void End()
        {
            base.End();
            this.SaveAndSendMail();
        }
    }
}
