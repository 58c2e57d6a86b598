using System.IO;

namespace MidaBex.Services.Media.Intelligence
{
    /// <summary>
    /// Resolves which filesystem URI should be handed to playback surfaces.
    /// <para>Canonical derivative resolution is <b>DISABLED</b>; all preferences map to Original behavior.
    /// Canonical derivatives are <b>NEVER</b> used for playback resolution (experimental code paths separate).</para>
    /// </summary>
    public static class PlaybackAssetResolver
    {
        /// <summary>
        /// Returns <paramref name="originalUriOrPath"/> unchanged — canonical (or any preference) never rewrites playback URIs by default.
        /// <paramref name="canonicalization"/> is unused; parameter retained for API compatibility.
        /// </summary>
        public static string ResolvePlaybackUri(
            string originalUriOrPath,
            MediaPlaybackAssetPreference preference,
            MediaCanonicalizationService? canonicalization = null)
        {
            // Null becomes an empty string; whitespace-only input is returned as is.
            if (string.IsNullOrWhiteSpace(originalUriOrPath))
                return originalUriOrPath ?? string.Empty;

            // Result is discarded: the preference never changes the returned URI.
            var _ = MediaPlaybackAssetPreferenceUtil.Sanitize(preference); // UI preference may be Canonical — playback does NOT consume it
            return originalUriOrPath;
        }

        /// <summary>Best-effort local path for file:// URIs or plain paths.</summary>
        public static bool TryGetLocalPath(string uriOrPath, out string? localPath)
        {
            localPath = null;
            try
            {
                if (uriOrPath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    var u = new Uri(uriOrPath);
                    localPath = Path.GetFullPath(u.LocalPath);
                    return File.Exists(localPath);
                }

                // Rooted paths only succeed when the file exists; otherwise the generic URI check
                // below is still tried.
                if (Path.IsPathRooted(uriOrPath) && File.Exists(uriOrPath))
                {
                    localPath = Path.GetFullPath(uriOrPath);
                    return true;
                }

                // Catches other absolute file URIs, such as UNC forms, not caught by the prefix
                // check.
                if (Uri.TryCreate(uriOrPath, UriKind.Absolute, out var u2) && u2.IsFile)
                {
                    localPath = Path.GetFullPath(u2.LocalPath);
                    return File.Exists(localPath);
                }
            }
            catch
            {
                // Malformed URIs or path errors report failure instead of throwing.
                localPath = null;
            }

            return false;
        }
    }
}
