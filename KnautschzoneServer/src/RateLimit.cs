using System.Collections.Concurrent;
using System.Diagnostics;

namespace Knautschzone.Server;

/// <summary>
/// Refills at ratePerSecond up to burst and starts full. Safe to call from many tasks.
/// </summary>
internal sealed class TokenBucket
{
    private readonly double _rate;
    private readonly double _burst;
    private readonly object _gate = new();
    private double _tokens;
    private long _last = Stopwatch.GetTimestamp();

    public TokenBucket(double ratePerSecond, double burst)
    {
        _rate = ratePerSecond;
        _burst = burst;
        _tokens = burst;
    }

    public bool Take() => Take(1);

    public bool Take(double amount)
    {
        lock (_gate)
        {
            Refill();
            if (_tokens < amount) return false;
            _tokens -= amount;
            return true;
        }
    }

    /// <summary>True once the bucket has refilled to its burst, so nothing is gained by keeping it.</summary>
    public bool IsFull
    {
        get { lock (_gate) { Refill(); return _tokens >= _burst; } }
    }

    private void Refill()
    {
        long now = Stopwatch.GetTimestamp();
        _tokens = Math.Min(_burst, _tokens + Stopwatch.GetElapsedTime(_last, now).TotalSeconds * _rate);
        _last = now;
    }
}

/// <summary>
/// One <see cref="TokenBucket"/> per key, e.g. per IP address.
/// </summary>
internal sealed class KeyedLimiter
{
    private readonly double _rate;
    private readonly double _burst;
    private readonly ConcurrentDictionary<string, TokenBucket> _buckets = new();

    public KeyedLimiter(double ratePerSecond, double burst)
    {
        _rate = ratePerSecond;
        _burst = burst;
    }

    public bool Take(string key) => _buckets.GetOrAdd(key, _ => new TokenBucket(_rate, _burst)).Take();

    /// <summary>Drops keys whose bucket is full again; a new bucket for them would start the same.</summary>
    public void Cleanup()
    {
        foreach (var kv in _buckets)
            if (kv.Value.IsFull) _buckets.TryRemove(kv);
    }
}
