using System;

namespace MidaBex.Services;

/// <summary>
/// IRC reconnect cadence (swift contract per BT-04):
/// base 2.5s × 2ⁿ, capped at 60s. Separate from generic transport backoff helpers.
/// </summary>
public static class TwitchIrcBackoff
{
    public static readonly TimeSpan Initial = TimeSpan.FromMilliseconds(2500);
    public static readonly TimeSpan Cap = TimeSpan.FromSeconds(60);

    public static TimeSpan DelayForAttempt(int attempt)
    {
        // Negative attempts count as 0. Delays run 2.5s, 5s, 10s, 20s, 40s, then 60s from attempt
        // 5 on; a double cannot overflow here.
        var index = Math.Max(0, attempt);
        var ms = Initial.TotalMilliseconds * Math.Pow(2, index);
        if (ms > Cap.TotalMilliseconds)
        {
            return Cap;
        }

        return TimeSpan.FromMilliseconds(ms);
    }
}
