/*
 * Wraps IMemoryCache with typed keys and values. Every entry gets the same expiration, counted
 * from the moment it is added and not renewed by reads.
 */
using Microsoft.Extensions.Caching.Memory;

namespace ConnectionApp.Server.Core
{
    /// <summary>
    /// Typed entries of the memory cache, each kept for the same time.
    /// </summary>
    public class InMemoryCacheService<TKey, TValue> where TKey : notnull
    {
        private readonly IMemoryCache _cache;
        private readonly TimeSpan _expiration;

        public InMemoryCacheService(IMemoryCache cache, TimeSpan expiration)
        {
            _cache = cache;
            _expiration = expiration;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            // A miss, or an entry under the key whose value is not a TValue, returns false and
            // leaves value at its default.
            return _cache.TryGetValue(key, out value!);
        }

        public void Add(TKey key, TValue value)
        {
            _cache.Set(key, value, _expiration);
        }

        public void Remove(TKey key)
        {
            _cache.Remove(key);
        }
    }
}
