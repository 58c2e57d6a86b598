namespace MidaBex.Services.Media.Intelligence
{
    /// <summary>
    /// Settings ↔ <see cref="MediaPlaybackAssetPreference"/> mapping and legacy text-box normalization.
    /// </summary>
    public static class MediaPlaybackAssetPreferenceUtil
    {
        /// <summary>Stored in <c>settings.json</c> — default product behavior (always original media plane).</summary>
        public const string OriginalSettingsValue = "Original";

        /// <summary>Stored in <c>settings.json</c> — experimental derivative preference (legacy values map here).</summary>
        public const string CanonicalSettingsValue = "Canonical";

        /// <summary>
        /// Only an exact "Canonical" match (any letter case) yields Canonical; null, empty,
        /// whitespace, other legacy text and typos all fall back to Original.
        /// </summary>
        public static MediaPlaybackAssetPreference Parse(string? value)
        {
            if (string.Equals(value, CanonicalSettingsValue, StringComparison.OrdinalIgnoreCase))
                return MediaPlaybackAssetPreference.Canonical;
            return MediaPlaybackAssetPreference.Original;
        }

        /// <summary>
        /// Any value other than Canonical writes "Original", so Parse of this output round-trips
        /// both members.
        /// </summary>
        public static string ToSettingsString(MediaPlaybackAssetPreference preference) =>
            preference == MediaPlaybackAssetPreference.Canonical
                ? CanonicalSettingsValue
                : OriginalSettingsValue;

        /// <summary>Default-safe playback never honors canonical derivatives for assignment/playback resolution.</summary>
        public static MediaPlaybackAssetPreference Sanitize(MediaPlaybackAssetPreference preference) =>
            MediaPlaybackAssetPreference.Original;

        /// <summary>
        /// Parses first so bad text cannot throw, then applies the same Original-only rule as the
        /// enum overload.
        /// </summary>
        public static MediaPlaybackAssetPreference Sanitize(string? value) =>
            Sanitize(Parse(value));
    }
}
