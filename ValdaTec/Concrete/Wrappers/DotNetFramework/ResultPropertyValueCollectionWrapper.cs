using System;
using System.Collections;
using System.DirectoryServices;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class ResultPropertyValueCollectionWrapper : IResultPropertyValueCollection
    {
        private readonly ResultPropertyValueCollection innerCollection;

        public ResultPropertyValueCollectionWrapper(ResultPropertyValueCollection innerCollection)
        {
            this.innerCollection = innerCollection;
        }

        public object this[int index] => innerCollection[index];

        public int Count => innerCollection.Count;

        public object SyncRoot => ((ICollection) innerCollection).SyncRoot;

        public bool IsSynchronized => ((ICollection) innerCollection).IsSynchronized;

        public bool Contains(object value)
        {
            return innerCollection.Contains(value);
        }

        public void CopyTo(Array array, int index)
        {
            ((ICollection) innerCollection).CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return innerCollection.GetEnumerator();
        }
    }
}
