/*
 * Declares the operations a SharePoint tenant service offers for an admin user: signing in,
 * searching and paging site collections, reading and saving per-site config, user profile and
 * plugin settings, handling a custom action script block, and deploying, upgrading or removing the
 * app. Batch work and browser-driven steps are reached through the BatchManager and IWebSimulator
 * that the service returns. Copy returns another ISharePointService, so a caller can give a
 * separate instance to other work.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Pagination;
using EAT.Commons.Utilities;
using EAT.Business.Batch;
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.SharePoint.Client;

namespace EAT.Business.Service
{
    public interface ISharePointService
    {
        AdminUserEntity GetAdmin();

        TenantCollectionsEntity GetTenant();

        BatchManager GetBatchMgr();
        
        IWebSimulator GetWebSimulator();
        
        String GetRoute();

        ISharePointService Copy();

        /// <summary>
        /// Success comes back as the Boolean result and text comes back through the out parameter,
        /// which a caller must declare even when it ignores the text.
        /// </summary>
        Boolean Login(String url, String username, String password, out String message);

        void Logout();

        void LoadAppConfigs(String url);

        SiteEntity LoadAppConfigsWithJudgment(SiteEntity site);

        void ClearCache();

        /// <summary>
        /// The paged search methods return the Pagination type written with its full namespace.
        /// </summary>
        EAT.Commons.Pagination.Pagination SearchByCondition(String searchText,
            String waaIsInstalled,
            List<String> attributeList);

        EAT.Commons.Pagination.Pagination Search(String condition);

        EAT.Commons.Pagination.Pagination Search(int StartIndex);

        List<string> FilterByAppProperties(List<String> condition, List<String> urls);

        /// <summary>
        /// One call yields both a page of site collections and, through urlList, a list of URLs.
        /// </summary>
        EAT.Commons.Pagination.Pagination LoadSiteCollections(int index, out List<String> urlList);

        SiteEntity GetSiteEntity(String url);

        List<String> GetAppInstalledSites(List<string> urlList);

        /// <summary>
        /// The ClientContext is made and passed in by the caller, so its lifetime stays with the
        /// caller.
        /// </summary>
        Boolean GetAppStatus(ClientContext webContent, SiteEntity siteEntity);

        SiteEntity LoadSiteStatus(String url);

        SiteEntity RefreshSiteStatus(String url);

        ResultMsg SaveConfig(SiteEntity site, List<WTConfigEntity> listUpdate);

        ResultMsg SaveUserProfile(SiteEntity site, List<WTUserProfileEntity> listUpdate);

        ResultMsg SavePlugins(SiteEntity site, List<WTPluginsEntity> listUpdate);

        SiteEntity GetSiteWithDefaultConfig(SiteEntity site);

        List<WTBaseConfigEntity> GetWTConfigForProcess(SiteEntity site);

        List<WTBaseConfigEntity> GetWTPluginsForProcess(SiteEntity site);

        List<WTBaseConfigEntity> GetWTUserProfileForProcess(SiteEntity site);

        UserCustomAction GetUCAWithScriptBlock(SiteEntity site);

        ResultMsg ValidateCysarexCustomAction(SiteEntity site, Object wtCustomActionId);

        Object GetSiteConfigValue(SiteEntity site, String WTConfigKey);

        String GetScriptBlock(SiteEntity site, Object wtCustomActionId);

        void SaveScriptBlock(SiteEntity site, String scriptBlock);

        ResultMsg UninstallCysarex(SiteEntity site);

        ResultMsg UninstallCysarexCustomAction(SiteEntity site);

        ResultMsg UninstallCysarexAssetsList(SiteEntity site);

        UserPreference GetUserPreference();

        ResultMsg SetUserPreference(Boolean isReceive, String mailAddress, String appCatalogAddress);
        
        String GetAppCatalogAddress();

        String[] GetAuditLogFiles(String logFolder);

        SiteEntity LoadInstalledAppVersion(SiteEntity site);

        /// <summary>
        /// Both reload flags default to false; GetInstalledWAAVersion takes a nullable Boolean, so
        /// callers may also pass null.
        /// </summary>
        String GetUploadedAppVersion(Boolean reload = false);

        String GetInstalledWAAVersion(String url, Boolean? reload = false);

        void SaveVersionNumber(List<String> urls, String versionNumber);

        WAAConfig BuildWAAConfig(string url);

        String[] GetWAAPackages();

        String GetWAAPackagesDic();

        Boolean UploadToAppCatalog(String appFileName);

        ResultMsg UpdateVersionToConfig(SiteEntity site, string versionNumber);

        string LoadAppVersionFromConfig(SiteEntity site);

        void UpdateWTConfig(SiteEntity site, List<ConfigItem> configItems);

        void UpdateWTUserProfile(SiteEntity site, List<ConfigItem> userProfileConfig);

        void UpdateWTPlugins(SiteEntity site, List<ConfigItem> pluginsConfig);

        /// <summary>
        /// appName defaults to null for DeployApp and UpgradeApp. UpgradeApp and
        /// DeployAppForUpgrade report their outcome as a bool, while DeployApp and UndeployApp
        /// return nothing.
        /// </summary>
        void DeployApp(BatchSiteEntity bsite, string appName = null);

        void UndeployApp(BatchSiteEntity bsite);

        bool UpgradeApp(BatchSiteEntity bsite, string appName = null);
        
        bool DeployAppForUpgrade(BatchSiteEntity bsite);
    }
}
