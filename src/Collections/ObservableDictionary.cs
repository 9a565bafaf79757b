/*
 * Keeps key/value pairs in a private Dictionary and raises CollectionChanged after each successful
 * Add or Remove, passing the affected value. Enumerating yields only the values, in the inner
 * dictionary's order, not key/value pairs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace GarlaTix.Collections
{
    /// <summary>
    /// A dictionary that raises CollectionChanged when an entry is added or removed. Enumerating it
    /// yields the values, so callers can walk the stored items directly.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<TValue>, INotifyCollectionChanged
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public TValue this[TKey key]
        {
            // There is no setter, so stored values change only through Add and Remove, and both of
            // those notify. A missing key throws KeyNotFoundException.
            get { return items[key]; }
        }

        public bool ContainsKey(TKey key)
        {
            return items.ContainsKey(key);
        }

        public void Add(TKey key, TValue value)
        {
            // A duplicate key throws here, before any event is raised, so listeners never see an
            // entry that was not stored.
            items.Add(key, value);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value));
        }

        public bool Remove(TKey key)
        {
            TValue value;
            // The value is read before removal so that the Remove notification can carry it. An
            // absent key returns false and raises no event.
            if (!items.TryGetValue(key, out value)) return false;
            items.Remove(key);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, value));
            return true;
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
