/*
 * Exercises BatchManager and the batch entities directly on an ISharePointService signed in on the
 * Server route, with no HTTP in between. The tests check the ceiling on how many batches a user
 * may hold, how previous and next batch numbers are linked, that ClearCache keeps its data while a
 * batch runs, and how a site's status follows its messages and is reset when a batch runs again.
 * Each test makes its batches through GetBatchMgr, then starts, ends or finalizes them by hand to
 * reach the state it checks.
 */
using EAT.Business.Batch;
using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// The rules of the user's batch list and of a batch's sites, through BatchManager as the controller uses it.
    /// </summary>
    public class BatchRulesTests
    {
        /// <summary>
        /// xUnit builds an instance per test, so each test signs in anew and gets its own service.
        /// </summary>
        private readonly ISharePointService service = TestSetup.SignIn(EATConstants.RouteServer);

        private List<string> Sites(params string[] names)
        {
            // Maps short site names to full site URLs through TestSetup.Site.
            return names.Select(TestSetup.Site).ToList();
        }

        [Fact]
        public void BatchCeilingRefusesANewBatchUntilOneIsCompleted()
        {
            BatchManager batchMgr = service.GetBatchMgr();
            // Fills the list with DefaultMaxBatchCount config batches, none of them ended.
            List<BaseBatchEntity> batches = Enumerable.Range(0, EATConstants.DefaultMaxBatchCount)
                .Select(i => batchMgr.CreateConfigBatch(Sites("hr"))).ToList();

            ResultMsg msg;
            // At the ceiling the validation fails and its message mentions the ceiling.
            Assert.False(batchMgr.ValidateSiteStatus(Sites("finance"), out msg));
            Assert.Contains("ceiling", msg.MsgContent);

            // Ending one batch frees a slot; the next new batch replaces that ended batch, so the
            // count stays at the ceiling.
            batches[3].End();
            Assert.True(batchMgr.ValidateSiteStatus(Sites("finance"), out msg));
            BaseBatchEntity added = batchMgr.CreateConfigBatch(Sites("finance"));
            Assert.Equal(EATConstants.DefaultMaxBatchCount, batchMgr.GetBatchs().Count);
            Assert.DoesNotContain(batches[3], batchMgr.GetBatchs());
            Assert.Contains(added, batchMgr.GetBatchs());
        }

        [Fact]
        public void PreviousBatchSkipsBackgroundBatchesAndTheLastHasNoNext()
        {
            BatchManager batchMgr = service.GetBatchMgr();
            BaseBatchEntity first = batchMgr.CreateConfigBatch(Sites("hr"));
            BaseBatchEntity background = batchMgr.CreateLoadAppBatch(Sites("marketing"));
            BaseBatchEntity last = batchMgr.CreateConfigBatch(Sites("finance"));

            // GetBatch fills the links: going back from last skips the load-app batch and lands on
            // first, while first's next is that load-app batch, and the newest batch has an empty
            // next number.
            service.GetAdmin().GetBatch(last.BatchNo);
            Assert.Equal(first.BatchNo, last.PrevBatchNo);
            Assert.Equal("", last.NextBatchNo);
            service.GetAdmin().GetBatch(first.BatchNo);
            Assert.Equal("", first.PrevBatchNo);
            Assert.Equal(background.BatchNo, first.NextBatchNo);
        }

        [Fact]
        public void ClearCacheIsRefusedWhileABatchRuns()
        {
            // Loading site collections fills the cache that Search(0) reads below.
            service.LoadSiteCollections(0, out List<string> urls);
            BaseBatchEntity batch = service.GetBatchMgr().CreateConfigBatch(Sites("hr"));
            batch.Start();

            // While a batch is started, the admin's ClearCache answers that a batch is not
            // completed and the service's ClearCache leaves the cache in place.
            Assert.Contains("is not completed", service.GetAdmin().ClearCache());
            service.ClearCache();
            Assert.NotNull(service.Search(0));

            batch.End();
            // Once the batch is ended, ClearCache empties both the search cache and the user's
            // batch list.
            service.ClearCache();
            Assert.Null(service.Search(0));
            Assert.Empty(service.GetBatchMgr().GetBatchs());
        }

        [Fact]
        public void SiteStatusFollowsItsMessagesAndARetryRunsOnlyTheFailedSites()
        {
            BaseBatchEntity batch = service.GetBatchMgr().CreateConfigBatch(Sites("hr", "finance", "sales"));
            BatchSiteEntity hr = batch.GetSite(TestSetup.Site("hr")), finance = batch.GetSite(TestSetup.Site("finance")), sales = batch.GetSite(TestSetup.Site("sales"));
            Assert.Null(hr.Status);
            Assert.Equal(EATConstants.Step_Not_Start, hr.CurrentStep);

            batch.Start();
            // A null message marks the site in progress and records the step it has reached.
            hr.UpdateStatus(EATConstants.Step_Config_SaveConfig, null);
            Assert.Equal(EATConstants.BatchSiteStatusInprogress, hr.Status);
            Assert.Equal(EATConstants.Step_Config_SaveConfig, hr.CurrentStep);
            // FinalizeStatus turns no failure into Completed, a warning into Warning and a failure
            // into Error.
            hr.FinalizeStatus();
            finance.UpdateStatus(EATConstants.Step_Config_SaveUP, JsonUtil.buildWarnInfo("w", "warned"));
            finance.FinalizeStatus();
            sales.UpdateStatus(EATConstants.Step_Config_SaveUP, JsonUtil.buildFailedInfo("Login", "Login has timed out."));
            sales.FinalizeStatus();
            Assert.Equal(EATConstants.BatchSiteStatusCompleted, hr.Status);
            Assert.Equal(EATConstants.BatchSiteStatusWarning, finance.Status);
            Assert.Equal(EATConstants.BatchSiteStatusError, sales.Status);
            batch.End();

            // Starting an ended batch again is a retry: only sites with Warning or Error are
            // marked retried and reset to no status, no messages and the not-started step, while
            // hr keeps Completed.
            batch.Start();
            Assert.True(batch.IsRetried);
            Assert.False(hr.IsRetried);
            Assert.Equal(EATConstants.BatchSiteStatusCompleted, hr.Status);
            Assert.True(finance.IsRetried && sales.IsRetried);
            Assert.Null(sales.Status);
            Assert.Empty(sales.StatusDesc);
            Assert.Equal(EATConstants.Step_Not_Start, sales.CurrentStep);
        }
    }
}
