using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MidaBex.Services.Media;

namespace MidaBex.Windows;

/// <summary>
/// Full-screen click-through overlay: plays queued overlays one after another and the chaos
/// wheel spinner.
/// </summary>
public partial class OverlayWindow : OverlayFrameWindow
{
    private const int CelebrationFallbackMs = 4000;
    private static readonly Brush[] ConfettiBrushes =
    {
        Brushes.Gold, Brushes.DeepSkyBlue, Brushes.HotPink, Brushes.LimeGreen, Brushes.OrangeRed, Brushes.MediumPurple,
    };

    private readonly SemaphoreSlim _playGate = new(1, 1);
    private readonly MediaSurface _visual;
    private readonly MediaSurface _sound = new(null);
    private readonly MediaSurface _spinner;
    /// <summary>Cancelled by ClearQueueAndStopPlayback; items queued after that get a new one.</summary>
    private CancellationTokenSource _clearCts = new();

    public OverlayWindow()
    {
        InitializeComponent();
        _visual = new MediaSurface(MediaImage);
        _spinner = new MediaSurface(SpinnerImage);
        Closed += (_, _) =>
        {
            _visual.Dispose();
            _sound.Dispose();
            _spinner.Dispose();
        };
    }

    public sealed class OverlayRenderResult
    {
        public bool VisualShown { get; set; }
        public bool VisualFrameConfirmed { get; set; }
        public bool SoundStarted { get; set; }
        /// <summary>"Cleared" when ClearQueueAndStopPlayback ended the item.</summary>
        public string? VisualError { get; set; }
        public string? SoundError { get; set; }
    }

    public async Task<OverlayRenderResult> QueueOverlayAsync(
        string? asset,
        string? sound,
        string mediaKind,
        int durationMs,
        int repeatCount,
        bool playSound,
        int volumePercent,
        string? overlayId = null)
    {
        var ct = _clearCts.Token;
        await _playGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (ct.IsCancellationRequested)
                return new OverlayRenderResult { VisualError = "Cleared" };
            var result = await PlayAsync(asset, sound, mediaKind, durationMs, repeatCount, playSound, volumePercent, overlayId, ct)
                .ConfigureAwait(true);
            if (ct.IsCancellationRequested)
                result.VisualError = "Cleared";
            return result;
        }
        finally
        {
            _playGate.Release();
        }
    }

    /// <summary>Completes when the spinner animation has finished (or was cleared).</summary>
    public async Task PlayChaosSpinnerAsync(string assetPathOrUrl)
    {
        var decision = DesktopMediaPolicy.Resolve(MediaCategory.ChaosWheel, 100, _spinner.EngineId);
        DesktopMediaPolicy.LogDecision(decision);
        if (!IsVisible)
            Show();
        await _spinner.PlayAsync(assetPathOrUrl, decision.VisualEnabled, decision.AudioEnabled, decision, 0, _clearCts.Token)
            .ConfigureAwait(true);
    }

    /// <summary>Ends the playing item, every queued one and the spinner.</summary>
    public void ClearQueueAndStopPlayback()
    {
        var old = _clearCts;
        _clearCts = new CancellationTokenSource();
        old.Cancel();
    }

    private async Task<OverlayRenderResult> PlayAsync(
        string? asset,
        string? sound,
        string mediaKind,
        int durationMs,
        int repeatCount,
        bool playSound,
        int volumePercent,
        string? overlayId,
        CancellationToken ct)
    {
        var result = new OverlayRenderResult();
        var category = DesktopMediaPolicy.CategoryForOverlayMediaKind(mediaKind);
        var audioOnly = category == MediaCategory.OverlayAudioOnly;
        // A celebration's asset is the effect name; it is drawn here, not played.
        var celebrate = string.Equals(mediaKind, "celebrate", StringComparison.OrdinalIgnoreCase);
        // An audio-only overlay may carry its file as the asset rather than as the sound.
        var soundSource = audioOnly && string.IsNullOrWhiteSpace(sound) ? asset : sound;
        var requestsSound = !string.IsNullOrWhiteSpace(soundSource) && (playSound || audioOnly);
        if (MediaPresentationPolicy.ShouldSkipEntirely(DesktopMediaPolicy.Current, category, requestsSound))
            return result;

        var decision = DesktopMediaPolicy.Resolve(category, volumePercent, _visual.EngineId);
        DesktopMediaPolicy.LogDecision(decision, overlayId);
        var showVisual = decision.VisualEnabled && !audioOnly;
        if (showVisual && string.IsNullOrWhiteSpace(asset))
        {
            result.VisualError = "asset_missing";
            showVisual = false;
        }

        var playAudio = decision.AudioEnabled && requestsSound;
        if (!IsVisible)
            Show();

        for (var i = 0; i < Math.Max(1, repeatCount) && !ct.IsCancellationRequested; i++)
        {
            Task<(bool Started, string? Error)>? visualTask = null;
            if (showVisual && celebrate)
                visualTask = PlayCelebrationAsync(durationMs > 0 ? durationMs : CelebrationFallbackMs, ct);
            else if (showVisual)
                visualTask = _visual.PlayAsync(asset!, true, decision.AudioEnabled, decision, durationMs, ct);
            var soundTask = playAudio
                ? _sound.PlayAsync(soundSource!, false, true, decision, durationMs, ct)
                : null;

            if (visualTask != null)
            {
                var (started, error) = await visualTask.ConfigureAwait(true);
                result.VisualShown |= started;
                result.VisualFrameConfirmed |= celebrate ? started : _visual.FrameShown;
                result.VisualError ??= error;
            }

            if (soundTask != null)
            {
                var (started, error) = await soundTask.ConfigureAwait(true);
                result.SoundStarted |= started;
                result.SoundError ??= error;
            }
        }

        return result;
    }

    private async Task<(bool Started, string? Error)> PlayCelebrationAsync(int durationMs, CancellationToken ct)
    {
        var width = Math.Max(1, CelebrationCanvas.ActualWidth);
        var height = Math.Max(1, CelebrationCanvas.ActualHeight);
        var fallTime = TimeSpan.FromMilliseconds(durationMs);
        for (var i = 0; i < 120; i++)
        {
            var spin = new RotateTransform(Random.Shared.Next(360));
            var piece = new Rectangle
            {
                Width = 8,
                Height = 14,
                Fill = ConfettiBrushes[i % ConfettiBrushes.Length],
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = spin,
            };
            Canvas.SetLeft(piece, Random.Shared.NextDouble() * width);
            CelebrationCanvas.Children.Add(piece);
            // Staggered start heights spread the pieces out so they do not fall as one line.
            var fall = new DoubleAnimation(-20 - Random.Shared.NextDouble() * height, height + 20, fallTime);
            piece.BeginAnimation(Canvas.TopProperty, fall);
            spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 720, fallTime));
        }

        try
        {
            await Task.Delay(durationMs, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cleared: the caller reports it.
        }
        finally
        {
            CelebrationCanvas.Children.Clear();
        }

        return (true, null);
    }
}
