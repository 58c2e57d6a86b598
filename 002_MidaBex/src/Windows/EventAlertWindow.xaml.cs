using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;

namespace MidaBex.Windows;

/// <summary>
/// Raid, follow, sub, cheer, shoutout and clip alerts: a banner for DurationMs with its sound,
/// plus the raid/shoutout clip (MP4 through the clip cache, else the Twitch embed).
/// </summary>
public partial class EventAlertWindow : OverlayFrameWindow
{
    private const int DefaultDurationMs = 5000;

    private readonly MediaSurface _clip;
    private readonly MediaSurface _sound = new(null);
    private DiagnosticFileLogger? _log;
    private CancellationTokenSource? _alertCts;
    /// <summary>Read from the alert drain's thread, written on the UI thread.</summary>
    private volatile TaskCompletionSource _dismissed = new();
    private Task? _webViewInit;

    public EventAlertWindow()
    {
        InitializeComponent();
        _clip = new MediaSurface(ClipImage);
        _dismissed.SetResult();
        Closed += (_, _) =>
        {
            _clip.Dispose();
            _sound.Dispose();
        };
    }

    /// <summary>When set, raid and shoutout clips are handed to it instead of playing here.</summary>
    public Func<EventAlertPayload, Task>? RequestRaidShoutoutClipOnOverlayAsync { get; set; }

    public void SetClipAndLogging(DiagnosticFileLogger log) => _log = log;

    public void ShowAlert(EventAlertPayload payload)
    {
        ForceStopAllPlayback();
        var cts = new CancellationTokenSource();
        var dismissed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _alertCts = cts;
        _dismissed = dismissed;
        _ = RunAlertAsync(payload, cts, dismissed);
    }

    /// <summary>Completes when the current alert is gone (at once when none is shown).</summary>
    public Task WaitForDismissAsync() => _dismissed.Task;

    public void ForceStopAllPlayback() => _alertCts?.Cancel();

    private async Task RunAlertAsync(EventAlertPayload p, CancellationTokenSource cts, TaskCompletionSource dismissed)
    {
        var ct = cts.Token;
        try
        {
            if (MediaPresentationPolicy.ShouldSkipEntirely(DesktopMediaPolicy.Current, MediaCategory.Alert, p.PlaySound))
            {
                _log?.LogRaidFollow(DiagnosticSeverity.Info, $"ALERT_SKIP kind={p.Kind} reason=visual_and_audio_disabled");
                return;
            }

            var alert = DesktopMediaPolicy.Resolve(MediaCategory.Alert, p.VolumePercent, _sound.EngineId);
            DesktopMediaPolicy.LogDecision(alert);
            if (!IsVisible)
                Show();
            if (alert.VisualEnabled)
                ShowBanner(p);

            var durationMs = p.DurationMs > 0 ? p.DurationMs : DefaultDurationMs;
            var parts = new List<Task> { Task.Delay(durationMs, ct), PlayClipAsync(p, ct) };
            if (alert.AudioEnabled && p.PlaySound && !string.IsNullOrWhiteSpace(p.SoundUrl))
                parts.Add(PlaySoundAsync(p.SoundUrl, alert, durationMs, ct));
            await Task.WhenAll(parts).ConfigureAwait(true);
            _log?.LogRaidFollow(DiagnosticSeverity.Info, $"ALERT_END kind={p.Kind} user={p.UserLogin}");
        }
        catch (OperationCanceledException)
        {
            _log?.LogRaidFollow(DiagnosticSeverity.Info, $"ALERT_STOPPED kind={p.Kind} user={p.UserLogin}");
        }
        catch (Exception ex)
        {
            _log?.LogRaidFollow(DiagnosticSeverity.Error, $"ALERT_ERR kind={p.Kind} user={p.UserLogin} {ex.Message}");
        }
        finally
        {
            // A newer alert may already own the window; only the current one clears it.
            if (_alertCts == cts)
            {
                Banner.Visibility = Visibility.Collapsed;
                AlertImage.Source = null;
                BannerBackgroundImage.Source = null;
            }

            dismissed.TrySetResult();
        }
    }

    private void ShowBanner(EventAlertPayload p)
    {
        TitleText.Text = BuildTitle(p);
        MessageText.Text = p.Message ?? string.Empty;
        MessageText.Visibility = string.IsNullOrWhiteSpace(p.Message) ? Visibility.Collapsed : Visibility.Visible;
        AlertImage.Source = LoadImage(p.ImageUrl);
        BannerBackgroundImage.Source = LoadImage(p.BannerBackgroundUrl);
        Banner.Visibility = Visibility.Visible;
    }

    private static string BuildTitle(EventAlertPayload p)
    {
        var name = p.IsAnonymous
            ? "Anonymous"
            : (string.IsNullOrWhiteSpace(p.UserName) ? p.UserLogin : p.UserName) ?? string.Empty;
        return (p.Kind ?? string.Empty).ToLowerInvariant() switch
        {
            "raid" => $"{name} is raiding with {p.Viewers ?? 0} viewers!",
            "follow" => $"{name} just followed!",
            "sub" => p.IsResub ? $"{name} resubscribed!" : $"{name} just subscribed!",
            "subgift" => $"{name} gifted a sub!",
            "cheer" => $"{name} cheered {p.Bits ?? 0} bits!",
            "shoutout" => $"Shoutout to {name}!",
            "clip" => $"New clip by {name}!",
            _ => name,
        };
    }

    private static ImageSource? LoadImage(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ? new BitmapImage(uri) : null;

    private async Task PlaySoundAsync(string soundUrl, MediaPlaybackDecision alert, int durationMs, CancellationToken ct)
    {
        var (_, error) = await _sound.PlayAsync(soundUrl, false, true, alert, durationMs, ct).ConfigureAwait(true);
        if (error != null)
            _log?.LogRaidFollow(DiagnosticSeverity.Warn, $"ALERT_SOUND_ERR error={error}");
    }

    private async Task PlayClipAsync(EventAlertPayload p, CancellationToken ct)
    {
        var kind = p.Kind ?? string.Empty;
        var isClipKind = kind.Equals("clip", StringComparison.OrdinalIgnoreCase);
        if (!p.ClipAutoplayEnabled
            || !(isClipKind
                 || kind.Equals("raid", StringComparison.OrdinalIgnoreCase)
                 || kind.Equals("shoutout", StringComparison.OrdinalIgnoreCase)))
            return;

        var mp4Url = EventAlertClipUrl.ToAbsolutePlayableUrl(
            string.IsNullOrWhiteSpace(p.ClipSccMp4Url) ? p.RaidClipMp4Url : p.ClipSccMp4Url, p.AppHost, null);
        var embedUrl = string.IsNullOrWhiteSpace(p.RaidClipEmbedUrl) ? p.ClipEmbedUrl : p.RaidClipEmbedUrl;
        var hasEmbed = !string.IsNullOrWhiteSpace(embedUrl);
        if (mp4Url == null && !hasEmbed)
            return;
        if (!isClipKind && RequestRaidShoutoutClipOnOverlayAsync is { } playOnOverlay)
        {
            await playOnOverlay(p).ConfigureAwait(true);
            return;
        }

        var clip = DesktopMediaPolicy.Resolve(MediaCategory.Clip, 100, _clip.EngineId);
        DesktopMediaPolicy.LogDecision(clip);
        if (clip.SkipEntirely)
            return;

        // A new-clip alert previews the clip silently, from either source; raid and shoutout clips
        // play with sound.
        var silent = isClipKind || !clip.AudioEnabled;
        if (mp4Url != null && await TryPlayMp4Async(mp4Url, p.RaidClipId, hasEmbed, clip, !silent, ct).ConfigureAwait(true))
            return;
        if (hasEmbed)
            await PlayEmbedAsync(embedUrl!, silent, clip, p.RaidClipDurationMs ?? p.DurationMs, ct).ConfigureAwait(true);
    }

    private async Task<bool> TryPlayMp4Async(
        string mp4Url, string? clipId, bool hasEmbed, MediaPlaybackDecision clip, bool audio, CancellationToken ct)
    {
        string? local = null;
        try
        {
            local = await ClipTempCache.DownloadRemoteMp4ToCacheIfNeededAsync(mp4Url, LogClip, hasEmbed, clipId ?? string.Empty, ct)
                .ConfigureAwait(true);
            if (local == null)
                return false;
            if (!ClipTempCache.FileLooksLikeIsoMp4(local))
            {
                LogClip("Clip fallback: not an mp4", EventAlertClipUrl.HostOnlyForLog(mp4Url), hasEmbed);
                return false;
            }

            _log?.LogRaidFollow(DiagnosticSeverity.Info, $"CLIP_PLAY source=mp4 host={EventAlertClipUrl.HostOnlyForLog(mp4Url)} clip_id={clipId}");
            var (started, error) = await _clip.PlayAsync(local, clip.VisualEnabled, audio, clip, 0, ct)
                .ConfigureAwait(true);
            if (!started || error != null)
                LogClip("Clip fallback: playback failed", error ?? string.Empty, hasEmbed);
            return started;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            LogClip("Clip fallback: download failed", ex.Message, hasEmbed);
            return false;
        }
        finally
        {
            ClipTempCache.SafeDeleteIfInCache(local);
        }
    }

    private async Task PlayEmbedAsync(string embedUrl, bool silent, MediaPlaybackDecision clip, int durationMs, CancellationToken ct)
    {
        try
        {
            _webViewInit ??= InitWebViewAsync();
            await _webViewInit.WaitAsync(ct).ConfigureAwait(true);
            var core = ClipWebView.CoreWebView2;
            core.IsMuted = silent;
            ClipWebView.Visibility = clip.VisualEnabled ? Visibility.Visible : Visibility.Hidden;

            // The gate and volume scripts need the embed page, so they start once it has loaded.
            void OnNavigated(object? sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                core.NavigationCompleted -= OnNavigated;
                _ = silent
                    ? TwitchClipEmbedHelper.RunClipEmbedVisualMuteOnlyAsync(core)
                    : TwitchClipEmbedHelper.RunClipEmbedAudioFixAsync(core, clip.EffectiveGain);
            }

            core.NavigationCompleted += OnNavigated;
            core.Navigate(silent
                ? TwitchClipEmbedHelper.NormalizeEmbedUrlForSilentVisual(embedUrl)
                : TwitchClipEmbedHelper.NormalizeEmbedUrl(embedUrl));
            _log?.LogRaidFollow(DiagnosticSeverity.Info, $"CLIP_PLAY source=embed host={EventAlertClipUrl.HostOnlyForLog(embedUrl)} silent={silent}");
            await Task.Delay(durationMs > 0 ? durationMs : DefaultDurationMs, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogClip("Clip embed: failed", ex.Message, true);
        }
        finally
        {
            ClipWebView.Visibility = Visibility.Collapsed;
            ClipWebView.CoreWebView2?.Navigate("about:blank");
        }
    }

    private async Task InitWebViewAsync()
    {
        // Alerts play clips without a click, so the embed may start with sound.
        var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
        var env = await CoreWebView2Environment.CreateAsync(null, LocalRuntimePaths.EventAlertsWebView2UserData, options)
            .ConfigureAwait(true);
        await ClipWebView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
        ClipWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
    }

    private void LogClip(string message, string detail, bool hasEmbed) =>
        _log?.LogRaidFollow(DiagnosticSeverity.Info, $"{message} detail={detail} has_embed={hasEmbed}");
}
