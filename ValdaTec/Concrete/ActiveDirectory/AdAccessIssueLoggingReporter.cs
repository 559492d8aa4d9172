using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory
{
    /// <summary>
    /// Collects the directory objects an operation had to skip because they could not be read completely, and writes
    /// them to the log and the audit log when the operation ends.
    /// </summary>
    public class AdAccessIssueLoggingReporter : IAdAccessIssueStatusReporter
    {
        private readonly ILoggerService logger;
        private readonly Dictionary<string, HashSet<string>> skippedObjects = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly object syncObject = new object();

        public AdAccessIssueLoggingReporter(ILoggerService logger)
        {
            this.logger = logger;
        }

        public AdAccessSource AdAccessSource { get; private set; } = AdAccessSource.Unspecified;

        public void Begin(AdAccessSource source)
        {
            lock (syncObject)
            {
                AdAccessSource = source;
                skippedObjects.Clear();
            }
        }

        public void ReportSkippedObject(LdapDirectoryObject obj, params string[] attributes)
        {
            if (obj == null)
            {
                return;
            }

            Add(obj.DistinguishedName, attributes ?? new string[0]);
        }

        public void ReportSkippedObject(string identifierAttribute, string identifierValue, string friendlyName)
        {
            var key = string.IsNullOrWhiteSpace(identifierAttribute) ? identifierValue : identifierAttribute + "=" + identifierValue;
            Add(key, string.IsNullOrWhiteSpace(friendlyName) ? new string[0] : new[] { friendlyName });
        }

        public IReadOnlyDictionary<string, IEnumerable<string>> GetSkippedObjects()
        {
            lock (syncObject)
            {
                return skippedObjects.ToDictionary(x => x.Key, x => (IEnumerable<string>)x.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
            }
        }

        public void End()
        {
            var skipped = GetSkippedObjects();
            if (skipped.Count == 0)
            {
                return;
            }

            var message = $"{skipped.Count} Active Directory object(s) could not be read completely during {AdAccessSource} and were skipped. Check the permissions of the service account on these objects.";

            logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.General, message + Environment.NewLine +
                string.Join(Environment.NewLine, skipped.Select(x => "\t" + x.Key + (x.Value.Any() ? " (" + string.Join(", ", x.Value) + ")" : string.Empty))));
            logger.Audit(new AdAccessIssueAuditEvent(AdAccessSource, skipped, message));
        }

        private void Add(string key, IEnumerable<string> values)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (syncObject)
            {
                if (!skippedObjects.TryGetValue(key, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    skippedObjects.Add(key, set);
                }

                foreach (var value in values.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    set.Add(value);
                }
            }
        }
    }
}
