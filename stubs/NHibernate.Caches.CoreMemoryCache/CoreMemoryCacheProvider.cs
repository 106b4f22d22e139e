// A small in-memory replacement for the NHibernate.Caches.CoreMemoryCache package, which is not served here.
using System.Collections.Concurrent;
using NHibernate.Cache;

namespace NHibernate.Caches.CoreMemoryCache;

/// <summary>Builds one <see cref="CoreMemoryCache"/> per cache region.</summary>
public class CoreMemoryCacheProvider : ICacheProvider
{
    private readonly ConcurrentDictionary<string, CoreMemoryCache> _caches = new();

#pragma warning disable CS0618 // ICache is obsolete in NHibernate 5, but the interface still returns it
    public ICache BuildCache(string regionName, IDictionary<string, string> properties)
#pragma warning restore CS0618
    {
        regionName ??= string.Empty;
        return _caches.GetOrAdd(regionName, name => new CoreMemoryCache(name, properties));
    }

    public long NextTimestamp() => Timestamper.Next();

    public void Start(IDictionary<string, string> properties) { }

    public void Stop()
    {
        foreach (var cache in _caches.Values) cache.Clear();
        _caches.Clear();
    }
}

/// <summary>A region cache backed by a dictionary, with absolute expiration.</summary>
public class CoreMemoryCache : CacheBase
{
    private const int DefaultExpirationSeconds = 300;
    private readonly ConcurrentDictionary<object, (object Value, DateTime ExpiresAt)> _entries = new();

    public CoreMemoryCache(string regionName, IDictionary<string, string>? properties)
    {
        RegionName = regionName;
        Expiration = TimeSpan.FromSeconds(ReadExpiration(properties));
    }

    public override string RegionName { get; }

    /// <summary>How long an entry lives after it was put.</summary>
    public TimeSpan Expiration { get; }

    public override int Timeout => Timestamper.OneMs * 60000;

    public override object? Get(object key)
    {
        if (key == null || !_entries.TryGetValue(key, out var entry)) return null;
        if (entry.ExpiresAt > DateTime.UtcNow) return entry.Value;
        _entries.TryRemove(new KeyValuePair<object, (object, DateTime)>(key, entry));
        return null;
    }

    public override void Put(object key, object value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        _entries[key] = (value, DateTime.UtcNow + Expiration);
    }

    public override void Remove(object key)
    {
        ArgumentNullException.ThrowIfNull(key);
        _entries.TryRemove(key, out _);
    }

    public override void Clear() => _entries.Clear();

    public override void Destroy() => Clear();

    public override object? Lock(object key) => null;

    public override void Unlock(object key, object lockValue) { }

    public override long NextTimestamp() => Timestamper.Next();

    private static int ReadExpiration(IDictionary<string, string>? properties)
    {
        if (properties == null) return DefaultExpirationSeconds;
        foreach (var name in new[] { "expiration", "cache.default_expiration" })
        {
            if (properties.TryGetValue(name, out var text) && int.TryParse(text, out var seconds) && seconds > 0)
                return seconds;
        }
        return DefaultExpirationSeconds;
    }
}
