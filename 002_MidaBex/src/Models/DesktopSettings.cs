using System.Text.Json;
using MidaBex.Services.Media;
using MidaBex.Services.Media.Intelligence;

namespace MidaBex.Models;

/// <summary>
/// Everything settings.json holds. Twitch tokens live in TwitchCredentialStore; the plaintext token
/// fields are only read to migrate older files and are stripped on every save.
/// </summary>
public sealed class DesktopSettings
{
    public string AppHost { get; set; } = string.Empty;
    public string WsUrl { get; set; } = string.Empty;
    public string AuthKey { get; set; } = string.Empty;
    public string DesktopInstanceId { get; set; } = string.Empty;

    public bool ChatEditMode { get; set; }
    public bool ChatTransparent { get; set; } = true;
    public bool OverlayEditMode { get; set; }
    public bool OverlayTransparent { get; set; } = true;
    public bool EventAlertEditMode { get; set; }
    public bool EventAlertTransparent { get; set; } = true;
    public bool ViewerCountEditMode { get; set; }
    public bool ViewerCountTransparent { get; set; } = true;
    public bool LiveViewersEditMode { get; set; }
    public bool LiveViewersTransparent { get; set; } = true;

    /// <summary>Null means on, so files written before these settings existed show every module.</summary>
    public bool? PassThroughChatEnabled { get; set; }
    public bool? PassThroughViewerCountEnabled { get; set; }
    public bool? PassThroughLiveViewersEnabled { get; set; }

    public bool OverlayVisualsEnabled { get; set; } = true;
    public bool OverlayAudioEnabled { get; set; } = true;
    public bool AlertVisualsEnabled { get; set; } = true;
    public bool AlertAudioEnabled { get; set; } = true;
    public string? MediaEngine { get; set; }
    public string? MediaPlaybackAssetPreference { get; set; }

    public int MasterVolumePercent { get; set; } = 100;
    public int OverlayVolumePercent { get; set; } = 100;
    public int OverlayAudioOnlyVolumePercent { get; set; } = 100;
    public int AlertVolumePercent { get; set; } = 100;
    public int ClipVolumePercent { get; set; } = 100;
    public int ChaosWheelVolumePercent { get; set; } = 100;
    public bool MasterVolumeMuted { get; set; }
    public bool OverlayVolumeMuted { get; set; }
    public bool OverlayAudioOnlyVolumeMuted { get; set; }
    public bool AlertVolumeMuted { get; set; }
    public bool ClipVolumeMuted { get; set; }
    public bool ChaosWheelVolumeMuted { get; set; }

    // Zero sizes fail MainWindow's bounds check, which then picks the defaults.
    public double OverlayLeft { get; set; }
    public double OverlayTop { get; set; }
    public double OverlayWidth { get; set; }
    public double OverlayHeight { get; set; }
    public double ChatLeft { get; set; }
    public double ChatTop { get; set; }
    public double ChatWidth { get; set; }
    public double ChatHeight { get; set; }
    public double EventAlertLeft { get; set; }
    public double EventAlertTop { get; set; }
    public double EventAlertWidth { get; set; }
    public double EventAlertHeight { get; set; }
    public double ViewerCountLeft { get; set; }
    public double ViewerCountTop { get; set; }
    public double ViewerCountWidth { get; set; }
    public double ViewerCountHeight { get; set; }
    public double LiveViewersLeft { get; set; }
    public double LiveViewersTop { get; set; }
    public double LiveViewersWidth { get; set; }
    public double LiveViewersHeight { get; set; }

    public string ChatFontFamily { get; set; } = "Segoe UI";
    public string ChatFontColor { get; set; } = "#E7EFFF";
    public double ChatFontSize { get; set; } = 18;
    public string ViewerCountFontFamily { get; set; } = "Segoe UI";
    public string ViewerCountFontColor { get; set; } = "#EAF2FF";
    public string ViewerCountBackgroundColor { get; set; } = "#0A1324";
    public double ViewerCountFontSize { get; set; } = 28;
    public string LiveViewersFontFamily { get; set; } = "Segoe UI";
    public string LiveViewersFontColor { get; set; } = "#E7EFFF";
    public string LiveViewersBackgroundColor { get; set; } = "#0A1324";
    public double LiveViewersFontSize { get; set; } = 16;

    public string TwitchLogin { get; set; } = string.Empty;
    public string TwitchDisplayName { get; set; } = string.Empty;
    public string TwitchGrantedScopes { get; set; } = string.Empty;
    public string? TwitchAccessToken { get; set; }
    public string? TwitchRefreshToken { get; set; }
    public string? TwitchClientId { get; set; }
    public long TwitchTokenExpiresAtUnixMs { get; set; }

    /// <summary>
    /// Clamps volumes and normalises the engine and asset preference strings in place.
    /// </summary>
    public static void SanitizeMediaSettings(DesktopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.MasterVolumePercent = MediaVolumePolicy.SanitizeVolumePercent(settings.MasterVolumePercent);
        settings.OverlayVolumePercent = MediaVolumePolicy.SanitizeVolumePercent(settings.OverlayVolumePercent);
        settings.OverlayAudioOnlyVolumePercent = MediaVolumePolicy.SanitizeVolumePercent(settings.OverlayAudioOnlyVolumePercent);
        settings.AlertVolumePercent = MediaVolumePolicy.SanitizeVolumePercent(settings.AlertVolumePercent);
        settings.ClipVolumePercent = MediaVolumePolicy.SanitizeVolumePercent(settings.ClipVolumePercent);
        settings.ChaosWheelVolumePercent = MediaVolumePolicy.SanitizeVolumePercent(settings.ChaosWheelVolumePercent);
        settings.MediaEngine = MediaEngineSelectionUtil.ToSettingsString(MediaEngineSelectionUtil.Sanitize(settings.MediaEngine));
        settings.MediaPlaybackAssetPreference = MediaPlaybackAssetPreferenceUtil.ToSettingsString(
            MediaPlaybackAssetPreferenceUtil.Sanitize(settings.MediaPlaybackAssetPreference));
    }

    /// <summary>
    /// Reads the six volume percents from the raw json, so a volume written as a string or on the
    /// legacy 0–2 scale is kept. Malformed json leaves the typed values as they are.
    /// </summary>
    public static void ApplyPersistedVolumes(DesktopSettings settings, string json)
    {
        ArgumentNullException.ThrowIfNull(settings);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return;
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (!DesktopMediaPolicy.TryReadVolumePercent(prop.Value, out var percent))
                {
                    continue;
                }

                switch (prop.Name.ToLowerInvariant())
                {
                    case "mastervolumepercent": settings.MasterVolumePercent = percent; break;
                    case "overlayvolumepercent": settings.OverlayVolumePercent = percent; break;
                    case "overlayaudioonlyvolumepercent": settings.OverlayAudioOnlyVolumePercent = percent; break;
                    case "alertvolumepercent": settings.AlertVolumePercent = percent; break;
                    case "clipvolumepercent": settings.ClipVolumePercent = percent; break;
                    case "chaoswheelvolumepercent": settings.ChaosWheelVolumePercent = percent; break;
                }
            }
        }
    }
}
