/*
 * Holds the process-wide media policy as one immutable MediaPolicySnapshot and turns it into
 * per-item playback decisions. UpdateFromSettings sanitizes a DesktopSettings object, builds a new
 * snapshot, swaps it in under a lock and then raises Changed. Resolve reads the current snapshot
 * once and combines item, category and master volume with the mute and presentation flags into a
 * MediaPlaybackDecision. Until the first update, the snapshot is MediaPolicySnapshot.Defaults. The
 * other helpers map overlay kinds to categories, read per-item volume from JSON payloads, and
 * write decision lines to Trace and the optional FileLog sink.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using MidaBex.Models;
using MidaBex.Services.Media.Intelligence;

namespace MidaBex.Services.Media;

/// <summary>
/// Shared desktop media policy. Single source of truth for master/category volume and visual/audio gating.
/// </summary>
public static class DesktopMediaPolicy
{
    /// <summary>
    /// Guards only the swap and read of _snapshot; snapshots are immutable, so a caller may keep
    /// the reference it got after the lock is released.
    /// </summary>
    private static readonly object Gate = new();
    private static MediaPolicySnapshot _snapshot = MediaPolicySnapshot.Defaults;

    /// <summary>Optional additional log sink (tee to the in-app log buffer / file). Never throws into callers.</summary>
    public static Action<string>? FileLog { get; set; }

    /// <summary>Fires after <see cref="UpdateFromSettings"/> succeeds (e.g. refresh engine selection UI).</summary>
    public static event Action? Changed;

    public static MediaPolicySnapshot Current
    {
        get
        {
            lock (Gate)
            {
                return _snapshot;
            }
        }
    }

    public static void UpdateFromSettings(DesktopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Runs before any value is read, so the snapshot reflects the settings as this sanitizer
        // leaves them.
        DesktopSettings.SanitizeMediaSettings(settings);

        var snap = new MediaPolicySnapshot(
            settings.MasterVolumePercent,
            settings.OverlayVolumePercent,
            settings.OverlayAudioOnlyVolumePercent,
            settings.AlertVolumePercent,
            settings.ClipVolumePercent,
            settings.ChaosWheelVolumePercent,
            settings.OverlayVisualsEnabled,
            settings.OverlayAudioEnabled,
            settings.AlertVisualsEnabled,
            settings.AlertAudioEnabled,
            MediaEngineSelectionUtil.Sanitize(settings.MediaEngine),
            MediaPlaybackAssetPreferenceUtil.Sanitize(settings.MediaPlaybackAssetPreference),
            settings.MasterVolumeMuted,
            settings.OverlayVolumeMuted,
            settings.OverlayAudioOnlyVolumeMuted,
            settings.AlertVolumeMuted,
            settings.ClipVolumeMuted,
            settings.ChaosWheelVolumeMuted);
        lock (Gate)
        {
            _snapshot = snap;
        }

        // Raised after the lock is released, so handlers can call Current or Resolve without
        // deadlocking; a handler exception is traced instead of reaching the settings caller.
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[media-policy] Changed handler error: " + ex.Message);
        }
    }

    public static MediaPlaybackDecision Resolve(
        MediaCategory category,
        int? itemVolumePercent,
        string engine = "pending")
    {
        // Read once so every value in the decision comes from the same snapshot, even if
        // UpdateFromSettings swaps it during this call.
        var snap = Current;
        var item = MediaVolumePolicy.SanitizeVolumePercent(itemVolumePercent);
        var cat = snap.CategoryVolumePercent(category);
        var master = snap.MasterVolumePercent;
        double gain;
        // Master or category mute forces gain to 0 without consulting the volumes; Overlay with
        // master 80, category 50 and master muted yields gain 0.
        if (snap.EffectiveAudioMuted(category))
        {
            gain = 0;
        }
        else
        {
            gain = MediaVolumePolicy.CalculateEffectiveGain(item, cat, master);
        }

        // Visual presentation ignores mute, so a muted overlay can still be shown; audio needs
        // both the category audio flag and no effective mute.
        var vis = MediaPresentationPolicy.ShouldPresentVisual(snap, category);
        var aud = MediaPresentationPolicy.ShouldPresentAudio(snap, category) && !snap.EffectiveAudioMuted(category);
        return new MediaPlaybackDecision(category, item, cat, master, gain, vis, aud, engine);
    }

    /// <summary>
    /// Only the kind "sound", compared case-insensitively, maps to OverlayAudioOnly; any other
    /// value, including null, maps to Overlay.
    /// </summary>
    public static MediaCategory CategoryForOverlayMediaKind(string mediaKind)
    {
        return string.Equals(mediaKind, "sound", StringComparison.OrdinalIgnoreCase)
            ? MediaCategory.OverlayAudioOnly
            : MediaCategory.Overlay;
    }

    /// <summary>
    /// Reads optional per-item percent from payloads. Missing = 100; legacy 0–2 float scale accepted.
    /// </summary>
    public static int ReadItemVolumePercent(JsonElement root)
    {
        // root must be a JSON object, because TryGetProperty throws otherwise and nothing here
        // catches it; a missing or unreadable property gives 100.
        if (!root.TryGetProperty("volume_percent", out var el))
            return 100;
        return TryReadVolumePercent(el, out var percent) ? percent : 100;
    }

    /// <summary>
    /// Reads one volume value as a percent: a number (legacy 0–2 float scale accepted) or a
    /// numeric string. False for anything else.
    /// </summary>
    public static bool TryReadVolumePercent(JsonElement el, out int percent)
    {
        // Set first so the out value is 100 on every false return.
        percent = 100;
        try
        {
            // Whole numbers that fit Int32 take the integer path, so 75 goes to
            // SanitizeVolumePercent(75). Fractional or larger numbers such as 0.5 take the double
            // path. A string like "80" is parsed as an invariant integer, while "80.5", booleans,
            // null, arrays and objects return false.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
                percent = MediaVolumePolicy.SanitizeVolumePercent(i);
            else if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
                percent = MediaVolumePolicy.SanitizeVolumePercentFromDouble(d);
            else if (el.ValueKind == JsonValueKind.String &&
                int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var si))
                percent = MediaVolumePolicy.SanitizeVolumePercent(si);
            else
                return false;
            return true;
        }
        catch
        {
            // default
            return false;
        }
    }

    public static void LogDecision(MediaPlaybackDecision decision, string? overlayId = null)
    {
        ArgumentNullException.ThrowIfNull(decision);
        // Rounds half away from zero, so a gain of 0.125 logs effective=13.
        var effPct = (int)Math.Round(decision.EffectiveGain * 100.0, MidpointRounding.AwayFromZero);
        var overlayPart = string.IsNullOrWhiteSpace(overlayId) ? string.Empty : " overlay_id=" + overlayId;
        var primary =
            $"[media-policy] category={CategoryLabel(decision.Category)} item={decision.ItemVolumePercent} " +
            $"category_volume={decision.CategoryVolumePercent} master={decision.MasterVolumePercent} " +
            $"effective={effPct} visual={decision.VisualEnabled.ToString().ToLowerInvariant()} " +
            $"audio={decision.AudioEnabled.ToString().ToLowerInvariant()} engine={decision.Engine}{overlayPart}";
        // The second line keeps the [media-volume] format and prints the gain as an invariant
        // decimal with at most three places, so 0.12345 becomes 0.123.
        var legacy =
            $"[media-volume] type={CategoryLabel(decision.Category)} item={decision.ItemVolumePercent} " +
            $"category={decision.CategoryVolumePercent} master={decision.MasterVolumePercent} " +
            $"effective={decision.EffectiveGain.ToString("0.###", CultureInfo.InvariantCulture)} engine={decision.Engine}{overlayPart}";
        Trace.WriteLine(primary);
        Trace.WriteLine(legacy);
        EmitFileLog(primary);
        EmitFileLog(legacy);
    }

    public static void LogAssigned(
        MediaCategory category,
        int item,
        int categoryVol,
        int master,
        double effective,
        string engine,
        string assigned,
        string? overlayId = null)
    {
        var overlayPart = string.IsNullOrWhiteSpace(overlayId) ? string.Empty : " overlay_id=" + overlayId;
        var line =
            $"[media-volume] type={CategoryLabel(category)} item={item} category={categoryVol} master={master} " +
            $"effective={effective.ToString("0.###", CultureInfo.InvariantCulture)} engine={engine} assigned={assigned}{overlayPart}";
        Trace.WriteLine(line);
        EmitFileLog(line);
    }

    /// <summary>
    /// Sink exceptions are written to Trace and swallowed, so a failing FileLog never reaches the
    /// logging caller.
    /// </summary>
    private static void EmitFileLog(string line)
    {
        try
        {
            FileLog?.Invoke(line);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[media-policy] FileLog error: " + ex.Message);
        }
    }

    public static void LogAssigned(MediaPlaybackDecision decision, string assigned, string? overlayId = null)
    {
        ArgumentNullException.ThrowIfNull(decision);
        LogAssigned(
            decision.Category,
            decision.ItemVolumePercent,
            decision.CategoryVolumePercent,
            decision.MasterVolumePercent,
            decision.EffectiveGain,
            decision.Engine,
            assigned,
            overlayId);
    }

    /// <summary>
    /// Enum values outside the five listed categories log as unknown.
    /// </summary>
    private static string CategoryLabel(MediaCategory category) =>
        category switch
        {
            MediaCategory.Overlay => "overlay",
            MediaCategory.OverlayAudioOnly => "overlay_audio_only",
            MediaCategory.Alert => "alert",
            MediaCategory.Clip => "clip",
            MediaCategory.ChaosWheel => "chaos_wheel",
            _ => "unknown"
        };
}
