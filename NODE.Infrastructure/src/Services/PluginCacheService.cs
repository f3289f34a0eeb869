/*
 * Keeps Plugin objects in an in-process memory cache under the key DeviceInfo.ToCacheKey()
 * produces, so get, set and remove calls for the same device reach the same entry. Each entry
 * expires 60 minutes after it is stored.
 */
using Microsoft.Extensions.Caching.Memory;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services;

public class PluginCacheService
{
    private readonly MemoryCache _cache;
    private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Every entry is stored with Size 1, so this limit caps the cache at 128 plugins at once.
    /// </summary>
    private readonly int _cacheSizeLimit = 128;

    public PluginCacheService()
    {
        _cache = new MemoryCache(new MemoryCacheOptions { SizeLimit = _cacheSizeLimit });
    }

    public Plugin? GetPluginFromCache(DeviceInfo deviceInfo)
    {
        var cacheKey = deviceInfo.ToCacheKey();
        // A missing or expired key gives null.
        if (_cache.TryGetValue(cacheKey, out Plugin? plugin)) return plugin;
        return null;
    }

    public void SetPluginInCache(Plugin plugin, DeviceInfo deviceInfo)
    {
        var cacheKey = deviceInfo.ToCacheKey();
        _cache.Set(cacheKey, plugin, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = _cacheDuration,
            Size = 1 // Each plugin counts as one item
        });
    }

    public void InvalidatePluginInCache(DeviceInfo deviceInfo)
    {
        var cacheKey = deviceInfo.ToCacheKey();
        _cache.Remove(cacheKey);
    }

    public void InvalidateAll()
    {
        _cache.Compact(1.0); // This removes all entries
    }
}
