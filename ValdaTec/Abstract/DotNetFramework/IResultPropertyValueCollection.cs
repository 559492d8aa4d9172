/*
 * Indexes one search-result property's values and tests whether it contains a value.
 */
using System.Collections;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IResultPropertyValueCollection : ICollection
    {
        object this[int index] { get; }
        bool Contains(object value);
    }
}
