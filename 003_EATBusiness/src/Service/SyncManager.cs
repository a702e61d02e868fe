/*
 * Runs a sync for one administrator: it clears that administrator's cache, pages all site
 * collection names out of SharePoint, keeps those with the app installed and queues a load-version
 * batch and a load-app batch for them. SyncManager hands out one Sync per UserAccount from a
 * static dictionary, and each Sync owns a one-shot timer for delayed runs. Start either runs
 * Execute at once or arms the timer. When a timed run cannot clear the cache, OnTimedEvent calls
 * Start(1) to retry an hour later. Results are logged, written to a file through the batch manager
 * and mailed when the administrator's preferences allow it.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Business.Batch;
using EAT.Commons.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Timers;

namespace EAT.Business.Service
{
    /// <summary>
    /// Models to use singleton
    /// </summary>
    public class SyncManager
    {
        private static SyncManager instance;
        /// <summary>
        /// Keyed by UserAccount; being static, it lets every caller of SyncManager share the same
        /// Sync objects.
        /// </summary>
        static Dictionary<string, ISync> SyncDic = new Dictionary<string, ISync>();

        private SyncManager() { }

        public static SyncManager GetInstance()
        {
            if (instance == null)
            {
                instance = new SyncManager();
            }
            return instance;
        }

        public ISync GetSync(AdminUserEntity spAdmin)
        {
            lock (SyncDic)
            {
                // Locking the dictionary keeps two callers with the same account from both adding
                // an entry; a later call with a different AdminUserEntity for an existing account
                // still gets the Sync built from the first one.
                if (!SyncDic.ContainsKey(spAdmin.UserAccount))
                {
                    SyncDic.Add(spAdmin.UserAccount, new Sync(spAdmin));
                }
                return SyncDic[spAdmin.UserAccount];
            }
        }
    }

    public class Sync : ISync
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(Sync));

        private Timer timer;
        private AdminUserEntity spAdmin;
        /// <summary>
        /// Failure messages added by Execute and read through GetDetails; Start clears it at the
        /// beginning of each run.
        /// </summary>
        private List<ResultMsg> details = new List<ResultMsg>();

        public Sync(AdminUserEntity admin)
        {
            this.spAdmin = admin;
        }

        /// <summary>
        /// Start sync action after the given number of hours, or immediately when it is zero.
        /// </summary>
        /// <param name="intervalHours">delay in hours, default value is 0</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(int intervalHours = 0)
        {
            Logger.InfoFormat("Sync: Start sync action after {0} hours", intervalHours);
            details.Clear();
            if (intervalHours == 0)
            {
                Execute(true);
            }
            else
            {
                if (timer == null)
                {
                    timer = new Timer();
                    timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    // One-shot: the timer fires once per Start, and a further run needs another
                    // Start call.
                    timer.AutoReset = false;
                }
                else
                {
                    // Stopping before the new Interval is set replaces any pending run rather than
                    // adding a second one.
                    timer.Stop();
                }
                // Converts hours to milliseconds, for example 2 hours gives 7,200,000 ms; the
                // product is int arithmetic, which holds values up to about 596 hours.
                timer.Interval = intervalHours * 60 * 60 * 1000;
                timer.Start();
            }
        }

        /// <summary>
        /// Specify what is done when the timer event triggers.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Execute returns false only when the cache could not be cleared. This method and
            // Start lock the same instance, and that lock is re-entrant, so calling Start from
            // here does not block.
            if (!Execute(false))
            {
                Logger.InfoFormat("Sync: Delay an hour execute sync data when there are some batches inprogress.");

                Start(1);
            }
        }

        private bool Execute(bool immediately = true)
        {
            Logger.InfoFormat("Sync: Execute clean cache and check the batch status.");
            ISharePointService spService = SharePointServiceFactory.GetInstance().CreateService(spAdmin);
            // A null or empty result means the cache was cleared and the sync can go on; any other
            // text gives the reason it could not.
            string validation = spAdmin.ClearCache();
            if (string.IsNullOrEmpty(validation))
            {
                Logger.InfoFormat("Sync: Loading site collection data from SharePoint List.");

                List<string> siteCollections, allSiteCollections = new List<string>();
                int loaded = 0;
                // Load All Site data from SPList
                do
                {
                    // Pages through the list with the running count as the offset until a page
                    // comes back empty; pages of 100, 100 and 37 followed by 0 leave loaded at
                    // 237, the total reported below.
                    spService.LoadSiteCollections(loaded, out siteCollections);

                    allSiteCollections.AddRange(siteCollections);
                    loaded += siteCollections.Count;

                } while (siteCollections.Count > 0);

                List<string> appInstalledSite = spService.GetAppInstalledSites(allSiteCollections);
                BatchManager batchMgr = spService.GetBatchMgr();

                // Create Load version batch for each site collection
                var batch = batchMgr.CreateLoadVersionBatch(appInstalledSite, true);
                batchMgr.QueueBatch(batch);

                // Create Load app batch for each site collection
                var appBatch = batchMgr.CreateLoadAppBatch(appInstalledSite);
                batchMgr.QueueBatch(appBatch);
                string logInfo = string.Format("Sync action is completed. Totally {0} records are loaded.", loaded);
                Logger.InfoFormat(logInfo);
                LogAndNotify(spService, logInfo);
            }
            else
            {
                Logger.InfoFormat("Sync: Can't clean cache. {0}", validation);
                details.Add(JsonUtil.buildFailedError("Sync validation", validation));
                // Only timed runs send the retry notice, since OnTimedEvent is the path that
                // reschedules after an hour; an immediate Start just gets false back.
                if (!immediately)
                {
                    LogAndNotify(spService, "Sync action is not ready. " + validation + " System will retry after an hour.");
                }
                return false;
            }
            // Reached only on success, so the timer survives for the retry path and is disposed
            // once a run completes.
            Release();
            return true;
        }

        private void LogAndNotify(ISharePointService spService, string log)
        {
            // Stamps the message with local time in yyyyMMdd:HHmmss form before it goes to the
            // file and the mail.
            var logInfo = string.Format("[{0}] {1}", DateTime.Now.ToString("yyyyMMdd:HHmmss"), log);
            spService.GetBatchMgr().SaveToFile(logInfo);
            SendMail(logInfo);
        }

        public void SendMail(string logInfo)
        {
            Logger.InfoFormat("Begin to send mail for sync");
            // Mail goes out only when the administrator opted in and has a non-empty address;
            // otherwise only the log lines are written.
            if (spAdmin.UserPreference.IsReceive && !string.IsNullOrEmpty(spAdmin.UserPreference.MailAddress))
            {
                MailHelper.getInstance().SendEmail(spAdmin.UserPreference.MailAddress, "Sync Information", logInfo);
            }
            Logger.Info("SendMail completed");
        }

        private void Release()
        {
            if (timer != null)
            {
                Logger.Info("Sync: Timer is disposed.");
                timer.Dispose();
                timer = null;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            if (timer != null) timer.Stop();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<ResultMsg> GetDetails()
        {
            // Returns a copy taken under the instance lock, so later additions to details do not
            // change what the caller holds.
            return new List<ResultMsg>(this.details);
        }
    }
}
