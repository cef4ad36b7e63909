// Stand-in for Volo.Abp.Caching (not served here): typed caches over Microsoft's distributed memory cache,
// items kept as JSON.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(TCacheKey key);

    /// <summary>
    /// Runs the factory on a miss and keeps what it gives, unless that is null.
    /// </summary>
    Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory);

    Task SetAsync(TCacheKey key, TCacheItem value);

    Task RemoveAsync(TCacheKey key);
}

public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class
{
}

public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    private readonly IDistributedCache _cache;

    public DistributedCache(IDistributedCache cache)
    {
        _cache = cache;
    }

    // The entry key names the item type, so every view of one item type shares its entries.
    protected virtual string NormalizeKey(TCacheKey key)
    {
        return $"c:{typeof(TCacheItem).FullName},k:{key}";
    }

    public async Task<TCacheItem?> GetAsync(TCacheKey key)
    {
        var json = await _cache.GetStringAsync(NormalizeKey(key));
        return json == null ? null : JsonConvert.DeserializeObject<TCacheItem>(json);
    }

    public async Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory)
    {
        var item = await GetAsync(key);
        if (item != null)
        {
            return item;
        }

        item = await factory();
        if (item != null)
        {
            await SetAsync(key, item);
        }
        return item;
    }

    public Task SetAsync(TCacheKey key, TCacheItem value)
    {
        return _cache.SetStringAsync(NormalizeKey(key), JsonConvert.SerializeObject(value));
    }

    public Task RemoveAsync(TCacheKey key)
    {
        return _cache.RemoveAsync(NormalizeKey(key));
    }
}

public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem> where TCacheItem : class
{
    public DistributedCache(IDistributedCache cache) : base(cache) { }
}
