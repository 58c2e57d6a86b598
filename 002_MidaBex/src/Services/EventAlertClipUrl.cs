using System;
using System.Text;
using System.Text.Json;

namespace MidaBex.Services;

/// <summary>
/// JsonKeys order is the priority. The SCC key comes first, then the generic clip keys, then the
/// raid clip keys.
/// </summary>
public static class EventAlertClipUrl
{
    /// <summary>JSON field names checked in this order (first non-empty string wins).</summary>
    public static string[] JsonKeys { get; } =
    {
        "clip_scc_mp4_url",
        "clipSccMp4Url",
        "clip_mp4_url",
        "clipMp4Url",
        "raid_clip_mp4_url",
        "raidClipMp4Url",
    };

    public static string BuildParseLogLines(JsonElement root, string? chosen)
    {
        var sb = new StringBuilder(256);
        foreach (var key in JsonKeys)
        {
            // A key counts as present only if it is a non-blank string. Non-string values count as
            // missing.
            var status = root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(el.GetString())
                ? "present"
                : "missing";
            sb.Append("Client clip field parse: ");
            sb.Append(key);
            sb.Append('=');
            sb.Append(status);
            // One physical line per key (avoids AppendLine + "\n" double blank lines in diagnostics).
            sb.AppendLine();
        }

        var norm = string.IsNullOrWhiteSpace(chosen) ? "missing" : "present";
        sb.AppendLine("Client clip field parse: normalized clipSccMp4Url=" + norm);
        // TrimEnd drops the final newline, so the caller can append this block as one entry.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Returns trimmed non-empty URL and the index of the key it came from (-1 when missing).</summary>
    public static string? ReadNormalizedClipUrl(JsonElement root, out int sourceKeyIndex)
    {
        // The index is reported so callers can log which alias supplied the URL.
        for (var i = 0; i < JsonKeys.Length; i++)
        {
            var k = JsonKeys[i];
            if (root.TryGetProperty(k, out var el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    sourceKeyIndex = i;
                    return s.Trim();
                }
            }
        }

        sourceKeyIndex = -1;
        return null;
    }

    /// <summary>
    /// Absolute http(s) URL passes through; site-relative paths use <paramref name="appHost"/> then
    /// <paramref name="settingsAppHost"/>.
    /// </summary>
    public static string? ToAbsolutePlayableUrl(string? u, string? appHost, string? settingsAppHost)
    {
        if (string.IsNullOrWhiteSpace(u))
            return null;
        var t = u.Trim();
        if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return t;
        if (t.StartsWith("/"))
        {
            // A blank appHost falls back to settingsAppHost like a missing one.
            var host = ((string.IsNullOrWhiteSpace(appHost) ? settingsAppHost : appHost) ?? "").Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(host))
                return t;
            return host + t;
        }

        // Other forms, like "clip.mp4" or "//host/x", pass through as they are.
        return t;
    }

    /// <summary>
    /// Only the host is logged, so the path and query of a clip URL stay out of the diagnostics.
    /// </summary>
    public static string HostOnlyForLog(string? u)
    {
        if (string.IsNullOrWhiteSpace(u))
            return "—";
        if (Uri.TryCreate(u, UriKind.Absolute, out var abs))
            return abs.Host;
        return "relative";
    }
}
