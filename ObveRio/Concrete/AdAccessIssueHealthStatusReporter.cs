using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Concrete.ActiveDirectory;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ObveRio.Concrete
{
    /// <summary>
    /// Collects the directory objects the service had to skip, logs them when the operation ends and reports them in
    /// the service's health status (an operation that skipped nothing reports nothing).
    /// </summary>
    public class AdAccessIssueHealthStatusReporter : IAdAccessIssueStatusReporter
    {
        private readonly AdAccessIssueLoggingReporter loggingReporter;
        private readonly IServiceHealthStatusReporter healthStatusReporter;

        public AdAccessIssueHealthStatusReporter(ILoggerService logger, IServiceHealthStatusReporter healthStatusReporter)
        {
            this.loggingReporter = new AdAccessIssueLoggingReporter(logger);
            this.healthStatusReporter = healthStatusReporter;
        }

        public AdAccessSource AdAccessSource => loggingReporter.AdAccessSource;

        public void Begin(AdAccessSource source)
        {
            loggingReporter.Begin(source);
        }

        public void ReportSkippedObject(LdapDirectoryObject obj, params string[] attributes)
        {
            loggingReporter.ReportSkippedObject(obj, attributes);
        }

        public void ReportSkippedObject(string identifierAttribute, string identifierValue, string friendlyName)
        {
            loggingReporter.ReportSkippedObject(identifierAttribute, identifierValue, friendlyName);
        }

        public IReadOnlyDictionary<string, IEnumerable<string>> GetSkippedObjects()
        {
            return loggingReporter.GetSkippedObjects();
        }

        public void End()
        {
            var skippedObjects = loggingReporter.GetSkippedObjects();
            loggingReporter.End();
            if (skippedObjects.Count > 0)
                healthStatusReporter.ReportAdAttributeAccessIssues(loggingReporter.AdAccessSource, skippedObjects);
        }
    }
}
