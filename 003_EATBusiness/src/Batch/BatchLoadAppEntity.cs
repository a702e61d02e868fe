/*
 * Runs a "LoadConfig" batch that loads app configurations for a list of site URLs. The constructor
 * fully prepares the batch: it initialises from the user, creates a SharePoint service for that
 * user, adds the sites and saves the batch. Execute then handles every stored site in parallel.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using EAT.Commons.Entities;
using EAT.Business.Basic;


using EAT.Commons.Constants;
using EAT.Commons.Utilities;
using EAT.Business.Service;
using EAT.Commons.Constants.Batch;

namespace EAT.Business.Batch
{
    public class BatchLoadAppEntity : ExtendedBatchEntity
    {       
        public override void End()
        {
            base.End();
        }

        public BatchLoadAppEntity(AdminUserEntity userInfo, List<string> urls)
        {
            this.BatchType = "LoadConfig";
            this.IsPrimary = false;             
            base.Init(userInfo);
            this.SPService = SharePointServiceFactory.GetInstance().CreateService(userInfo);
            this.AddSites(urls);
            this.SaveBatch();
        }


        public override void Execute()
        {
            Dictionary<String, BatchSiteEntity>.ValueCollection coll = this.DicBatchUpdateSite.Values;

            ParallelOptions parallelOptions = new ParallelOptions();
            // The system-wide ParallelMaxLoadSites setting caps how many sites load at once.
            parallelOptions.MaxDegreeOfParallelism = SystemUtil.GetInstance().ParallelMaxLoadSites;
            Parallel.ForEach(coll, parallelOptions, (batchSite) =>
            {
                // Each site is set to status 1 before its configs load and is finalised
                // afterwards, so progress is tracked per site.
                batchSite.UpdateStatus(1, null);

                SPService.LoadAppConfigsWithJudgment(batchSite.SiteEntity);

                batchSite.FinalizeStatus();

            });
        }

    
    }
}
