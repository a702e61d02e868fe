/*
 * Creates, finds, queues and reports batches for one admin user, keeping them in that user's
 * BatchUpdateList. Each Create method logs the URLs and hands off to the matching factory, and
 * QueueBatch then runs the batch's Run method on a thread-pool thread. ValidateSiteStatus checks
 * target sites before a batch is created, refusing when any site is in use or the user's batch
 * list reports a problem. When a batch ends, SaveToFile appends its per-site results to a per-user
 * Working.txt and rotates the file once it passes a size limit. SendMail emails the same results
 * if the user opted in.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;
using System.Security;
using System.IO;
using System.Xml.Linq;

using EAT.Commons.Constants;
using EAT.Commons.Constants.Batch;
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using EAT.Business.Basic;
using EAT.Business.Service;

namespace EAT.Business.Batch
{
    public class BatchManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BatchManager));
        /// <summary>
        /// One mail helper shared by every manager instance; SendMail sends all mail through it.
        /// </summary>
        protected static readonly MailHelper MailHandler = MailHelper.getInstance();

        /// <summary>
        /// Every lookup, removal and file path goes through this user, so batches of other users
        /// are not visible here.
        /// </summary>
        private AdminUserEntity _CurrentUser;
        private AdminUserEntity CurrentUser
        {
            get { return _CurrentUser; }
            set { _CurrentUser = value; }
        }


        public BatchManager(AdminUserEntity currentUser)
        {            
            this.CurrentUser = currentUser;       
        }

        /// <summary>
        /// 创建Batch对象
        /// </summary>
        public BaseBatchEntity CreateUpgradeBatch(List<string> urls, string appName = null)
        {
            // A null URL list is logged as empty text, but the factory still receives null.
            Logger.InfoFormat("Create Upgrade Batch with {0}", urls==null? "": string.Join("; ", urls.ToArray()));

            BatchFactory bf = new UpgradeBatchFactory(CurrentUser, appName);
            return  bf.CreateBatch(urls);
        }

        public BaseBatchEntity CreateLoadVersionBatch(List<string> urls, bool singlePhantomJSDriver = false)
        {
            Logger.InfoFormat("Create Load Version Batch with {0}", urls == null ? "" : string.Join("; ", urls.ToArray()));

            BatchFactory bf = new BatchLoadVersionFactory(CurrentUser);
            // The cast holds because BatchLoadVersionFactory returns a BatchLoadVersionEntity. The
            // PhantomJS option is set after construction, before the caller queues the batch.
            var newBatch = (BatchLoadVersionEntity)bf.CreateBatch(urls);
            newBatch.SetSinglePhantomJSDriver(singlePhantomJSDriver);
            return newBatch;
        }

		public BaseBatchEntity CreateDeployAppBatch(List<string> urls, string appName = null)
        {
            Logger.InfoFormat("Create Deploy App Batch with {0}", urls == null ? "" : string.Join("; ", urls.ToArray()));

            BatchFactory bf = new BatchDeployAppFactory(CurrentUser, appName);
            return bf.CreateBatch(urls);
        }

		public BaseBatchEntity CreateUndeployAppBatch(List<string> urls)
        {
            Logger.InfoFormat("Create Undeploy App Batch with {0}", urls == null ? "" : string.Join("; ", urls.ToArray()));
            BatchFactory bf = new BatchUndeployAppFactory(CurrentUser);
            return bf.CreateBatch(urls);
        }

        public BaseBatchEntity CreateConfigBatch(List<string> urls)
        {
            Logger.InfoFormat("Create Config Batch with {0}", urls == null ? "" : string.Join("; ", urls.ToArray()));
            BatchFactory bf = new BatchConfigFactory(CurrentUser);
            return bf.CreateBatch(urls);
        }

        public BaseBatchEntity CreateLoadAppBatch(List<string> urls)
        {
            Logger.InfoFormat("Create Load App Batch with {0}", urls == null ? "" : string.Join("; ", urls.ToArray()));
            BatchFactory bf = new BatchLoadAppFactory(CurrentUser);
            return bf.CreateBatch(urls);
        }

        public void QueueBatch(BaseBatchEntity bbe)
        {
            // Returns at once; the batch runs on a pool thread, and callers read its progress
            // later through GetBatch or the view methods.
            ThreadPool.QueueUserWorkItem(new WaitCallback(bbe.Run));

        }

        /// <summary>
        /// Validate whether the site collection in use is currently.
        /// </summary>
        public bool ValidateSiteStatus(List<string> urls, out ResultMsg msg)
        {
            Logger.InfoFormat("Validate site collections status for batch creation with {0}", urls == null ? "" : string.Join("; ", urls.ToArray()));

            msg = null;
            // Cached tenant data for the user's admin URL; used after the loop to reach this
            // user's batch list check.
            var tenantCollections = CacheManager.GetTenant(this.CurrentUser.AdminUrl);
            // Stops at the first site marked InUse and names it in the failure message. A URL with
            // no known site entity passes.
            foreach (string url in urls)
            {               
                var siteEntity = this.CurrentUser.GetSiteEntity(url);
                if (siteEntity != null && siteEntity.InUse)
                {
                    msg = JsonUtil.buildFailedError("Site Collection state check.", " '"+url + "' is in use.");
                    return false;
                }
            }

            // An empty or null result means the existing batches allow a new one. Any other text
            // becomes the info message, and the check fails.
            var batchListMsg = tenantCollections.GetAdminUser(this.CurrentUser.UserAccount).ValidateBatchList();
            if (string.IsNullOrEmpty(batchListMsg))
            {
                return true;
            }            
            else
            {
                msg = JsonUtil.buildFailedInfo("Validate Sites Status", batchListMsg);
                return false;
            }           
        }

        /// <summary>
        /// GetBatch
        /// </summary>
        public BaseBatchEntity GetBatch(string batchNo)
        {          
            // Linear search over the user's list; returns the first batch whose number matches, or
            // null.
            BaseBatchEntity bbe = null;
            foreach (var batch in this.CurrentUser.BatchUpdateList)
            {
                if (batch.BatchNo == batchNo)
                {
                    bbe = batch;
                    break;
                }
            }
            return bbe;
        }

        /// <summary>
        /// 获得批处理详细状态
        /// </summary>
        /// <param name="batchNo">批处理编号</param>
        public BatchConfigEntity GetBatchUpdate(string batchNo)
        {
            Logger.InfoFormat("Get batch configuration entity by number {0}", batchNo);
            var batch = this.GetBatch(batchNo);
            // The type-string test guards the cast, so a missing batch or one of another type
            // gives null instead of an InvalidCastException.
            if (batch != null && batch.BatchType == "Configuration")
            {
                return (BatchConfigEntity)batch;                
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获得所有批处理列表
        /// </summary>
        public List<BaseBatchEntity> GetBatchs()
        {       
            return this.CurrentUser.BatchUpdateList;            
        }

        public List<object> GetBatchVOs()
        {
            // One view object per batch, in list order.
            var batchs = GetBatchs();
            var tempBatchs = new List<object>();
            foreach (var batch in batchs)
            {
                tempBatchs.Add(batch.ToVO());
            }
            return tempBatchs;
        }

        public object GetBatchVO(string batchType)
        {
            // A query expression is never null. Count() runs it once and First() runs it again;
            // the result is the first batch of that type in list order.
            var tempBatchs = from x in GetBatchs()
                             where x.BatchType == batchType
                             select x;
            if (tempBatchs != null && tempBatchs.Count() > 0)
            {
                return tempBatchs.First().ToVO();
            }
            return null;            
        }
        /// <summary>
        /// Remove batch
        /// </summary>
        public bool RemoveBatch(string batchNo)
        {
            // Returns the user's result, presumably whether a batch with that number was removed.
            return this.CurrentUser.RemoveBatch(batchNo);
        }


        /// <summary>
        /// remove all
        /// </summary>
        public void RemoveBatchAll()
        {
            Logger.InfoFormat("Remove all batches which are create by {0}", CurrentUser.UserAccount);
            this.CurrentUser.RemoveBatchAll();
        }

        /// <summary>
        /// GetBatchByNo
        /// </summary>
        public object GetBatchByNo(string batchNo)
        {
            // An unknown number gives null from the user's lookup, and ?. passes that null through
            // instead of calling ToVO.
            return this.CurrentUser.GetBatch(batchNo)?.ToVO();
        }

        /// <summary>
        /// 获取最后一个主批处理
        /// </summary>
        public object GetLastBatch()
        {
            Logger.InfoFormat("Get last batch entity for current user {0}", CurrentUser.UserAccount);
            if (this.CurrentUser.BatchUpdateList != null && this.CurrentUser.BatchUpdateList.Count > 0)
            {

                string batchNo = "";
                // Walks from the end, so the primary batch nearest the end wins. For example, with
                // three batches where only indexes 0 and 1 are primary, index 1 is returned. With
                // no primary batch the number stays empty and the result is null.
                int length = this.CurrentUser.BatchUpdateList.Count - 1;

                for (int i = length; i >= 0; i--)
                {
                    BaseBatchEntity businessBatchEntity = this.CurrentUser.BatchUpdateList[i];
                    if (businessBatchEntity.IsPrimary)
                    {
                        batchNo = businessBatchEntity.BatchNo;
                        break;
                    }
                }

                return string.IsNullOrEmpty(batchNo) ? null : GetBatchByNo(batchNo);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取封装后的log文件夹下所有的日志文件
        /// </summary>
        public string[] GetBatchFiles()
        {
            Logger.InfoFormat("Get batch log files for current user {0}", CurrentUser.UserAccount);
            // Lists every file in the user's folder, including Working.txt and its archived
            // copies.
            return Directory.GetFiles(GetBatchDir());
        }
        /// <summary>
        /// 获取Log文件存储文件夹
        /// </summary>
        private string GetBatchDir()
        {
            // One folder per user account under the configured batch root; the path returned by
            // FileUtil.CheckDir is used.
            string batchDir = Path.Combine(SystemUtil.GetInstance().GetBatchsPath(), CurrentUser.UserAccount);

            return FileUtil.CheckDir(batchDir);

        }

        /// <summary>
        /// Save batch to file
        /// </summary>
        /// <param name="batchEntity">批处理实体对象</param>
        public void SaveToFile(BaseBatchEntity batchEntity)
        {
            Logger.InfoFormat("Begin to save batch:{0} logs to file", batchEntity.BatchNo);
            try
            {
                // Each call opens the working file in append mode, so blocks from successive
                // batches accumulate. GetWorkingFilePath may rotate the file first.
                using (StreamWriter sw = File.AppendText(GetWorkingFilePath()))
                {

                    if (batchEntity != null)
                    {
                        sw.WriteLine("-Start-" + batchEntity.BatchNo);
                        // Placeholders: {0} start date, {1} end date, {2} batch type.
                        sw.WriteLine(string.Format("Batch job for {2} started at {0} and ended at {1}. Please review the batch job results below: ", batchEntity.BatchStartDate, batchEntity.BatchEndDate, batchEntity.BatchType));

                        foreach (BatchSiteEntity site in batchEntity.DicBatchUpdateSite.Values)
                        {
                            // For a retried batch only the retried sites are written; otherwise
                            // every site is written.
                            if (!batchEntity.IsRetried || (batchEntity.IsRetried && site.IsRetried))
                            {
                                // Each site line is URL, batch type and status, followed by a
                                // "Detail:" header and one subject:content line per recorded
                                // message.
                                sw.WriteLine(site.Url + " " + batchEntity.BatchType + " " + site.Status);

                                if (site.StatusDesc != null && site.StatusDesc.Count > 0)
                                {
                                    sw.WriteLine("Detail:");
                                    foreach (ResultMsg msg in site.StatusDesc)
                                    {
                                        sw.WriteLine(msg.MsgSubject + ":" + msg.MsgContent);
                                    }
                                }
                            }
                        }



                        // The "-Start-" line with the batch number and this "-End-" line bracket
                        // each batch's block in the file.
                        sw.WriteLine("-End-");
                    }

                    sw.WriteLine("");
                }

            }
            catch (Exception ex)
            {
                // Write errors are logged and not rethrown, so ending a batch does not fail
                // because of the log file.
                Logger.Error("Save batch to file", ex);
            }

            Logger.Info("SaveToFile completed");
        }

		/// <summary>
		/// Appends free text followed by a blank line, through the same working file and rotation
		/// as the batch overload.
		/// </summary>
		public void SaveToFile(string loginfo)
        {
            Logger.InfoFormat("Begin to save log to file");
            try
            {
                using (StreamWriter sw = File.AppendText(GetWorkingFilePath()))
                {

                    sw.WriteLine(loginfo);

                    sw.WriteLine("");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Save log to file", ex);
            }

            Logger.Info("SaveToFile completed");
        }

        /// <summary>
        /// 获得当前正在使用的Log文件
        /// </summary>
        private string GetWorkingFilePath()
        {
            

            string path = Path.Combine(GetBatchDir(), "Working.txt");

            if (!File.Exists(path))
            {
                // A missing file is created empty and returned without a size check.
                File.Create(path).Close();
            }
            else
            {
                // The file is opened only to read its length, and is closed before any move.
                FileStream file = new FileStream(path, FileMode.Open);
                long length = file.Length;
                file.Close();

                // The limit is in megabytes, read from the MaxFileSize.Batch property, with the
                // constant default when the property is unset.
                double maxSize = PropertiesUtil.GetInstance().GetDouble("MaxFileSize.Batch")??EATConstants.DefaultMaxFileSize; 
                // Bytes to megabytes: for example, 5,242,880 bytes gives 5.0, which rotates only
                // if the limit is below 5.
                double fileSize = length / 1024.00 / 1024.00;

                if (fileSize > maxSize)
                {
                    // "Working" in the path becomes "Archived" followed by a fourteen-digit local
                    // timestamp down to the second.
                    string archivedPath = path.Replace("Working", "Archived" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    File.Move(path, archivedPath);
                    // A fresh empty Working.txt is created so the caller can append to it straight
                    // away.
                    File.Create(path).Close();

                    Logger.Info("Working.txt size: " + fileSize + "M, Archived " + archivedPath);
                }
            }
            
            return path;
        }

        /// <summary>
        /// 停止批处理
        /// </summary>
        /// <param name="batchNo">批处理id</param>
        public void EndBatch(string batchNo)
        {
            Logger.InfoFormat("Begin to stop batch:{0}", batchNo);
            var batch = GetBatch(batchNo);
            // An unknown number does nothing. For a configuration batch, End also saves the log
            // and sends the mail.
            batch?.End();
            Logger.Info("EndBatch completed");
        }

        /// <summary>
        /// Send mail
        /// </summary>
        /// <param name="batchEntity">批处理实体类</param>
        public void SendMail(BaseBatchEntity batchEntity)
        {
            Logger.InfoFormat("Begin to send mail for batch:{0}", batchEntity.BatchNo);
            // Mail is sent only when the user opted in and has an address. The send result is
            // stored as the batch's StateDesc.
            if (this.CurrentUser.UserPreference.IsReceive && !string.IsNullOrEmpty(this.CurrentUser.UserPreference.MailAddress))
            {
                List<string> mailContent = GetMailContentFromBatch(batchEntity);
                // The subject combines batch type, state and number. The body lines are joined
                // with "<br>" so they show as HTML line breaks.
                batchEntity.StateDesc = MailHandler.SendEmail(this.CurrentUser.UserPreference.MailAddress, "SharePoint Batch " + batchEntity.BatchType + " " + batchEntity.BatchState + " - " + batchEntity.BatchNo, mailContent == null ? "" : string.Join("<br>", mailContent.ToArray()));
            }
            Logger.Info("SendMail completed");
        }

        /// <summary>
        /// 获得批处理结果邮件内容
        /// </summary>
        private List<string> GetMailContentFromBatch(BaseBatchEntity batchEntity)
        {
            Logger.InfoFormat("Begin to get Email content for {1} batch:{0}", batchEntity.BatchNo, batchEntity.BatchType);
            var emailContent = new List<string>();
            emailContent.Add("Hello SharePoint Admin,<br>");            
            string time = string.Format("start at {0} end at {1}", batchEntity.BatchStartDate, batchEntity.BatchEndDate);
            emailContent.Add(string.Format("The Batch job {0} has completed. Please review the batch job results below: {1}", time, "<br>"));

            foreach (BatchSiteEntity batchSiteEntity in batchEntity.DicBatchUpdateSite.Values)
            {
                // The same retry filter as SaveToFile, so the mail and the log file list the same
                // sites.
                if (!batchEntity.IsRetried || (batchEntity.IsRetried && batchSiteEntity.IsRetried))
                {
                    emailContent.Add(AddMailContent(batchEntity, batchSiteEntity) + "<br>");
                }
            }                        
            emailContent.Add("Best & Regards");
            emailContent.Add("Webtrends SharePoint Tag Administrator");            

            Logger.Info("GetMailContentFromBatch completed");
            
            return emailContent;
        }

        /// <summary>
        /// 生成站点的批处理结果邮件内容
        /// </summary>
        private string AddMailContent(BaseBatchEntity batchEntity, BatchSiteEntity batchSiteEntity)
        {
            Logger.InfoFormat("Begin to add Email content for batch:{0}", batchEntity.BatchNo);
            // The site line has the same layout as in the log file: URL, batch type, status.
            string content = batchSiteEntity.Url + " " + batchEntity.BatchType + " " + batchSiteEntity.Status;

            if (batchSiteEntity.StatusDesc != null && batchSiteEntity.StatusDesc.Count > 0)
            {
                content += "<br>Detail:";
                foreach (ResultMsg msg in batchSiteEntity.StatusDesc)
                {
                    content += msg.MsgSubject + ":" + msg.MsgContent + "<br>";
                }
                // Every message line ends with "<br>", and removing the last four characters drops
                // the final one. The caller appends its own "<br>", so breaks are not doubled. For
                // example, "Detail:A:x<br>B:y<br>" becomes "Detail:A:x<br>B:y".
                content = content.Remove(content.Length - 4);
            }

            Logger.Info("AddMailContent completed");
            return content;
        }

     
    }
}
