// Stand-in for the request side of System.DirectoryServices.Protocols: search requests and their controls.
using System.Collections;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public enum PartialResultProcessing
    {
        NoPartialResultSupport,
        ReturnPartialResults,
        ReturnPartialResultsAndNotifyCallback
    }

    public class DirectoryControl
    {
        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            Type = type;
        }

        public string Type { get; }
    }

    /// <summary>AD's change notification control (LDAP_SERVER_NOTIFICATION_OID).</summary>
    public class DirectoryNotificationControl : DirectoryControl
    {
        public const string NotificationOid = "1.2.840.113556.1.4.528";

        public DirectoryNotificationControl() : base(NotificationOid, null, true, true)
        {
        }
    }

    public class DirectoryControlCollection : CollectionBase
    {
        public int Add(DirectoryControl control) => InnerList.Add(control ?? throw new ArgumentNullException(nameof(control)));
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList ?? new string[0];
        }

        public string DistinguishedName { get; set; }

        public object Filter { get; set; }

        public SearchScope Scope { get; set; }

        public string[] Attributes { get; }
    }
}
