/*
 * Writes audit lines per tenant through log4net. CreateAppender must run for a name before Audit
 * calls with that name reach a file: it attaches a daily rolling file appender to the logger named
 * Audit. plus the name, and Audit logs at Info on that same logger. CleanUp removes files from a
 * folder by their last write time.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 审计日志：每个租户一个log4net logger，每天一个文件，存放在租户的审计文件夹
    /// </summary>
    public static class AuditLog
    {
        private const string LoggerPrefix = "Audit.";

        public static void CreateAppender(string name, string folder)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            Logger logger = hierarchy.GetLogger(LoggerPrefix + name) as Logger;
            // The check and the add run under a lock on the logger, so two threads setting up the
            // same tenant attach only one appender, and any later call returns early.
            lock (logger)
            {
                if (logger.GetAppender(name) != null)
                {
                    return;
                }
                PatternLayout layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss} %message%newline");
                layout.ActivateOptions();
                // With date rolling and StaticLogFileName false, lines go to audit_ plus the day
                // as yyyyMMdd plus .log, and a new file starts each day; MinimalLock holds the
                // file only while writing.
                RollingFileAppender appender = new RollingFileAppender
                {
                    Name = name,
                    File = Path.Combine(FileUtil.CheckDir(folder), "audit"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Date,
                    DatePattern = "'_'yyyyMMdd'.log'",
                    StaticLogFileName = false,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                logger.AddAppender(appender);
                // Additivity false keeps audit lines out of parent loggers' appenders, and
                // Configured true lets the hierarchy log even when no configuration file was
                // loaded.
                logger.Additivity = false;
                hierarchy.Configured = true;
            }
        }

        public static void Audit(string name, string message)
        {
            LogManager.GetLogger(LoggerPrefix + name).Info(message);
        }

        /// <summary>
        /// 删除早于指定时间的日志文件
        /// </summary>
        public static void CleanUp(string folder, DateTime olderThan)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            // Only files directly in the folder are checked; a file written exactly at olderThan
            // is kept because the test is strict.
            foreach (string file in Directory.GetFiles(folder))
            {
                if (File.GetLastWriteTime(file) < olderThan)
                {
                    File.Delete(file);
                }
            }
        }
    }
}
