// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): named in-memory caches that refresh
// themselves once their lifetime has passed.
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Cache
{
    public class CacheManager
    {
        private readonly Dictionary<string, object> _caches = new Dictionary<string, object>();

        public bool Contains(string name)
        {
            return _caches.ContainsKey(name);
        }

        public void Add<T>(string name, MemoryCache<T> cache)
        {
            _caches.Add(name, cache);
        }

        public List<T> GetItems<T>(string name)
        {
            return ((MemoryCache<T>)_caches[name]).GetItems();
        }
    }

    public class MemoryCache<T>
    {
        private List<T> _items;
        private DateTime _refreshed;

        public TimeSpan CacheLifetime { get; set; }

        public Func<List<T>> RefreshMethod { get; set; }

        public List<T> GetItems()
        {
            if (_items == null || DateTime.UtcNow - _refreshed >= CacheLifetime)
            {
                _items = RefreshMethod() ?? new List<T>();
                _refreshed = DateTime.UtcNow;
            }
            return new List<T>(_items);
        }
    }
}
