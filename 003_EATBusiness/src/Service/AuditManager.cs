/*
 * Base for audit loggers: subclasses set AuditRepository, which anyone can read, and implement
 * Log.
 */
namespace EAT.Business.Service
{
    public abstract class AuditManager
    {
        private string _auditRepository;
        public string AuditRepository
        { 
            get { return _auditRepository; }
            protected set { _auditRepository = value; }
        }

        public abstract void Log(string message );
    }
}
