/*
 * Holds one site collection's cached state: the WAA install check, instance id and version, the
 * WAA switches and three setting lists, the Cysarex script block, and which batch last claimed the
 * site. The WAA values are filled later and are grouped under the IsAppChecked and
 * IsWAAConfigLoaded flags. Clear resets only that WAA group, so identity and batch fields survive
 * it. ToVO gives a flat view for the UI that leaves out the lists and the script.
 */
using System;
using System.Collections.Generic;

namespace EAT.Commons.Entities
{
    /// <summary>
    /// 站点集合及其WAA状态、配置的缓存
    /// </summary>
    public class SiteEntity
    {
        private Guid _id;

        private string _url;

        private string _status;

        private bool _isAppChecked;

        private bool _isWAAInstalled;

        private string _wAAInstanceId;

        private string _wAAVersion;

        private bool _isWAAConfigLoaded;

        private bool _trackEnabled;

        private bool _userProfileCollectionEnabled;

        private bool _validDCSEnabled;

        private bool _hostedJSEnabled;

        private List<WTConfigEntity> _wTConfig;

        private List<WTPluginsEntity> _wTPlugins;

        private List<WTUserProfileEntity> _wTUserProfile;

        private string _cysarexLoadJs;

        /// <summary>
        /// RunSites in ExtendedBatchEntity writes BatchNo and sets InUse before each site and sets
        /// InUse back to false in its finally, so InUse is true only while a site is being
        /// processed.
        /// </summary>
        private string _batchNo;

        private bool _inUse;

        /// <summary>
        /// Only Url is set here; every other field starts at its type default (null or false) until
        /// a loader or a batch writes it.
        /// </summary>
        public SiteEntity(string url)
        {
            this.Url = url;
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// 是否已经检查过WAA的安装状态
        /// </summary>
        public bool IsAppChecked
        {
            get { return _isAppChecked; }
            set { _isAppChecked = value; }
        }

        public bool IsWAAInstalled
        {
            get { return _isWAAInstalled; }
            set { _isWAAInstalled = value; }
        }

        public string WAAInstanceId
        {
            get { return _wAAInstanceId; }
            set { _wAAInstanceId = value; }
        }

        public string WAAVersion
        {
            get { return _wAAVersion; }
            set { _wAAVersion = value; }
        }

        /// <summary>
        /// Clear resets this flag together with the four switches and the three lists below, so
        /// they behave as one group.
        /// </summary>
        public bool IsWAAConfigLoaded
        {
            get { return _isWAAConfigLoaded; }
            set { _isWAAConfigLoaded = value; }
        }

        public bool TrackEnabled
        {
            get { return _trackEnabled; }
            set { _trackEnabled = value; }
        }

        public bool UserProfileCollectionEnabled
        {
            get { return _userProfileCollectionEnabled; }
            set { _userProfileCollectionEnabled = value; }
        }

        public bool ValidDCSEnabled
        {
            get { return _validDCSEnabled; }
            set { _validDCSEnabled = value; }
        }

        public bool HostedJSEnabled
        {
            get { return _hostedJSEnabled; }
            set { _hostedJSEnabled = value; }
        }

        /// <summary>
        /// The three lists stay null until assigned and return to null in Clear, so null here means
        /// not read, which is different from an empty list.
        /// </summary>
        public List<WTConfigEntity> WTConfig
        {
            get { return _wTConfig; }
            set { _wTConfig = value; }
        }

        public List<WTPluginsEntity> WTPlugins
        {
            get { return _wTPlugins; }
            set { _wTPlugins = value; }
        }

        public List<WTUserProfileEntity> WTUserProfile
        {
            get { return _wTUserProfile; }
            set { _wTUserProfile = value; }
        }

        /// <summary>
        /// Cysarex用户自定义操作（UserCustomAction）的ScriptBlock
        /// </summary>
        public string CysarexLoadJs
        {
            get { return _cysarexLoadJs; }
            set { _cysarexLoadJs = value; }
        }

        public string BatchNo
        {
            get { return _batchNo; }
            set { _batchNo = value; }
        }

        /// <summary>
        /// 是否正在被批处理使用
        /// </summary>
        public bool InUse
        {
            get { return _inUse; }
            set { _inUse = value; }
        }

        /// <summary>
        /// 清除WAA的状态和配置，下次使用时重新从SharePoint读取
        /// </summary>
        public void Clear()
        {
            // Id, Url, Status, BatchNo and InUse are not touched, so clearing a site that a batch
            // is using does not release it from that batch.
            this.IsAppChecked = false;
            this.IsWAAInstalled = false;
            this.WAAInstanceId = null;
            this.WAAVersion = null;
            this.IsWAAConfigLoaded = false;
            this.TrackEnabled = false;
            this.UserProfileCollectionEnabled = false;
            this.ValidDCSEnabled = false;
            this.HostedJSEnabled = false;
            this.WTConfig = null;
            this.WTPlugins = null;
            this.WTUserProfile = null;
            this.CysarexLoadJs = null;
        }

        /// <summary>
        /// 转换成JSON
        /// </summary>
        public object ToVO()
        {
            // The anonymous object omits WAAInstanceId, the three lists and CysarexLoadJs; a new
            // property reaches the serialized view only if it is added here as well.
            return new
            {
                Id = this.Id,
                Url = this.Url,
                Status = this.Status,
                IsAppChecked = this.IsAppChecked,
                IsWAAInstalled = this.IsWAAInstalled,
                WAAVersion = this.WAAVersion,
                IsWAAConfigLoaded = this.IsWAAConfigLoaded,
                TrackEnabled = this.TrackEnabled,
                UserProfileCollectionEnabled = this.UserProfileCollectionEnabled,
                ValidDCSEnabled = this.ValidDCSEnabled,
                HostedJSEnabled = this.HostedJSEnabled,
                BatchNo = this.BatchNo,
                InUse = this.InUse
            };
        }
    }
}
