/*
 * Implements the route-independent part of ISharePointService for one signed-in admin. Site
 * entities are cached on that admin, one per URL. LoadSiteCollections fills the cache from the
 * tenant admin list and checks app status in parallel. Search methods then filter the cache into
 * _searchResult, which Page slices. LoadAppConfigs reads the three WT lists into a site and
 * derives its flags. The Save methods write items back and clear IsWAAConfigLoaded, so the next
 * reader reloads them. Subclasses supply credentials, version readers and the app life cycle.
 */
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using EAT.Commons.Pagination;
using EAT.Commons.Utilities;
using EAT.Business.Batch;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using Microsoft.SharePoint.Client;

namespace EAT.Business.Service
{
    /// <summary>
    /// What the two routes share: sign-in, the site collection cache, site status and the Cysarex configuration,
    /// all through the client object model. The app's life cycle, versions and the App Catalog differ per route.
    /// </summary>
    public abstract class SharePointService : ISharePointService
    {
        /// <summary>
        /// The logger is static and typed to the base class, so both routes log under the
        /// SharePointService name.
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(SharePointService));

        /// <summary>
        /// The list of the tenant admin site that holds one item per site collection (fields SiteUrl, SiteId).
        /// </summary>
        private const string SiteCollectionsList = "DO_NOT_DELETE_SPLIST_TENANTADMIN_AGGREGATED_SITECOLLECTIONS";

        /// <summary>
        /// Only UninstallCysarexAssetsList uses this list, and it deletes the whole list.
        /// </summary>
        private const string AssetsList = "CysarexAssets";

        /// <summary>
        /// GetSiteWithDefaultConfig reads this file from the AppConfigs_folder under the
        /// application base directory.
        /// </summary>
        private const string DefaultConfigFile = "WAAConfig.xml";

        private const string FieldTitle = "Title";

        private const string FieldValue = "Value";

        private const string FieldGroup = "Group";

        /// <summary>
        /// Title of the WTConfig item that stores the Guid of the site's script custom action.
        /// ValidateCysarexCustomAction writes it in group SharePoint, and FindCustomAction parses
        /// it.
        /// </summary>
        private const string WTCustomActionId = "wtCustomActionId";

        /// <summary>
        /// For this item, "Use Hosted JS" and "Enable User Profile Collection", LoadAppConfigs
        /// treats only the exact value "1" as enabled.
        /// </summary>
        private const string EnableTracking = "Enable Tracking";

        private const string UseHostedJS = "Use Hosted JS";

        private const string WAAVersionItem = "WAA Version";

        /// <summary>
        /// The DCS ID value counts as valid only when it matches EATConstants.dcsIDRegex.
        /// </summary>
        private const string DCSId = "DCS ID";

        private const string EnableUserProfileCollection = "Enable User Profile Collection";

        /// <summary>
        /// The signed-in admin holds the site cache and serves as the lock that guards it. Login
        /// replaces it.
        /// </summary>
        private AdminUserEntity _admin;

        private BatchManager _batchMgr;

        /// <summary>
        /// The sites of the last search, which Search(int) pages through; null for all cached sites.
        /// </summary>
        private List<SiteEntity> _searchResult;

        protected SharePointService(AdminUserEntity admin)
        {
            this.SetAdmin(admin);
        }

        private void SetAdmin(AdminUserEntity admin)
        {
            this._admin = admin;
            // A null admin leaves no batch manager. Every new admin gets a new BatchManager, so
            // batches are tied to the admin that started them.
            this._batchMgr = admin == null ? null : new BatchManager(admin);
        }

        public AdminUserEntity GetAdmin()
        {
            return _admin;
        }

        public TenantCollectionsEntity GetTenant()
        {
            // The tenant is looked up again on each call by the admin's AdminUrl; this class does
            // not hold it.
            return CacheManager.GetTenant(_admin.AdminUrl);
        }

        public BatchManager GetBatchMgr()
        {
            return _batchMgr;
        }

        public abstract IWebSimulator GetWebSimulator();

        public abstract String GetRoute();

        public ISharePointService Copy()
        {
            // The factory builds a separate service for the same admin. It starts with no search
            // result and, on the online route, no web simulator of its own.
            return SharePointServiceFactory.GetInstance().CreateService(_admin);
        }

        protected abstract ICredentials CreateCredentials(string userAccount, SecureString password);

        protected ClientContext CreateContext(string url)
        {
            ClientContext context = new ClientContext(url);
            // Every context signs in as the current admin with its stored password. The caller
            // owns the context and must dispose it.
            context.Credentials = CreateCredentials(_admin.UserAccount, _admin.PassWord);
            return context;
        }

        #region sign in

        /// <summary>
        /// Checks credentials with one real query, then swaps this service over to the signed-in
        /// admin. The context is built here rather than with CreateContext because _admin does not
        /// yet hold these credentials.
        /// </summary>
        public Boolean Login(String url, String username, String password, out String message)
        {
            message = null;
            SecureString securePassword = new SecureString();
            // A null password is treated as empty rather than failing before the sign-in attempt.
            foreach (char c in password ?? "")
            {
                securePassword.AppendChar(c);
            }
            try
            {
                using (ClientContext context = new ClientContext(url))
                {
                    context.Credentials = CreateCredentials(username, securePassword);
                    context.Load(context.Web);
                    context.ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, url, "Login", ex);
                message = ex.Message;
                return false;
            }
            // The url is used as the tenant key, so the login url is expected to be the tenant
            // admin site. The admin object comes from that tenant's cache, not from a new
            // instance.
            AdminUserEntity admin = CacheManager.GetTenant(url).GetAdminUser(username);
            admin.MoreInfo(url, securePassword).SetRoute(GetRoute());
            admin.Login();
            // SetAdmin comes last, so a failed login leaves the previous admin and batch manager
            // in place.
            this.SetAdmin(admin);
            return true;
        }

        public void Logout()
        {
            _admin.Logout();
        }

        #endregion

        #region site collections

        public SiteEntity GetSiteEntity(String url)
        {
            // The lock on _admin makes lookup-or-add atomic, so parallel callers such as
            // GetAppInstalledSites share a single SiteEntity per URL.
            lock (_admin)
            {
                SiteEntity site = _admin.GetSiteEntity(url);
                if (site == null)
                {
                    site = new SiteEntity(url);
                    _admin.AddSiteEntity(site);
                }
                return site;
            }
        }

        private List<SiteEntity> GetAllSites()
        {
            lock (_admin)
            {
                // A missing site list is reported as empty, so callers can count and page without
                // null checks.
                return _admin.GetSites() ?? new List<SiteEntity>();
            }
        }

        public void ClearCache()
        {
            // An empty message means the cache was cleared, so the stale search result is dropped.
            // Any other message is only logged, and the search result is kept.
            string message = _admin.ClearCache();
            if (string.IsNullOrEmpty(message))
            {
                _searchResult = null;
            }
            else
            {
                Logger.Info(message);
            }
        }

        /// <summary>
        /// Reads the next site collections from the tenant admin site, starting at index, into the cache,
        /// checks whether they have the app, and answers the page that starts at index.
        /// </summary>
        public Pagination LoadSiteCollections(int index, out List<String> urlList)
        {
            urlList = new List<string>();
            using (ClientContext context = CreateContext(_admin.AdminUrl))
            {
                // RowLimit counts from the start of the list, so the query asks for index plus the
                // limit and the first index rows are skipped. For example, index 100 with a limit
                // of 50 reads 150 rows and keeps rows 100 to 149.
                CamlQuery query = new CamlQuery { ViewXml = "<View><RowLimit>" + (index + EATConstants.SPQueryLimit) + "</RowLimit></View>" };
                ListItemCollection items = context.Web.Lists.GetByTitle(SiteCollectionsList).GetItems(query);
                context.Load(items);
                context.ExecuteQuery();
                foreach (ListItem item in items.Skip(index))
                {
                    SiteEntity site = GetSiteEntity((string)item["SiteUrl"]);
                    Guid siteId;
                    // A missing or unparseable SiteId leaves any Id the cached site already had.
                    if (Guid.TryParse(item["SiteId"] as string, out siteId))
                    {
                        site.Id = siteId;
                    }
                    urlList.Add(site.Url);
                }
            }
            // Only the sites read in this call are checked; sites already marked checked are
            // skipped inside LoadSiteStatus.
            GetAppInstalledSites(urlList);
            // The search is reset, so the page returned is taken from all cached sites.
            _searchResult = null;
            return Page(index);
        }

        private Pagination Page(int startIndex)
        {
            // Data holds at most PageSize entries from startIndex, and Total counts the whole
            // list. With a page size of 20, startIndex 40 over 45 sites gives 5 entries and Total
            // 45.
            List<SiteEntity> sites = _searchResult ?? GetAllSites();
            return new Pagination
            {
                Data = sites.Skip(startIndex).Take(EATConstants.PageSize).Select(s => s.ToVO()).ToList(),
                StartIndex = startIndex,
                PageSize = EATConstants.PageSize,
                Total = sites.Count
            };
        }

        public Pagination Search(int StartIndex)
        {
            // Null, not an empty page, tells the caller that nothing has been loaded yet.
            if (GetAllSites().Count == 0)
            {
                return null;
            }
            return Page(StartIndex);
        }

        public Pagination Search(String condition)
        {
            return SearchByCondition(condition, null, null);
        }

        public Pagination SearchByCondition(String searchText, String waaIsInstalled, List<String> attributeList)
        {
            IEnumerable<SiteEntity> sites = GetAllSites();
            if (!string.IsNullOrEmpty(searchText))
            {
                // The search text is trimmed and matched as a case-insensitive substring of the
                // URL.
                sites = sites.Where(s => s.Url.IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            }
            bool installed;
            // The installed filter applies only when the text parses as a boolean ("true" or
            // "false" in any case). Null or any other text means no filter.
            if (bool.TryParse(waaIsInstalled, out installed))
            {
                sites = sites.Where(s => s.IsWAAInstalled == installed);
            }
            if (attributeList != null)
            {
                // A site must satisfy every listed attribute; an empty list excludes nothing, and
                // an unknown name excludes every site.
                sites = sites.Where(s => attributeList.All(a => HasAttribute(s, a)));
            }
            // The filtered list is materialized and kept, so later Search(int) calls page through
            // this result.
            _searchResult = sites.ToList();
            return Page(0);
        }

        public List<string> FilterByAppProperties(List<String> condition, List<String> urls)
        {
            // A null condition keeps every URL. GetSiteEntity adds any URL not yet cached to the
            // cache.
            return urls.Where(url => condition == null || condition.All(c => HasAttribute(GetSiteEntity(url), c))).ToList();
        }

        private static bool HasAttribute(SiteEntity site, string attribute)
        {
            switch (attribute)
            {
                case "IsWAAInstalled": return site.IsWAAInstalled;
                case "TrackEnabled": return site.TrackEnabled;
                case "UserProfileCollectionEnabled": return site.UserProfileCollectionEnabled;
                case "ValidDCSEnabled": return site.ValidDCSEnabled;
                case "HostedJSEnabled": return site.HostedJSEnabled;
                // Unrecognized attribute names count as not satisfied.
                default: return false;
            }
        }

        #endregion

        #region site status

        public List<String> GetAppInstalledSites(List<string> urlList)
        {
            ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = SystemUtil.GetInstance().ParallelMaxLoadSites };
            // The degree of parallelism comes from SystemUtil. A failing site is logged inside
            // CheckAppStatus and does not stop the other sites.
            Parallel.ForEach(urlList, parallelOptions, url => LoadSiteStatus(url));
            // The result keeps the input order and lists only URLs whose cached status says the
            // app is installed; sites whose check failed keep their earlier value.
            return urlList.Where(url => GetSiteEntity(url).IsWAAInstalled).ToList();
        }

        /// <summary>
        /// The site has the app when one of its web's app instances has a title of EATConstants.AppNames.
        /// </summary>
        public Boolean GetAppStatus(ClientContext webContent, SiteEntity siteEntity)
        {
            // The app instances and the site Id are fetched in one ExecuteQuery. Failures
            // propagate to the caller.
            ClientObjectList<AppInstance> appInstances = AppCatalog.GetAppInstances(webContent, webContent.Web);
            Site site = webContent.Site;
            webContent.Load(appInstances);
            webContent.Load(site, s => s.Id);
            webContent.ExecuteQuery();

            // The first instance whose title is one of EATConstants.AppNames counts as the app.
            AppInstance waa = appInstances.FirstOrDefault(a => EATConstants.AppNames.Contains(a.Title));
            siteEntity.Id = site.Id;
            siteEntity.IsWAAInstalled = waa != null;
            siteEntity.WAAInstanceId = waa == null ? null : waa.Id.ToString();
            // The site is marked checked even when the app is absent, so LoadSiteStatus won't
            // query it again.
            siteEntity.IsAppChecked = true;
            return siteEntity.IsWAAInstalled;
        }

        private void CheckAppStatus(SiteEntity site)
        {
            try
            {
                using (ClientContext context = CreateContext(site.Url))
                {
                    GetAppStatus(context, site);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged. Because IsAppChecked is set only after a successful
                // query, a site reached through LoadSiteStatus is retried on the next load.
                Logger.ErrorFormat(EATConstants.LogContentTemplate, site.Url, "CheckAppStatus", ex);
            }
        }

        public SiteEntity LoadSiteStatus(String url)
        {
            SiteEntity site = GetSiteEntity(url);
            if (!site.IsAppChecked)
            {
                CheckAppStatus(site);
            }
            return site;
        }

        public SiteEntity RefreshSiteStatus(String url)
        {
            SiteEntity site = GetSiteEntity(url);
            // Clear runs first so the check always reaches the server, whatever the cached status
            // was.
            site.Clear();
            CheckAppStatus(site);
            return site;
        }

        public SiteEntity LoadInstalledAppVersion(SiteEntity site)
        {
            // The version is read once per installed site and then served from the entity. A site
            // without the app keeps its current value.
            if (site.IsWAAInstalled && string.IsNullOrEmpty(site.WAAVersion))
            {
                site.WAAVersion = ReadInstalledVersion(site);
            }
            return site;
        }

        /// <summary>
        /// Reads the version of the app installed on the site.
        /// </summary>
        protected abstract string ReadInstalledVersion(SiteEntity site);

        public String GetInstalledWAAVersion(String url, Boolean? reload = false)
        {
            SiteEntity site = LoadSiteStatus(url);
            // Only an explicit true forces a reload; null and false both use the cached version.
            if (reload == true)
            {
                site.WAAVersion = null;
            }
            return LoadInstalledAppVersion(site).WAAVersion;
        }

        public String GetUploadedAppVersion(Boolean reload = false)
        {
            TenantCollectionsEntity tenant = GetTenant();
            // The uploaded version is cached on the tenant, so it is read again only on request or
            // when empty.
            if (reload || string.IsNullOrEmpty(tenant.WAAVersion))
            {
                tenant.WAAVersion = ReadUploadedVersion();
            }
            return tenant.WAAVersion;
        }

        /// <summary>
        /// Reads the version of the app package uploaded to the App Catalog.
        /// </summary>
        protected abstract string ReadUploadedVersion();

        #endregion

        #region configuration

        public void LoadAppConfigs(String url)
        {
            LoadAppConfigs(GetSiteEntity(url));
        }

        private void LoadAppConfigs(SiteEntity site, bool rethrow = false)
        {
            try
            {
                using (ClientContext context = CreateContext(site.Url))
                {
                    // LoadItems only queues each list, so the three reads go to the server in the
                    // single ExecuteQuery that follows.
                    ListItemCollection config = LoadItems(context, EATConstants.WTConfig);
                    ListItemCollection plugins = LoadItems(context, EATConstants.WTPlugins);
                    ListItemCollection userProfile = LoadItems(context, EATConstants.WTUserProfile);
                    context.ExecuteQuery();
                    site.WTConfig = ToEntities<WTConfigEntity>(config);
                    site.WTPlugins = ToEntities<WTPluginsEntity>(plugins);
                    site.WTUserProfile = ToEntities<WTUserProfileEntity>(userProfile);
                }
                site.TrackEnabled = ValueOf(site.WTConfig, EnableTracking) == "1";
                site.HostedJSEnabled = ValueOf(site.WTConfig, UseHostedJS) == "1";
                site.UserProfileCollectionEnabled = ValueOf(site.WTUserProfile, EnableUserProfileCollection) == "1";
                // A missing DCS ID becomes an empty string, so the regex decides instead of a null
                // failing.
                site.ValidDCSEnabled = Regex.IsMatch(ValueOf(site.WTPlugins, DCSId) ?? "", EATConstants.dcsIDRegex);
                // The script is fetched in a separate context, using the custom action id stored
                // in WTConfig.
                site.CysarexLoadJs = GetScriptBlock(site, ValueOf(site.WTConfig, WTCustomActionId));
                // This flag is set only after every step succeeds, so a failure leaves it
                // unchanged and a later reader tries again.
                site.IsWAAConfigLoaded = true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, site.Url, "LoadAppConfigs", ex);
                // The public overload swallows errors. ForProcess and BuildWAAConfig pass true so
                // they fail rather than use stale lists.
                if (rethrow) throw;
            }
        }

        public SiteEntity LoadAppConfigsWithJudgment(SiteEntity site)
        {
            // Configuration is read only for sites with the app that have not loaded it yet.
            // Errors are logged, not thrown.
            if (site.IsWAAInstalled && !site.IsWAAConfigLoaded)
            {
                LoadAppConfigs(site);
            }
            return site;
        }

        private static ListItemCollection LoadItems(ClientContext context, string listTitle)
        {
            // The collection is only registered here; it is empty until the caller runs
            // ExecuteQuery on the same context.
            ListItemCollection items = context.Web.Lists.GetByTitle(listTitle).GetItems(CamlQuery.CreateAllItemsQuery());
            context.Load(items);
            return items;
        }

        private static List<T> ToEntities<T>(IEnumerable<ListItem> items) where T : WTBaseConfigEntity, new()
        {
            return items.Select(item =>
            {
                // Title and Group become null when the field is missing or not a string; the value
                // goes through SetValue.
                T entity = new T { Id = item.Id, Title = item[FieldTitle] as string, Group = item[FieldGroup] as string };
                entity.SetValue(item[FieldValue] as string);
                return entity;
            }).ToList();
        }

        private static List<T> ToEntities<T>(List<ConfigItem> items) where T : WTBaseConfigEntity, new()
        {
            return items.Select(item =>
            {
                // These entities come from the configuration file and carry no list item Id.
                T entity = new T { Title = item.Title, Group = item.Group };
                entity.SetValue(item.Value);
                return entity;
            }).ToList();
        }

        private static List<ConfigItem> ToConfigItems<T>(List<T> entities) where T : WTBaseConfigEntity
        {
            // A null list yields no items.
            return (entities ?? new List<T>()).Select(e => new ConfigItem { Title = e.Title, Value = e.GetValue(), Group = e.Group }).ToList();
        }

        private static string ValueOf<T>(List<T> entities, string title) where T : WTBaseConfigEntity
        {
            // This returns the value of the first entity with an exactly equal title, or null when
            // the list is null or holds no such title.
            T entity = entities == null ? null : entities.FirstOrDefault(e => e.Title == title);
            return entity == null ? null : entity.GetValue();
        }

        /// <summary>
        /// Writes the items into the site's list by title: an item that the list lacks is added.
        /// </summary>
        private ResultMsg SaveItems<T>(SiteEntity site, string listTitle, List<T> listUpdate) where T : WTBaseConfigEntity
        {
            // A null list means there is nothing to save: no server call and no error.
            if (listUpdate == null)
            {
                return null;
            }
            try
            {
                using (ClientContext context = CreateContext(site.Url))
                {
                    List list = context.Web.Lists.GetByTitle(listTitle);
                    ListItemCollection items = list.GetItems(CamlQuery.CreateAllItemsQuery());
                    context.Load(items);
                    context.ExecuteQuery();
                    foreach (T entity in listUpdate)
                    {
                        // Items are matched by exact title. Existing items keep their group and
                        // only their value is overwritten.
                        ListItem item = items.FirstOrDefault(i => (string)i[FieldTitle] == entity.Title);
                        if (item == null)
                        {
                            item = list.AddItem(new ListItemCreationInformation());
                            item[FieldTitle] = entity.Title;
                            item[FieldGroup] = entity.Group;
                        }
                        item[FieldValue] = entity.GetValue();
                        item.Update();
                    }
                    // All adds and updates go to the server in one round trip.
                    context.ExecuteQuery();
                }
                // Only the server lists change here, so the loaded flag is cleared and the next
                // loader reads the saved values.
                site.IsWAAConfigLoaded = false;
                return null;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, site.Url, "Save " + listTitle, ex);
                // Errors come back as a failed ResultMsg; null means success.
                return JsonUtil.buildFailedError("Failed to save " + listTitle, ex.Message);
            }
        }

        public ResultMsg SaveConfig(SiteEntity site, List<WTConfigEntity> listUpdate)
        {
            return SaveItems(site, EATConstants.WTConfig, listUpdate);
        }

        public ResultMsg SaveUserProfile(SiteEntity site, List<WTUserProfileEntity> listUpdate)
        {
            return SaveItems(site, EATConstants.WTUserProfile, listUpdate);
        }

        public ResultMsg SavePlugins(SiteEntity site, List<WTPluginsEntity> listUpdate)
        {
            return SaveItems(site, EATConstants.WTPlugins, listUpdate);
        }

        public SiteEntity GetSiteWithDefaultConfig(SiteEntity site)
        {
            // The file is read and deserialized on every call.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EATConstants.AppConfigs_folder, DefaultConfigFile);
            WAAConfig config;
            using (XmlReader reader = XmlReader.Create(file))
            {
                config = (WAAConfig)new XmlSerializer(typeof(WAAConfig)).Deserialize(reader);
            }
            // A new entity is built instead of one from GetSiteEntity, so the defaults never enter
            // the site cache; it carries only the URL and the three lists.
            SiteEntity defaultSite = new SiteEntity(site.Url);
            defaultSite.WTConfig = ToEntities<WTConfigEntity>(config.WTConfig);
            defaultSite.WTPlugins = ToEntities<WTPluginsEntity>(config.WTPlugins);
            defaultSite.WTUserProfile = ToEntities<WTUserProfileEntity>(config.WTUserProfile);
            return defaultSite;
        }

        /// <summary>
        /// The items that a batch copies from its reference site: those of the site itself (group SharePoint) stay out.
        /// </summary>
        private List<WTBaseConfigEntity> ForProcess<T>(SiteEntity site, Func<SiteEntity, List<T>> items) where T : WTBaseConfigEntity
        {
            if (!site.IsWAAConfigLoaded)
            {
                // Loading here rethrows, so a batch stops instead of copying from lists that did
                // not load.
                LoadAppConfigs(site, true);
            }
            // Items in group SharePoint are dropped, such as the custom action id and the
            // installed version, so they are not copied to other sites. A null list yields an
            // empty one.
            return (items(site) ?? new List<T>()).Where(i => i.Group != EATConstants.ConfigGroup_SharePoint).Cast<WTBaseConfigEntity>().ToList();
        }

        public List<WTBaseConfigEntity> GetWTConfigForProcess(SiteEntity site)
        {
            return ForProcess(site, s => s.WTConfig);
        }

        public List<WTBaseConfigEntity> GetWTPluginsForProcess(SiteEntity site)
        {
            return ForProcess(site, s => s.WTPlugins);
        }

        public List<WTBaseConfigEntity> GetWTUserProfileForProcess(SiteEntity site)
        {
            return ForProcess(site, s => s.WTUserProfile);
        }

        public Object GetSiteConfigValue(SiteEntity site, String WTConfigKey)
        {
            // Reads the live WTConfig list on each call, bypassing the site's cached lists.
            using (ClientContext context = CreateContext(site.Url))
            {
                ListItemCollection items = LoadItems(context, EATConstants.WTConfig);
                context.ExecuteQuery();
                ListItem item = items.FirstOrDefault(i => (string)i[FieldTitle] == WTConfigKey);
                // Returns the raw Value field, or null when no item has this title.
                return item == null ? null : item[FieldValue];
            }
        }

        /// <summary>
        /// The site collection's user custom action whose id is wtCustomActionId, or null.
        /// </summary>
        private static UserCustomAction FindCustomAction(ClientContext context, Object wtCustomActionId)
        {
            Guid id;
            // An id that is null or not a Guid returns null without a server call.
            if (!Guid.TryParse(wtCustomActionId as string, out id))
            {
                return null;
            }
            UserCustomActionCollection actions = context.Site.UserCustomActions;
            context.Load(actions);
            context.ExecuteQuery();
            return actions.FirstOrDefault(a => a.Id == id);
        }

        public UserCustomAction GetUCAWithScriptBlock(SiteEntity site)
        {
            using (ClientContext context = CreateContext(site.Url))
            {
                // The id is read from the server through its own context, then looked up in this
                // one.
                return FindCustomAction(context, GetSiteConfigValue(site, WTCustomActionId));
            }
        }

        public String GetScriptBlock(SiteEntity site, Object wtCustomActionId)
        {
            using (ClientContext context = CreateContext(site.Url))
            {
                UserCustomAction action = FindCustomAction(context, wtCustomActionId);
                return action == null ? null : action.ScriptBlock;
            }
        }

        /// <summary>
        /// Makes the site's Cysarex user custom action carry site.CysarexLoadJs: creates it (and records its id
        /// as wtCustomActionId) when the id names none, updates its script when it differs.
        /// </summary>
        public ResultMsg ValidateCysarexCustomAction(SiteEntity site, Object wtCustomActionId)
        {
            // An empty script is rejected before any server call.
            if (string.IsNullOrEmpty(site.CysarexLoadJs))
            {
                return JsonUtil.buildFailedError("Validate Cysarex custom action", "The Cysarex load script is empty.");
            }
            try
            {
                using (ClientContext context = CreateContext(site.Url))
                {
                    UserCustomAction action = FindCustomAction(context, wtCustomActionId);
                    if (action == null)
                    {
                        // With no action found, a ScriptLink action is created at sequence 1000
                        // and saved. Its id is then read and stored in WTConfig in group
                        // SharePoint.
                        action = context.Site.UserCustomActions.Add();
                        action.Location = "ScriptLink";
                        action.Sequence = 1000;
                        action.ScriptBlock = site.CysarexLoadJs;
                        action.Update();
                        context.ExecuteQuery();
                        // The result of saving the id becomes the result of the whole call.
                        return SaveConfig(site, new List<WTConfigEntity> { new WTConfigEntity { Title = WTCustomActionId, Group = EATConstants.ConfigGroup_SharePoint, WTConfigValue = action.Id.ToString() } });
                    }
                    // An existing action is rewritten only when its script differs.
                    if (action.ScriptBlock != site.CysarexLoadJs)
                    {
                        action.ScriptBlock = site.CysarexLoadJs;
                        action.Update();
                        context.ExecuteQuery();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, site.Url, "ValidateCysarexCustomAction", ex);
                return JsonUtil.buildFailedError("Validate Cysarex custom action", ex.Message);
            }
        }

        public void SaveScriptBlock(SiteEntity site, String scriptBlock)
        {
            site.CysarexLoadJs = scriptBlock;
            // The in-memory script is set first, since validation uploads site.CysarexLoadJs;
            // failure then throws.
            ThrowOnFailure(ValidateCysarexCustomAction(site, GetSiteConfigValue(site, WTCustomActionId)));
        }

        /// <summary>
        /// Turns tracking off: "Enable Tracking" becomes 0.
        /// </summary>
        public ResultMsg UninstallCysarex(SiteEntity site)
        {
            // Only the Enable Tracking value is written. The in-memory flag follows only when the
            // save succeeds.
            ResultMsg msg = SaveConfig(site, new List<WTConfigEntity> { new WTConfigEntity { Title = EnableTracking, Group = EATConstants.ConfigGroup_General, WTConfigValue = "0" } });
            if (msg == null)
            {
                site.TrackEnabled = false;
            }
            return msg;
        }

        public ResultMsg UninstallCysarexCustomAction(SiteEntity site)
        {
            try
            {
                using (ClientContext context = CreateContext(site.Url))
                {
                    UserCustomAction action = FindCustomAction(context, GetSiteConfigValue(site, WTCustomActionId));
                    if (action == null)
                    {
                        // A missing action gives a warning, not a failure, and nothing is deleted.
                        return JsonUtil.buildWarnInfo("Uninstall Cysarex custom action", "No Cysarex custom action was found on the site.");
                    }
                    action.DeleteObject();
                    context.ExecuteQuery();
                    // The script is cleared in memory only after the server delete succeeds.
                    site.CysarexLoadJs = null;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, site.Url, "UninstallCysarexCustomAction", ex);
                return JsonUtil.buildFailedError("Uninstall Cysarex custom action", ex.Message);
            }
        }

        public ResultMsg UninstallCysarexAssetsList(SiteEntity site)
        {
            try
            {
                using (ClientContext context = CreateContext(site.Url))
                {
                    // The whole list is deleted, and a missing list reaches the catch as a
                    // failure.
                    context.Web.Lists.GetByTitle(AssetsList).DeleteObject();
                    context.ExecuteQuery();
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, site.Url, "UninstallCysarexAssetsList", ex);
                return JsonUtil.buildFailedError("Uninstall Cysarex assets list", ex.Message);
            }
        }

        public WAAConfig BuildWAAConfig(string url)
        {
            SiteEntity site = GetSiteEntity(url);
            // A fresh load with rethrow, so the exported configuration reflects the server. Unlike
            // ForProcess, it keeps every group.
            LoadAppConfigs(site, true);
            return new WAAConfig
            {
                Url = url,
                WTConfig = ToConfigItems(site.WTConfig),
                WTUserProfile = ToConfigItems(site.WTUserProfile),
                WTPlugins = ToConfigItems(site.WTPlugins)
            };
        }

        private static void ThrowOnFailure(ResultMsg msg)
        {
            if (msg != null)
            {
                // A failed ResultMsg becomes an InvalidOperationException carrying its MsgContent;
                // null passes silently.
                throw new InvalidOperationException(msg.MsgContent);
            }
        }

        public void UpdateWTConfig(SiteEntity site, List<ConfigItem> configItems)
        {
            // The Update methods convert the items, save them by title and throw on failure
            // instead of returning a message.
            ThrowOnFailure(SaveConfig(site, ToEntities<WTConfigEntity>(configItems)));
        }

        public void UpdateWTUserProfile(SiteEntity site, List<ConfigItem> userProfileConfig)
        {
            ThrowOnFailure(SaveUserProfile(site, ToEntities<WTUserProfileEntity>(userProfileConfig)));
        }

        public void UpdateWTPlugins(SiteEntity site, List<ConfigItem> pluginsConfig)
        {
            ThrowOnFailure(SavePlugins(site, ToEntities<WTPluginsEntity>(pluginsConfig)));
        }

        public ResultMsg UpdateVersionToConfig(SiteEntity site, string versionNumber)
        {
            ResultMsg msg = SaveConfig(site, new List<WTConfigEntity> { new WTConfigEntity { Title = WAAVersionItem, Group = EATConstants.ConfigGroup_SharePoint, WTConfigValue = versionNumber } });
            if (msg == null)
            {
                // The in-memory version changes only when the save succeeded.
                site.WAAVersion = versionNumber;
            }
            return msg;
        }

        public string LoadAppVersionFromConfig(SiteEntity site)
        {
            // A fresh read; a value that is not a string comes back as null.
            return GetSiteConfigValue(site, WAAVersionItem) as string;
        }

        public void SaveVersionNumber(List<String> urls, String versionNumber)
        {
            foreach (string url in urls)
            {
                // Each URL is saved separately, and a failure is logged without stopping the rest.
                ResultMsg msg = UpdateVersionToConfig(GetSiteEntity(url), versionNumber);
                if (msg != null)
                {
                    Logger.ErrorFormat(EATConstants.LogContentTemplate, url, "SaveVersionNumber", msg.MsgContent);
                }
            }
        }

        #endregion

        #region preference, logs and packages

        public UserPreference GetUserPreference()
        {
            return _admin.UserPreference;
        }

        public ResultMsg SetUserPreference(Boolean isReceive, String mailAddress, String appCatalogAddress)
        {
            _admin.writePreference(isReceive, mailAddress);
            // The App Catalog address changes only when one is given; the preference is always
            // written first.
            if (!string.IsNullOrEmpty(appCatalogAddress))
            {
                GetTenant().SetAppCatalogAddress(appCatalogAddress);
            }
            // A success message is returned whenever writePreference does not throw.
            return JsonUtil.buildSuccessInfo("Save Preference", "Save preference successfully.");
        }

        public String GetAppCatalogAddress()
        {
            return GetTenant().GetAppCatalogAddress(GetRoute());
        }

        public String[] GetAuditLogFiles(String logFolder)
        {
            // A missing folder yields an empty list, not an exception.
            return Directory.Exists(logFolder) ? Directory.GetFiles(logFolder) : new string[0];
        }

        public String GetWAAPackagesDic()
        {
            return SystemUtil.GetInstance().GetWAAPackagesDic(_admin.AdminUrl);
        }

        public String[] GetWAAPackages()
        {
            // Only file names are returned, sorted. A missing packages folder throws from
            // Directory.GetFiles.
            return Directory.GetFiles(GetWAAPackagesDic(), "*.app").Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        #endregion

        #region app life cycle

        /// <summary>
        /// These life-cycle members are route-specific; each subclass supplies them.
        /// </summary>
        public abstract Boolean UploadToAppCatalog(String appFileName);

        public abstract void DeployApp(BatchSiteEntity bsite, string appName = null);

        public abstract void UndeployApp(BatchSiteEntity bsite);

        public abstract bool UpgradeApp(BatchSiteEntity bsite, string appName = null);

        public abstract bool DeployAppForUpgrade(BatchSiteEntity bsite);

        #endregion
    }
}
