#nullable enable

using System;

namespace MidaBex.Services.Media;

/// <summary>
/// Visual / audio presentation flags for media categories.
/// </summary>
public static class MediaPresentationPolicy
{
    public static bool ShouldPresentVisual(MediaPolicySnapshot snapshot, MediaCategory category)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.VisualEnabled(category);
    }

    public static bool ShouldPresentAudio(MediaPolicySnapshot snapshot, MediaCategory category)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.AudioEnabled(category);
    }

    /// <summary>
    /// Skips only when no visual is presented and no audio is both enabled and requested by the payload.
    /// The chaos wheel is never skipped.
    /// </summary>
    public static bool ShouldSkipEntirely(MediaPolicySnapshot snapshot, MediaCategory category, bool payloadRequestsAudio)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Visuals alone keep the item alive even if the payload has no audio.
        var wantVisual = ShouldPresentVisual(snapshot, category);
        var wantAudio = ShouldPresentAudio(snapshot, category) && payloadRequestsAudio;
        if (wantVisual) return false;
        // The chaos wheel is never skipped, even though its visual flag is currently always true
        // and would already return false above.
        if (category == MediaCategory.ChaosWheel) return false;
        return !wantAudio;
    }
}
