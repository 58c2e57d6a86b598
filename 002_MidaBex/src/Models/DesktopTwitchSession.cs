namespace MidaBex.Models;

/// <summary>
/// Twitch OAuth material as TwitchCredentialStore keeps it. Times are local-clock ticks, so the
/// checks below take DateTime.Now.
/// </summary>
public sealed record DesktopTwitchSession
{
    public string AccessToken { get; init; } = string.Empty;
    public string RefreshToken { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public long AccessValidUntilLocalTicks { get; init; }
    public long FirstFullAuthLocalTicks { get; init; }

    public bool HasAllSecrets =>
        !string.IsNullOrWhiteSpace(AccessToken) &&
        !string.IsNullOrWhiteSpace(RefreshToken) &&
        !string.IsNullOrWhiteSpace(ClientId);

    public bool IsAccessValidByLocalClock(DateTime nowLocal, long marginMs) =>
        nowLocal.AddMilliseconds(marginMs).Ticks < AccessValidUntilLocalTicks;

    /// <summary>A session is reused for up to thirty days after the last full sign-in.</summary>
    public bool IsWithinThirtyDayReuseWindow(DateTime nowLocal) =>
        FirstFullAuthLocalTicks > 0 && nowLocal.Ticks - FirstFullAuthLocalTicks <= TimeSpan.FromDays(30).Ticks;
}
