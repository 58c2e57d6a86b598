/*
 * Fixed values of the Stream Deck bridge protocol: version, request and pairing limits, ports,
 * file names under the app data folder, and a check that a host value names the loopback
 * interface.
 */
using System;
using System.IO;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>Stream Deck ↔ ZensaZa Desktop HTTP protocol.</summary>
public static class StreamDeckBridgeContract
{
    public const int ProtocolVersion = 1;
    public const string CapabilityDesktopPairingTokenV1 = "desktop_pairing_token_v1";
    public const int MaxRequestBytes = 16_384;
    public const int PairingCodeDigits = 6;
    public const int PairingTtlSeconds = 60;
    public const int PairBeginMaxPerMinute = 5;
    public const int DefaultListenBacklog = 16;
    public const int BetaPort = 18765;
    public const int ProductionPort = 18766;

    public const string DiscoveryFileName = "streamdeck-bridge.json";
    public const string TokenFileName = "streamdeck-bridge.token";

    /// <summary>Bridge port of the production deployment.</summary>
    public static int DefaultPort => ProductionPort;

    public static string ChannelName => "production";

    /// <summary>
    /// The Local\ prefix makes this named Windows object visible only within the current logon
    /// session.
    /// </summary>
    public static string MutexName => "Local\\ZensaZaControls.Desktop.Production";

    public static string DiscoveryPath(string appDataDir) => Path.Combine(appDataDir, DiscoveryFileName);

    public static string TokenPath(string appDataDir) => Path.Combine(appDataDir, TokenFileName);

    /// <summary>Loopback-only listener policy (localhost, 127.0.0.1, IPv6 loopback).</summary>
    public static bool HostIsLoopback(string host)
    {
        // A null or blank host is rejected; lowercasing lets "LOCALHOST" match.
        string value = (host ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
            return false;
        // Strip an optional port suffix (host:port or [v6]:port)
        int bracket = value.LastIndexOf(':');
        // Examples: "localhost:18766" becomes "localhost" and "[::1]:18766" becomes "[::1]". A
        // bare "::1" has its first colon before its last, so it is left whole and still matches.
        if (value.StartsWith('[') && bracket > 0 && value[bracket - 1] == ']')
            value = value[..bracket];
        else if (bracket > 0 && value.IndexOf(']') < 0 && value.IndexOf(':') == bracket)
            value = value[..bracket];
        return value == "127.0.0.1" || value == "localhost" || value == "[::1]" || value == "::1";
    }
}
