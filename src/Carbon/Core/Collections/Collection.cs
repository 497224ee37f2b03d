using System.Collections;
using System.Collections.Generic;

namespace Carbon.Core.Collections
{
    /// <summary>
    /// A plain growable list of items, compared with their own Equals. Callers that share one
    /// across threads lock on the instance.
    /// </summary>
    public class Collection<T> : IEnumerable<T>
    {
        private readonly List<T> mItems;

        public Collection()
        {
            mItems = new List<T>();
        }

        public Collection(int capacity)
        {
            mItems = new List<T>(capacity);
        }

        public int Count
        {
            get { return mItems.Count; }
        }

        public void Add(T item)
        {
            mItems.Add(item);
        }

        public bool Remove(T item)
        {
            return mItems.Remove(item);
        }

        public bool Contains(T item)
        {
            return mItems.Contains(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
