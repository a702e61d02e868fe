/*
 * Keeps one admin user's session state: account, admin URL, route, password, a login flag, mail
 * preference, a list of batch jobs and a URL-keyed cache of sites. The constructor loads the saved
 * preference for the account, and MoreInfo and SetRoute return the same object so calls can be
 * chained. AddBatch, GetBatch and RemoveBatch manage the batch list, with MaxCount.Batch (default
 * 10) deciding when a completed batch is dropped; GetBatch also fills in neighbouring batch
 * numbers. ClearCache empties sites and batches unless a batch is still in progress.
 */
using EAT.Commons.Constants;
using EAT.Commons.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace EAT.Commons.Entities
{
    public class AdminUserEntity
    {
        private string _userAccount;

        private string _adminUrl;

        private string _route;

        private SecureString _passWord;

        private UserPreference _userPreference;

        private bool _isLogin;

        //用于防止多个用户产生干扰
        private Dictionary<string, SiteEntity> _dicSite;

        /// <summary>
        /// 增加新的AdminUser
        /// </summary>
        /// <param name="userAccount"></param>
        public AdminUserEntity(string userAccount)
        {
            // UserPreference must exist before LoadPreference, which writes into it; when no saved
            // record exists the new object keeps IsReceive false and MailAddress null.
            this.UserAccount = userAccount;
            this.BatchUpdateList = new List<BaseBatchEntity>();
            this.UserPreference = new UserPreference();
            this.DicSite = new Dictionary<string, SiteEntity>();

            LoadPreference();
        }

        /// <summary>
        /// 设置更加详细的用户信息，如登录账户，密码等
        /// </summary>
        /// <param name="adminUrl"></param>
        /// <param name="passWord"></param>
        public AdminUserEntity MoreInfo(string adminUrl, SecureString passWord)
        {
            this.AdminUrl = adminUrl;
            this.PassWord = passWord;
            return this;
        }

        #region 用于获取和设置从界面传来的数据

        public string UserAccount
        {
            get { return _userAccount; }
            set { _userAccount = value; }
        }

        public string AdminUrl
        {
            get { return _adminUrl; }
            set { _adminUrl = value; }
        }

        public string Route
        {
            get { return _route; }
            set { _route = value; }
        }

        public SecureString PassWord
        {
            get { return _passWord; }
            set { _passWord = value; }
        }

        public UserPreference UserPreference
        {
            get { return _userPreference; }
            set { _userPreference = value; }
        }

        public bool IsLogin
        {
            get { return _isLogin; }
            set { _isLogin = value; }
        }

        #endregion

        /// <summary>
        /// 加锁思想：用于对当前用户进行加锁
        /// </summary>
        /// <returns>成功：true：失败：false</returns>
        public bool Login()
        {
            // Acts as a claim on the user: the first caller gets true and sets the flag, and later
            // callers get false until Logout clears it.
            if (this.IsLogin) return false;
            else
            {
                this.IsLogin = true;
                return true;
            }
        }

        /// <summary>
        /// 解锁思想：用于对当前用户进行解锁
        /// </summary>
        /// <returns></returns>
        public bool Logout()
        {
            // Mirror of Login: returns false when the user was not logged in, so a second Logout
            // reports that nothing changed.
            if (!this.IsLogin) return false;
            else
            {
                this.IsLogin = false;
                return true;
            }
        }

        /// <summary>
        /// 从本地文件加载历史保留的配置
        /// </summary>
        public void LoadPreference()
        {
            // The record has the "Y,mail" or "N,mail" form that writePreference stores; a null
            // record leaves the current preference untouched.
            string record = PreferenceUtil.GetInstance().Get(UserAccount);

            if (record != null)
            {
                string[] recordArray = record.Split(',');
                this.UserPreference.IsReceive = (recordArray[0] == "Y") ? true : false;
                this.UserPreference.MailAddress = recordArray[1];
            }
        }

        /// <summary>
        /// 保存当前配置到本地文件
        /// </summary>
        /// <param name="isReceive"></param>
        /// <param name="mailAddress"></param>
        public void writePreference(bool isReceive, string mailAddress)
        {
            this.UserPreference.IsReceive = isReceive;
            this.UserPreference.MailAddress = mailAddress;
            string pref = (isReceive ? "Y" : "N") + "," + mailAddress;
            PreferenceUtil.GetInstance().Write(UserAccount, pref);
        }

        /// <summary>
        /// 用于包括一个集合的管理
        /// </summary>
        public List<BaseBatchEntity> BatchUpdateList { get; set; }

        /// <summary>
        /// 验证BatchUpdate的最大batch值
        /// </summary>
        /// <returns></returns>
        public string ValidateBatchList()
        {
            // The limit comes from MaxCount.Batch, or 10 when GetInt yields null. The message is
            // returned only when the list holds exactly maxCount batches and none is Completed (a
            // new batch with state "" also counts); every other case returns an empty string.
            int maxCount = PropertiesUtil.GetInstance().GetInt("MaxCount.Batch") ?? EATConstants.DefaultMaxBatchCount;
            int inprogressCount = 0;
            if (BatchUpdateList.Count == maxCount)
            {
                foreach (var batch in BatchUpdateList)
                {
                    if (batch.BatchState != EATConstants.BatchStatusCompleted)
                    {
                        inprogressCount++;
                    }
                }
            }

            return (inprogressCount == maxCount) ? "The number of the inprogress batch reached the ceiling, and they are inprogress, So please wait." : string.Empty;
        }

        /// <summary>
        /// 添加批量更新到集合
        /// </summary>
        /// <param name="batchUpdate"></param>
        public void AddBatch(BaseBatchEntity batchUpdate)
        {
            int maxCount = PropertiesUtil.GetInstance().GetInt("MaxCount.Batch") ?? EATConstants.DefaultMaxBatchCount;
            // Only an exactly full list triggers eviction, and at most one batch goes, the first
            // Completed in list order; if none is Completed, nothing is removed and the add still
            // happens.
            if (BatchUpdateList.Count == maxCount)
            {
                //先移除已经做完的，会在开始是生成新的Batch值
                foreach (var batch in BatchUpdateList)
                {
                    if (batch.BatchState == EATConstants.BatchStatusCompleted)
                    {
                        this.BatchUpdateList.Remove(batch);
                        // The break is needed: continuing a foreach over a List after Remove
                        // throws InvalidOperationException.
                        break;
                    }
                }
            }
            // Dropping any entry with the same BatchNo first means re-adding a batch moves it to
            // the end instead of listing it twice.
            this.RemoveBatch(batchUpdate.BatchNo);
            this.BatchUpdateList.Add(batchUpdate);
        }

        /// <summary>
        /// 根据batchNo获取Batch对象
        /// </summary>
        /// <param name="batchNo"></param>
        /// <returns>BatchEntity</returns>
        public BaseBatchEntity GetBatch(string batchNo)
        {
            BaseBatchEntity tmpBatch = null;
            // After the loop, index is the 1-based position of the match; e.g. in [A, B, C]
            // finding B gives 2, so list[2] is C for next and the search for previous starts at
            // list[0].
            int index = 0;
            foreach (var batch in this.BatchUpdateList)
            {
                index++;
                if (batch.BatchNo == batchNo)
                {
                    tmpBatch = batch;
                    break;
                }
            }
            if (tmpBatch == null) return null;
            // Prev and Next are written onto the stored batch object itself, so each GetBatch call
            // refreshes them against the current list order.
            tmpBatch.PrevBatchNo = GetPrevBatchNo(index);
            tmpBatch.NextBatchNo = GetNextBatchNo(index);
            return tmpBatch;
        }

        /// <summary>
        /// 获取下一批次的BatchNo
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string GetNextBatchNo(int index)
        {
            // index equal to Count means the match was last, giving ""; the next batch is returned
            // whether or not it is primary, unlike the previous one.
            if (index == this.BatchUpdateList.Count)
                return "";

            return this.BatchUpdateList[index].BatchNo;
        }

        /// <summary>
        /// 获取上一批次的BatchNo
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string GetPrevBatchNo(int index)
        {
            // Starts at index - 2, the item just before the match, and walks back to the nearest
            // IsPrimary batch, skipping child batches; a first item or no primary before it gives
            // "".
            if (index > 1)
            {
                for (int i = index - 2; i >= 0; i--)
                {
                    var tmp = this.BatchUpdateList[i];
                    if (tmp.IsPrimary)
                    {
                        return tmp.BatchNo;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// 移除批量更新
        /// </summary>
        /// <param name="batchNo"></param>
        public bool RemoveBatch(string batchNo)
        {
            foreach (var batch in this.BatchUpdateList)
            {
                if (batch.BatchNo == batchNo)
                {
                    this.BatchUpdateList.Remove(batch);
                    // Returning straight after Remove avoids continuing the foreach over a changed
                    // list, which would throw.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 清空所有批量列表
        /// </summary>
        public void RemoveBatchAll()
        {
            // Assigns a new list instead of clearing, so a caller still holding the old list keeps
            // its items.
            this.BatchUpdateList = new List<BaseBatchEntity>();
        }

        /// <summary>
        /// 设置route值
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public AdminUserEntity SetRoute(string route)
        {
            this.Route = route;
            return this;
        }

        /// <summary>
        /// 初始化DicSite
        /// </summary>
        private Dictionary<string, SiteEntity> DicSite
        {
            get { return _dicSite; }
            set { _dicSite = value; }
        }

        /// <summary>
        /// 获取所有站点
        /// </summary>
        /// <returns></returns>
        public List<SiteEntity> GetSites()
        {
            // Returns null, not an empty list, when no site is cached, so callers must check for
            // null; otherwise a new list of the cached values.
            if (this.DicSite == null || this.DicSite.Count == 0)
            {
                return null;
            }
            else
            {
                return DicSite.Values.ToList();
            }
        }

        public SiteEntity GetSiteEntity(string url)
        {
            // Looks up by exact URL with the dictionary's default ordinal, case-sensitive
            // comparison; an unknown URL gives null.
            if (this.DicSite.ContainsKey(url))
            {
                return this.DicSite[url];
            }
            else
            {
                return null;
            }
        }

        public void AddSiteEntity(SiteEntity site)
        {
            // Adding a site whose URL is already cached replaces it, so the cache holds one entry
            // per URL, the latest one.
            if (this.DicSite.ContainsKey(site.Url))
            {
                this.DicSite[site.Url] = site;
            }
            else
            {
                this.DicSite.Add(site.Url, site);
            }
        }

        public string ClearCache()
        {
         
            // Only the Inprogress state blocks clearing; new batches (state "") and Completed ones
            // do not, and the message names the type of the first in-progress batch found.
            BaseBatchEntity inprogressBatch = null;
            //先看是不是有正在执行中的任务
            foreach (var item in BatchUpdateList)
            {
                if (item.BatchState == EATConstants.BatchStatusInprogress)
                {
                    inprogressBatch = item;
                    break;
                }
            }
            if (inprogressBatch == null)
            {
                this.DicSite.Clear();
                // Clears the existing list in place, unlike RemoveBatchAll, so every holder of
                // this list sees it empty.
                BatchUpdateList.Clear();
             
                return string.Empty;
            }
            return "System can't clean the cache since Batch Job[" + inprogressBatch.BatchType + "] is not completed.";
        }
    }
}
