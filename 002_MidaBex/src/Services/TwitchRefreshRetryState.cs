/*
 * Tracks consecutive transient refresh failures and the earliest time the next attempt is allowed;
 * Reset clears both.
 */
using System;

namespace MidaBex.Services;

/// <summary>Backoff + jitter wall for transient Twitch refresh (swift BT-06).</summary>
public sealed class TwitchRefreshRetryState
{
    public const int MaxTrackedFailures = 8;

    public int TransientFailures { get; private set; }

    public DateTimeOffset NextAttemptUtc { get; private set; }

    public bool CanAttempt(DateTimeOffset now) => now >= NextAttemptUtc;

    public TimeSpan RecordTransientFailure(DateTimeOffset now)
    {
        // The failure count is capped at 8, and the delay index is count minus one. Failures 1
        // through 4 wait 5, 10, 20 and 40 minutes; the fifth and later failures wait 60.
        TransientFailures = Math.Min(MaxTrackedFailures, TransientFailures + 1);
        var delay = DelayForAttempt(TransientFailures - 1);
        NextAttemptUtc = now + delay;
        return delay;
    }

    public void Reset()
    {
        TransientFailures = 0;
        // The default timestamp lets CanAttempt succeed immediately.
        NextAttemptUtc = default;
    }

    public static TimeSpan DelayForAttempt(int attempt)
    {
        // Index 6 would give 5 × 64 = 320 minutes, which is capped at 60.
        var n = Math.Clamp(attempt, 0, 6);
        var minutes = Math.Min(60, 5 * (1 << n));
        return TimeSpan.FromMinutes(minutes);
    }
}
