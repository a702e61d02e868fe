/*
 * Base for batch jobs that run over a set of sites: a subclass supplies Execute, and Run wraps it
 * between Start and End with a signature matching a WaitCallback. Init must come before sites are
 * added, as it creates the site dictionary and sets a new GUID batch number, the user, start time
 * and empty state. Sites are kept as BatchSiteEntity items keyed by URL, and ToVO turns the batch
 * and its sites into an anonymous object. Starting an already Completed batch first resets every
 * site that did not complete and marks it retried.
 */
using EAT.Commons.Constants;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EAT.Commons.Entities
{
    public abstract class BaseBatchEntity
    {
        private string _batchType;

        private string _batchNo;

        private string _batchCreateUser;

        private string _batchStartDate;

        private string _batchEndDate;

        private string _batchState;

        private string _stateDesc;

        private string _prevBatchNo;

        private string _nextBatchNo;

        private AdminUserEntity _userInfo;

        private bool _isRetried;

        private Dictionary<string, BatchSiteEntity> _dicBatchUpdateSite;

        public abstract void Execute();

        public string BatchType
        {
            get { return _batchType; }
            set { _batchType = value; }
        }

        public string BatchNo
        {
            get { return _batchNo; }
            set { _batchNo = value; }
        }

        public string BatchCreateUser
        {
            get { return _batchCreateUser; }
            set { _batchCreateUser = value; }
        }

        public string BatchStartDate
        {
            get { return _batchStartDate; }
            set { _batchStartDate = value; }
        }

        public string BatchEndDate
        {
            get { return _batchEndDate; }
            set { _batchEndDate = value; }
        }

        public string BatchState
        {
            get { return _batchState; }
            set { _batchState = value; }
        }

        public string StateDesc
        {
            get { return _stateDesc; }
            set { _stateDesc = value; }
        }

        public string PrevBatchNo
        {
            get { return _prevBatchNo; }
            set { _prevBatchNo = value; }
        }

        public string NextBatchNo
        {
            get { return _nextBatchNo; }
            set { _nextBatchNo = value; }
        }

        public AdminUserEntity UserInfo
        {
            get { return _userInfo; }
            set { _userInfo = value; }
        }

        public bool IsRetried
        {
            get { return _isRetried; }
            set { _isRetried = value; }
        }

        /// <summary>
        /// AdminUrl到SiteEntity
        /// </summary>
        public Dictionary<string, BatchSiteEntity> DicBatchUpdateSite
        {
            get { return _dicBatchUpdateSite; }
            set { _dicBatchUpdateSite = value; }
        }

        /// <summary>
        /// AdminUserEntity.GetPrevBatchNo stops only on batches where this is true, so child
        /// batches are skipped when linking back.
        /// </summary>
        public bool IsPrimary = true;  //用于判断是父批次还是子批次

        public BaseBatchEntity()
        {
            // DicBatchUpdateSite stays null until Init, so AddSite, GetSite or ToVO before Init
            // throw NullReferenceException.
            this.IsRetried = false;
        }

        /// <summary>
        /// 增加BatchSiteEntity对象
        /// </summary>
        /// <param name="bSite"></param>
        public void AddSite(BatchSiteEntity bSite)
        {
            // Stamps the site with this batch's number and type before storing it; Dictionary.Add
            // throws ArgumentException if the URL is already present.
            bSite.BatchNo = this.BatchNo;
            bSite.BatchType = this.BatchType;
            this.DicBatchUpdateSite.Add(bSite.Url, bSite);
        }

        /// <summary>
        /// 获取BatchSiteEntity的对象
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public BatchSiteEntity GetSite(string Url)
        {
            BatchSiteEntity site;
            return this.DicBatchUpdateSite.TryGetValue(Url, out site) ? site : null;
        }

        /// <summary>
        /// 初始化调用
        /// </summary>
        public void Init(string username)
        {
            // Each Init gives a new GUID and an empty site dictionary, so calling it again drops
            // earlier sites and gives the batch a new identity; the state "" marks a batch not yet
            // started.
            this.BatchNo = Guid.NewGuid().ToString();
            this.BatchCreateUser = username;
            this.BatchStartDate = DateTime.Now.ToString();
            this.BatchState = "";//New Batch
            this.DicBatchUpdateSite = new Dictionary<string, BatchSiteEntity>();
        }

        public void Init(AdminUserEntity userInfo)
        {
            // UserInfo is set before delegating, so the account name and the user object always
            // come from the same AdminUserEntity.
            this.UserInfo = userInfo;
            this.Init(userInfo.UserAccount);
        }

        /// <summary>
        /// Batch开始
        /// </summary>
        public virtual void Start()
        {
            // Only a batch that has already completed once is treated as a retry; a new batch
            // (state "") or one still in progress skips the reset.
            if (this.BatchState == EATConstants.BatchStatusCompleted)
            {
                this.ResetFailedSites();
            }
            this.BatchStartDate = DateTime.Now.ToString();
            // Clearing the end date keeps a rerun from showing the end time of its earlier run
            // while in progress.
            this.BatchEndDate = "";//清空结束时间
            this.BatchState = EATConstants.BatchStatusInprogress;
        }

        /// <summary>
        /// Batch结束
        /// </summary>
        public virtual void End()
        {
            this.BatchEndDate = DateTime.Now.ToString();
            this.BatchState = EATConstants.BatchStatusCompleted;
        }

        /// <summary>
        /// 转换成JSON
        /// </summary>
        /// <returns></returns>
        public object ToVO()
        {
            return new
            {
                BatchNo = this.BatchNo,
                StartTime = this.BatchStartDate,
                EndTime = this.BatchEndDate,
                BatchType = this.BatchType,
                BatchState = this.BatchState,
                PrevBatchNo = this.PrevBatchNo,
                NextBatchNo = this.NextBatchNo,
                SitesList = this.convertSite2VOList()
            };
        }

        public List<object> convertSite2VOList()
        {
            List<object> voList = new List<object>();
            // Sites appear in the dictionary's enumeration order, each converted by its own ToVO.
            List<BatchSiteEntity> siteList = this.DicBatchUpdateSite.Values.ToList();
            foreach (var site in siteList)
            {
                voList.Add(site.ToVO());
            }
            return voList;
        }

        /// <summary>
        /// 处理自动重试
        /// </summary>
        private void ResetFailedSites()
        {
            // Flags are cleared first, so the batch ends IsRetried only if some site was not
            // Completed; e.g. sites Completed, Error, Warning give two resets and a retried batch.
            List<BatchSiteEntity> sites = this.DicBatchUpdateSite.Values.ToList();
            this.IsRetried = false;
            foreach (var site in sites)
            {
                site.IsRetried = false;
                if (site.Status != EATConstants.BatchSiteStatusCompleted)
                {
                    site.Reset();
                    site.IsRetried = true;
                    this.IsRetried = true;
                }
            }
        }

        /// <summary>
        /// 交给线程池进行执行
        /// </summary>
        /// <param name="state"></param>
        public void Run(Object state)
        {
            // The three steps run in order on the calling thread; if Execute throws, End is
            // skipped and the state stays Inprogress, which makes AdminUserEntity.ClearCache
            // refuse to clear.
            this.Start();
            this.Execute();
            this.End();
        }
    }
}
