/*
 * Thread-safe set built on a ConcurrentDictionary, whose keys are the members and whose byte
 * values are ignored.
 */
namespace BRIBERIX.Core.Cache
{
    internal class ConcurrentHashSet<T>
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<T, byte> _dictionary = new System.Collections.Concurrent.ConcurrentDictionary<T, byte>();

        /// <summary>
        /// Add and Remove return false when the item is already present or already absent, so
        /// duplicates are never stored.
        /// </summary>
        public bool Add(T item) => _dictionary.TryAdd(item, 0);
        public bool Remove(T item) => _dictionary.TryRemove(item, out _);
        public bool Contains(T item) => _dictionary.ContainsKey(item);
        public void Clear() => _dictionary.Clear();
        public IEnumerable<T> Items => _dictionary.Keys;
        public int Count => _dictionary.Count;
        public List<T> ToList() => new List<T>(_dictionary.Keys);
    }
}
