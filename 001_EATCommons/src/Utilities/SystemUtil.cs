/*
 * Provides system settings: folder paths from the properties file resolved under the application
 * base, thread pool limits, parallel limits, and a per-tenant AppCatalog address kept in an XML
 * file. SetUp creates the folders and sets the pool before loading that XML. The document is read
 * once and cached, and every read or write of it goes through one static lock.
 */
using EAT.Commons.Constants;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 系统设置：工作文件夹、线程池、各租户的AppCatalog地址（SystemSetup.xml）
    /// </summary>
    public class SystemUtil
    {
        private static SystemUtil instance;

        private static readonly object locker = new object();

        private XDocument _systemSetup;

        private SystemUtil()
        {
        }

        /// <summary>
        /// The instance is created lazily and holds only the cached XML document.
        /// </summary>
        public static SystemUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new SystemUtil();
            }
            return instance;
        }

        /// <summary>
        /// 系统启动时调用：创建工作文件夹，设置线程池，加载SystemSetup.xml
        /// </summary>
        public void SetUp()
        {
            FileUtil.CheckDir(GetBatchsPath());
            FileUtil.CheckDir(GetAuditLogPath());
            FileUtil.CheckDir(GetFolder("Path.WAAPackages", "App_Data/WAAPackages"));

            // The maximum is set before the minimum because the pool rejects a minimum above its
            // current maximum.
            ThreadPool.SetMaxThreads(EATConstants.MaxWorkerThreads, EATConstants.MaxCompletionPortThreads);
            ThreadPool.SetMinThreads(EATConstants.MinWorkerThreads, EATConstants.MinCompletionPortThreads);

            LoadSystemSetup();
        }

        /// <summary>
        /// System.properties中的文件夹，相对路径以站点根目录为准
        /// </summary>
        private string GetFolder(string key, string defaultFolder)
        {
            string folder = PropertiesUtil.GetInstance().Get(key) ?? defaultFolder;
            // Path.Combine returns the second path alone when it is rooted, so an absolute value
            // in the properties file is used as given, and a relative one lands under the
            // application base.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
        }

        private string GetSystemSetupFile()
        {
            return Path.Combine(FileUtil.CheckDir(GetFolder("Path.SystemSetup", "App_Data")), EATConstants.System_Setup_file);
        }

        private XDocument LoadSystemSetup()
        {
            lock (locker)
            {
                if (_systemSetup == null)
                {
                    string file = GetSystemSetupFile();
                    // A missing file yields an empty SystemSetup root, and nothing is written
                    // until SetAppCatalogAddress saves.
                    _systemSetup = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("SystemSetup"));
                }
                return _systemSetup;
            }
        }

        public string GetAppCatalogAddress(string adminUrl)
        {
            // LoadSystemSetup takes the same lock again, which works because a C# lock is
            // reentrant for the same thread.
            lock (locker)
            {
                // AdminUrl is matched by exact, case-sensitive comparison and the first matching
                // Tenant is used; no match gives null.
                XElement tenant = LoadSystemSetup().Root.Elements("Tenant").FirstOrDefault(t => (string)t.Attribute("AdminUrl") == adminUrl);
                return tenant == null ? null : (string)tenant.Attribute("AppCatalogAddress");
            }
        }

        public void SetAppCatalogAddress(string adminUrl, string address)
        {
            lock (locker)
            {
                XElement root = LoadSystemSetup().Root;
                XElement tenant = root.Elements("Tenant").FirstOrDefault(t => (string)t.Attribute("AdminUrl") == adminUrl);
                // A tenant seen for the first time gets a new element, an existing one has its
                // address replaced, and then the whole document is saved, which creates the file
                // if needed.
                if (tenant == null)
                {
                    tenant = new XElement("Tenant", new XAttribute("AdminUrl", adminUrl));
                    root.Add(tenant);
                }
                tenant.SetAttributeValue("AppCatalogAddress", address);
                _systemSetup.Save(GetSystemSetupFile());
            }
        }

        public string GetBatchsPath()
        {
            return GetFolder("Path.Batchs", "App_Data/Batchs");
        }

        public string GetAuditLogPath()
        {
            return GetFolder("Path.AuditLog", "App_Data/AuditLog");
        }

        public int GetAuditLogKeepDays()
        {
            // Uses 90 days when AuditLog.KeepDays is missing or not an integer.
            return PropertiesUtil.GetInstance().GetInt("AuditLog.KeepDays") ?? 90;
        }

        /// <summary>
        /// 每个租户的WAA App包文件夹
        /// </summary>
        public string GetWAAPackagesDic(string adminUrl)
        {
            return FileUtil.CheckDir(Path.Combine(GetFolder("Path.WAAPackages", "App_Data/WAAPackages"), StringUtil.TruncateAddress(adminUrl)));
        }

        public int ParallelMaxSaveConfig
        {
            // These three limits are read again from the properties on every access, so a
            // PropertiesUtil.Add takes effect on the next batch.
            get { return PropertiesUtil.GetInstance().GetInt("Parallel.MaxSaveConfig") ?? EATConstants.ParallelMaxThreadsNumber; }
        }

        public int ParallelMaxLoadSites
        {
            get { return PropertiesUtil.GetInstance().GetInt("Parallel.MaxLoadSites") ?? EATConstants.ParallelMaxThreadsNumber; }
        }

        public int ParallelMaxLoadVersion
        {
            get { return PropertiesUtil.GetInstance().GetInt("Parallel.MaxLoadVersion") ?? EATConstants.ParallelMaxThreadsNumber; }
        }
    }
}
