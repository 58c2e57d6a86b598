/*
 * Lists the Twitch OAuth scopes the app requests, maps each scope to a feature label, and
 * normalizes scope lists given as separate entries or as space-separated strings. Normalize turns
 * any such list into a case-insensitively deduplicated set. ResolveRequired uses the built-in list
 * when the supplied one normalizes to nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace MidaBex.Services;

public static class TwitchScopeCatalog
{
    public const string ChatRead = "chat:read";
    public const string ChatEdit = "chat:edit";

    /// <summary>
    /// Seventeen scopes; ResolveRequired and TwitchScopeEvaluator fall back to this list when given
    /// none.
    /// </summary>
    public static readonly string[] Required =
    {
        "chat:read",
        "chat:edit",
        "user:read:chat",
        "user:write:chat",
        "user:bot",
        "channel:bot",
        "channel:read:redemptions",
        "channel:read:subscriptions",
        "bits:read",
        "channel:manage:raids",
        "moderator:manage:shoutouts",
        "moderator:read:chatters",
        "moderator:read:followers",
        "moderator:manage:banned_users",
        "moderator:manage:chat_messages",
        "moderator:manage:warnings",
        "clips:edit"
    };

    /// <summary>
    /// The switch compares strings exactly and case-sensitively, so "Chat:Read" maps to "Other".
    /// Several scopes share one label; for example, four scopes map to "Chat write".
    /// </summary>
    public static string FeatureFor(string scope) =>
        scope switch
        {
            ChatRead or "user:read:chat" => "Chat read",
            ChatEdit or "user:write:chat" or "user:bot" or "channel:bot" => "Chat write",
            "channel:read:redemptions" => "Channel Points",
            "bits:read" => "Bits",
            "channel:manage:raids" => "Raids",
            "moderator:manage:shoutouts" => "Shoutouts",
            "channel:read:subscriptions" => "Subscriptions",
            "moderator:read:chatters" => "Chatters",
            "moderator:read:followers" => "Followers",
            "moderator:manage:banned_users" => "Chat bans",
            "moderator:manage:chat_messages" => "Delete chat messages",
            "moderator:manage:warnings" => "Chat warnings",
            "clips:edit" => "Clips",
            _ => "Other"
        };

    /// <summary>
    /// Only the two IRC-style chat scopes count here, matched ignoring case; user:read:chat and
    /// user:write:chat do not.
    /// </summary>
    public static bool IsChatIrcScope(string scope) =>
        string.Equals(scope, ChatRead, System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(scope, ChatEdit, System.StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<string> ResolveRequired(IEnumerable<string>? fromPublicInfo)
    {
        IReadOnlyList<string> normalized = Normalize(fromPublicInfo);
        // An empty or all-blank input falls back to the built-in list.
        return normalized.Count > 0 ? normalized : Required;
    }

    public static IReadOnlyList<string> Normalize(IEnumerable<string>? scopes)
    {
        if (scopes is null)
            return System.Array.Empty<string>();
        // Duplicates are dropped ignoring case, keeping the first spelling seen: ["chat:read
        // CHAT:READ", " bits:read "] yields chat:read and bits:read. Null input gives an empty
        // list.
        var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (string? raw in scopes)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            foreach (string part in raw.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
                set.Add(part);
        }

        return set.ToArray();
    }
}
