/*
 * Declares a reporter with Begin and End calls and two ways to record a skipped directory object:
 * a loaded LdapDirectoryObject plus any number of attribute names, or an identifier attribute, its
 * value and a friendly name.
 */
using System.Collections.Generic;
using ValdaTec.Models.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IAdAccessIssueStatusReporter
    {
        void Begin(AdAccessSource source);

        void ReportSkippedObject(LdapDirectoryObject obj, params string[] attributes);
        void ReportSkippedObject(string identifierAttribute, string identifierValue, string friendlyName);

        AdAccessSource AdAccessSource { get; }

        /// <summary>
        /// Returns the recorded entries as a read-only dictionary from string keys to string
        /// sequences. This shape, with the AdAccessSource property, matches
        /// IServiceHealthStatusReporter.ReportAdAttributeAccessIssues.
        /// </summary>
        IReadOnlyDictionary<string, IEnumerable<string>> GetSkippedObjects();

        void End();
    }
}
