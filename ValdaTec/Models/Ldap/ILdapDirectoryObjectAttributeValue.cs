using System;
using System.Security.Principal;

namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// A single value of an LDAP attribute, readable as the raw bytes the server sent or converted to a .NET type.
    /// </summary>
    public interface ILdapDirectoryObjectAttributeValue
    {
        LdapAttributeValueKind Kind { get; }

        byte[] RawValueBytes { get; }

        bool IsTypeAware { get; }

        byte[] AsBytes();

        DateTime AsDateTime();

        bool AsBoolean();

        int AsInt32();

        long AsInt64();

        string AsString();

        Guid AsGuid();

        string AsNativeGuid();

        SecurityIdentifier AsSid();

        object GetValue();

        void SetValue(object newValue);

        string ToFormattedString(string formatSpecifier = null);
    }
}
