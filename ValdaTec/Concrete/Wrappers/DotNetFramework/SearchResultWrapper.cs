using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class SearchResultWrapper : ISearchResult
    {
        private readonly SearchResult innerResult;

        public SearchResultWrapper(SearchResult innerResult)
        {
            this.innerResult = innerResult;
        }

        public string Path => innerResult.Path;

        /// <summary>
        /// Distinguished name of the parent object: the result's DN without its first RDN.
        /// </summary>
        public string ParentDn
        {
            get
            {
                var dn = GetDistinguishedName();
                if (string.IsNullOrEmpty(dn)) return null;

                for (var i = 0; i < dn.Length; i++)
                {
                    if (dn[i] == '\\')
                    {
                        i++;
                        continue;
                    }

                    if (dn[i] == ',') return dn.Substring(i + 1);
                }

                return null;
            }
        }

        public Guid ObjectGuid
        {
            get
            {
                if (!ContainsProperty("objectGUID")) return Guid.Empty;
                var value = innerResult.Properties["objectGUID"][0];
                switch (value)
                {
                    case byte[] bytes:
                        return new Guid(bytes);
                    case Guid guid:
                        return guid;
                    case string text:
                        // Directory clients that return every value as text give the GUID either in its text
                        // form or as its 16 bytes, one per character.
                        if (Guid.TryParse(text, out var parsed)) return parsed;
                        return text.Length == 16 && text.All(c => c <= 0xFF)
                            ? new Guid(text.Select(c => (byte) c).ToArray())
                            : Guid.Empty;
                    default:
                        return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// The object GUID as AD's native GUID string (the GUID bytes in hex, in storage order).
        /// </summary>
        public string NativeGuid
        {
            get
            {
                var guid = ObjectGuid;
                return guid == Guid.Empty ? null : string.Concat(guid.ToByteArray().Select(b => b.ToString("x2")));
            }
        }

        public bool ContainsProperty(string name)
        {
            return innerResult.Properties.Contains(name) && innerResult.Properties[name].Count > 0;
        }

        public IResultPropertyValueCollection GetPropertyValues(string name)
        {
            return new ResultPropertyValueCollectionWrapper(innerResult.Properties[name]);
        }

        public IEnumerable<string> GetPropertyNames()
        {
            return innerResult.Properties.PropertyNames.Cast<string>().ToList();
        }

        private string GetDistinguishedName()
        {
            if (ContainsProperty("distinguishedName")) return innerResult.Properties["distinguishedName"][0] as string;

            var path = innerResult.Path;
            if (string.IsNullOrEmpty(path)) return null;
            var schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0) return path;
            var rest = path.Substring(schemeEnd + 3);
            var slash = rest.IndexOf('/');
            return slash >= 0 ? rest.Substring(slash + 1) : rest;
        }
    }
}
