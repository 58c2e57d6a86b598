using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// The endpoints compiled into this build (production). Endpoints are fixed
/// defaults unless a valid URL is written in settings.json.
/// </summary>
public static class ChannelEndpoints
{
    public const string ProductionAppHost = "https://app.overlay-service.example";
    public const string ProductionWsUrl = "wss://desktop-relay.example/ws/desktop";

    public static string WindowTitle => "ZensaZa Controls";

    /// <summary>
    /// Blank or unusable backend URLs are set to the production endpoints; returns true when
    /// anything changed, with the replaced values in <paramref name="remapReason"/>.
    /// </summary>
    public static bool ApplyCompiledEndpoints(DesktopSettings settings, out string remapReason)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var reasons = new List<string>();
        if (!IsAbsolute(settings.AppHost, "http", "https"))
        {
            reasons.Add("app_host=" + (string.IsNullOrWhiteSpace(settings.AppHost) ? "(blank)" : settings.AppHost.Trim()));
            settings.AppHost = ProductionAppHost;
        }

        if (!IsAbsolute(settings.WsUrl, "ws", "wss"))
        {
            reasons.Add("ws_url=" + (string.IsNullOrWhiteSpace(settings.WsUrl) ? "(blank)" : settings.WsUrl.Trim()));
            settings.WsUrl = ProductionWsUrl;
        }

        remapReason = string.Join(" ", reasons);
        return reasons.Count > 0;
    }

    public static bool IsManifestChannelAllowed(string channel) =>
        string.Equals(channel?.Trim(), "production", StringComparison.OrdinalIgnoreCase);

    /// <summary>Production takes stable versions only; "1.2.3-beta.4" is refused.</summary>
    public static bool IsVersionAllowedForChannel(string version) =>
        !string.IsNullOrWhiteSpace(version) && !version.Contains('-');

    private static bool IsAbsolute(string? url, params string[] schemes) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && schemes.Contains(uri.Scheme);
}
