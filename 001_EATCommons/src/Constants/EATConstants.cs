/*
 * Holds the shared settings of EAT.Commons as public static fields: batch and site status strings,
 * step numbers, folder and file names, limits, a log template and an ID pattern. AppNames and
 * AppFileNames are read from the properties file when the class is first used, and every other
 * field is a fixed literal.
 */
using EAT.Commons.Utilities;
using System;

namespace EAT.Commons.Constants
{
    /// <summary>
    /// EAT常量处理类，所有放到EAT.Commons的常量都在这儿
    /// </summary>
    public static class EATConstants
    {
        /// <summary>
        /// Splits the AppName property on '|', so "A|B" gives two names; the property is read once,
        /// during static initialisation of the class.
        /// </summary>
        public static string[] AppNames = PropertiesUtil.GetInstance().Get("AppName").Split('|');

        /// <summary>
        /// Same split as AppNames but on AppFileName; the two arrays come from separate reads, and
        /// nothing here checks that their lengths match.
        /// </summary>
        public static string[] AppFileNames = PropertiesUtil.GetInstance().Get("AppFileName").Split('|');

        public static string KEY_PhantomJS_Path = "PhantomJS.Path";

        public static string VAL_PhantomJS_Path = "PhantomJS";

        public static string PhantomJSForUpdate_FileName = "phantomjsforfileupload.exe";

        public static int ParallelMaxThreadsNumber = 20; 

        public static int MaxWorkerThreads = 20;

        public static int MaxCompletionPortThreads = 100;

        public static int MinWorkerThreads = 10;

        public static int MinCompletionPortThreads = 100; 

        #region 页面最大条数

        public static int PageSize = 50;

        #endregion

        #region 相关系统文件夹命名

        public static string WTConfig = "wtconfig";

        public static string WTPlugins = "wtplugins";

        public static string WTUserProfile = "WTUserProfile";

        #endregion

        #region 限制条件

        public static double DefaultMaxFileSize = 50;

        /// <summary>
        /// Fallback used by AdminUserEntity when MaxCount.Batch has no integer value; it is the
        /// list size at which completed batches start being dropped.
        /// </summary>
        public static int DefaultMaxBatchCount = 10;

        #endregion

        #region Batch / Batch Site Status

        /// <summary>
        /// Batch and batch-site in-progress states share the text "Inprogress", so the two kinds of
        /// status compare equal as strings.
        /// </summary>
        public static string BatchStatusInprogress = "Inprogress";

        public static string BatchStatusCompleted = "Completed";
        
        public static string BatchSiteStatusInprogress = "Inprogress";

        public static string BatchSiteStatusError = "Error";

        public static string BatchSiteStatusWarning = "Warning";

        public static string BatchSiteStatusCompleted = "Completed";

        #endregion

        #region 网络选择类型

        public static string RouteServer = "Server";

        public static string RouteOnline = "Online";

        #endregion

        #region 步骤相关

        /// <summary>
        /// Config, deploy and undeploy steps are three separate sequences that reuse the same
        /// numbers (1 starts each) and leave gaps, e.g. deploy goes 4, 6, 8; a step value means
        /// something only together with its sequence.
        /// </summary>
        public static int Step_Not_Start = 0;

        public static int Step_Config_Start = 1;

        public static int Step_Config_SaveConfig = 2;

        public static int Step_Config_SaveUP = 3;

        public static int Step_Config_SavePlugins = 4;

        public static int Step_Config_GetCustomActionId = 7;
        
        public static int Step_Config_ValidCustomAction = 8;

        public static int Step_Deploy_Start = 1;

        public static int Step_Deploy_Login = 2;

        public static int Step_Deploy_AddAnApp = 3;

        public static int Step_Deploy_AppField = 4;

        public static int Step_Deploy_TrustIt = 6;

        public static int Step_Deploy_End = 8;

        public static int Step_Undeploy_Start = 1;

        public static int Step_Undeploy_Login = 2;

        public static int Step_Undeploy_ContentsView = 3;

        public static int Step_Undeploy_WAAInfoField = 4;

        public static int Step_Undeploy_WAAInfoTitle = 6;

        public static int Step_Undeploy_RemoveField = 7;

        public static int Step_Undeploy_End = 8;

        #endregion

        /// <summary>
        /// Arguments are placed out of order: string.Format(LogContentTemplate, a, b, c) gives
        /// "[b][a] c;" followed by a newline.
        /// </summary>
        public static string LogContentTemplate = "[{1}][{0}] {2};\n";
        
        //ConfigGroups
        public static string ConfigGroup_General = "General";

        public static string ConfigGroup_SharePoint = "SharePoint";

        public static string ConfigGroup_UserProfile = "User Profile";

        public static string ConfigGroup_Plugins = "Plugins";

        public static string AppCatalog_Address_Default = "/sites/appcatalog";

        public static string System_Setup_file = "SystemSetup.xml";

        public static string AppConfigs_folder = "AppConfigs";

        public static string SiteStatusWaiting = "Waiting";

        public static string SiteStatusLoading = "Loading";

        public static int SPQueryLimit = 50;

        /// <summary>
        /// Matches the whole string as either "dcs" or "DCS" plus 22 letters or digits, an
        /// underscore and 4 more, or "DCS" plus 6 uppercase letters or digits, an underscore and 4
        /// more.
        /// </summary>
        public static string dcsIDRegex = "^(((dcs|DCS)[a-zA-Z0-9]{22}_[a-zA-Z0-9]{4})|DCS[A-Z0-9]{6}_[A-Z0-9]{4})$";
    }
}
