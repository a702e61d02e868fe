/*
 * Serves the JSON endpoints of an admin tool that signs in to a SharePoint tenant, lists and
 * searches site collections, edits their configuration and runs batch jobs such as deploy,
 * undeploy, upgrade and version loading. A successful Login puts three per-user objects into
 * session state: the service used for all SharePoint calls, an audit manager, and the batch
 * manager taken from that service. Every action other than Index, getVersion and Login first
 * checks that the service is still in session; if it is not, the action sends a timeout reply, and
 * the three void actions that stream files throw instead. Listing results go through
 * LoadAppByUrls, which queues background batches for sites whose app config is not loaded yet, and
 * the client then reads batch state through the batch actions. App packages, batch logs and audit
 * logs live in server directories, and client-supplied names pass IsPlainFileName before they are
 * joined to those directories.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;

using System.Xml;
using System.Xml.Serialization;

using EAT.Business.Batch;
using EAT.Business.Service;
using EAT.Commons.Constants;
using EAT.Commons.Entities;

using EAT.Commons.Pagination;
using EAT.Commons.Utilities;

using log4net;

namespace EAT.Presentation.Controllers
{
    /// <summary>
    /// Keeps no per-user data in instance fields; each request reads the service, audit manager and
    /// batch manager back from its own session through the properties below.
    /// </summary>
    public class DefaultController : BaseController
    {
        /// <summary>
        /// Log the debug and run time information.
        /// </summary>
        private readonly static ILog Logger = LogManager.GetLogger(typeof(DefaultController));

        /// <summary>
        /// Created only in the successful branch of Login and bound to the tenant URL, the account
        /// and the client address; actions reach it after the SPService check because both are set
        /// in that same branch.
        /// </summary>
        private AuditManager Audit
        {
            get { return Session["audit"] as AuditManager; }
            set { Session["audit"] = value; }
        }

        /// <summary>
        /// The SharePoint service instance
        /// </summary>
        private ISharePointService SPService
        {
            // Null in a new, cleared or expired session, and reset to null after a failed login;
            // the actions test this value to decide on the timeout reply.
            get { return Session["service"] as ISharePointService; }
            set { Session["Service"] = value; }
        }

        /// <summary>
        /// Handed out by the logged-in service and replaced at each successful login; it validates
        /// site status and creates, finds, queues and removes this user's batch jobs.
        /// </summary>
        private BatchManager BatchMgr
        {
            get { return Session["BatchMgr"] as BatchManager; }
            set { Session["BatchMgr"] = value; }
        }

        /// <summary>
        /// Index page.
        /// </summary>
        /// <returns>The index view</returns>
        public ActionResult Index()
        {
            string route = ConfigurationManager.AppSettings["Route"];
            // A missing Route setting becomes "Both" before the Trim below, so Trim never runs on
            // null. A blank or whitespace value also becomes "Both". Any other value is passed on
            // untrimmed, so " X " keeps its spaces.
            route = route == null ? "Both" : route;
            //Transfer the value to browser.
            TempData["route"] = string.IsNullOrEmpty(route.Trim()) ? "Both" : route;
            return View("Index");
        }

        /// <summary>
        /// Get the version of the API
        /// </summary>
        /// <returns>The version string.</returns>
        [HttpGet, ActionName("getVersion")]
        public JsonResult getVersion()
        {
            // Reads the version of the assembly that contains this controller, so the reply
            // changes only when that assembly is built with a new version number.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return Json(JsonUtil.ToJson("version", version), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Login system.
        /// </summary>
        /// <param name="url">SharePoint service URL</param>
        /// <param name="username">Account name</param>
        /// <param name="password">Password</param>
        /// <returns>The login result json</returns>
        [ActionName("Login"), HttpPost]
        public JsonResult Login(string url, string username, string password, string route)
        {
            Logger.InfoFormat("{0} from {1} try to login system.", username, url);

            // ServicePointManager is static state, so these protocol flags apply to the whole
            // application domain and not only to this request; they are set before the login below
            // opens any connection.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            //Truncate
            url = StringUtil.TruncateDomain(url);

            AdminUserEntity adminEntity;
            // A session that already holds a signed-in admin can be reused only by the same URL
            // and account. For example, a second tab in the same browser session that signs in to
            // another tenant gets the session error. The same user signing in again falls through
            // and replaces the service.
            if (SPService != null && SPService.GetAdmin() != null)
            {
                //Judge there is a user logged in. If yes, return error info. 
                adminEntity = SPService.GetAdmin();
                // The comparison uses the URL after TruncateDomain, which is the same form that is
                // later passed to Login and to the audit manager.
                if (adminEntity.AdminUrl != url || adminEntity.UserAccount != username)
                {
                    return Json(JsonUtil.buildFailedError("Session Issue", "The session is being used, please close browser and re-login."), JsonRequestBehavior.AllowGet);
                }
            }
            // A new service from the factory replaces any earlier one before the login attempt;
            // the factory picks its type from the route value the client sends.
            SPService = SharePointServiceFactory.GetInstance().CreateService(route);
            string reason = "";
            // Login reports failure through its return value and the out reason; the else branch
            // sends that reason text to the client unchanged.
            if (SPService.Login(url, username, password, out reason))
            {
                Logger.InfoFormat("{0} from {1} login system successfully.", username, url);
                // The audit manager has to exist before the Log call below. Actions that use Audit
                // or BatchMgr after the SPService check depend on this branch having run.
                Audit = new TenantAuditManager(url, username, Request.UserHostAddress);
                BatchMgr = SPService.GetBatchMgr();
                Audit.Log("Login in");
                return Json(JsonUtil.buildSuccessInfo("Connection to server", "Welcome to Cysarex SharePoint Tag Administrator."), JsonRequestBehavior.AllowGet);
            }
            else
            {
                // Setting the service to null makes the next request get the timeout reply, so a
                // failed attempt never leaves a session half signed in.
                SPService = null;
                Logger.InfoFormat("{0} from {1} login system failed.", username, url);
                return Json(JsonUtil.buildFailedError("Connection to server", reason), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Logout system.
        /// </summary>
        /// <returns>The logout result json</returns>
        [ActionName("Logout"), HttpPost]
        public JsonResult Logout()
        {
            Logger.InfoFormat("Logout system.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // The logout and the audit entry come before Session.Clear, because clearing the
            // session removes the service, the audit manager and the batch manager all at once.
            SPService.Logout();
            Audit.Log("Log out");
            //Clear the session object.
            Session.Clear();
            Logger.InfoFormat("Logout system successfully.");
            return Json(JsonUtil.buildSuccessInfo("Logout", "Logout system successfully."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Refresh the site collection status information cached in session.
        /// </summary>
        [ActionName("ClearCache"), HttpPost]
        public JsonResult ClearCache()
        {
            Logger.InfoFormat("Clear cache.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // Asks the service to drop its cached site collection status; the audit entry is
            // written only after that call returns.
            SPService.ClearCache();
            Audit.Log("Clear cache");
            Logger.InfoFormat("Clear cache successfully.");
            return Json(JsonUtil.buildSuccessInfo("ClearCache", "Clear cache successfully."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Load the site collections start from some index.
        /// </summary>
        /// <param name="index">The start index</param>
        /// <returns>The site collection list</returns>
        [HttpPost, ActionName("LoadSites")]
        public JsonResult LoadSites(int index)
        {
            Logger.InfoFormat("Begin to load site collections start from index {0}.", index);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            List<string> urlList = new List<string>();
            Pagination pagination = SPService.LoadSiteCollections(index, out urlList);
            // LoadAppByUrls queues app loading for the sites on this page before the page is
            // returned, so the client can show the list while the batches run.
            LoadAppByUrls(pagination);
            Logger.InfoFormat("LoadSites completed.");
            return Json(pagination, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Search site collection by contion 
        /// </summary>
        [ActionName("SearchByCondition"), HttpPost]
        public JsonResult SearchByCondition(string searchText, string waaIsInstalled, List<string> attributeList)
        {
            Logger.InfoFormat("Begin to search site collections by text: {0}, and WAA is installed: {1}.", searchText, waaIsInstalled);
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // Follows the same path as LoadSites: the service returns one page of matches, and
            // LoadAppByUrls queues loading for those whose IsWAAInstalled is true and
            // IsWAAConfigLoaded is false.
            Pagination pagination = SPService.SearchByCondition(searchText, waaIsInstalled, attributeList);
            LoadAppByUrls(pagination);
            Logger.InfoFormat("SearchByCondition completed.");
            return Json(pagination, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Search site collection accroding to the searchText.
        /// </summary>
        /// <param name="condition">Search text</param>
        /// <returns>Object filled with current page index and site collection details</returns>
        [ActionName("Search"), HttpPost]
        public JsonResult Search(string condition)
        {
            Logger.InfoFormat("Begin to search site collections by text: {0}.", condition);
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // Runs a plain text search in the service and handles the returned page the same way
            // as SearchByCondition, including the queued app loads.
            Pagination pagination = SPService.Search(condition);
            LoadAppByUrls(pagination);
            Logger.InfoFormat("Search completed.");
            return Json(pagination, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Navigate to different page accroding to the input index.
        /// </summary>
        /// <param name="index">Current index</param>
        [HttpPost, ActionName("SearchByIndex")]
        public JsonResult SearchByIndex(int index)
        {
            Logger.InfoFormat("Begin to search site collections by index: {0}.", index);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            Pagination page = SPService.Search(index);
            // Moves to another page of the last search. A null page becomes a warning and is not
            // passed on to LoadAppByUrls, which reads pagination.Data.
            if(page == null)
            {
                return Json(JsonUtil.buildWarnInfo("NoDataLoaded", "No site collections found."), JsonRequestBehavior.AllowGet);
            }
            LoadAppByUrls(page);
            Logger.InfoFormat("SearchByIndex completed.");
            return Json(page, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Filters a client-supplied URL list by app property conditions and returns the matching
        /// URLs as a JSON array. A null or empty URL list skips the service and returns a success
        /// message object instead, so the client has to accept both reply shapes.
        /// </summary>
        [ActionName("FilterSites"), HttpPost]
        public JsonResult FilterSites(List<string> conditions, List<string> urls)
        {
            Logger.InfoFormat("Begin to filter site collections by multi-conditions.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            if (urls != null && urls.Count > 0)
            {
                List<string> filterList = SPService.FilterByAppProperties(conditions, urls);
                Logger.InfoFormat("FilterSites completed.");
                return Json(filterList, JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("FilterSites completed with no matches returned.");
                return Json(JsonUtil.buildSuccessInfo("Filter action is completed.", "No site collection matched the filter criteria."), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Load site collection.
        /// </summary>
        /// <param name="url">URL of the site collection.</param>
        /// <returns>The site collection entity</returns>
        [HttpPost, ActionName("LoadSite")]
        public JsonResult LoadSite(string url)
        {
            Logger.InfoFormat("Begin to load one site collection entity according to the URL: {0}.", url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.LoadSiteStatus(url);
            // The stored status is reused once the app check has been done for the site; otherwise
            // the site is refreshed first. In both cases the installed app version is then loaded,
            // before the entity is converted for JSON.
            if(!siteEntity.IsAppChecked)
            {
                siteEntity = SPService.RefreshSiteStatus(url);
            }
            SPService.LoadInstalledAppVersion(siteEntity);
            Logger.InfoFormat("LoadSite completed.");
            return Json(siteEntity.ToVO(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Refresh the site status of the specified URL.
        /// </summary>
        /// <param name="url">The URL of the site collection.</param>
        /// <returns>The site entity refreshed</returns>
        [HttpPost, ActionName("RefreshSite")]
        public JsonResult RefreshSite(string url)
        {
            Logger.InfoFormat("Begin to refresh one site collection entity according to the URL: {0}.", url);

            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.RefreshSiteStatus(url);
            // Goes straight to RefreshSiteStatus and looks up the installed version only when the
            // refreshed entity reports the app as installed, whereas LoadSite looks it up in every
            // case.
            if (siteEntity.IsWAAInstalled)
                SPService.LoadInstalledAppVersion(siteEntity);
            Logger.InfoFormat("RefreshSite completed.");
            return Json(siteEntity.ToVO(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Picks the sites on a page that have the app installed but no config loaded, and queues
        /// loading for them. The page items are read as plain objects, so reflection turns each
        /// item's public properties into a name-to-value map. The items therefore need
        /// IsWAAInstalled, IsWAAConfigLoaded and Url properties, and a missing one throws
        /// KeyNotFoundException. A null or empty Data list queues nothing.
        /// </summary>
        private void LoadAppByUrls(Pagination pagination)
        {
            Logger.InfoFormat("Load the APP information for the site collections according to pagination data.");
            if (pagination.Data != null && pagination.Data.Count > 0)
            {
                List<string> urlList = new List<string>();
                foreach (var item in pagination.Data)
                {
                    IDictionary<string, object> result = item.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(item, null));
                    // Equals on the boxed values compares them as bools. An item with
                    // IsWAAInstalled true and IsWAAConfigLoaded false is picked, and any other
                    // combination of the two flags is skipped.
                    if (result["IsWAAInstalled"].Equals(true) && result["IsWAAConfigLoaded"].Equals(false))
                    {
                        urlList.Add(result["Url"].ToString());
                    }
                }
                // Hands the chosen URLs to the list overload below; when nothing was picked the
                // list is empty and that overload does nothing.
                LoadAppByUrls(urlList);
            }
            Logger.InfoFormat("LoadAppByUrls within pagination completed.");
        }

        /// <summary>
        /// Load the APP information for the site collections according to URL list.
        /// </summary>
        /// <param name="urlList">The URL list of the site collections</param>
        private void LoadAppByUrls(List<string> urlList)
        {
            Logger.InfoFormat("Load the APP information for the site collections according to URL list.");
            if (urlList != null && urlList.Count > 0)
            {
                // The lookup runs on a copy of the session service. Only the URLs it reports as
                // having the app installed go into the two batches below.
                ISharePointService serviceCopy = SPService.Copy();
                List<string> appInstalledList = serviceCopy.GetAppInstalledSites(urlList);

                // The version batch is queued first and the load-app batch second, both over the
                // same filtered list. The true flag here differs from CreateBatchLoadVersion,
                // which passes false for the sites a user picks.
                BaseBatchEntity loadVersionBatch = BatchMgr.CreateLoadVersionBatch(appInstalledList, true);
                BatchMgr.QueueBatch(loadVersionBatch);

                BaseBatchEntity loadAppBatch = BatchMgr.CreateLoadAppBatch(appInstalledList);
                BatchMgr.QueueBatch(loadAppBatch);
            }

            Logger.InfoFormat("LoadAppByUrls completed.");
        }

        /// <summary>
        /// Load the WA config information.
        /// </summary>
        /// <param name="url">The URL of the site collection.</param>
        /// <returns>The WA config information.</returns>
        [HttpGet, ActionName("LoadApp")]
        public JsonResult LoadApp(string url)
        {
            Logger.InfoFormat("Begin to load the APP information for the site collections which URL is {0}.", url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // LoadAppConfigs runs before the entity is fetched, so the flags read below come from
            // the entity after the load has run.
            SPService.LoadAppConfigs(url);
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            Dictionary<string, string> appInfo = new Dictionary<string, string>();
            // The flags are sent as the strings "1" and "0" rather than JSON booleans, and Id as
            // its ToString form, so the client receives a flat string-to-string map.
            appInfo.Add("Id", siteEntity.Id.ToString());
            appInfo.Add("Url", siteEntity.Url);
            appInfo.Add("IsAppChecked", siteEntity.IsAppChecked ? "1" : "0");
            appInfo.Add("IsWAAConfigLoaded", siteEntity.IsWAAConfigLoaded ? "1" : "0");
            appInfo.Add("IsWAAInstalled", siteEntity.IsWAAInstalled ? "1" : "0");
            appInfo.Add("TrackEnabled", siteEntity.TrackEnabled ? "1" : "0");
            appInfo.Add("UserProfileCollectionEnabled", siteEntity.UserProfileCollectionEnabled ? "1" : "0");
            appInfo.Add("ValidDCSEnabled", siteEntity.ValidDCSEnabled ? "1" : "0");
            appInfo.Add("HostedJSEnabled", siteEntity.HostedJSEnabled ? "1" : "0");
            Logger.InfoFormat("LoadApp completed.");
            return Json(appInfo, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the configuration value of the specified site collection.
        /// </summary>
        /// <param name="url">The URL of the site collection to load the configuration.</param>
        /// <param name="configType">Config type</param>
        /// <returns>Configuration data.</returns>
        [HttpGet, ActionName("GetConfig")]
        public JsonResult GetConfig(string url, string configType)
        {
            Logger.InfoFormat("Load the configuration information for the site collections which URL is {0} and type is {1}.", url, configType);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);

            // Equals is called on the constant, so a null configType reaches the final error
            // branch instead of throwing; an unknown type is echoed back in the error text.
            if (EATConstants.WTConfig.Equals(configType)) return Json(siteEntity.WTConfig, JsonRequestBehavior.AllowGet);
            else if (EATConstants.WTPlugins.Equals(configType)) return Json(siteEntity.WTPlugins, JsonRequestBehavior.AllowGet);
            else if (EATConstants.WTUserProfile.Equals(configType)) return Json(siteEntity.WTUserProfile, JsonRequestBehavior.AllowGet);
            else return Json(JsonUtil.buildFailedError("Get configurations", "Unable to load configuration type: " + configType), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the default configuration value of the specified site collection.
        /// </summary>
        /// <param name="url">The URL of the site collection to load the configuration.</param>
        /// <returns>Configuration data.</returns>
        [ActionName("GetDefaultConfig"), HttpGet]
        public JsonResult GetDefaultConfig(string url, string configType)
        {
            Logger.InfoFormat("Load the default configuration information for the site collections which URL is {0} and type is {1}.", url, configType);
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            // The default values come from a second entity that the service builds from the
            // current one. The same three-way choice by configType as in GetConfig then picks
            // which part to return.
            SiteEntity defaultSite = SPService.GetSiteWithDefaultConfig(siteEntity);

            if (EATConstants.WTConfig.Equals(configType)) return Json(defaultSite.WTConfig, JsonRequestBehavior.AllowGet);
            else if (EATConstants.WTPlugins.Equals(configType)) return Json(defaultSite.WTPlugins, JsonRequestBehavior.AllowGet);
            else if (EATConstants.WTUserProfile.Equals(configType)) return Json(defaultSite.WTUserProfile, JsonRequestBehavior.AllowGet);
            else return Json(JsonUtil.buildFailedError("Get default configurations", "Unable to load configuration type: " + configType), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the configuration value of the specified site collection for batch process.
        /// </summary>
        /// <param name="url">The URL of the site collection to load the configuration.</param>
        /// <param name="configType">Config type</param>
        /// <returns>Configuration data.</returns>
        [HttpGet, ActionName("GetConfigForProcess")]
        public JsonResult GetConfigForProcess(string url, string configType)
        {
            Logger.InfoFormat("Load the configuration information for process for the site collections which URL is {0} and type is {1}.", url, configType);
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);

            // The service prepares each part for batch processing from the entity, instead of
            // returning the stored property. The choice by configType and the error for an unknown
            // type match GetConfig.
            if (EATConstants.WTConfig.Equals(configType)) return Json(SPService.GetWTConfigForProcess(siteEntity), JsonRequestBehavior.AllowGet);
            else if (EATConstants.WTPlugins.Equals(configType)) return Json(SPService.GetWTPluginsForProcess(siteEntity), JsonRequestBehavior.AllowGet);
            else if (EATConstants.WTUserProfile.Equals(configType)) return Json(SPService.GetWTUserProfileForProcess(siteEntity), JsonRequestBehavior.AllowGet);
            else return Json(JsonUtil.buildFailedError("Get configurations for Process", "Unable to load configuration type: " + configType), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Create batch for configurations.
        /// </summary>
        /// <param name="urls">The URL list of the specified site collection</param>
        /// <returns>The batch entity</returns>
        [HttpPost, ActionName("CreateBatch")]
        public JsonResult CreateBatch(List<string> urls)
        {
            Logger.InfoFormat("Begin to create batch instance for saving configurations.");
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            ResultMsg validMsg = null;
            // ValidateSiteStatus fills validMsg to explain a false result, and the else branch
            // returns that message to the client as it is.
            if (BatchMgr.ValidateSiteStatus(urls, out validMsg))
            {
                // The config batch is created but not queued here, unlike the deploy, undeploy,
                // load-version and upgrade batches. It can be queued later through TriggerBatch.
                // The SaveWT actions and GetSiteConfigValue record their results into it through
                // GetBatchUpdate.
                BaseBatchEntity batchEntity = BatchMgr.CreateConfigBatch(urls);
                Logger.InfoFormat("CreateBatch completed.");
                Audit.Log("Create batch job for saving configurations for following site collections: " + String.Join("; ", urls.ToArray()));
                return Json(batchEntity.ToVO(), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("CreateBatch completed with errors {0}.", validMsg.MsgContent);
                return Json(validMsg, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Create batch for deploy.
        /// </summary>
        [ActionName("CreateBatchDeploy"), HttpPost]
        public JsonResult CreateBatchDeploy(List<string> urls, string appName)
        {
            Logger.InfoFormat("Begin to create batch instance for deploy.");
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            if (!string.IsNullOrEmpty(appName))
            {
                string appPath = Path.Combine(SPService.GetWAAPackagesDic(), appName);
                // An empty appName skips this check and is passed to the batch as it is. A
                // non-empty name has to pass IsPlainFileName, which is tested first, and must also
                // exist in the package directory.
                if (!IsPlainFileName(appName) || !System.IO.File.Exists(appPath))
                {
                    return Json(JsonUtil.buildFailedError("No such app found", "THe app your selected is not exising."), JsonRequestBehavior.AllowGet);
                }
            }
            ResultMsg validMsg = null;
            if (BatchMgr.ValidateSiteStatus(urls, out validMsg))
            {
                BaseBatchEntity batchEntity = BatchMgr.CreateDeployAppBatch(urls, appName);
                // The deploy batch is queued in the same request that creates it.
                BatchMgr.QueueBatch(batchEntity);
                Logger.InfoFormat("CreateBatchDeploy completed.");
                Audit.Log("Create batch job for deploy WAA app for following site collections: " + String.Join("; ", urls.ToArray()));
                return Json(batchEntity.ToVO(), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("CreateBatchDeploy completed with errors {0}.", validMsg.MsgContent);
                return Json(validMsg, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Create batch for undeploy.
        /// </summary>
        [HttpPost, ActionName("CreateBatchUndeploy")]
        public JsonResult CreateBatchUndeploy(List<string> urls)
        {
            Logger.InfoFormat("Begin to create batch instance for undeploy.");
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            ResultMsg validMsg = null;
            if (BatchMgr.ValidateSiteStatus(urls, out validMsg))
            {
                // Queued right after creation, like the deploy batch; no package name is involved.
                BaseBatchEntity batchEntity = BatchMgr.CreateUndeployAppBatch(urls);
                BatchMgr.QueueBatch(batchEntity);
                Logger.InfoFormat("CreateBatchUndeploy completed.");
                Audit.Log("Create batch job for undeploy WAA app for following site collections: " + String.Join("; ", urls.ToArray()));
                return Json(batchEntity.ToVO(), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("CreateBatchUndeploy completed with errors {0}.", validMsg.MsgContent);
                return Json(validMsg, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Trigger batch op
        /// </summary>
        /// <param name="batchNo">The batch number or guid</param>
        [HttpPost, ActionName("TriggerBatch")]
        public JsonResult TriggerBatch(string batchNo)
        {
            Logger.InfoFormat("Begin to trigger batch job which number is {0}.", batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // An unknown batch number gives a warning. Any batch that is found, of whatever type,
            // goes to QueueBatch, including a config batch made by CreateBatch.
            BaseBatchEntity bgEntity = BatchMgr.GetBatch(batchNo);
            if (bgEntity == null)
            {
                return Json(JsonUtil.buildWarnInfo("Trigger batch failed.", "No batch to process."), JsonRequestBehavior.AllowGet);
            }
            Logger.InfoFormat("Run batch job which number is {0} and type is {1}", batchNo, bgEntity.BatchType);
            BatchMgr.QueueBatch(bgEntity);
            Logger.InfoFormat("TriggerBatch completed.");
            return Json(JsonUtil.buildSuccessInfo("Trigger Batch Execution", "Successfully triggered batch execution"), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// End batch processing
        /// </summary>
        [ActionName("EndBatch")]
        public JsonResult EndBatch(string batchNo)
        {
            Logger.InfoFormat("Begin to stop batch job which number is {0}.", batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // The action has no HTTP verb attribute, so GET and POST both reach it. The success
            // reply does not depend on anything EndBatch returns.
            BatchMgr.EndBatch(batchNo);

            Logger.InfoFormat("EndBatch completed.");
            return Json(JsonUtil.buildSuccessInfo("End batch", "Batch completed successfully"), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Observer the specified site to watch its execution status at the middle of the batch
        /// </summary>
        /// <param name="batchNo">Batch number</param>
        /// <param name="url">Url to watch</param>
        /// <returns>Batch pending action or status</returns>
        [HttpPost, ActionName("WatchSiteInBatch")]
        public JsonResult WatchSiteInBatch(string batchNo, string url)
        {
            Logger.DebugFormat("Get status of the site collections {1} in batch job {0}.", batchNo, url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            BaseBatchEntity bgEntity = BatchMgr.GetBatch(batchNo);
            // A missing batch and a URL that is not part of the batch end in the same
            // success-typed "not in batch" reply. The client can tell a found site only by the
            // shape of the payload.
            if (bgEntity != null)
            {
                BatchSiteEntity site = bgEntity.GetSite(url);
                if (site!=null)
                {
                    return Json(site.ToVO(), JsonRequestBehavior.AllowGet);
                }
            }
            return Json(JsonUtil.buildSuccessInfo("Watch Site Pending", "Site " + url + " is not in batch"), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get all available batch information for the user
        /// </summary>
        /// <returns>A list of batchs done by the user</returns>
        [HttpPost, ActionName("GetBatchs")]
        public JsonResult GetBatchs()
        {
            Logger.DebugFormat("Get all batchs for current user.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            List<Object> batchVOs = BatchMgr.GetBatchVOs();
            // A null list becomes an error reply, while an empty list is returned as an empty JSON
            // array.
            if (batchVOs != null)
            {
                return Json(batchVOs, JsonRequestBehavior.AllowGet);
            }
            return Json(JsonUtil.buildFailedError("Load Batchs Error", "Failed to load any batch."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get batch by its number
        /// </summary>
        /// <param name="batchNo">The unique no of a batch job</param>
        /// <returns>The full report on the batch result</returns>
        [ActionName("GetBatchByNo"), HttpPost]
        public JsonResult GetBatchByNo(String batchNo)
        {
            Logger.DebugFormat("Get batch job by its number {0}.", batchNo);
            if (SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            object resultObj = BatchMgr.GetBatchByNo(batchNo);
            // Returns whatever object the manager builds for the batch; a null result is reported
            // as a warning, not as an error.
            if (resultObj != null)
                return Json(resultObj, JsonRequestBehavior.AllowGet);
            else
                return Json(JsonUtil.buildWarnInfo("Retrieve batch failed.", "No batch to process."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get last batch 
        /// </summary>
        /// <returns>The configure batch</returns>
        [ActionName("GetLastBatch"), HttpPost]
        public JsonResult GetLastBatch()
        {
            Logger.DebugFormat("Get the last batch job for current user.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // Same null handling as GetBatchByNo, applied to the most recent batch the manager
            // holds for this user.
            object resultObj = BatchMgr.GetLastBatch();
            if (resultObj != null)
                return Json(resultObj, JsonRequestBehavior.AllowGet);
            else
                return Json(JsonUtil.buildWarnInfo("Retrieve batch failed.", "No batch to process."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get Load App Batch
        /// </summary>
        [HttpPost, ActionName("GetLoadAppBatch")]
        public JsonResult GetLoadAppBatch()
        {
            Logger.DebugFormat("Get the Load App batch for current user.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // Asks the manager for the batch view stored under the fixed key "LoadConfig"; a null
            // result gives a warning.
            object resultObj = BatchMgr.GetBatchVO("LoadConfig");
            if (resultObj != null)
                return Json(resultObj, JsonRequestBehavior.AllowGet);
            else
                return Json(JsonUtil.buildWarnInfo("Retrieve Load App batch failed.", "No batch found."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Remove the specified batch
        /// </summary>
        /// <returns>Remove batch result</returns>
        [ActionName("RemoveBatch"), HttpPost]
        public JsonResult RemoveBatch(string batchNo)
        {
            Logger.InfoFormat("Begin to remove batch job which number is {0}", batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            BaseBatchEntity bgEntity = BatchMgr.GetBatch(batchNo);
            // A batch whose state is anything other than completed is refused. A number that
            // GetBatch cannot find still goes to RemoveBatch, and that call's return value decides
            // the reply.
            if (bgEntity != null && bgEntity.BatchState != EATConstants.BatchStatusCompleted)
            {
                Logger.InfoFormat("RemoveBatch Failed, the batch job {0} is in progress", batchNo);
                return Json(JsonUtil.buildFailedError("Remove Batch Failed", "This batch is in progress. No.:" + batchNo), JsonRequestBehavior.AllowGet);
            }
            bool result = BatchMgr.RemoveBatch(batchNo);
            if (result)
            {
                Logger.InfoFormat("RemoveBatch completed, remove {0} successfully", batchNo);
                // Only a successful removal is written to the audit log.
                Audit.Log(String.Format("Remove batch {0} successfully", batchNo));
                return Json(JsonUtil.buildSuccessInfo("Remove Batch Success", "Successfully removed the batch. No.:" + batchNo), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("RemoveBatch completed, remove {0} failed", batchNo);
                return Json(JsonUtil.buildFailedError("Remove Batch Failed", "Failed to remove the batch. No.:" + batchNo), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get Batch Files
        /// </summary>
        /// <returns>All batch files of the user.</returns>
        [ActionName("GetBatchFiles"), HttpPost]
        public JsonResult GetBatchFiles()
        {
            Logger.InfoFormat("Get all batch log files' information for current user.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            return Json(BatchMgr.GetBatchFiles(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Download the batch log file.
        /// </summary>
        /// <param name="fileName">The name of the batch log file</param>
        [ActionName("DownloadBatchFile"), HttpGet]
        public void DownloadBatchFile(string fileName)
        {
            Logger.InfoFormat("Download the batch log file which name is {0}.", fileName);
            if(SPService == null)
            {
                throw new Exception("Session has timed out, please re-log in to service.");
            }
            // Batch log files sit in a folder per admin account under the batch root, so the path
            // is root, then account, then name. A name such as "..\x.log" fails IsPlainFileName
            // because of the backslash.
            string path = Path.Combine(SystemUtil.GetInstance().GetBatchsPath(), SPService.GetAdmin().UserAccount, fileName);
            // If the name fails the check or the file does not exist, the method returns without
            // writing anything and the client gets an empty response.
            if (IsPlainFileName(fileName) && System.IO.File.Exists(path))
            {
                HttpResponse response = System.Web.HttpContext.Current.Response;
                response.ClearContent();
                response.Clear();
                response.WriteFile(path);
                response.ContentType = "application/txt";
                response.AddHeader("Content-Disposition", "attachment; filename=" + fileName + ";");
                // WriteFile puts the file into the response before the type and the attachment
                // header are set. End then stops the request, which ASP.NET does by throwing a
                // ThreadAbortException that the runtime handles.
                response.End();
            }
        }

        /// <summary>
        /// Save the current cysarex configuration javascript.
        /// </summary>
        /// <param name="url">The URL of the site collection</param>
        /// <returns>The JSON result indicates the save is also successfull or not.</returns>
        [HttpPost, ActionName("SaveWTConfig")]
        public JsonResult SaveWTConfig(string url, List<WTConfigEntity> data, string batchNo)
        {
            Logger.InfoFormat("Begin to save WTConfig for {0} and its batch No. is {1}.", url, batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            ResultMsg saveResult = SPService.SaveConfig(siteEntity, data);
            // A null ResultMsg from the service means the save worked. Any message is an error,
            // and its text is what the client sees.
            if (saveResult == null)
            {
                // With a batch number, the saved rows are also recorded against this URL in that
                // config batch. A batch that cannot be found is skipped without a message, and the
                // save still counts as done.
                if (!String.IsNullOrEmpty(batchNo))
                {
                    BatchConfigEntity batchConfig = BatchMgr.GetBatchUpdate(batchNo);
                    if (batchConfig != null)
                    {
                        batchConfig.AddWTConfig(url, data);
                    }
                }
                Logger.InfoFormat("SaveWTConfig completed with success.");
                Audit.Log("Save configuration successfully for site collection " + url);
                return Json(JsonUtil.buildSuccessInfo("Save Configuration", "Save configuration successfully."), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("SaveWTConfig completed with failure.");
                return Json(JsonUtil.buildFailedError("Save Configuration", saveResult.MsgContent), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Save the user profile configuration.
        /// </summary>
        /// <param name="url">The URL of the site collection</param>
        /// <returns>The JSON result indicates the save is also successfull or not.</returns>
        [HttpPost, ActionName("SaveWTUserProfile")]
        public JsonResult SaveWTUserProfile(string url, List<WTUserProfileEntity> data, string batchNo)
        {
            Logger.InfoFormat("Begin to save WTUserProfile for {0} and its batch No. is {1}.", url, batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            ResultMsg saveResult = SPService.SaveUserProfile(siteEntity, data);
            // Same convention as SaveWTConfig: null means success, and only then are the rows
            // added to the config batch named by batchNo.
            if (saveResult == null)
            {
                if (!String.IsNullOrEmpty(batchNo))
                {
                    BatchConfigEntity batchConfig = BatchMgr.GetBatchUpdate(batchNo);
                    if (batchConfig != null)
                    {
                        batchConfig.AddWTUserProfile(url, data);
                    }
                }
                Logger.InfoFormat("SaveWTUserProfile completed with success.");
                Audit.Log("Save user profile successfully for site collection " + url);
                return Json(JsonUtil.buildSuccessInfo("Save User Profile", "Save user profile successfully."), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("SaveWTUserProfile completed with failure.");
                return Json(JsonUtil.buildFailedError("Save User Profile", saveResult.MsgContent), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Save the plugins configuration.
        /// </summary>
        /// <param name="url">The URL of the site collection</param>
        /// <returns>The JSON result indicates the save is also successfull or not.</returns>
        [HttpPost, ActionName("SaveWTPlugins")]
        public JsonResult SaveWTPlugins(string url, List<WTPluginsEntity> data, string batchNo)
        {
            Logger.InfoFormat("Begin to save WTPlugins for {0} and its batch No. is {1}.", url, batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            ResultMsg saveResult = SPService.SavePlugins(siteEntity, data);
            // Same convention again: a null result is success, and only then are the plugin rows
            // recorded in the config batch when one is found.
            if (saveResult == null)
            {
                if (!String.IsNullOrEmpty(batchNo))
                {
                    BatchConfigEntity batchConfig = BatchMgr.GetBatchUpdate(batchNo);
                    if (batchConfig != null)
                    {
                        batchConfig.AddWTPlugins(url, data);
                    }
                }
                Logger.InfoFormat("SaveWTPlugins completed with success.");
                Audit.Log("Save plugins successfully for site collection " + url);
                return Json(JsonUtil.buildSuccessInfo("Save Plugins", "Save plugins successfully."), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("SaveWTPlugins completed with failure.");
                return Json(JsonUtil.buildFailedError("Save Plugins", saveResult.MsgContent), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Save the current Site Configuated javascript.
        /// </summary>
        /// <param name="url">The URL of the site collection</param>
        /// <returns>The JSON result indicates the save the valid custom action id.</returns>
        [HttpPost, ActionName("GetSiteConfigValue")]
        public JsonResult GetSiteConfigValue(string url, string cysarexLoadJs, string batchNo)
        {
            Logger.InfoFormat("Begin to get configuration value for {0} and its batch No. is {1}.", url, batchNo);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            // The script sent by the client is put on the entity before the custom action id is
            // read and checked.
            siteEntity.CysarexLoadJs = cysarexLoadJs;
            object customActionIdObject = SPService.GetSiteConfigValue(siteEntity, "wtCustomActionId");
            // The stored "wtCustomActionId" value is read first and then checked against the site
            // by the service; a null ResultMsg means the check passed.
            ResultMsg validateActionResult = SPService.ValidateCysarexCustomAction(siteEntity, customActionIdObject);
            // When a batch number is given, the check result is written to the batch entry for
            // this URL whether the check passed or failed; a missing batch or URL skips this step.
            if (!String.IsNullOrEmpty(batchNo))
            {
                BaseBatchEntity bgEntity = BatchMgr.GetBatch(batchNo);
                BatchSiteEntity processItem = bgEntity == null ? null : bgEntity.GetSite(url);
                if (processItem != null)
                {
                    processItem.UpdateStatus(EATConstants.Step_Config_ValidCustomAction, validateActionResult);
                }
            }
            if (validateActionResult == null)
            {
                // Only when the check passed is the script also added to the config batch for this
                // URL.
                if (!String.IsNullOrEmpty(batchNo))
                {
                    BatchConfigEntity batchConfig = BatchMgr.GetBatchUpdate(batchNo);
                    if (batchConfig != null)
                    {
                        batchConfig.AddJs(url, cysarexLoadJs);
                    }
                }
                Logger.InfoFormat("GetSiteConfigValue completed with success.");
                return Json(JsonUtil.buildSuccessInfo("Get Site Configuration Value", "Successfully retrieved the site configuration value."), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("GetSiteConfigValue completed with failure.");
                return Json(JsonUtil.buildFailedError("Get Site Configuration Value", validateActionResult.MsgContent), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Uninstall WAA by setting TrackEnabled to 0 in the SharePoint list.
        /// </summary>
        /// <param name="url">The URL of the site collection.</param>
        /// <returns>The JSON result of the process.</returns>
        [HttpPost, ActionName("UninstallCysarex")]
        public JsonResult UninstallCysarex(string url)
        {
            Logger.InfoFormat("Uninstall WAA, get TrackEnabled from SharePoint List, and set it to 0  {0}.", url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            ResultMsg uninstallResult = SPService.UninstallCysarex(siteEntity);
            Logger.InfoFormat("UninstallCysarex completed.");
            // The audit entry is written before the result is looked at, so it is logged whatever
            // the service reported. A non-null ResultMsg goes back to the client unchanged.
            Audit.Log("Uninstall WAA - get TrackEnabled from SharePoint List, and set it to 0 for site collection " + url);
            if (uninstallResult != null)
            {
                return Json(uninstallResult, JsonRequestBehavior.AllowGet);
            }
            else
                return Json(JsonUtil.buildSuccessInfo("Uninstall Cysarex", "Completed success."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Uninstall WAA by deleting the user custom action from the specified site.
        /// </summary>
        /// <param name="url">The URL of the site collection.</param>
        /// <returns>The JSON result of the process.</returns>
        [HttpPost, ActionName("UninstallCysarexCustomAction")]
        public JsonResult UninstallCysarexCustomAction(string url)
        {
            Logger.InfoFormat("Uninstall WAA, find UserCustomAction by wtCustomActionId, delete it from {0}.", url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            ResultMsg uninstallResult = SPService.UninstallCysarexCustomAction(siteEntity);
            Logger.InfoFormat("UninstallCysarexCustomAction completed.");
            // As in UninstallCysarex, the audit line is written first, and a non-null result is
            // returned as it is.
            Audit.Log("Uninstall WAA - find UserCustomAction by wtCustomActionId, delete it for site collection " + url);
            if (uninstallResult != null)
            {
                return Json(uninstallResult, JsonRequestBehavior.AllowGet);
            }
            else
                return Json(JsonUtil.buildSuccessInfo("Uninstall Cysarex", "Completed."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Delete cysarexAssets list from the specified site.
        /// </summary>
        /// <param name="url">The URL of the site collection to save.</param>
        /// <returns>The JSON result of the process.</returns>
        [HttpPost, ActionName("UninstallCysarexAssetsList")]
        public JsonResult UninstallCysarexAssetsList(string url)
        {
            Logger.InfoFormat("Uninstall WAA, remove CysarexAssets List from {0}.", url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            SiteEntity siteEntity = SPService.GetSiteEntity(url);
            ResultMsg uninstallResult = SPService.UninstallCysarexAssetsList(siteEntity);
            Logger.InfoFormat("UninstallCysarexAssetsList completed.");
            // The same order: the audit line comes first, then a non-null ResultMsg is returned to
            // the client unchanged.
            Audit.Log("Uninstall WAA - remove CysarexAssets List for site collection " + url);
            if (uninstallResult != null)
            {
                return Json(uninstallResult, JsonRequestBehavior.AllowGet);
            }
            else
                return Json(JsonUtil.buildSuccessInfo("Uninstall Cysarex", "Completed."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the current user preference.
        /// </summary>
        /// <returns>The current user preference.</returns>
        [HttpPost, ActionName("GetUserPreference")]
        public JsonResult GetUserPreference()
        {
            Logger.InfoFormat("Get user preference for current user.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            UserPreference userPreference = SPService.GetUserPreference();
            // The three values go out under camelCase names. The AppCatalog address comes from the
            // service, not from the preference object.
            var resultObj = new
            {
                isReceiveMail = userPreference.IsReceive,
                mailAddress = userPreference.MailAddress,
                appCatalogAddress = SPService.GetAppCatalogAddress()
            };
            return Json(resultObj, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Save the user preference.
        /// </summary>
        /// <param name="isReceive">To notify or not.</param>
        /// <param name="emailAddress">Email address to notify.</param>
        /// <returns>The save result.</returns>
        [HttpPost, ActionName("SetUserPreference")]
        public JsonResult SetUserPreference(bool isReceive, string emailAddress, string appCatalogAddress)
        {
            Logger.InfoFormat("Begin to save user preference for current user.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            ResultMsg saveResult = SPService.SetUserPreference(isReceive, emailAddress, appCatalogAddress);
            Logger.InfoFormat("SetUserPreference completed.");
            // The audit line records the account, the notify flag and the email, but not the
            // AppCatalog address. The service's ResultMsg is returned as it comes.
            Audit.Log(String.Format("save user preference for {0}, set Receive Email Notification?: {1}, Email: {2}", SPService.GetAdmin().UserAccount, isReceive, emailAddress));
            return Json(saveResult, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Download the configurations of the site collection as an XML file.
        /// </summary>
        /// <param name="url">The URL of the site collection.</param>
        [HttpGet, ActionName("ExportConfigs")]
        public void ExportConfigs(string url)
        {
            Logger.InfoFormat("Export configurations for site collection {0}.", url);
            if(SPService == null)
            {
                throw new Exception("Session has timed out, please re-log in to service.");
            }
            // The attachment name is a constant, so every export downloads under the same file
            // name whatever the URL.
            string fileName = "WAAConfigurations.xml";
            XmlSerializer xml = new XmlSerializer(typeof(WAAConfig));
            // The service builds the config object for the URL, and it is serialized to XML in
            // memory before anything is written to the response.
            WAAConfig config = SPService.BuildWAAConfig(url);

            byte[] byteArray;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memoryStream))
                {
                    xml.Serialize(writer, config);
                    byteArray = memoryStream.ToArray();
                }
            }

            HttpResponse response = System.Web.HttpContext.Current.Response;
            response.ClearContent();
            response.Clear();
            // The bytes are written with BinaryWrite, and the request then ends the same way as in
            // DownloadBatchFile, with the same text content type.
            response.BinaryWrite(byteArray);
            response.ContentType = "application/txt";
            response.AddHeader("Content-Disposition", "attachment; filename=" + fileName + ";");
            response.End();
        }

        /// <summary>
        /// Import the configurations from the uploaded XML file.
        /// </summary>
        [HttpPost, ActionName("ImportConfigs")]
        public JsonResult ImportConfigs()
        {
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            HttpRequest request = System.Web.HttpContext.Current.Request;
            HttpPostedFile configFile = request.Files.Get("configFile");
            // The upload has to arrive in the multipart field named "configFile"; without it the
            // action fails before any parsing.
            if (configFile == null) return Json(JsonUtil.buildFailedError("Import configuration file failed.", "There's no file selected."), JsonRequestBehavior.AllowGet);

            Logger.InfoFormat("Import configurations file {0}.", configFile.FileName);

            XmlSerializer xml = new XmlSerializer(typeof(WAAConfig));
            WAAConfig config = null;
            try
            {
                // DTD processing is prohibited and no resolver is set, so a file with a DOCTYPE
                // makes the reader throw. That case and any other parse or deserialization failure
                // end in the catch with the generic invalid-file reply.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                config = (WAAConfig)xml.Deserialize(XmlReader.Create(configFile.InputStream, settings));
            }
            catch (Exception)
            {
                Logger.ErrorFormat("Failed to parse the configuration file which name is {0}", configFile.FileName);
                return Json(JsonUtil.buildFailedError("Parse configuration file.", "The uploaded configuration file is invalid."), JsonRequestBehavior.AllowGet);
            }
            // The parsed config is only sent back to the client as JSON; this action writes
            // nothing to SharePoint.
            if (config != null)
            {
                Logger.InfoFormat("ImportConfigs completed.");
                Audit.Log("Import configuration file " + configFile.FileName + " successfully.");
                return Json(config, JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.ErrorFormat("Failed to import configuration file which name is {0}", configFile.FileName);
                return Json(JsonUtil.buildFailedError("Import configuration file.", "Failed to import configuration file."), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get the WAA app packages of the current tenant.
        /// </summary>
        [HttpPost, ActionName("GetWAAPackages")]
        public JsonResult GetWAAPackages()
        {
            Logger.InfoFormat("Get current tenant's WAA app packages");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            return Json(SPService.GetWAAPackages(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the version of the WAA app uploaded to the AppCatalog site.
        /// </summary>
        [HttpPost, ActionName("GetUploadedAppVersion")]
        public JsonResult GetUploadedAppVersion(bool reload)
        {
            Logger.InfoFormat("Get current tenant's WAA app packages");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            if (reload)
            {
                // On reload the AppCatalog address is probed first. A 404 returns the setup error
                // at once; any other probe failure leaves the result null, and the version lookup
                // still runs.
                ResultMsg validateResult = ValidateAppCatalogAddress();
                if (validateResult != null) return Json(validateResult);
            }
            string version = SPService.GetUploadedAppVersion(reload);
            // A null or empty version is reported as failed info that points the user to the
            // AppCatalog setup.
            if (string.IsNullOrEmpty(version))
            {
                return Json(JsonUtil.buildFailedInfo("", "No WAA App Version found, please check AppCatalog address setup."), JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json(JsonUtil.ToJson("version", version), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Action to upload the app package to server.
        /// </summary>
        [ActionName("UploadApp"), HttpPost]
        public JsonResult UploadApp()
        {
            Logger.InfoFormat("Upload app package to server.");
                if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            HttpRequest request = System.Web.HttpContext.Current.Request;
            HttpPostedFile appFile = request.Files.Get("appPackages");
            // The package has to arrive in the multipart field "appPackages".
            if (appFile == null) return Json(JsonUtil.buildFailedError("Upload WAA App packages failed.", "There's no file selected."), JsonRequestBehavior.AllowGet);

            string fileName = appFile.FileName;
            // When the name contains a backslash, only the part after the last one is kept, so
            // "C:\dir\pkg.app" becomes "pkg.app".
            if (fileName.Contains("\\"))
            {
                // IE11 返回的完整路径
                fileName = fileName.Substring(fileName.LastIndexOf(@"\") + 1);
            }
            string time = DateTime.Now.ToString("yyyyMMddhhmmss");
            // Replace puts the timestamp in front of every dot, not just the last one, so
            // "a.b.app" becomes "a<ts>.b<ts>.app". The hh pattern gives the hour on a 12-hour
            // clock.
            fileName = fileName.Replace(".", time + ".");
            // The renamed temporary name is checked before it is joined to the package directory.
            if (!IsPlainFileName(fileName))
            {
                Logger.ErrorFormat("The uploaded app file name {0} is invalid.", appFile.FileName);
                return Json(JsonUtil.buildFailedError("Upload App", "The uploaded app file is invalid."), JsonRequestBehavior.AllowGet);
            }
            string serverSitePath = Path.Combine(SPService.GetWAAPackagesDic(), fileName);
            // This first copy exists only so the manifest can be read, and the finally block
            // deletes it; the package is saved again later under its final name.
            appFile.SaveAs(serverSitePath);
            Logger.InfoFormat("The uploaded file: {0}, temporary storage app file named {1}", appFile.FileName, fileName);

            string appName = "", versionNo = "";
            //Open the zip file and get the app manifest to know the app name and app version number.
            try
            {
                // Opening the archive in Update mode needs read and write access to the temporary
                // file.
                using (ZipArchive appPackage = ZipFile.Open(serverSitePath, ZipArchiveMode.Update))
                {
                    // A package without AppManifest.xml makes GetEntry return null, so Open throws
                    // and the catch sends the invalid-file reply.
                    ZipArchiveEntry zipEntry = appPackage.GetEntry("AppManifest.xml");
                    Stream ws = zipEntry.Open();
                    XmlReader xmlReader = XmlReader.Create(ws);
                    // Reads up to the first element named App and takes its Name and Version
                    // attributes. An absent attribute leaves the value null, and the checks below
                    // then reject it.
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "App")
                        {
                            appName = xmlReader["Name"];
                            versionNo = xmlReader["Version"];
                            break;
                        }
                    }
                    xmlReader.Close();
                    ws.Close();
                }
            }
            catch(Exception ex)
            {
                Logger.ErrorFormat("The uploaded app file is invalid. {0}", ex);
                return Json(JsonUtil.buildFailedError("Upload App", "The uploaded app file is invalid."), JsonRequestBehavior.AllowGet);
            }
            finally
            {
                //delete the package file.
                if (System.IO.File.Exists(serverSitePath))
                {
                    // The finally block runs on both the normal path and the catch path, so the
                    // temporary copy is gone before either reply is sent.
                    System.IO.File.Delete(serverSitePath);
                }
                Logger.InfoFormat("Get app version from uploaded app file. App version: {0}", versionNo);
            }
            if(string.IsNullOrEmpty(versionNo))
            {
                Logger.ErrorFormat("The version number of the uploaded app file is empty.");
                return Json(JsonUtil.buildFailedError("Upload App", "The version number of the uploaded app file is empty."), JsonRequestBehavior.AllowGet);
            }
            
            // The manifest Name must equal one of the known app file names with ".app" removed, so
            // an entry "X.app" accepts Name "X". The error text reads entries 0 and 1, so the list
            // is expected to hold at least two names.
            if (EATConstants.AppFileNames.Count(p => p.Replace(".app", "") == appName) == 0)
            {
                Logger.ErrorFormat("The uploaded app file name is not in {0},{1}.", EATConstants.AppFileNames[0], EATConstants.AppFileNames[1]);
                return Json(JsonUtil.buildFailedError("Upload App", string.Format("The uploaded app file name is not in {0}, {1}.", EATConstants.AppFileNames[0], EATConstants.AppFileNames[1])), JsonRequestBehavior.AllowGet);
            }

            if (!IsPlainFileName(appName + "-" + versionNo + ".app"))
            {
                Logger.ErrorFormat("The version number {0} of the uploaded app file is invalid.", versionNo);
                return Json(JsonUtil.buildFailedError("Upload App", "The uploaded app file is invalid."), JsonRequestBehavior.AllowGet);
            }
            string path = Path.Combine(SPService.GetWAAPackagesDic(), appName + "-" + versionNo + ".app");
            //If the app that version is same as the one that uploaded before. Given alert.
            if (System.IO.File.Exists(path))
            {
                Logger.ErrorFormat("The uploaded app version {0} is already existed.",versionNo);
                return Json(JsonUtil.buildFailedError("Upload App","This app version already exists. Please upload a different version."), JsonRequestBehavior.AllowGet);
            }
            // SaveAs writes the posted file a second time, now under its final name.
            appFile.SaveAs(path);
            Logger.InfoFormat("Upload WAA app {0} package to the tool successfully, named {1} in the server.", versionNo, appName + "-" + versionNo + ".app");
            Audit.Log(String.Format("Upload WAA app {0} package to the tool successfully.", versionNo));
            return Json(JsonUtil.buildSuccessInfo("Upload App", "Upload WAA app packages successfully."), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Delete the specified file.
        /// </summary>
        /// <param name="deleteFileName">File name</param>
        [ActionName("RemoveAppFile")]
        public JsonResult RemoveAppFile(string deleteFileName)
        {
            // This action has no HTTP verb attribute, so any verb reaches it.
            Logger.InfoFormat("Remove app package from server.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            if (!IsPlainFileName(deleteFileName))
            {
                Logger.ErrorFormat("Remove file {0} faild. Invalid file name.", deleteFileName);
                return Json(JsonUtil.buildFailedError("Remove app file", "Unable to remove app."), JsonRequestBehavior.AllowGet);
            }
            string path = Path.Combine(SPService.GetWAAPackagesDic(), deleteFileName);
            try
            {
                // File.Delete does not throw when the file is absent, so a plain name that matches
                // no package still gets the success reply. Errors such as access denied end in the
                // catch.
                System.IO.File.Delete(path);
                Audit.Log("App package " + deleteFileName + " is removed from tool successfully.");
                return Json(JsonUtil.buildSuccessInfo("Remove app file", "App is removed successfully."), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Remove file {0} faild.{1}", path, ex);
                return Json(JsonUtil.buildFailedError("Remove app file", "Unable to remove app."), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Upload WAA app file to AppCatalog site.
        /// </summary>
        /// <param name="appFileName">WAA app file name</param>
        [ActionName("UploadToAppCatalog")]
        public JsonResult UploadToAppCatalog(string appFileName)
        {
            Logger.InfoFormat("Upload app file to AppCatalog site.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            if (!IsPlainFileName(appFileName))
            {
                Logger.ErrorFormat("Failed to upload app file {0} to AppCatalog site. Invalid file name.", appFileName);
                return Json(JsonUtil.buildFailedError("Upload app file to AppCatalog site", "Failed to upload app file to AppCatalog site."), JsonRequestBehavior.AllowGet);
            }
            // The joined path is used only in the failure log; the service call receives the bare
            // file name.
            string path = Path.Combine(SPService.GetWAAPackagesDic(), appFileName);
            // The upload runs only when the probe returns null, which includes any probe failure
            // other than a 404.
            ResultMsg validateResult = ValidateAppCatalogAddress();
            if (validateResult == null)
            {
                try
                {
                    SPService.UploadToAppCatalog(appFileName);
                    Audit.Log("Upload WAA package " + appFileName + " to AppCatalog site successfully.");
                    return Json(JsonUtil.buildSuccessInfo("Upload app file to AppCatalog site", "Upload app file successfully."), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed to upload app file {0} to AppCatalog site. {1}", path, ex);
                    return Json(JsonUtil.buildFailedError("Upload app file to AppCatalog site", "Failed to upload app file to AppCatalog site."), JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(validateResult, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Queues a version-loading batch for the sites the user picked, after the same site status
        /// validation the other batch actions use, and audits the URL list.
        /// </summary>
        [HttpPost, ActionName("CreateBatchLoadVersion")]
        public JsonResult CreateBatchLoadVersion(List<string> urls)
        {
            Logger.InfoFormat("Begin to create batch instance for loading version number.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            ResultMsg validMsg = null;
            if (BatchMgr.ValidateSiteStatus(urls, out validMsg))
            {
                BaseBatchEntity batchEntity = BatchMgr.CreateLoadVersionBatch(urls, false);
                BatchMgr.QueueBatch(batchEntity);
                Logger.InfoFormat("CreateBatchLoadVersion completed.");
                Audit.Log("Create batch job for load version for following site collections: " + String.Join("; ", urls.ToArray()));
                return Json(batchEntity.ToVO(), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("CreateBatchLoadVersion completed with errors {0}.", validMsg.MsgContent);
                return Json(validMsg, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Load installed WAA version for the specified site
        /// </summary>
        [HttpGet, ActionName("GetInstalledWAAVersion")]
        public JsonResult GetInstalledWAAVersion(string url)
        {
            Logger.InfoFormat("Get installed WAA version for site collection {0}.", url);
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // An empty URL is rejected before the service is called. The version then goes back
            // under the key WAAVersion.
            if(string.IsNullOrEmpty(url))
            {
                return Json(JsonUtil.buildFailedError("Get Installed App Version", "The site url is empty."), JsonRequestBehavior.AllowGet);
            }
            string version = SPService.GetInstalledWAAVersion(url, false);
            return Json(JsonUtil.ToJson("WAAVersion", version), JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Get the audit log files of the current tenant.
        /// </summary>
        [HttpPost, ActionName("GetAuditLogFiles")]
        public JsonResult GetAuditLogFiles()
        {
            Logger.InfoFormat("Get current tenant's audit log file.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // Passes this session's audit directory to the service, which lists the log files
            // found there.
            return Json(SPService.GetAuditLogFiles(Audit.AuditRepository), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Download the audit log of the specified tenant
        /// </summary>
        [HttpGet, ActionName("DownloadAuditLogFile")]
        public void DownloadAuditLogFile(string fileName)
        {
            Logger.InfoFormat("Download the audit log file which name is {0}.", fileName);
            if(SPService == null)
            {
                throw new Exception("Session has timed out, please re-log in to service.");
            }
            // Audit files are looked up directly in this session's audit repository. The name
            // check, the streaming and the empty-response case work as in DownloadBatchFile.
            string path = Path.Combine(Audit.AuditRepository, fileName);
            if (IsPlainFileName(fileName) && System.IO.File.Exists(path))
            {
                HttpResponse response = System.Web.HttpContext.Current.Response;
                response.ClearContent();
                response.Clear();
                response.WriteFile(path);
                response.ContentType = "application/txt";
                response.AddHeader("Content-Disposition", "attachment; filename=" + fileName + ";");
                response.End();
            }
        }

        /// <summary>
        /// This API is used to create upgrade request.
        /// </summary>
        [ActionName("CreateUpgradeRequest"), HttpPost]
        public JsonResult CreateUpgradeRequest(List<string> urls, string appName)
        {
            Logger.InfoFormat("Begin to create batch instance for upgrade app.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            if (!string.IsNullOrEmpty(appName))
            {
                string appPath = Path.Combine(SPService.GetWAAPackagesDic(), appName);
                // The same optional package check as in CreateBatchDeploy: an empty name skips it,
                // and a given name must be plain and must exist.
                if (!IsPlainFileName(appName) || !System.IO.File.Exists(appPath))
                {
                    return Json(JsonUtil.buildFailedError("No such app found", "Unable to find the selected application"), JsonRequestBehavior.AllowGet);
                }
            }
            ResultMsg validMsg = null;
            if (BatchMgr.ValidateSiteStatus(urls, out validMsg))
            {
                // The upgrade batch is queued as soon as it is created, and only requests that
                // pass validation are written to the audit log.
                BaseBatchEntity batchEntity = BatchMgr.CreateUpgradeBatch(urls, appName);
                BatchMgr.QueueBatch(batchEntity);
                Logger.InfoFormat("CreateUpgradeRequest completed.");
                Audit.Log("Create batch job for upgrading app for following site collections: " + String.Join("; ", urls.ToArray()));
                return Json(batchEntity.ToVO(), JsonRequestBehavior.AllowGet);
            }
            else
            {
                Logger.InfoFormat("CreateUpgradeRequest completed with errors {0}.", validMsg.MsgContent);
                return Json(validMsg, JsonRequestBehavior.AllowGet);
            }
        }


        /// <summary>
        /// Accepts a name only if it is non-empty, contains none of the characters the platform
        /// forbids in file names (which on Windows include both directory separators), and is not
        /// "." or "..". So "pkg.app" passes, while "", "..", "a/b.app" and "..\pkg.app" fail.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            return fileName != "." && fileName != "..";
        }

        /// <summary>
        /// Probes the AppCatalog address with a plain web request and turns only a 404 into an
        /// error. Success and any other failure, such as a timeout, an authentication error or a
        /// null address, return null, and callers proceed on null. The test depends on the
        /// exception message containing the text 404.
        /// </summary>
        private ResultMsg ValidateAppCatalogAddress()
        {
            ResultMsg result = null;
            string appCatalogAddress = SPService.GetAppCatalogAddress();
            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(appCatalogAddress);
                // The response is closed at once; the probe only cares whether GetResponse throws.
                System.Net.WebResponse resp = req.GetResponse();
                resp.Close();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("404"))
                {
                    result = JsonUtil.buildFailedError("Validate appCatalog site address", "Please set AppCatalog site address correctly in the Setup dialog!");

                }
            }
            return result;
        }

        /// <summary>
        /// Save the version number to the specified site collection's list item.
        /// </summary>
        /// <param name="urls"></param>
        /// <param name="versionNumber"></param>
        [ActionName("SaveVersionNumber"), HttpPost]
        public JsonResult SaveVersionNumber(List<string> urls, string versionNumber)
        {
            Logger.InfoFormat("Begin to save version numbers.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // The reply does not depend on the outcome of SaveVersionNumber; it is the success
            // message unless the call throws.
            SPService.SaveVersionNumber(urls, versionNumber);
            return Json(JsonUtil.buildSuccessInfo("Save Version Number", "Save version number to the site collections successfully."));
        }

        /// <summary>
        /// Starts the sync object for the session's admin with the given interval and answers from
        /// its detail messages. A non-empty list returns only the first message. An interval of 0
        /// reports an immediate sync, and any other value, such as 3, reports that it will run
        /// after 3 hour(s).
        /// </summary>
        [ActionName("SyncData"), HttpPost]
        public JsonResult SyncData(int intervalHour)
        {
            Logger.InfoFormat("Begin to create sync data request.");
            if(SPService == null)
            {
                return Json(JsonUtil.buildTimeoutError(), JsonRequestBehavior.AllowGet);
            }
            // GetSync receives the admin entity held by the session service, and Start has run
            // before the details are read below.
            ISync sync = SyncManager.GetInstance().GetSync(SPService.GetAdmin());
            sync.Start(intervalHour);
            List<ResultMsg> details = sync.GetDetails();
            if (details.Count > 0)
            {
                // the sync might throw errors, then return
                return Json(details.First());
            } 

            // otherwise, the sync is OK, check if it's schduled to sync later
            if (intervalHour == 0) {
                return Json(JsonUtil.buildSuccessInfo("Sync data", "Synchronize site collections successfully."));
            } else {
                return Json(JsonUtil.buildSuccessInfo("Sync data", "Sync site collections request has been created successfully, it will run after " + intervalHour + " hour(s)"));
            }
        }
    }
}
