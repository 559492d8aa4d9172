// Stand-in for the response side of System.DirectoryServices.Protocols: entries, their attributes, result codes.
using System.Collections;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    public enum ResultCode
    {
        Success = 0,
        NoSuchObject = 32,
        EntryAlreadyExists = 68
    }

    public abstract class DirectoryResponse
    {
        protected DirectoryResponse(ResultCode resultCode)
        {
            ResultCode = resultCode;
        }

        public virtual ResultCode ResultCode { get; }
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message) : base(message)
        {
        }
    }

    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(DirectoryResponse response, string message) : base(message)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    /// <summary>One attribute of an entry; values are kept as received and converted on request.</summary>
    public class DirectoryAttribute : CollectionBase
    {
        public DirectoryAttribute(string name, params byte[][] values)
        {
            Name = name;
            foreach (var value in values)
            {
                InnerList.Add(value);
            }
        }

        public string Name { get; }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
            {
                return (byte[][])InnerList.ToArray(typeof(byte[]));
            }

            if (valuesType == typeof(string))
            {
                var texts = new string[Count];
                for (int i = 0; i < Count; i++)
                {
                    texts[i] = Encoding.UTF8.GetString((byte[])InnerList[i]);
                }

                return texts;
            }

            throw new ArgumentException("Values can be read as byte[] or string.", nameof(valuesType));
        }
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        public DirectoryAttribute this[string attributeName] =>
            (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()];

        public bool Contains(string attributeName) => Dictionary.Contains(attributeName.ToLowerInvariant());

        internal void Add(DirectoryAttribute attribute) => Dictionary.Add(attribute.Name.ToLowerInvariant(), attribute);
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }

        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    public class PartialResultsCollection : ReadOnlyCollectionBase
    {
        internal PartialResultsCollection(ICollection results)
        {
            InnerList.AddRange(results);
        }
    }
}
