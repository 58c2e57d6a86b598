/*
 * Compares the scopes a token currently has against the required ones and reports Valid, Mismatch
 * or Unknown. The result also carries the scopes to treat as granted, those missing, and a log
 * event name. All three inputs go through TwitchScopeCatalog.Normalize, so comparisons ignore case
 * and accept space-separated entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace MidaBex.Services;

public sealed class TwitchScopeEvaluation
{
    public TwitchScopeVerdict Verdict { get; init; }
    public IReadOnlyList<string> EffectiveGranted { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Missing { get; init; } = System.Array.Empty<string>();
    public bool MissingChatIrcScopes { get; init; }
    public string LogEvent { get; init; } = "";
}

public static class TwitchScopeEvaluator
{
    public static TwitchScopeEvaluation Evaluate(
        IReadOnlyList<string> required,
        IReadOnlyList<string> liveGranted,
        IReadOnlyList<string> previouslyValidated)
    {
        IReadOnlyList<string> req = TwitchScopeCatalog.Normalize(required);
        // An empty required list means the catalog's built-in list.
        if (req.Count == 0)
            req = TwitchScopeCatalog.Required;

        IReadOnlyList<string> live = TwitchScopeCatalog.Normalize(liveGranted);
        IReadOnlyList<string> validated = TwitchScopeCatalog.Normalize(previouslyValidated);

        // With no live scopes the verdict is Unknown, the previously validated scopes are returned
        // as granted, and nothing is listed as missing.
        if (live.Count == 0)
        {
            return new TwitchScopeEvaluation
            {
                Verdict = TwitchScopeVerdict.Unknown,
                EffectiveGranted = validated,
                LogEvent = "TWITCH_AUTH scope_metadata_unavailable"
            };
        }

        HashSet<string> grantedSet = new(live, System.StringComparer.OrdinalIgnoreCase);
        // Missing scopes keep the order Normalize returned. Example: required [chat:read,
        // bits:read] against live [CHAT:READ] gives missing [bits:read], with MissingChatIrcScopes
        // false.
        string[] missing = req.Where(r => !grantedSet.Contains(r)).ToArray();

        if (missing.Length == 0)
        {
            return new TwitchScopeEvaluation
            {
                Verdict = TwitchScopeVerdict.Valid,
                EffectiveGranted = live,
                LogEvent = "TWITCH_AUTH scopes_valid"
            };
        }

        bool chatMissing = missing.Any(TwitchScopeCatalog.IsChatIrcScope);
        return new TwitchScopeEvaluation
        {
            Verdict = TwitchScopeVerdict.Mismatch,
            EffectiveGranted = live,
            Missing = missing,
            MissingChatIrcScopes = chatMissing,
            LogEvent = "TWITCH_AUTH scope_mismatch"
        };
    }
}
