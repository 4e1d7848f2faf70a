using System.Collections;
using System.Collections.Generic;

namespace MBOXtractor
{
    /// <summary>
    /// A list in insertion order that holds each item once: adding an item it already holds does
    /// nothing.
    /// </summary>
    internal class UniqueList<T> : IEnumerable<T>
    {
        private List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(T item)
        {
            if (!items.Contains(item))
            {
                items.Add(item);
            }
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }

        public bool Remove(T item)
        {
            return items.Remove(item);
        }

        public void Clear()
        {
            items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
