/*
 * Keeps recently used profiles in memory for an hour. Each key joins the profile id, track index
 * and plugin index with underscores, so id 5, track 2, plugin 0 gives "5_2_0". The key that
 * SetProfileInCache builds from the profile's own fields must match the triple that callers later
 * pass to the get and invalidate methods, or the entry is never found.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services
{
    public class ProfileCacheService
    {
        private readonly MemoryCache _cache;
        private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(60); // We expect users never change profiles while working
        /// <summary>
        /// Each entry is stored with size 1, so this limit means the cache holds at most 128
        /// profiles at once.
        /// </summary>
        private readonly int _cacheSizeLimit = 128;

        public ProfileCacheService()
        {
            
            // Create the memory cache with a size limit
            _cache = new MemoryCache(new MemoryCacheOptions
            {
                SizeLimit = _cacheSizeLimit
            });
        }

        public Profile? GetProfileFromCache(int id, int trackId, int pluginIndex)
        {
            var cacheKey = $"{id}_{trackId}_{pluginIndex}";
            return _cache.TryGetValue(cacheKey, out Profile? cachedProfile) ? cachedProfile : null;
        }

        public void SetProfileInCache(Profile? profile)
        {
            if (profile == null)
                return;

            var cacheKey = $"{profile.Id}_{profile.trackIndex}_{profile.pluginIndex}";
            _cache.Set(cacheKey, profile, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = _cacheDuration,
                Size = 1 // Each profile takes 1 unit of cache size
            });
        }

        public void InvalidateProfileInCache(int id, int trackId, int pluginIndex)
        {
            var cacheKey = $"{id}_{trackId}_{pluginIndex}";
            _cache.Remove(cacheKey);
        }

        public void InvalidateAll()
        {
            // Compacting by 100 percent evicts every entry currently in the cache.
            _cache.Compact(1.0);
        }
    }
} 
