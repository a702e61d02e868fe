/*
 * Removes the app from every listed site as one batch. The constructor sets the batch type, runs
 * Init, takes the service of the user's route, adds the URLs and saves the batch. Execute hands
 * each site to the service's UndeployApp through RunSites, and End saves the result and sends the
 * mail.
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
    /// 从站点上卸载WAA
    /// </summary>
    public class BatchUndeployEntity : ExtendedBatchEntity
    {
        public BatchUndeployEntity(AdminUserEntity userInfo, List<string> urls)
        {
            this.BatchType = BatchTypes.Undeploy;
            base.Init(userInfo);
            this.SPService = SharePointServiceFactory.GetInstance().CreateService(userInfo);
            this.AddSites(urls);
            this.SaveBatch();
        }

        public override void Execute()
        {
            this.RunSites(SystemUtil.GetInstance().ParallelMaxLoadVersion, (batchSite) => SPService.UndeployApp(batchSite));
        }

        public override void End()
        {
            base.End();
            this.SaveAndSendMail();
        }
    }
}
