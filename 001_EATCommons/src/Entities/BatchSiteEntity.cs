/*
 * Tracks one site's progress through a batch: the site it wraps, the batch number and type, the
 * current step, a running list of result messages and a status. The constructor calls Reset, so a
 * new entity starts with a null Status, the not-started step and an empty message list.
 * UpdateStatus calls move the entity to in progress and append messages, and FinalizeStatus then
 * derives the final status from those messages. UpdateStatus, FinalizeStatus and ToVO lock on the
 * instance, so messages added from one thread don't interleave with a status decision or a
 * snapshot taken on another.
 */
using EAT.Commons.Constants;
using EAT.Commons.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace EAT.Commons.Entities
{
    /// <summary>
    /// 批处理中的一个站点及其执行步骤和状态
    /// </summary>
    public class BatchSiteEntity
    {
        private SiteEntity _siteEntity;

        private string _batchNo;

        private string _batchType;

        private string _status;

        private int _currentStep;

        private List<ResultMsg> _statusDesc;

        private bool _isRetried;

        public BatchSiteEntity(SiteEntity siteEntity)
        {
            this.SiteEntity = siteEntity;
            this.Reset();
        }

        public SiteEntity SiteEntity
        {
            get { return _siteEntity; }
            set { _siteEntity = value; }
        }

        public string Url
        {
            // Reads through to the wrapped SiteEntity, so it and ToVO need SiteEntity to be
            // non-null.
            get { return this.SiteEntity.Url; }
        }

        public string BatchNo
        {
            get { return _batchNo; }
            set { _batchNo = value; }
        }

        public string BatchType
        {
            get { return _batchType; }
            set { _batchType = value; }
        }

        /// <summary>
        /// 未开始时为null
        /// </summary>
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public int CurrentStep
        {
            get { return _currentStep; }
            set { _currentStep = value; }
        }

        public List<ResultMsg> StatusDesc
        {
            get { return _statusDesc; }
            set { _statusDesc = value; }
        }

        public bool IsRetried
        {
            get { return _isRetried; }
            set { _isRetried = value; }
        }

        /// <summary>
        /// 重置为未开始，用于重试
        /// </summary>
        public void Reset()
        {
            // Status goes back to null, the documented not-started value, rather than to an
            // in-progress or final status.
            this.Status = null;
            this.CurrentStep = EATConstants.Step_Not_Start;
            // A fresh list replaces the old one, so messages from an earlier attempt don't count
            // in the next FinalizeStatus.
            this.StatusDesc = new List<ResultMsg>();
        }

        /// <summary>
        /// 进入某一步骤，并记录该步骤的消息
        /// </summary>
        public void UpdateStatus(int step, ResultMsg msg)
        {
            this.CurrentStep = step;
            this.UpdateStatus(msg);
        }

        public void UpdateStatus(ResultMsg msg)
        {
            lock (this)
            {
                // Status becomes in progress even when msg is null, so a step can be entered
                // without recording a message.
                this.Status = EATConstants.BatchSiteStatusInprogress;
                if (msg != null)
                {
                    this.StatusDesc.Add(msg);
                }
            }
        }

        /// <summary>
        /// 根据记录的消息确定最终状态：有错误为Error，有警告为Warning，否则为Completed
        /// </summary>
        public void FinalizeStatus()
        {
            lock (this)
            {
                // Any message whose type is neither success nor warning wins over warnings. For
                // example, [success, warn] gives Warning, [warn, failed] gives Error, and an empty
                // list gives Completed.
                if (this.StatusDesc.Any(m => m.MsgType != ResultMsg.TypeSuccess && m.MsgType != ResultMsg.TypeWarn))
                {
                    this.Status = EATConstants.BatchSiteStatusError;
                }
                else if (this.StatusDesc.Any(m => m.MsgType == ResultMsg.TypeWarn))
                {
                    this.Status = EATConstants.BatchSiteStatusWarning;
                }
                else
                {
                    this.Status = EATConstants.BatchSiteStatusCompleted;
                }
            }
        }

        /// <summary>
        /// 转换成JSON
        /// </summary>
        public object ToVO()
        {
            lock (this)
            {
                // StatusDesc is copied with ToList inside the lock, so the snapshot does not
                // change if messages are added after it is returned.
                return new
                {
                    Url = this.Url,
                    BatchNo = this.BatchNo,
                    BatchType = this.BatchType,
                    Status = this.Status,
                    CurrentStep = this.CurrentStep,
                    StatusDesc = this.StatusDesc.ToList(),
                    IsRetried = this.IsRetried,
                    WAAVersion = this.SiteEntity.WAAVersion
                };
            }
        }
    }
}
