/*
 * Sets up and writes audit logs for one tenant, named by its truncated admin URL, in a
 * subdirectory of the configured audit log path; the constructor registers an appender and calls
 * CleanUp before Log writes entries.
 */
using System;
using System.Linq;
using EAT.Commons.Utilities;

namespace EAT.Business.Service {
    public class TenantAuditManager : AuditManager {
        private String AdminUrl { get; set; }
        private String UserAccount { get; set; }
        private String From { get; set; }

        public TenantAuditManager(String adminUrl, String userAccount, String from) {
            this.AdminUrl = StringUtil.TruncateAddress(adminUrl);
            this.UserAccount = userAccount;
            this.From = from;

            // Uses the truncated URL, so tenants whose URLs truncate alike share one directory and
            // appender.
            AuditRepository = System.IO.Path.Combine(SystemUtil.GetInstance().GetAuditLogPath(), this.AdminUrl);
            AuditLog.CreateAppender(AdminUrl, AuditRepository);
            // Cutoff is now minus the configured keep days; with 30, entries before a month ago
            // qualify.
            AuditLog.CleanUp(AuditRepository, DateTime.Now.AddDays(-SystemUtil.GetInstance().GetAuditLogKeepDays()));
        }

        public override void Log(String message) {
            // Gives lines like "user [web], deleted item".
            AuditLog.Audit(AdminUrl, UserAccount + " [" + From + "], " + message);
        }
    }
}
