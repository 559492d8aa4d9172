// Part of the System.DirectoryServices.AccountManagement stand-in: one directory object found by a search.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.DirectoryServices.AccountManagement
{
    internal class DirectoryObject
    {
        private readonly Dictionary<string, object[]> values = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);

        public DirectoryObject(SearchResult result)
        {
            foreach (string name in result.Properties.PropertyNames)
            {
                var collection = result.Properties[name];
                var items = new object[collection.Count];
                collection.CopyTo(items, 0);
                values[name] = items;
            }

            DistinguishedName = UpperCaseTypes(First("distinguishedName") as string ?? First("entryDN") as string ?? DnFromPath(result.Path));
        }

        public string DistinguishedName { get; }

        public object First(string name)
        {
            return values.TryGetValue(name, out var items) && items.Length > 0 ? items[0] : null;
        }

        public int? Integer(string name)
        {
            var value = First(name);
            if (value == null) return null;
            if (value is int number) return number;
            return int.TryParse(value.ToString(), out var parsed) ? parsed : (int?)null;
        }

        /// <summary>Writes the attribute types of a DN in capitals, as AD gives them ("cn=x,dc=y" -> "CN=x,DC=y").</summary>
        private static string UpperCaseTypes(string dn)
        {
            return Regex.Replace(dn, @"(^|(?<!\\),)\s*([A-Za-z][A-Za-z0-9-]*)=", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant() + "=");
        }

        private static string DnFromPath(string path)
        {
            var schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
            var rest = schemeEnd >= 0 ? path.Substring(schemeEnd + 3) : path;
            var slash = rest.IndexOf('/');
            return slash >= 0 && rest.IndexOf('=') > slash ? rest.Substring(slash + 1) : rest;
        }
    }
}
