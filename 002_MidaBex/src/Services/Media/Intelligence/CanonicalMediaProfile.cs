namespace MidaBex.Services.Media.Intelligence;

/// <summary>
/// A target format that MediaCanonicalizationService converts to; its id picks the ffmpeg
/// arguments and names the derivative file.
/// </summary>
public sealed class CanonicalMediaProfile
{
    private CanonicalMediaProfile(string id, string containerExtension, bool experimentOnly, bool requiresAlpha, bool preferForPlaybackWhenValid)
    {
        Id = id;
        ContainerExtension = containerExtension;
        ExperimentOnly = experimentOnly;
        RequiresAlpha = requiresAlpha;
        PreferForPlaybackWhenValid = preferForPlaybackWhenValid;
    }

    public string Id { get; }
    public int Version { get; } = 1;
    public string ContainerExtension { get; }
    public bool ExperimentOnly { get; }
    public bool RequiresAlpha { get; }
    public bool PreferForPlaybackWhenValid { get; }

    public static CanonicalMediaProfile NormalVideoV1 { get; } = new("normal-video-v1", ".mp4", false, false, true);

    /// <summary>Alpha WebM re-encodes are not yet safe to prefer over the original.</summary>
    public static CanonicalMediaProfile AlphaWebmV1 { get; } = new("alpha-webm-v1", ".webm", true, true, false);

    public static CanonicalMediaProfile AudioV1 { get; } = new("audio-v1", ".mp3", false, false, true);

    /// <summary>GIFs keep their original until the WebM experiment is proven.</summary>
    public static CanonicalMediaProfile AnimatedV1 { get; } = new("animated-v1", ".webm", true, true, false);

    public static IReadOnlyList<CanonicalMediaProfile> All { get; } = new[] { NormalVideoV1, AlphaWebmV1, AudioV1, AnimatedV1 };
}
