/*
 * Holds preview bytes in memory per tab, then per bucket, as lists of entries matched on object
 * key plus read offset. TryGet returns a hit only when the stored size and last-modified time also
 * match, so a changed object misses even if its key and offset are cached. Put replaces a matching
 * entry or appends a new one, then evicts the least recently accessed entries across the whole tab
 * until the tab fits `CacheBytesPerTab`. Every member takes the same single lock, so all reads and
 * updates of the nested dictionaries happen one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S3Lite.Core.Models;

namespace S3Lite.Core.Preview;

public class PreviewCache
{
    private readonly PreviewSettings _settings;
    private readonly object _lock = new();
    /// <summary>
    /// One cached read; Size and LastModified describe the object when it was read and act as a
    /// staleness check, while Data.Length is what counts toward the limit.
    /// </summary>
    private sealed class CacheEntry
    {
        public required string Key;
        public required long Size;
        public required DateTime? LastModified;
        public required long Offset;
        public required byte[] Data;
        /// <summary>
        /// Set on every Put and hit; eviction orders on this value, not on list position.
        /// </summary>
        public long LastAccessTicks;
    }

    /// <summary>
    /// tabId, then bucket, then the entries for that bucket; empty lists are left in place after
    /// eviction.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, List<CacheEntry>>> _tabs = new();

    public PreviewCache(PreviewSettings? settings = null)
    {
        _settings = settings ?? new PreviewSettings();
    }

    public bool TryGet(string tabId, string bucket, string key, long size, DateTime? lastModified, long offset, out byte[] data)
    {
        lock (_lock)
        {
            if (_tabs.TryGetValue(tabId, out var buckets) && buckets.TryGetValue(bucket, out var list))
            {
                // Exact match: Key and Offset
                var entry = list.FirstOrDefault(e => e.Key == key && e.Offset == offset);
                // A key/offset match with a different size or time is a miss but stays stored
                // until a Put for the same key and offset overwrites it.
                if (entry != null && entry.Size == size && entry.LastModified == lastModified)
                {
                    entry.LastAccessTicks = DateTime.UtcNow.Ticks;
                    // Moves the entry to the end of its list; the refreshed tick is what spares it
                    // from eviction.
                    list.Remove(entry);
                    list.Add(entry);
                    data = entry.Data;
                    return true;
                }
            }
            data = null!;
            return false;
        }
    }

    public void Put(string tabId, string bucket, string key, long size, DateTime? lastModified, long offset, byte[] data)
    {
        lock (_lock)
        {
            if (!_tabs.TryGetValue(tabId, out var buckets))
            {
                buckets = new Dictionary<string, List<CacheEntry>>();
                _tabs[tabId] = buckets;
            }

            if (!buckets.TryGetValue(bucket, out var list))
            {
                list = new List<CacheEntry>();
                buckets[bucket] = list;
            }

            // Find exact match
            var exactMatch = list.FirstOrDefault(e => e.Key == key && e.Offset == offset);
            if (exactMatch != null)
            {
                // Updates in place and returns early, so the eviction loop below is skipped on
                // this path.
                exactMatch.Data = data;
                exactMatch.Size = size;
                exactMatch.LastModified = lastModified;
                exactMatch.LastAccessTicks = DateTime.UtcNow.Ticks;
                return;
            }

            list.Add(new CacheEntry
            {
                Key = key,
                Size = size,
                LastModified = lastModified,
                Offset = offset,
                Data = data,
                LastAccessTicks = DateTime.UtcNow.Ticks
            });

            // LRU eviction per tab
            var total = buckets.Values.Sum(l => l.Sum(e => (long)e.Data.Length));
            // The limit applies to all buckets' lists within a tab. Count > 1 always keeps one
            // entry, even if that entry alone exceeds the limit. Example: with a limit of 1000,
            // entries of 600 and then 700 total 1300, so the 600 is evicted.
            while (total > _settings.CacheBytesPerTab && buckets.Values.Sum(l => l.Count) > 1)
            {
                // Finds the entry with the oldest tick in any bucket of this tab, carrying its
                // owning list so it can be removed; ties go to the first one enumerated.
                var (owner, entry) = buckets.Values.SelectMany(l => l.Select(e => (l, e))).OrderBy(x => x.e.LastAccessTicks).First();
                owner.Remove(entry);
                // Keeps the running total in step without re-summing every list.
                total -= entry.Data.Length;
            }
        }
    }

    public void RemoveTab(string tabId)
    {
        lock (_lock)
        {
            _tabs.Remove(tabId);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _tabs.Clear();
        }
    }

    public long TotalBytes
    {
        get
        {
            lock (_lock)
            {
                // Sums across every tab under the lock, giving one consistent figure.
                return _tabs.Values
                    .SelectMany(b => b.Values)
                    .SelectMany(e => e)
                    .Sum(e => (long)e.Data.Length);
            }
        }
    }
}
