/*
 * Immutable set of master and per-category volumes, mutes and presentation flags that
 * DesktopMediaPolicy swaps in as a whole and reads through the lookup methods. Each lookup maps a
 * MediaCategory either to its own field or to a shared one: overlay-audio-only shares the overlay
 * presentation flags, clips share the alert flags, and the chaos wheel is always presented. Mute
 * is stored apart from volume, so the percent survives muting, and EffectiveAudioMuted ORs master
 * mute with the category mute.
 */
#nullable enable

using MidaBex.Services.Media.Intelligence;

namespace MidaBex.Services.Media;

/// <summary>
/// Immutable master + per-category volume and presentation flags. Updated from
/// desktop settings on startup and when settings change.
/// </summary>
public sealed class MediaPolicySnapshot
{
    /// <summary>
    /// Only the engine and asset preference are sanitized here; volume percents and flags are
    /// stored as given, with no range check.
    /// </summary>
    public MediaPolicySnapshot(
        int masterVolumePercent,
        int overlayVolumePercent,
        int overlayAudioOnlyVolumePercent,
        int alertVolumePercent,
        int clipVolumePercent,
        int chaosWheelVolumePercent,
        bool overlayVisualsEnabled,
        bool overlayAudioEnabled,
        bool alertVisualsEnabled,
        bool alertAudioEnabled,
        MediaEngineSelection mediaEngine = MediaEngineSelection.Existing,
        MediaPlaybackAssetPreference mediaPlaybackAssetPreference = MediaPlaybackAssetPreference.Original,
        bool masterVolumeMuted = false,
        bool overlayVolumeMuted = false,
        bool overlayAudioOnlyVolumeMuted = false,
        bool alertVolumeMuted = false,
        bool clipVolumeMuted = false,
        bool chaosWheelVolumeMuted = false)
    {
        MasterVolumePercent = masterVolumePercent;
        OverlayVolumePercent = overlayVolumePercent;
        OverlayAudioOnlyVolumePercent = overlayAudioOnlyVolumePercent;
        AlertVolumePercent = alertVolumePercent;
        ClipVolumePercent = clipVolumePercent;
        ChaosWheelVolumePercent = chaosWheelVolumePercent;
        OverlayVisualsEnabled = overlayVisualsEnabled;
        OverlayAudioEnabled = overlayAudioEnabled;
        AlertVisualsEnabled = alertVisualsEnabled;
        AlertAudioEnabled = alertAudioEnabled;
        // Sanitizing in the constructor means a snapshot built directly, not only through
        // UpdateFromSettings, still holds a sanitized engine and preference.
        MediaEngine = MediaEngineSelectionUtil.Sanitize(mediaEngine);
        MediaPlaybackAssetPreference = MediaPlaybackAssetPreferenceUtil.Sanitize(mediaPlaybackAssetPreference);
        MasterVolumeMuted = masterVolumeMuted;
        OverlayVolumeMuted = overlayVolumeMuted;
        OverlayAudioOnlyVolumeMuted = overlayAudioOnlyVolumeMuted;
        AlertVolumeMuted = alertVolumeMuted;
        ClipVolumeMuted = clipVolumeMuted;
        ChaosWheelVolumeMuted = chaosWheelVolumeMuted;
    }

    public int MasterVolumePercent { get; }
    public int OverlayVolumePercent { get; }
    public int OverlayAudioOnlyVolumePercent { get; }
    public int AlertVolumePercent { get; }
    public int ClipVolumePercent { get; }
    public int ChaosWheelVolumePercent { get; }
    public bool OverlayVisualsEnabled { get; }
    public bool OverlayAudioEnabled { get; }
    public bool AlertVisualsEnabled { get; }
    public bool AlertAudioEnabled { get; }
    public bool MasterVolumeMuted { get; }
    public bool OverlayVolumeMuted { get; }
    public bool OverlayAudioOnlyVolumeMuted { get; }
    public bool AlertVolumeMuted { get; }
    public bool ClipVolumeMuted { get; }
    public bool ChaosWheelVolumeMuted { get; }

    /// <summary>Desktop media engine. Sanitized on construction.</summary>
    public MediaEngineSelection MediaEngine { get; }

    /// <summary>Playback asset preference. Sanitized on construction.</summary>
    public MediaPlaybackAssetPreference MediaPlaybackAssetPreference { get; }

    /// <summary>
    /// Categories outside the five known ones count as 100 percent rather than silencing them.
    /// </summary>
    public int CategoryVolumePercent(MediaCategory category) => category switch
    {
        MediaCategory.Overlay => OverlayVolumePercent,
        MediaCategory.OverlayAudioOnly => OverlayAudioOnlyVolumePercent,
        MediaCategory.Alert => AlertVolumePercent,
        MediaCategory.Clip => ClipVolumePercent,
        MediaCategory.ChaosWheel => ChaosWheelVolumePercent,
        _ => 100
    };

    /// <summary>
    /// OverlayAudioOnly follows the overlay visuals flag and Clip follows the alert flag; the chaos
    /// wheel and unknown categories are always visible.
    /// </summary>
    public bool VisualEnabled(MediaCategory category) => category switch
    {
        MediaCategory.Overlay => OverlayVisualsEnabled,
        MediaCategory.OverlayAudioOnly => OverlayVisualsEnabled,
        MediaCategory.Alert => AlertVisualsEnabled,
        MediaCategory.Clip => AlertVisualsEnabled,
        MediaCategory.ChaosWheel => true,
        _ => true
    };

    /// <summary>
    /// Uses the same sharing as VisualEnabled. The chaos wheel and unknown categories always report
    /// audio enabled, although Resolve still silences them under master mute, and the chaos wheel
    /// also under its own mute.
    /// </summary>
    public bool AudioEnabled(MediaCategory category) => category switch
    {
        MediaCategory.Overlay => OverlayAudioEnabled,
        MediaCategory.OverlayAudioOnly => OverlayAudioEnabled,
        MediaCategory.Alert => AlertAudioEnabled,
        MediaCategory.Clip => AlertAudioEnabled,
        MediaCategory.ChaosWheel => true,
        _ => true
    };

    /// <summary>True if this category’s audio should be muted before master is applied (category mute only).</summary>
    public bool CategoryMuted(MediaCategory category) => category switch
    {
        MediaCategory.Overlay => OverlayVolumeMuted,
        MediaCategory.OverlayAudioOnly => OverlayAudioOnlyVolumeMuted,
        MediaCategory.Alert => AlertVolumeMuted,
        MediaCategory.Clip => ClipVolumeMuted,
        MediaCategory.ChaosWheel => ChaosWheelVolumeMuted,
        _ => false
    };

    /// <summary>Master mute OR category mute for gain / clock decisions.</summary>
    public bool EffectiveAudioMuted(MediaCategory category) => MasterVolumeMuted || CategoryMuted(category);

    /// <summary>
    /// Full volume, everything presented and, through the constructor's default arguments, nothing
    /// muted; DesktopMediaPolicy starts from this until the first settings update.
    /// </summary>
    public static MediaPolicySnapshot Defaults { get; } = new(
        100, 100, 100, 100, 100, 100,
        true, true, true, true,
        MediaEngineSelection.Existing,
        MediaPlaybackAssetPreference.Original);
}
