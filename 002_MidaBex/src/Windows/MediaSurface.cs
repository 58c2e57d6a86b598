using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MidaBex.Services.Media;
using MidaBex.Services.Media.GStreamer;

namespace MidaBex.Windows;

/// <summary>
/// One GStreamer playback at a time, its BGRA video frames painted into a WPF Image (none for
/// audio only). Created and used on the UI thread.
/// </summary>
internal sealed class MediaSurface : IDisposable
{
    /// <summary>A still image never ends on its own, so one without a duration gets this one.</summary>
    private const int StillImageFallbackMs = 5000;

    private readonly GStreamerMediaPlaybackAdapter _adapter = new();
    private readonly Image? _target;
    private WriteableBitmap? _bitmap;
    private int _framePending;
    private int _playGeneration;

    public MediaSurface(Image? target)
    {
        _target = target;
    }

    public string EngineId => _adapter.EngineId;

    /// <summary>True once a video frame of the current playback has been painted.</summary>
    public bool FrameShown { get; private set; }

    /// <summary>
    /// Plays until the media ends, <paramref name="maxMs"/> passes (0: until it ends) or
    /// <paramref name="ct"/> is cancelled. Started is false when the engine refused the item.
    /// </summary>
    public async Task<(bool Started, string? Error)> PlayAsync(
        string pathOrUrl, bool visual, bool audio, MediaPlaybackDecision decision, int maxMs, CancellationToken ct)
    {
        Uri uri;
        // Missing local files must not reach GStreamer; remote assets go as their URL.
        if (LocalMediaPath.TryResolveExistingFile(pathOrUrl, out var localPath))
            uri = new Uri(localPath);
        else if (Uri.TryCreate(pathOrUrl.Trim(), UriKind.Absolute, out var remote) && !remote.IsFile)
            uri = remote;
        else
            return (false, "asset_not_found");

        var ended = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var wantVisual = visual && _target != null;
        var generation = ++_playGeneration;
        FrameShown = false;
        var request = new MediaPlaybackRequest
        {
            Uri = uri,
            WantVisual = wantVisual,
            WantAudio = audio,
            EffectiveGain = decision.EffectiveGain,
            OnVideoFrame = wantVisual ? (pixels, w, h) => OnFrame(pixels, w, h, generation) : null,
            OnEnded = () => ended.TrySetResult(null),
            OnError = error => ended.TrySetResult(error),
        };

        // Play waits up to seconds for the pipeline to start, so it runs off the UI thread.
        if (!await Task.Run(() => _adapter.Play(request)).ConfigureAwait(true))
            return (false, "playback_failed");

        if (maxMs <= 0 && GStreamerPlaybinPlayer.IsStillImageUri(uri))
            maxMs = StillImageFallbackMs;
        // Playing audio follows volume and mute changes, including any made while it started;
        // media started without audio stays at gain 0.
        void FollowVolume() => _adapter.SetGain(DesktopMediaPolicy.Resolve(decision.Category, decision.ItemVolumePercent).EffectiveGain);
        if (audio)
        {
            DesktopMediaPolicy.Changed += FollowVolume;
            FollowVolume();
        }

        try
        {
            var timer = Task.Delay(maxMs > 0 ? maxMs : Timeout.Infinite, ct);
            var first = await Task.WhenAny(ended.Task, timer).ConfigureAwait(true);
            return (true, first == ended.Task ? ended.Task.Result : null);
        }
        finally
        {
            DesktopMediaPolicy.Changed -= FollowVolume;
            _playGeneration++;
            await Task.Run(_adapter.Stop).ConfigureAwait(true);
            if (_target != null)
                _target.Source = null;
        }
    }

    public void Dispose() => _adapter.Dispose();

    /// <summary>Runs on GStreamer's pull thread.</summary>
    private void OnFrame(byte[] pixels, int width, int height, int generation)
    {
        // Frames arriving while the UI thread still paints the last one are dropped.
        if (Interlocked.Exchange(ref _framePending, 1) == 1)
            return;
        _target!.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // A frame that lands after its playback stopped must not repaint the image.
                if (generation != _playGeneration)
                    return;
                if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                    _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                _bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
                _target.Source = _bitmap;
                FrameShown = true;
            }
            finally
            {
                Interlocked.Exchange(ref _framePending, 0);
            }
        });
    }
}
