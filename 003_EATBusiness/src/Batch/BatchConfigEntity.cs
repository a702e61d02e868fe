/*
 * Runs a configuration batch that copies one reference site's tracking settings onto many
 * SharePoint site collections. The constructor registers the target sites and saves the batch.
 * Callers then pass in the reference data through AddWTConfig, AddWTUserProfile, AddWTPlugins and
 * AddJs, and each records a step on the reference site only while BatchState is empty. AddWTConfig
 * must come before AddWTPlugins, because AddWTPlugins reads the TrackEnabled flag that AddWTConfig
 * computes. Execute then runs SaveConfigs for every site in parallel, and each run reads the
 * shared lists, script and flag without changing them. Start finalizes the reference site, and End
 * writes the results to the user's log and mails them.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using System.Threading.Tasks;

using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using EAT.Commons.Constants;
using EAT.Business.Basic;
using EAT.Business.Service;


namespace EAT.Business.Batch
{
    public  class BatchConfigEntity : ExtendedBatchEntity
    {


        public BatchConfigEntity(AdminUserEntity userInfo,  List<string> urls)
        {
            // BatchManager.GetBatchUpdate compares against this exact type string before casting
            // back to this class, so the two must stay in step.
            this.BatchType = "Configuration";          
            base.Init(userInfo);
            // One service per batch, built for the same user; every parallel SaveConfigs call goes
            // through this instance.
            this.SPService = SharePointServiceFactory.GetInstance().CreateService(userInfo);
            this.AddSites(urls);
            this.SaveBatch();
        }

        /// <summary>
        /// Reference configuration rows; CheckTrackEnabled scans them for the "Enable Tracking"
        /// row, and SaveConfigs writes them to every target site.
        /// </summary>
        private List<WTConfigEntity> _ListWTConfig;
        public List<WTConfigEntity> ListWTConfig
        {
            get { return _ListWTConfig; }
            set { _ListWTConfig = value; }
        }
        private List<WTUserProfileEntity> _ListWTUserProfile;
        public List<WTUserProfileEntity> ListWTUserProfile
        {
            get { return _ListWTUserProfile; }
            set { _ListWTUserProfile = value; }
        }
        private List<WTPluginsEntity> _ListWTPlugins;
        public List<WTPluginsEntity> ListWTPlugins
        {
            get { return _ListWTPlugins; }
            set { _ListWTPlugins = value; }
        }
        /// <summary>
        /// Loader script taken from the reference site; SaveConfigs replaces each occurrence of
        /// ReferenceUrl in it with the target site's URL.
        /// </summary>
        private string _CommonScripts;
        public string CommonScripts
        {
            get { return _CommonScripts; }
            set { _CommonScripts = value; }
        }
        /// <summary>
        /// Each Add method overwrites this, so it holds the URL passed to the last Add call.
        /// </summary>
        private string _ReferenceUrl;
        public string ReferenceUrl
        {
            get { return _ReferenceUrl; }
            set { _ReferenceUrl = value; }
        }
        /// <summary>
        /// Set only by CheckTrackEnabled; SaveConfigs branches on it to either uninstall tracking
        /// or validate its custom action.
        /// </summary>
        private bool _TrackEnabled;
        public bool TrackEnabled
        {
            get { return _TrackEnabled; }
            set { _TrackEnabled = value; }
        }

        /// <summary>
        /// Every row is visited. If several rows are titled "Enable Tracking", the last one with a
        /// non-null value decides. Only the exact text "1" turns tracking on, so "true" or " 1"
        /// count as off, and no matching row leaves it off. A null ListWTConfig makes the foreach
        /// throw.
        /// </summary>
        public bool CheckTrackEnabled()
        {
            var trackEnabled = false;
            foreach (WTConfigEntity configEntity in this.ListWTConfig)
            {
                if (configEntity.Title.ToString() == "Enable Tracking")
                {
                    if (configEntity.WTConfigValue != null)
                    {
                        trackEnabled = (configEntity.WTConfigValue == "1");
                    }
                }
            }
            this.TrackEnabled = trackEnabled;
            return trackEnabled;
        }

        public void AddWTConfig(string url, List<WTConfigEntity> listWTConfig)
        {
            // Data is accepted only before the batch has a state. The URL must already be a key of
            // DicBatchUpdateSite, or the lookup throws KeyNotFoundException.
            if (string.IsNullOrEmpty(this.BatchState))
            {
                this.ListWTConfig = listWTConfig;
                this.ReferenceUrl = url;
                BatchSiteEntity batchSite = DicBatchUpdateSite[url];
                batchSite.UpdateStatus(EATConstants.Step_Config_SaveConfig, null);
                // Recomputes TrackEnabled from the new rows, which AddWTPlugins then reads.
                CheckTrackEnabled();
            }
        }

        public void AddWTUserProfile(string url, List<WTUserProfileEntity> listWTUserProfile)
        {
            if (string.IsNullOrEmpty(this.BatchState))
            {
                this.ListWTUserProfile = listWTUserProfile;
                this.ReferenceUrl = url;
                BatchSiteEntity batchSite = DicBatchUpdateSite[url];
                batchSite.UpdateStatus(EATConstants.Step_Config_SaveUP, null);
            }           
        }

        public void AddWTPlugins(string url, List<WTPluginsEntity> listWTPlugins)
        {
            if (string.IsNullOrEmpty(this.BatchState))
            {
                this.ListWTPlugins = listWTPlugins;
                this.ReferenceUrl = url;
                BatchSiteEntity batchSite = DicBatchUpdateSite[url];
                batchSite.UpdateStatus(EATConstants.Step_Config_SavePlugins, null);
                // With tracking off there is no custom action to load from the reference site, so
                // its last step is recorded here instead of in AddJs.
                if (!TrackEnabled)
                {
                    batchSite.UpdateStatus(EATConstants.Step_Config_ValidCustomAction, null);
                }
            }
        }

        public void AddJs(string url, string webtrendsLoadJs)
        {
            if (string.IsNullOrEmpty(this.BatchState))
            {
                // The script still contains the reference site's URL; SaveConfigs substitutes each
                // target URL when it writes the script.
                this.CommonScripts = webtrendsLoadJs;
                this.ReferenceUrl = url;
                BatchSiteEntity batchSite = DicBatchUpdateSite[url];
                batchSite.UpdateStatus(EATConstants.Step_Config_ValidCustomAction, null);
                // Finalizing here closes the loading phase for the reference site.
                batchSite.FinalizeStatus();
            }
        }

        /// <summary>
        /// Applies the stored reference data to one site as a chain of steps. Each step runs only
        /// when the previous one returned a null ResultMsg. Null means success; any message is
        /// recorded on the site and stops the chain.
        /// </summary>
        public void SaveConfigs(String url)
        {
            Logger.InfoFormat("Begin to save configurations for {0}", url);

            var site = DicBatchUpdateSite[url];
            var siteEntity = site.SiteEntity;

            // Only a site with no status that has not started is processed, so a site that has
            // already moved on is left untouched.
            if (site.Status == null && site.CurrentStep == EATConstants.Step_Not_Start)
            {
                try
                {
                    siteEntity.BatchNo = this.BatchNo;
                    // While InUse is set, BatchManager.ValidateSiteStatus refuses new batches on
                    // this site; the finally block clears it.
                    siteEntity.InUse = true;

                    site.UpdateStatus(EATConstants.Step_Config_Start, null);

                    ResultMsg msg = SPService.SaveConfig(siteEntity, ListWTConfig);
                    site.UpdateStatus(EATConstants.Step_Config_SaveConfig, msg);

                    if (msg == null)
                    {
                        msg = SPService.SaveUserProfile(siteEntity, ListWTUserProfile);
                        site.UpdateStatus(EATConstants.Step_Config_SaveUP, msg);

                        if (msg == null)
                        {
                            msg = SPService.SavePlugins(siteEntity, ListWTPlugins);
                            site.UpdateStatus(EATConstants.Step_Config_SavePlugins, msg);

                            if (msg == null)
                            {
                                // Every occurrence of the reference URL text in the script is
                                // replaced by this site's URL, so the script points at the target.
                                // A null script becomes an empty string.
                                siteEntity.CysarexLoadJs = CommonScripts == null ? "" : CommonScripts.Replace(ReferenceUrl, url);

                                // Tracking off: three uninstall steps run in order, and the site's
                                // flag is cleared only when all three succeed.
                                if (!TrackEnabled)
                                {
                                    site.UpdateStatus(EATConstants.Step_Config_ValidCustomAction, null);

                                    msg = SPService.UninstallCysarex(siteEntity);
                                    site.UpdateStatus(msg);

                                    if (msg == null)
                                    {
                                        msg = SPService.UninstallCysarexCustomAction(siteEntity);
                                        site.UpdateStatus(msg);

                                        if (msg == null)
                                        {
                                            msg = SPService.UninstallCysarexAssetsList(siteEntity);
                                            site.UpdateStatus(msg);

                                            if (msg == null)
                                            {
                                                site.SiteEntity.TrackEnabled = false;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Tracking on: reads the stored custom action id from the site
                                    // and validates that action; the flag is set only when
                                    // validation returns null.
                                    var customActionId = SPService.GetSiteConfigValue(siteEntity,"wtCustomActionId");
                                    site.UpdateStatus(EATConstants.Step_Config_GetCustomActionId, null);

                                    msg = SPService.ValidateCysarexCustomAction(siteEntity, customActionId);
                                    site.UpdateStatus(EATConstants.Step_Config_ValidCustomAction, msg);

                                    if (msg == null)
                                    {
                                        site.SiteEntity.TrackEnabled = true;
                                    }

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {                    
                    Logger.ErrorFormat(EATConstants.LogContentTemplate, url, "SaveConfigs", ex);
                    // Any exception is recorded as a failure on the final step, so the site ends
                    // with an error message and not a half-finished step.
                    site.UpdateStatus(EATConstants.Step_Config_ValidCustomAction, JsonUtil.buildFailedError("Failed to save configurations", ex.Message));
                }
                finally
                {
                    // Runs on success, failure and exception alike. The site is finalized and
                    // released from InUse, and its configuration-loaded flag is reset.
                    site.FinalizeStatus();

                    siteEntity.InUse = false;
                    siteEntity.IsWAAConfigLoaded = false;
                }
                Logger.Info("SaveConfigs completed");
            }            
        }



        public override void Start()
        {
            // After the base start, the reference site is finalized if one was set; its steps came
            // from the Add methods, not from SaveConfigs.
            base.Start();
            if (this.ReferenceUrl != null)
            {
                base.GetSite(ReferenceUrl).FinalizeStatus();
            }
        }

        public override void End()
        {            
            base.End();
            // After base.End, the per-site results are appended to the user's log file and then
            // mailed.
            this.SPService.GetBatchMgr().SaveToFile(this);           
            this.SPService.GetBatchMgr().SendMail(this);
        }

        public override void Execute()
        {
            // Runs SaveConfigs once per site key, with at most ParallelMaxSaveConfig running at a
            // time. All runs share the lists and SPService, and each one updates only its own site
            // entry.
            Dictionary<String,BatchSiteEntity>.KeyCollection keyColl = this.DicBatchUpdateSite.Keys;

            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = SystemUtil.GetInstance().ParallelMaxSaveConfig;
            Parallel.ForEach(keyColl, parallelOptions, (url) =>
            {
                this.SaveConfigs(url);                
            });
        }
    
    }
}
