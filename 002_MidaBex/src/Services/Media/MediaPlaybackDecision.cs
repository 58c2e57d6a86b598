/*
 * Immutable record of one Resolve result: the three input volumes, the gain computed from them,
 * whether visuals and audio should play, and an engine label for logging.
 */
#nullable enable


namespace MidaBex.Services.Media;

/// <summary>
/// Resolved playback output for one media item after applying master × category × item volume.
/// </summary>
public sealed class MediaPlaybackDecision
{
    public MediaPlaybackDecision(
        MediaCategory category,
        int itemVolumePercent,
        int categoryVolumePercent,
        int masterVolumePercent,
        double effectiveGain,
        bool visualEnabled,
        bool audioEnabled,
        string engine)
    {
        Category = category;
        ItemVolumePercent = itemVolumePercent;
        CategoryVolumePercent = categoryVolumePercent;
        MasterVolumePercent = masterVolumePercent;
        EffectiveGain = effectiveGain;
        VisualEnabled = visualEnabled;
        AudioEnabled = audioEnabled;
        // A null engine becomes "unknown", so log lines always carry a value.
        Engine = engine ?? "unknown";
    }

    public MediaCategory Category { get; }
    public int ItemVolumePercent { get; }
    public int CategoryVolumePercent { get; }
    public int MasterVolumePercent { get; }

    /// <summary>Linear gain 0..1; caller must still respect mute.</summary>
    public double EffectiveGain { get; }

    public bool VisualEnabled { get; }
    public bool AudioEnabled { get; }

    /// <summary>Logging engine label (e.g. gstreamer, pending).</summary>
    public string Engine { get; }

    /// <summary>
    /// Resolve clears audio on mute, so a muted item whose category has visuals off is skipped
    /// here.
    /// </summary>
    public bool SkipEntirely => !VisualEnabled && !AudioEnabled;

    /// <summary>
    /// Returns a new instance because the type is immutable; every other value is copied unchanged.
    /// </summary>
    public MediaPlaybackDecision WithEngine(string engine) =>
        new(Category, ItemVolumePercent, CategoryVolumePercent, MasterVolumePercent, EffectiveGain, VisualEnabled, AudioEnabled, engine);
}
