/*
 * Keeps recent event ids in insertion order so that a repeat delivery within the time-to-live
 * counts as a duplicate. IsDuplicate prunes expired entries first. On a hit it refreshes that
 * entry's timestamp; on a miss it appends the id and evicts the oldest entries beyond capacity.
 */
using System;
using System.Collections.Generic;

namespace MidaBex.Services;

/// <summary>Bounded recent event_id set with per-entry TTL (same shape as desktop dedup contract).</summary>
public sealed class RuntimeEventDedupCache
{
    public const int DefaultCapacity = 256;
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(60);

    private readonly int _capacity;
    private readonly TimeSpan _ttl;
    private readonly List<(string Id, DateTimeOffset At)> _items = new();

    public RuntimeEventDedupCache(int capacity = DefaultCapacity, TimeSpan? ttl = null)
    {
        // Capacity has a floor of 8; for example, a requested 3 becomes 8.
        _capacity = Math.Max(8, capacity);
        _ttl = ttl ?? DefaultTtl;
    }

    public int Count => _items.Count;

    public bool IsDuplicate(string eventId, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(eventId))
        {
            return false;
        }

        Prune(now);
        for (var i = 0; i < _items.Count; i++)
        {
            if (!string.Equals(_items[i].Id, eventId, StringComparison.Ordinal))
            {
                continue;
            }

            // A hit refreshes the time but keeps the entry's position, so it can still be evicted
            // first by capacity.
            _items[i] = (eventId, now);
            return true;
        }

        _items.Add((eventId, now));
        while (_items.Count > _capacity)
        {
            _items.RemoveAt(0);
        }

        return false;
    }

    /// <summary>
    /// An entry expires only when it is strictly older than the TTL; at exactly 60 seconds it still
    /// counts.
    /// </summary>
    public void Prune(DateTimeOffset now) => _items.RemoveAll(item => now - item.At > _ttl);
}
