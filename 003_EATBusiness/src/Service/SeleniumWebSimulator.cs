/*
 * Drives a headless PhantomJS browser through Selenium to carry out SharePoint app administration
 * for one tenant admin account. It signs in, reads installed and app-catalog app versions, uploads
 * a package to the app catalog, and deploys, undeploys or upgrades an app on sites. The polling
 * helpers wait for elements with a time limit, and Login uses them to fill in and submit the
 * sign-in form. The version and upload methods drive the pages themselves, while deploy, undeploy
 * and upgrade hand a shared driver to BatchSimulatorProcess steps run in sequence. Every driver is
 * created in a using block, so its browser process ends with the call that opened it. Results are
 * reported through return values or written back onto the batch and site entities.
 */
using log4net;
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EAT.Commons.Constants;
using EAT.Commons.Entities;
using System.Threading.Tasks;
using EAT.Commons.Utilities;
using EAT.Business.Simulator;
using EAT.Business.Batch;

namespace EAT.Business.Service
{
    public class SeleniumWebSimulator : IWebSimulator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SeleniumWebSimulator));

        /// <summary>
        /// Read once in the constructor and given to every PhantomJSDriver or driver service this
        /// class creates, as the location of the PhantomJS executable.
        /// </summary>
        private string PhantomJSDriverPath;

        /// <summary>
        /// Supplies the admin URL, account, password and route for Login and the tenant lookups.
        /// Several methods instead pass the processes a copy of the admin user taken from
        /// CacheManager, looked up by this object's admin URL and account.
        /// </summary>
        private AdminUserEntity SPAdmin { get; set; }

        private StringBuilder _processOutput = new StringBuilder();

        /// <summary>
        /// Fallback wait of 40000 ms (40 seconds) for a single element poll. It is used only when
        /// the "Timeout.FindElement" property has no value.
        /// </summary>
        private readonly long TIMEOUT_FIND_ELEMENT = 40000;

        /// <summary>
        /// Fallback total budget of 120000 ms (2 minutes) for all Login attempts together. It is
        /// used only when the "Timeout.Login" property has no value.
        /// </summary>
        private readonly long TIMEOUT_LOGIN = 120000;

        #region element field

        /// <summary>
        /// Locators for the sign-in form. If the page markup stops matching them, the polls time
        /// out and return false rather than throwing.
        /// </summary>
        private By UserAccountField = By.Id("cred_userid_inputtext");

        private By PasswordField = By.Id("cred_password_inputtext");

        private By BtnLoginField = By.Id("cred_sign_in_button");

        private By SiteCollectionsTab = By.Id("Ribbon.TenantAdmin.SiteCollections-title");

        /// <summary>
        /// Selects the element two levels above the div whose title attribute names the app, which
        /// is the container GoToAddAnApp waits for.
        /// </summary>
        private By WAAField = By.XPath("//div[@title='Webtrends Advanced Analytics']/../..");

        /// <summary>
        /// The element on the app monitoring details page whose text is read as the installed
        /// version.
        /// </summary>
        private By VersionIdField = By.Id("ctl00_PlaceHolderMain_appVersionProperties");

        private By APPSearchField = By.Id("inplaceSearchDiv_WPQ2_lsinput");

        private By AppSearchBtnField = By.Id("inplaceSearchDiv_WPQ2_lsimg");

        private By AppInfoTableField = By.Id("onetidDoclibViewTbl0");

        private By UploadBtnField = By.Id("QCB1_Button2");

        private By UploadOKBtnField = By.Id("ctl00_PlaceHolderMain_ctl01_RptControls_btnOK");

        /// <summary>
        /// The nested table in the upload dialog whose text is checked for the phrase "uploaded
        /// successfully".
        /// </summary>
        private By UploadCompletedTableField = By.XPath("//table[@class='ms-core-tableNoSpace']//table");

        /// <summary>
        /// The dialog iframe that UploadApp switches into before it can reach the file input and
        /// the OK button.
        /// </summary>
        private By UploadFrameField = By.XPath("//iframe[@class='ms-dlgFrame']");

        #endregion

        #region url
        /// <summary>
        /// Relative path appended to a site URL in GoToAddAnApp. The part after '#' is a query
        /// fragment, so it does not change the page that is requested.
        /// </summary>
        private string AppPathForWAA = @"/_layouts/15/addanapp.aspx#qry=Webtrends Advanced Analytics";

        /// <summary>
        /// A raw id rather than a By, because UploadApp builds it into an XPath that requires the
        /// input to be a direct child of a td.
        /// </summary>
        private string FileInputFieldId = "ctl00_PlaceHolderMain_ctl02_ctl04_InputFile";

        /// <summary>
        /// If the browser URL contains this fragment after the sign-in click, Login counts as
        /// successful without waiting for the ribbon tab.
        /// </summary>
        private string AdminHomePageLink = @"online/SiteCollections.aspx";
        #endregion

        /// <summary>
        /// Only stores the admin user and reads the driver path from properties. No browser is
        /// started until an operation runs.
        /// </summary>
        public SeleniumWebSimulator(AdminUserEntity currentUser)
        {
            this.SPAdmin = currentUser;
            this.PhantomJSDriverPath = PropertiesUtil.GetInstance().Get(EATConstants.KEY_PhantomJS_Path);
        }

        #region common methods
        /// <summary>
        /// Calls FindElements repeatedly until any match is Displayed or timeOut milliseconds have
        /// passed, sleeping 100 ms between misses. An exception thrown during a check is logged and
        /// counted as a miss, so polling goes on. For example, with 40000 ms and an element that
        /// never appears, there are at most about 400 checks before false is returned. An element
        /// that exists but is hidden also counts as not found.
        /// </summary>
        private bool PollForElementState(IWebDriver context, By finder, long timeOut)
        {
            Logger.InfoFormat("Begin to Poll for elementState find finder {0}", finder);
            DateTime start = DateTime.Now;
            bool found = false;

            while ((DateTime.Now - start).TotalMilliseconds < timeOut && !found)
            {
                try
                {
                    found = context.FindElements(finder).Any(p => p.Displayed);
                }
                catch (Exception e)
                { Logger.ErrorFormat(EATConstants.LogContentTemplate, finder, "PollForElementState", e); }
                if (!found)
                {
                    Thread.Sleep(100);
                }
            }

            Logger.Info("PollForElementState completed.");
            return found;
        }

        private bool PollForElementState(IWebDriver context, By finder)
        {
            // GetLong returns a nullable value, so an absent or empty "Timeout.FindElement"
            // property falls back to the 40000 ms constant.
            return PollForElementState(context, finder, PropertiesUtil.GetInstance().GetLong("Timeout.FindElement") ?? TIMEOUT_FIND_ELEMENT);
        }

        /// <summary>
        /// Waits until the element is displayed and its class attribute no longer contains
        /// classNameNotWanted. The test is a substring match, so "btn disabled_button" keeps it
        /// waiting and "btn" ends the wait. Each round first runs a full PollForElementState, which
        /// can itself wait for the whole find timeout. As a result, the total wait can exceed
        /// timeOut by up to one inner timeout.
        /// </summary>
        private bool PollForElementClass(IWebDriver context, By finder, string classNameNotWanted, long timeOut)
        {
            Logger.InfoFormat("Begin to Poll for element class by finder {0} to check the class name: {1}", finder, classNameNotWanted);
            DateTime start = DateTime.Now;
            bool found = false;

            while ((DateTime.Now - start).TotalMilliseconds < timeOut && !found)
            {
                if (PollForElementState(context, finder))
                {
                    string classname = context.FindElement(finder).GetAttribute("class");
                    Logger.InfoFormat("The element class is {0}, but {1} is not wanted.", classname, classNameNotWanted);
                    if (!classname.Contains(classNameNotWanted))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    Thread.Sleep(100);
                }
            }

            Logger.Info("PollForElementClass completed.");
            return found;
        }

        private bool PollForElementClass(IWebDriver context, By finder, string classNameNotWanted)
        {
            return PollForElementClass(context, finder, classNameNotWanted, PropertiesUtil.GetInstance().GetLong("Timeout.FindElement") ?? TIMEOUT_FIND_ELEMENT);
        }

        /// <summary>
        /// Attempts a sign-in by opening the admin URL, typing the account, a Tab and the password,
        /// waiting for the sign-in button to lose its disabled class, and clicking it. Success
        /// means the URL contains AdminHomePageLink or the Site Collections tab appears. Any failed
        /// stage falls through to a recursive call with the same timeStart, so all attempts share
        /// one budget. For example, with 120000 ms, the first call made after the budget has run
        /// out returns false. websiteUrl is used only in log messages.
        /// </summary>
        private bool Login(IWebDriver driver, DateTime timeStart, string websiteUrl)
        {
            long timeOut = PropertiesUtil.GetInstance().GetLong("Timeout.Login") ?? TIMEOUT_LOGIN;
            // This check is the only exit for repeated failures. Each retry passes the original
            // timeStart rather than a new one.
            if ((DateTime.Now - timeStart).TotalMilliseconds >= timeOut)
                return false;

            Logger.InfoFormat("Go to SharePoint Admin Site for site {0}", websiteUrl);
            driver.Navigate().GoToUrl(this.SPAdmin.AdminUrl);

            if (PollForElementState(driver, this.UserAccountField))
            {
                Logger.DebugFormat("Admin Page is loaded and login now, for site {0}", websiteUrl);

                driver.FindElement(this.UserAccountField).SendKeys(this.SPAdmin.UserAccount);
                driver.FindElement(this.UserAccountField).SendKeys(Keys.Tab);

                // The password is stored as a secure string and is converted to plain text only to
                // type it into the field.
                driver.FindElement(this.PasswordField).SendKeys(StringUtil.ConvertToUnsecureString(this.SPAdmin.PassWord));

                if (this.PollForElementClass(driver, this.BtnLoginField, "disabled_button"))
                {
                    driver.FindElement(this.BtnLoginField).Click();

                    //when login using person account, the Sign In button is disabled because empty input. After input account and password, it's enabled.
                    //So check the next web datafield.
                    if (driver.Url.Contains(AdminHomePageLink) || PollForElementState(driver, this.SiteCollectionsTab))
                    {
                        Logger.InfoFormat("Login to {0} successfully and home page is loaded for site {1}", this.SPAdmin.AdminUrl, websiteUrl);
                        return true;
                    }
                    else
                    {
                        Logger.InfoFormat("After click login button, the Home Title Field is not found, for site {0}", websiteUrl);
                    }
                }

                // This is reached both when the button never enabled and when the click did not
                // lead to the home page, so the message does not tell the two apart.
                Logger.InfoFormat("Login button is still disabled.");
            }

            Logger.InfoFormat("Admin Page is not loaded and try login again for site {0}", websiteUrl);

            return Login(driver, timeStart, websiteUrl);
        }

        /// <summary>
        /// Opens the add-an-app page of the given site and waits for the app tile. If the tile is
        /// not shown, it navigates once more, and the result of the final poll is returned. When
        /// the first poll succeeds, the second poll returns at once because the tile is already
        /// displayed.
        /// </summary>
        private bool GoToAddAnApp(IWebDriver driver, string url)
        {
            string appUrl = url + AppPathForWAA;

            driver.Navigate().GoToUrl(appUrl);

            Logger.Debug("First Go to WAA installation path:" + appUrl + " , Driver URL:" + driver.Url);

            if (!PollForElementState(driver, this.WAAField))
            {
                Logger.Debug("Second Go to WAA installation path:" + appUrl + " , Driver URL:" + driver.Url);
                driver.Navigate().GoToUrl(appUrl);
            }

             return PollForElementState(driver, this.WAAField);
        }
        #endregion

        #region public methods

        /// <summary>
        /// Does anything only when the batch site has not started. In every other case it just logs
        /// the start and completion messages.
        /// </summary>
        public void DeployApp(BatchSiteEntity bsite)
        {
            Logger.InfoFormat("Begin to deploy app in single on {0}", bsite.Url);
            string url = bsite.Url;

            SiteEntity site = bsite.SiteEntity;

            if (bsite.CurrentStep == EATConstants.Step_Not_Start)
            {
                // Clears these two site flags before deployment begins.
                site.IsAppChecked = false;
                site.IsWAAConfigLoaded = false;

                Logger.Info("Launch Webdriver to deploy App for site: " + url);
                using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(this.PhantomJSDriverPath))
                {
                    // The true argument is passed to every process built here. Next links
                    // deployProg to loginProg, so running loginProg drives both steps in order.
                    BatchSimulatorProcess loginProg = new LoginProcess(bsite, this.SPAdmin, driver,true);
                    BatchSimulatorProcess deployProg = new DeployAppProcess(bsite, this.SPAdmin, driver,true);
                    loginProg.Next(deployProg);
                    loginProg.Run();
                    // A fixed 30-second pause before the installation state is queried through the
                    // SharePoint service.
                    Thread.Sleep(30000);

                    ISharePointService sharepointService = SharePointServiceFactory.GetInstance().CreateService(this.SPAdmin);
                    // LoadVersionProcess runs on the same browser only when the service does not
                    // report the app as installed.
                    if (!sharepointService.LoadSiteStatus(bsite.Url).IsWAAInstalled)
                    {
                        BatchSimulatorProcess loadProg = new LoadVersionProcess(bsite, this.SPAdmin, driver,true);
                        loadProg.Run();
                    }

                }
            }
            Logger.Info("DeployAppToSite completed");
        }

        /// <summary>
        /// Same gate and sign-in chain as DeployApp, but the processes receive the cached admin
        /// user copy. The follow-up status service is still created from SPAdmin, and its returned
        /// status is not examined here.
        /// </summary>
        public void UndeployApp(BatchSiteEntity bsite)
        {
            Logger.InfoFormat("Begin to undeploy app on {0}", bsite.Url);
            string url = bsite.Url;

            if (bsite.CurrentStep == EATConstants.Step_Not_Start)
            {
                Logger.Info("Launch Webdriver to undeploy App for site: " + url);
                using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(this.PhantomJSDriverPath))
                {
                    AdminUserEntity newSPAdmin = CacheManager.GetTenant(this.SPAdmin.AdminUrl).GetAdminUser(this.SPAdmin.UserAccount);
                    BatchSimulatorProcess loginProg = new LoginProcess(bsite, newSPAdmin, driver,true);
                    BatchSimulatorProcess undeployProg = new UndeployAppProcess(bsite, newSPAdmin, driver,true);
                    
                    loginProg.Next(undeployProg);
                    loginProg.Run();

                    Thread.Sleep(30000);
                    ISharePointService sharepointService = SharePointServiceFactory.GetInstance().CreateService(this.SPAdmin);
                    sharepointService.LoadSiteStatus(bsite.Url);
                }
            }
            Logger.Info("UndeployAppForSite completed");
        }

        /// <summary>
        /// Output: batchLoadVersionEntity
        /// </summary>
        /// <param name="batchLoadVersionEntity"></param>
        public void LoadInstalledAppVersion(BatchLoadVersionEntity batchLoadVersionEntity, bool singlePhantomJSDriver = false , bool reload = true)
        {
            Logger.InfoFormat("Begin to load app version number in the batch:{0}", batchLoadVersionEntity.BatchNo);

            Dictionary<string, BatchSiteEntity>  dicBatchUpdateSite = batchLoadVersionEntity.DicBatchUpdateSite;
            List<List<BatchSiteEntity>> threadUrlList = new List<List<BatchSiteEntity>>();

            int threadContainsMax = 6;
            if (dicBatchUpdateSite.Keys != null)
            {
                List<BatchSiteEntity> urlList = new List<BatchSiteEntity>();
                for (int i = 0; i < dicBatchUpdateSite.Keys.Count; i++)
                {
                    // A new group starts at i = 0, 6, 12 and so on. Each later index is added to
                    // the group created most recently.
                    if (i % threadContainsMax == 0)
                    {
                        urlList = new List<BatchSiteEntity>();
                        threadUrlList.Add(urlList);
                    }
                    urlList.Add(dicBatchUpdateSite[dicBatchUpdateSite.Keys.ElementAt(i)]);
                }
            
            }   

            int maxDegreeOfParallelism = 1;
            if(!singlePhantomJSDriver)
            {
                // This is read only when the caller allows more than one browser. Otherwise
                // maxDegreeOfParallelism stays at 1 and the groups run one after another.
                maxDegreeOfParallelism = SystemUtil.GetInstance().ParallelMaxLoadVersion;
            }

            Parallel.ForEach(threadUrlList, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, urls =>
            {
                this.loadInstalledWAAVersion(urls.ToArray(), reload);
            });
            
            Logger.Info("Load installed app version number completed");
        }

        /// <summary>
        /// Signs in once with one browser and then visits each site in turn. For each site it sets
        /// step 4, skips with a failure if the app is not installed, and otherwise reads the
        /// version from the app monitoring page. A site is loaded again only when reload is true or
        /// it has no cached version. Every site is finalized, and if sign-in fails, all sites are
        /// marked failed with step 1. The returned dictionary maps URLs to version text, with null
        /// where the field was not found.
        /// </summary>
        private Dictionary<string, string> loadInstalledWAAVersion(BatchSiteEntity[] batchSiteEntities, bool reload = true)
        {
            Dictionary<string, string> websiteWAAVersions = new Dictionary<string, string>();

            Logger.Info("Get intalled WAA versions.");
            using (OpenQA.Selenium.PhantomJS.PhantomJSDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(PhantomJSDriverPath))
            {
                if (Login(driver, DateTime.Now, this.SPAdmin.AdminUrl))
                {
                    foreach (BatchSiteEntity site in batchSiteEntities)
                    {
                        site.UpdateStatus(4, null);
                        string websiteWAAVersion = null;
                        SiteEntity siteEntity = site.SiteEntity;
                        // A site with no SiteEntity, or one not flagged as installed, is finalized
                        // with an error and never opened.
                        if (siteEntity == null || !siteEntity.IsWAAInstalled)
                        {
                            site.UpdateStatus(JsonUtil.buildFailedError("Error: App is not installed.", "App is not installed for this site."));
                            site.FinalizeStatus();
                            continue;
                        }
                        if (reload || string.IsNullOrEmpty(siteEntity.WAAVersion))
                        {
                            // Status is set to loading only while the page is being read and is
                            // cleared to empty afterwards. A site skipped because it already has a
                            // cached version keeps whatever Status it had.
                            siteEntity.Status = EATConstants.SiteStatusLoading;

                            string url = site.Url;
                            Logger.Debug("Goto Site Contents View List page for site: " + url);
                            // The page is addressed by the site's stored WAAInstanceId, so an
                            // empty or outdated id leads to a page where the version field is
                            // never found.
                            string appVersionUrl = url + "/_layouts/15/AppMonitoringDetails.aspx?AppInstanceId=" + siteEntity.WAAInstanceId;
                            driver.Navigate().GoToUrl(appVersionUrl);

                            if (PollForElementState(driver, VersionIdField))
                            {
                                websiteWAAVersion = driver.FindElement(VersionIdField).Text;

                                site.UpdateStatus(8, null);

                            }
                            else
                            {
                                Logger.InfoFormat("Not find Version Id Field for site {0} ", url);

                                site.UpdateStatus(8, JsonUtil.buildFailedError("Error: Unable to retrieve WAA version", "Version Id Field is not found."));

                            }

                            // Dictionary.Add throws if two entities in the same group share a Url.
                            websiteWAAVersions.Add(url, websiteWAAVersion);

                            if (!string.IsNullOrEmpty(websiteWAAVersion))
                            {
                                // A failed read leaves the previously cached version in place
                                // instead of clearing it.
                                siteEntity.WAAVersion = websiteWAAVersion;
                            }

                            // 清除cookies，避免点击监控页面后的URL太长
                            driver.Manage().Cookies.DeleteAllCookies();
                            siteEntity.Status = string.Empty;
                        }
                        site.FinalizeStatus();
                    }
                }
                else
                {
                    foreach (BatchSiteEntity site in batchSiteEntities)
                    {
                        site.UpdateStatus(1, JsonUtil.buildFailedError("Error: Unable to retrieve WAA version", "Can't login to O365."));
                        site.FinalizeStatus();
                    }
                }
            }
            return websiteWAAVersions;
        }

        /// <summary>
        /// Builds a new BatchSiteEntity around the site and runs sign-in, then version loading, as
        /// two separate Run calls on one browser, passing the cached admin user copy. It returns
        /// InstalledVersionNumber only if both runs return true, and null otherwise.
        /// </summary>
        public string LoadInstalledAppVersion(SiteEntity siteEntity)
        {
            Logger.Info("Get intalled WAA version for site: " + siteEntity.Url);

            using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(PhantomJSDriverPath))
            {
                BatchSiteEntity site = new BatchSiteEntity(siteEntity);
                AdminUserEntity newSPAdmin = CacheManager.GetTenant(this.SPAdmin.AdminUrl).GetAdminUser(this.SPAdmin.UserAccount);
                BatchSimulatorProcess loginProg = new LoginProcess(site, newSPAdmin, driver,true);
                LoadVersionProcess loadProg = new LoadVersionProcess(site, newSPAdmin, driver,true);
                if (loginProg.Run())
                {
                    if (loadProg.Run())
                    {
                        return loadProg.InstalledVersionNumber;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Signs in, opens the app catalog library at the tenant's catalog address for the admin's
        /// route, searches for the app, and reads the version from the results table. It returns
        /// null if sign-in or any page step fails before the table is read. It returns an empty
        /// string if the table is read but no row matches.
        /// </summary>
        public string GetUploadAppCatalogWAAVersion()
        {
            string appCatalogWAAVersion = null;
            Logger.Info("Get uploaded App version of AppCatalog site.");
            using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(PhantomJSDriverPath))
            {
                if (Login(driver, DateTime.Now, this.SPAdmin.AdminUrl))
                {
                    string url = CacheManager.GetTenant(this.SPAdmin.AdminUrl).GetAppCatalogAddress(this.SPAdmin.Route) + "/_layouts/15/start.aspx#/AppCatalog/Forms/AllItems.aspx";
                    Logger.Debug("Goto Site Contents View List page for site: " + url);
                    driver.Navigate().GoToUrl(url);
                    if (PollForElementState(driver, this.APPSearchField))
                    {
                        driver.FindElement(this.APPSearchField).SendKeys("Cysarex Advanced Analytics");
                        if (PollForElementState(driver, this.AppSearchBtnField))
                        {

                            driver.FindElement(this.AppSearchBtnField).Click();

                            // A fixed 500 ms pause after the search click. The poll that follows
                            // returns at once if a results table is already displayed.
                            Thread.Sleep(500);
                            if (PollForElementState(driver, this.AppInfoTableField))
                            {
                                appCatalogWAAVersion = GetVersionNumberFromTBody(driver);
                            }
                            else
                            {
                                Logger.InfoFormat("Not find app info table: {0}", AppInfoTableField);
                            }

                        }
                        else
                        {
                            Logger.InfoFormat("Not find app search button for site {0} ", url);
                        }

                    }
                    else
                    {
                        Logger.InfoFormat("Not find app search input field for site {0} ", url);
                    }

                }
                else
                {
                    Logger.InfoFormat("Login failed to admin site: {0}", this.SPAdmin.AdminUrl);
                }

            }
            Logger.Info("GetUploadAppCatalogWAAVersion completed!");
            return appCatalogWAAVersion;
        }

        /// <summary>
        /// Reads the rows of the last tbody in the results table. Column 2 holds the title, column
        /// 3 a link with the file name, and column 5 the version. A row matches when its title is
        /// in AppNames and its link text equals an AppFileNames entry with ".app" removed, so an
        /// entry "Name.app" matches the link text "Name". The first matching version is returned.
        /// Any exception, such as a row with fewer than six cells, is logged and the whole read is
        /// retried, for at most three tries. After that, or when no row matches, the result is an
        /// empty string.
        /// </summary>
        private string GetVersionNumberFromTBody(IWebDriver driver, int attempts = 3) {
            if (attempts == 0) return "";
            try
            {
                var tbodies = driver.FindElement(AppInfoTableField).FindElements(By.XPath("./tbody")).ToList();
                if (tbodies.Count > 0)
                {
                    List<IWebElement> trs = tbodies.Last().FindElements(By.XPath("./tr")).ToList();
                    foreach (var tr in trs)
                    {
                        List<IWebElement> tds = tr.FindElements(By.XPath("./td")).ToList();
                        string appTitle = tds[2].Text;
                        string version = tds[5].Text;
                        string appfilename = tds[3].FindElement(By.XPath(".//a")).Text;
                        if (EATConstants.AppNames.Contains(appTitle) && EATConstants.AppFileNames.Count(p => appfilename == p.Replace(".app", "")) > 0)
                        {
                            return version;
                        }
                    }
                }
                else
                {
                    Logger.Info("Not find app data in the AppCatalog");
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(EATConstants.LogContentTemplate, driver.Url, "GetVersionNumberFromTBody", ex);
                return GetVersionNumberFromTBody(driver, attempts - 1);
            }
            return "";
        }

        /// <summary>
        /// Copies the package into a "temp" subfolder of the tenant's package folder, named as the
        /// text before the first '-' plus ".app". For example, "Name-1.2.app" becomes "Name.app",
        /// and an existing copy is overwritten. The upload runs in a browser built from a driver
        /// service with web security turned off and the PhantomJS file name from EATConstants. The
        /// temp folder is then deleted whatever the upload result was.
        /// </summary>
        public bool UploadApp(string appFileName)
        {
            Logger.InfoFormat("Upload app {0} to AppCatalog site.", appFileName);
            bool uploaded = false;

            string appNewName = appFileName.Split('-')[0] + ".app";
            // The trailing separator lets the folder path and file name be joined by simple
            // concatenation in the copy and upload calls.
            string appPackagesPath = Path.Combine(SystemUtil.GetInstance().GetWAAPackagesDic(this.SPAdmin.AdminUrl), "temp") + Path.DirectorySeparatorChar;

            if (!Directory.Exists(appPackagesPath))
            {
                Directory.CreateDirectory(appPackagesPath);
            }

            File.Copy(Path.Combine(SystemUtil.GetInstance().GetWAAPackagesDic(this.SPAdmin.AdminUrl), appFileName), appPackagesPath + appNewName, true);

            OpenQA.Selenium.PhantomJS.PhantomJSDriverService driverService = OpenQA.Selenium.PhantomJS.PhantomJSDriverService.CreateDefaultService(this.PhantomJSDriverPath, EATConstants.PhantomJSForUpdate_FileName);
            driverService.WebSecurity = false;
            using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(driverService)) {
                uploaded = UploadApp(driver, appPackagesPath + appNewName);
            }

            // The recursive delete removes the entire temp folder, including any files in it that
            // did not come from this call. It is skipped if an exception escapes the upload.
            Directory.Delete(appPackagesPath, true);
            Logger.Info("UploadApp completed.");
            return uploaded;
        }

        /// <summary>
        /// Signs in, opens the catalog library, maximizes the window, and clicks the upload button.
        /// It then switches into the dialog iframe, types the local file path into the file input
        /// as Selenium does for uploads, and clicks OK. The result is true only if the completion
        /// table then contains "uploaded successfully". The appCatalogUrl passed to Login appears
        /// only in its log messages, and sign-in itself always goes through the admin URL.
        /// </summary>
        private bool UploadApp(IWebDriver driver, string appFilePath)
        {
            Logger.Info("UploadApp using PhantomJS.");
            bool uploaded = false;

            string appCatalogUrl = CacheManager.GetTenant(this.SPAdmin.AdminUrl).GetAppCatalogAddress(this.SPAdmin.Route);

            string url = appCatalogUrl + "/_layouts/15/start.aspx#/AppCatalog/Forms/AllItems.aspx";
            if (Login(driver, DateTime.Now, appCatalogUrl))
            {
                driver.Navigate().GoToUrl(url);

                driver.Manage().Window.Maximize();
                if (PollForElementState(driver, this.UploadBtnField))
                {
                    driver.FindElement(this.UploadBtnField).Click();

                    if (PollForElementState(driver, this.UploadFrameField))
                    {
                        // Later lookups are resolved inside the iframe. The driver is not switched
                        // back, because it is disposed right after this method returns.
                        driver.SwitchTo().Frame(driver.FindElement(this.UploadFrameField));

                        driver.FindElement(By.XPath("//td/input[@id='" + FileInputFieldId + "']")).SendKeys(appFilePath);

                        driver.FindElement(this.UploadOKBtnField).Click();
                        if (PollForElementState(driver, this.UploadCompletedTableField))
                        {
                            uploaded = driver.FindElement(this.UploadCompletedTableField).Text.Contains("uploaded successfully");
                            Logger.Info("UploadApp successfully.");
                        }
                        else
                        {
                            Logger.Error("Can't find app list table in AppCatalog site.");
                        }
                    }
                    else
                    {
                        Logger.Error("Can't find add a document frame in AppCatalog site.");
                    }
                }
                else
                {
                    Logger.Error("Can't find upload button in AppCatalog site.");
                }

            }
            return uploaded;

        }

        /// <summary>
        /// Runs sign-in, undeploy and deploy in sequence on one browser. Steps 3, 4, 5 and 6 are
        /// recorded before sign-in and after each stage that succeeds. If undeploy reports failure,
        /// it waits 10 seconds and asks the SharePoint service whether the app is still installed.
        /// When the app is reported as gone, the undeploy counts as done and deploy still runs. It
        /// returns true only after deploy succeeds, and false for any other outcome.
        /// </summary>
        public bool UpgradeApp(BatchSiteEntity bsite)
        {
            Logger.InfoFormat("Begin to upgrade app on {0}", bsite.Url);
            string url = bsite.Url;

            Logger.InfoFormat("Launch Webdriver to Upgrade App for site {0} ", url);

            using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(PhantomJSDriverPath))
            {
                AdminUserEntity newSPAdmin = CacheManager.GetTenant(this.SPAdmin.AdminUrl).GetAdminUser(this.SPAdmin.UserAccount);
                BatchSimulatorProcess loginProg = new LoginProcess(bsite, newSPAdmin, driver,true);
                // Undeploy and deploy receive false here, while the sign-in process and the
                // processes in DeployApp and UndeployApp receive true.
                BatchSimulatorProcess undeployProg = new UndeployAppProcess(bsite, newSPAdmin, driver, false);
                BatchSimulatorProcess deployProg = new DeployAppProcess(bsite, newSPAdmin, driver, false);
                loginProg.UpdateSiteStep(3, null);
                if (loginProg.Run())
                {
                    loginProg.UpdateSiteStep(4, null);
                    if (undeployProg.Run())
                    {
                        undeployProg.UpdateSiteStep(5, null);
                        if (deployProg.Run())
                        {
                            deployProg.UpdateSiteStep(6, null);
                            return true;
                        }
                    }
                    else 
                    {
                        Thread.Sleep(10000);
                        ISharePointService sharepointService = SharePointServiceFactory.GetInstance().CreateService(this.SPAdmin);
                        if (!sharepointService.LoadSiteStatus(bsite.Url).IsWAAInstalled)
                        {
                            undeployProg.UpdateSiteStep(5, null);
                            if (deployProg.Run())
                            {
                                deployProg.UpdateSiteStep(6, null);
                                return true;
                            }
                        }
                    }
                }
            }
            Logger.Error("UpgradeApp completed, but failed.");
            return false;
        }

        /// <summary>
        /// Runs only the sign-in and deploy stages of an upgrade. Step 5 is recorded before sign-in
        /// and step 6 after a successful deploy. Unlike UpgradeApp, it passes SPAdmin itself to the
        /// processes rather than the cached copy. It returns false if either stage fails.
        /// </summary>
        public bool DeployAppForUpgrade(BatchSiteEntity bsite)
        {
            Logger.InfoFormat("Begin to deploy app on {0}", bsite.Url);
            string url = bsite.Url;

            Logger.InfoFormat("Launch Webdriver to deploy app for site {0} ", url);

            using (IWebDriver driver = new OpenQA.Selenium.PhantomJS.PhantomJSDriver(PhantomJSDriverPath))
            {
                BatchSimulatorProcess loginProg = new LoginProcess(bsite, this.SPAdmin, driver,true);
                BatchSimulatorProcess deployProg = new DeployAppProcess(bsite, this.SPAdmin, driver, false);
                loginProg.UpdateSiteStep(5, null);
                if (loginProg.Run())
                {
                    if (deployProg.Run())
                    {
                        deployProg.UpdateSiteStep(6, null);
                        return true;
                    }
                }
            }
            Logger.Error("deployApp completed, but failed.");
            return false;
        }
        #endregion
    }
}
