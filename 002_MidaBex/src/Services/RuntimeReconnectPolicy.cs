using System;

namespace MidaBex.Services;

/// <summary>
/// Delivery-plane reconnect policy. The desktop must keep trying until the user disconnects;
/// live-stream click-through does not depend on chat/token health.
/// </summary>
public static class RuntimeReconnectPolicy
{
    /// <summary>Exponential backoff base (ms). Amateur-safe: never give up while the app is running.</summary>
    public const int BaseDelayMs = 2500;

    /// <summary>Cap so a flaky WAN does not back off for minutes between restore attempts.</summary>
    public const int MaxDelayMs = 30_000;

    /// <summary>Max time for ConnectWebSocket + auth handshake before a lap is declared dead.</summary>
    public const int ConnectTimeoutMs = 15_000;

    /// <summary>How often the watchdog checks for a half-open TCP/kernel-sleep connection.</summary>
    public const int WatchdogPollMs = 2000;

    /// <summary>
    /// No inbound WebSocket bytes while nominally authenticated — declare the socket stale and reconnect.
    /// Server heartbeats + snapshots arrive well inside this window on a live path.
    /// </summary>
    public const int InboundStaleMs = 45_000;

    /// <param name="reconnectAttempt">Zero-based retry count after the current close.</param>
    public static int DelayMs(int reconnectAttempt)
    {
        // Clamped so the shift cannot overflow. Delays run 2.5s, 5s, 10s, 20s, then stay at 30s
        // from attempt 4 on.
        var attempt = Math.Clamp(reconnectAttempt, 0, 10);
        var ms = BaseDelayMs * (1 << attempt);
        return Math.Min(ms, MaxDelayMs);
    }

    /// <summary>True when <paramref name="lastInboundUtc"/> is older than <see cref="InboundStaleMs"/>.</summary>
    public static bool IsInboundStale(DateTimeOffset lastInboundUtc, DateTimeOffset nowUtc)
        => nowUtc - lastInboundUtc >= TimeSpan.FromMilliseconds(InboundStaleMs);

    /// <summary>
    /// After one cycle finishes, the outer loop must exit when the app is shutting down OR the user
    /// explicitly suppressed auto-reconnect. Without this, a manual Disconnect immediately dials again.
    /// </summary>
    public static bool ShouldExitConnectLoop(bool loopCancelled, bool userDisconnectSuppressed)
        => loopCancelled || userDisconnectSuppressed;

    /// <summary>True only while the connect loop may schedule another WebSocket cycle.</summary>
    public static bool ShouldAutoReconnect(bool userDisconnectSuppressed, bool loopCancelled)
        => ConnectionActionState.ShouldAutoReconnect(userDisconnectSuppressed) && !loopCancelled;
}
