/*
 * Gives concrete batches the service steps they share: building batch sites from URLs, registering
 * the batch with its user, running a per-site action in parallel with the same error and status
 * handling for every site, and saving and mailing the result. The constructors set SPService
 * before AddSites because the site lookup goes through it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;

using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using EAT.Business.Batch;
using EAT.Business.Service;

namespace EAT.Business.Basic
{
    /// <summary>
    /// 业务批处理的基类：持有SharePoint服务，负责站点的加入和批处理的保存
    /// </summary>
    public abstract class ExtendedBatchEntity : BaseBatchEntity
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(ExtendedBatchEntity));

        private ISharePointService _sPService;

        public ISharePointService SPService
        {
            get { return _sPService; }
            set { _sPService = value; }
        }

        /// <summary>
        /// 为每个URL加入一个BatchSiteEntity，站点取自当前用户的站点缓存
        /// </summary>
        public void AddSites(List<string> urls)
        {
            foreach (string url in urls)
            {
                this.AddSite(new BatchSiteEntity(SPService.GetSiteEntity(url)));
            }
        }

        /// <summary>
        /// 加入当前用户的批处理列表
        /// </summary>
        public void SaveBatch()
        {
            this.UserInfo.AddBatch(this);
        }

        /// <summary>
        /// 并行处理每个站点：站点在处理期间标记为使用中，异常记录为该站点的错误，最后确定站点状态
        /// </summary>
        protected void RunSites(int maxDegreeOfParallelism, Action<BatchSiteEntity> process)
        {
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = maxDegreeOfParallelism;
            // At most maxDegreeOfParallelism sites run at once; because exceptions from process
            // are caught per site, a failing site becomes an error status on that site and does
            // not end the whole ForEach.
            Parallel.ForEach(this.DicBatchUpdateSite.Values, parallelOptions, (batchSite) =>
            {
                SiteEntity siteEntity = batchSite.SiteEntity;
                try
                {
                    siteEntity.BatchNo = this.BatchNo;
                    siteEntity.InUse = true;
                    process(batchSite);
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat(EATConstants.LogContentTemplate, batchSite.Url, this.BatchType, ex);
                    batchSite.UpdateStatus(JsonUtil.buildFailedError("Failed to " + this.BatchType, ex.Message));
                }
                finally
                {
                    // The finally block finalizes the status and releases InUse whether process
                    // succeeded or threw; BatchNo stays set afterwards.
                    batchSite.FinalizeStatus();
                    siteEntity.InUse = false;
                }
            });
        }

        /// <summary>
        /// 保存批处理日志，并按用户设置发送邮件
        /// </summary>
        protected void SaveAndSendMail()
        {
            BatchManager batchMgr = this.SPService.GetBatchMgr();
            // The batch is written to file before the mail is sent.
            batchMgr.SaveToFile(this);
            batchMgr.SendMail(this);
        }
    }
}
