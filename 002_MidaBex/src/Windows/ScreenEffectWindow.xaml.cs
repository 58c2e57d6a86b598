using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;

namespace MidaBex.Windows;

/// <summary>
/// Click-through window over the overlay's bounds that shows one screen effect (asset, sound and
/// message) for its duration.
/// </summary>
public partial class ScreenEffectWindow : Window
{
    private const int DefaultDurationMs = 5000;

    private readonly MediaSurface _visual;
    private readonly MediaSurface _sound = new(null);
    private CancellationTokenSource _stopCts = new();

    public ScreenEffectWindow()
    {
        InitializeComponent();
        _visual = new MediaSurface(EffectImage);
        SourceInitialized += (_, _) => OverlayWindowNative.SetClickThrough(this, true);
        Closed += (_, _) =>
        {
            _visual.Dispose();
            _sound.Dispose();
        };
    }

    public void EnsureTopmost() => OverlayWindowNative.EnsureTopmost(this);

    public void ForceStopAllPlayback()
    {
        var old = _stopCts;
        _stopCts = new CancellationTokenSource();
        old.Cancel();
    }

    /// <summary>Completes when the effect is over or was stopped; logs to screenevent.log.</summary>
    public async Task PlayEffectAsync(ScreenEffectPayload payload, DiagnosticFileLogger log)
    {
        var ct = _stopCts.Token;
        var durationMs = payload.DurationMs > 0 ? payload.DurationMs : DefaultDurationMs;
        var decision = DesktopMediaPolicy.Resolve(MediaCategory.Overlay, 100, _visual.EngineId);
        DesktopMediaPolicy.LogDecision(decision);
        log.LogScreenEvent(DiagnosticSeverity.Info,
            $"EFFECT_START effect_id={payload.EffectId} duration_ms={durationMs} asset={payload.AssetUrl} sound={payload.SoundUrl} visual={decision.VisualEnabled} audio={decision.AudioEnabled}");

        MessageText.Text = decision.VisualEnabled ? payload.Message : string.Empty;
        Show();
        EnsureTopmost();
        try
        {
            var visual = decision.VisualEnabled && !string.IsNullOrWhiteSpace(payload.AssetUrl)
                ? _visual.PlayAsync(payload.AssetUrl, true, decision.AudioEnabled, decision, durationMs, ct)
                : null;
            var sound = decision.AudioEnabled && !string.IsNullOrWhiteSpace(payload.SoundUrl)
                ? _sound.PlayAsync(payload.SoundUrl, false, true, decision, durationMs, ct)
                : null;
            await Task.Delay(durationMs, ct).ConfigureAwait(true);
            await LogErrorAsync(visual, "asset").ConfigureAwait(true);
            await LogErrorAsync(sound, "sound").ConfigureAwait(true);
            log.LogScreenEvent(DiagnosticSeverity.Info, $"EFFECT_END effect_id={payload.EffectId}");
        }
        catch (OperationCanceledException)
        {
            log.LogScreenEvent(DiagnosticSeverity.Info, $"EFFECT_STOPPED effect_id={payload.EffectId}");
        }
        finally
        {
            MessageText.Text = string.Empty;
            Hide();
        }

        async Task LogErrorAsync(Task<(bool Started, string? Error)>? part, string what)
        {
            if (part == null)
                return;
            var (_, error) = await part.ConfigureAwait(true);
            if (error != null)
                log.LogScreenEvent(DiagnosticSeverity.Warn, $"EFFECT_MEDIA_ERR effect_id={payload.EffectId} part={what} error={error}");
        }
    }
}
