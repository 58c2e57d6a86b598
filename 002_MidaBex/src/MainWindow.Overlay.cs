/*
 * Shows queued event alerts and received overlay payloads one at a time, resolving their asset
 * URLs before handing them to the alert and overlay windows on the UI dispatcher. Overlay runs
 * report their outcome back through the runtime client as execution acks. Each drain loop waits on
 * its own semaphore and releases it in a finally, and the chaos gate can drop alerts or cancel
 * overlays at several points. It also wires IRC chat into a de-duplicated chat feed and turns
 * matching IRC notices into sub alerts. Startup helpers connect the runtime and IRC from saved
 * settings and lay out the overlay windows in device-independent units from saved or default
 * bounds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;
using MidaBex.Windows;

namespace MidaBex;

public partial class MainWindow
{
    /// <summary>
    /// Alerts are taken one at a time, and each ProcessOneEventAlertAsync only returns after the
    /// alert window is dismissed, so alerts never overlap. The loop ends at the first dequeue
    /// attempt that finds the queue empty.
    /// </summary>
    private async Task DrainEventAlertsAsync()
    {
        // The wait happens before the loop, and the finally releases the semaphore on every exit
        // path, including the empty-queue return inside the lock.
        await _eventAlertDrainSem.WaitAsync().ConfigureAwait(false);
        try
        {
            for (;;)
            {
                EventAlertPayload payload;
                // The lock covers only the queue access, so producers can keep enqueuing while an
                // alert is on screen.
                lock (_eventAlertQueueLock)
                {
                    if (_eventAlertQueue.Count == 0)
                        return;
                    payload = _eventAlertQueue.Dequeue();
                }

                // When the chaos gate is off, the dequeued alert is discarded rather than
                // re-queued, so the loop keeps going until the queue is empty.
                if (!_chaosGate.IsEnabled)
                    continue;

                // A failure is logged for that alert only, and the loop moves on to the next one.
                try
                {
                    await ProcessOneEventAlertAsync(payload).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _diag.LogRaidFollow(DiagnosticSeverity.Error,
                        $"EVENT_ALERT_QUEUE_ERR kind={payload.Kind} login={payload.UserLogin} {ex.Message}");
                }

                var hasMoreQueued = false;
                lock (_eventAlertQueueLock)
                    hasMoreQueued = _eventAlertQueue.Count > 0;
                // The one-second gap applies only when another alert is waiting and the finished
                // one was a raid, shoutout or clip carrying any of the three clip URLs. For
                // example, a raid with RaidClipMp4Url followed by a follow pauses, while a follow
                // followed by a raid does not.
                var shouldPauseBetweenClipAlerts =
                    (!string.IsNullOrWhiteSpace(payload.RaidClipEmbedUrl)
                     || !string.IsNullOrWhiteSpace(payload.ClipSccMp4Url)
                     || !string.IsNullOrWhiteSpace(payload.RaidClipMp4Url))
                    && (string.Equals(payload.Kind, "raid", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(payload.Kind, "shoutout", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(payload.Kind, "clip", StringComparison.OrdinalIgnoreCase));
                if (hasMoreQueued && shouldPauseBetweenClipAlerts)
                    await Task.Delay(1000).ConfigureAwait(false);
            }
        }
        finally
        {
            _eventAlertDrainSem.Release();
        }
    }

    /// <summary>
    /// Resolves the image, banner and sound URLs through ResolveOverlayAssetBestEffortAsync,
    /// normalizes the clip MP4 URL, shows a copy of the payload on the UI thread and waits for
    /// dismissal. If anything in the try throws, the original payload is shown unchanged instead.
    /// </summary>
    private async Task ProcessOneEventAlertAsync(EventAlertPayload payload)
    {
        try
        {
            var host = EffectiveHostForAssets(payload.AppHost, _settings.AppHost);
            var imageUrl = payload.ImageUrl;
            var bannerBackgroundUrl = payload.BannerBackgroundUrl;
            var soundUrl = payload.SoundUrl;

            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                // A blank resolve result keeps the original URL, so an unresolvable asset still
                // reaches the window in its raw form.
                var resolved = await ResolveOverlayAssetBestEffortAsync(imageUrl, host, "event_alert", forSound: false)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(resolved)) imageUrl = resolved;
            }

            if (!string.IsNullOrWhiteSpace(bannerBackgroundUrl))
            {
                var resolved = await ResolveOverlayAssetBestEffortAsync(bannerBackgroundUrl, host, "event_alert", forSound: false)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(resolved)) bannerBackgroundUrl = resolved;
            }

            if (!string.IsNullOrWhiteSpace(soundUrl))
            {
                var resolved = await ResolveOverlayAssetBestEffortAsync(soundUrl, host, "event_alert", forSound: true)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(resolved)) soundUrl = resolved;
            }

            var rawClipUrl = payload.ClipSccMp4Url;
            // Both the payload's own AppHost and the effective host are passed, and the result
            // replaces ClipSccMp4Url in the copy shown below.
            var normalizedClipUrl = EventAlertClipUrl.ToAbsolutePlayableUrl(rawClipUrl, payload.AppHost, host);
            // The trace fires only when a raw URL starting with "/" came back as an absolute
            // http(s) URI. It logs only that URI's host.
            if (!string.IsNullOrWhiteSpace(rawClipUrl)
                && rawClipUrl.Trim().StartsWith("/", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(normalizedClipUrl)
                && normalizedClipUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(normalizedClipUrl, UriKind.Absolute, out var absClip))
            {
                Trace.WriteLine("Clip URL normalized to absolute: " + absClip.Host);
            }

            // A new payload is built instead of editing the incoming one. PlaySound is forced off
            // when no sound URL remains after resolution.
            var resolved2 = new EventAlertPayload
            {
                Kind = payload.Kind,
                UserLogin = payload.UserLogin,
                UserName = payload.UserName,
                Viewers = payload.Viewers,
                ImageUrl = imageUrl,
                BannerBackgroundUrl = bannerBackgroundUrl,
                SoundUrl = soundUrl,
                DurationMs = payload.DurationMs,
                PlaySound = payload.PlaySound && !string.IsNullOrWhiteSpace(soundUrl),
                AppHost = payload.AppHost,
                RaidClipEmbedUrl = payload.RaidClipEmbedUrl,
                ClipSccMp4Url = normalizedClipUrl,
                RaidClipMp4Url = payload.RaidClipMp4Url,
                RaidClipId = payload.RaidClipId,
                RaidClipThumbnailUrl = payload.RaidClipThumbnailUrl,
                RaidClipDurationMs = payload.RaidClipDurationMs,
                IsResub = payload.IsResub,
                ClipAutoplayEnabled = payload.ClipAutoplayEnabled,
                ClipEmbedUrl = payload.ClipEmbedUrl,
                VolumePercent = payload.VolumePercent,
                Bits = payload.Bits,
                Message = payload.Message,
                IsAnonymous = payload.IsAnonymous
            };

            // has_clip is true when any of the three clip URLs is non-blank, the same test the
            // drain loop uses for its pause.
            _diag.LogRaidFollow(DiagnosticSeverity.Info,
                $"SHOW kind={resolved2.Kind} user={resolved2.UserLogin} display={resolved2.UserName} viewers={resolved2.Viewers} duration_ms={resolved2.DurationMs} volume_percent={resolved2.VolumePercent} has_clip={(!string.IsNullOrWhiteSpace(resolved2.RaidClipEmbedUrl) || !string.IsNullOrWhiteSpace(resolved2.ClipSccMp4Url) || !string.IsNullOrWhiteSpace(resolved2.RaidClipMp4Url))} clip_id={resolved2.RaidClipId ?? ""} scc_mp4={(!string.IsNullOrWhiteSpace(resolved2.ClipSccMp4Url))}");

            // ShowAlert must run on the window's dispatcher. Awaiting WaitForDismissAsync
            // afterwards is what makes the drain loop sequential.
            await Dispatcher.InvokeAsync(() => _eventAlertWindow.ShowAlert(resolved2));
            await _eventAlertWindow.WaitForDismissAsync();
        }
        catch (Exception ex)
        {
            // The error is logged, and the alert is shown with the payload's original URLs and
            // PlaySound flag, so an asset problem does not swallow the event.
            await Dispatcher.InvokeAsync(() =>
            {
                _diag.LogRaidFollow(DiagnosticSeverity.Error,
                    $"ASSET_ERR kind={payload.Kind} login={payload.UserLogin} {ex.Message}");
                // Still show the alert with the original URLs.
                _eventAlertWindow.ShowAlert(new EventAlertPayload
                {
                    Kind = payload.Kind,
                    UserLogin = payload.UserLogin,
                    UserName = payload.UserName,
                    Viewers = payload.Viewers,
                    ImageUrl = payload.ImageUrl,
                    BannerBackgroundUrl = payload.BannerBackgroundUrl,
                    SoundUrl = payload.SoundUrl,
                    DurationMs = payload.DurationMs,
                    PlaySound = payload.PlaySound,
                    AppHost = payload.AppHost,
                    RaidClipEmbedUrl = payload.RaidClipEmbedUrl,
                    ClipSccMp4Url = payload.ClipSccMp4Url,
                    RaidClipMp4Url = payload.RaidClipMp4Url,
                    RaidClipId = payload.RaidClipId,
                    RaidClipThumbnailUrl = payload.RaidClipThumbnailUrl,
                    RaidClipDurationMs = payload.RaidClipDurationMs,
                    IsResub = payload.IsResub,
                    ClipAutoplayEnabled = payload.ClipAutoplayEnabled,
                    ClipEmbedUrl = payload.ClipEmbedUrl,
                    VolumePercent = payload.VolumePercent,
                    Bits = payload.Bits,
                    Message = payload.Message,
                    IsAnonymous = payload.IsAnonymous
                });
            });
            // The fallback alert is also awaited, so the next queued alert cannot cover it.
            await _eventAlertWindow.WaitForDismissAsync();
        }
    }

    /// <summary>
    /// Each overlay is dequeued and then goes through these steps: a gate check, asset resolution,
    /// a second gate check, a lease check, the "started" ack, and playback on the UI thread. An
    /// item whose correlation id is awaiting ownership stops the drain and stays at the head of the
    /// queue until a later drain call.
    /// </summary>
    private async Task DrainReceivedOverlaysAsync()
    {
        await _overlayReceiveDrainSem.WaitAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                OverlayPayload payload;
                lock (_overlayReceiveQueueLock)
                {
                    if (_overlayReceiveQueue.Count == 0)
                        break;
                    payload = _overlayReceiveQueue.Dequeue();
                    // Queue has no push-front, so the queue is rebuilt with the held item first.
                    // For example, [A(awaiting), B, C] dequeues A, copies [B, C], and becomes [A,
                    // B, C] again before the loop breaks.
                    if (!string.IsNullOrWhiteSpace(payload.ExecutionCorrelationId)
                        && _overlayAwaitingOwnership.Contains(payload.ExecutionCorrelationId))
                    {
                        var others = _overlayReceiveQueue.ToArray();
                        _overlayReceiveQueue.Clear();
                        _overlayReceiveQueue.Enqueue(payload);
                        foreach (var o in others)
                            _overlayReceiveQueue.Enqueue(o);
                        break;
                    }
                }

                // A disabled gate before resolution completes the execution and, unless acks are
                // suppressed, reports it as canceled with EMERGENCY_STOP.
                if (!_chaosGate.IsEnabled)
                {
                    CompleteExecution(payload.ExecutionCorrelationId);
                    if (!payload.SuppressExecutionAck)
                    {
                        _runtimeClient.SendExecutionAck(
                            payload.ExecutionCorrelationId,
                            "canceled",
                            payload.RedemptionId,
                            "EMERGENCY_STOP");
                    }

                    continue;
                }

                try
                {
                    var host = EffectiveHostForAssets(payload.AppHost, _settings.AppHost);
                    // Both resolves use the OverlayId as their label. The sound URL is resolved in
                    // sound mode.
                    var asset = await ResolveOverlayAssetBestEffortAsync(payload.AssetUrl, host, payload.OverlayId, forSound: false)
                        .ConfigureAwait(false);
                    var sound = await ResolveOverlayAssetBestEffortAsync(payload.SoundAssetUrl, host, payload.OverlayId, forSound: true)
                        .ConfigureAwait(false);
                    // The gate is checked again after the awaits, because it can be turned off
                    // while assets are resolving. The gate's RejectedSinceDisable count is
                    // included in the log.
                    if (_chaosGate.TryRejectBecauseDisabled())
                    {
                        _diag.LogRuntime(DiagnosticSeverity.Warn,
                            $"OVERLAY_REJECTED chaos_disabled_post_resolve id={payload.OverlayId} rejected_since_disable={_chaosGate.RejectedSinceDisable}");
                        CompleteExecution(payload.ExecutionCorrelationId);
                        if (!payload.SuppressExecutionAck)
                        {
                            _runtimeClient.SendExecutionAck(
                                payload.ExecutionCorrelationId,
                                "canceled",
                                payload.RedemptionId,
                                "EMERGENCY_STOP");
                        }

                        continue;
                    }

                    // Leases are consulted only for payloads that send acks and carry a
                    // correlation id. Other payloads go straight to playback with no "started"
                    // ack.
                    if (!payload.SuppressExecutionAck
                        && !string.IsNullOrWhiteSpace(payload.ExecutionCorrelationId))
                    {
                        var lease = _inputExecutor.GetLease(payload.ExecutionCorrelationId);
                        // A missing lease, or one not valid at the current TickCount64, still
                        // plays the overlay but skips marking it started and sending the "started"
                        // ack.
                        if (lease is null || !lease.IsValidAt(Environment.TickCount64))
                        {
                            // Dispatcher.InvokeAsync yields the Task produced on the UI thread.
                            // The outer await gets that Task and the inner await waits for
                            // playback to finish.
                            await (await Dispatcher.InvokeAsync(() => PlayOverlayQueuedAsync(payload, asset, sound)))
                                .ConfigureAwait(true);
                            CompleteExecution(payload.ExecutionCorrelationId);
                            continue;
                        }

                        // The lease is flagged and the "started" ack is sent before playback
                        // begins, so the runtime sees "started" ahead of the final status that
                        // PlayOverlayQueuedAsync sends.
                        lease.Started = true;
                        TrackExecution(payload.ExecutionCorrelationId, "started", 0, payload.RedemptionId);
                        _runtimeClient.SendExecutionAck(
                            payload.ExecutionCorrelationId,
                            "started",
                            payload.RedemptionId);
                    }

                    await (await Dispatcher.InvokeAsync(() => PlayOverlayQueuedAsync(payload, asset, sound)))
                        .ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // This catches exceptions from resolution or dispatch. Failures inside
                    // playback itself are reported by PlayOverlayQueuedAsync's own catch.
                    _diag.LogOverlay(DiagnosticSeverity.Error, "PLAY_ERR id=" + payload.OverlayId + " message=" + ex.Message);
                    CompleteExecution(payload.ExecutionCorrelationId);
                    if (!payload.SuppressExecutionAck)
                    {
                        _runtimeClient.SendExecutionAck(
                            payload.ExecutionCorrelationId,
                            "failed",
                            payload.RedemptionId,
                            "playback_failed");
                    }
                }
            }
        }
        finally
        {
            _overlayReceiveDrainSem.Release();
        }
    }

    /// <summary>
    /// Runs on the UI thread through the dispatcher. It refreshes the media policy from settings
    /// and computes a volume decision that is only logged here, since QueueOverlayAsync receives
    /// the raw VolumePercent. It then queues the overlay and derives the final ack status from the
    /// render result.
    /// </summary>
    private async Task PlayOverlayQueuedAsync(OverlayPayload payload, string asset, string sound)
    {
        try
        {
            DesktopMediaPolicy.UpdateFromSettings(_settings);
            var overlayCategory = DesktopMediaPolicy.CategoryForOverlayMediaKind(payload.MediaKind);
            var preDecision = DesktopMediaPolicy.Resolve(
                overlayCategory,
                payload.VolumePercent,
                "pre-play");
            _diag.LogOverlay(DiagnosticSeverity.Info,
                $"[media-volume] type={(overlayCategory == MediaCategory.OverlayAudioOnly ? "overlay_audio_only" : "overlay")} item={preDecision.ItemVolumePercent} category={preDecision.CategoryVolumePercent} master={preDecision.MasterVolumePercent} effective={preDecision.EffectiveGain.ToString("0.###", CultureInfo.InvariantCulture)} engine=pre-play overlay_id={payload.OverlayId}");
            OverlayWindow.OverlayRenderResult result;
            // Ids with the "system-celebration-" prefix pass the remainder as the asset, with no
            // sound, media kind "celebrate", one repeat and sound off. For example,
            // "system-celebration-confetti" passes "confetti".
            if (payload.OverlayId.StartsWith("system-celebration-", StringComparison.OrdinalIgnoreCase))
            {
                result = await _overlayWindow.QueueOverlayAsync(
                    payload.OverlayId[("system-celebration-".Length)..],
                    null,
                    "celebrate",
                    payload.DurationMs,
                    1,
                    false,
                    payload.VolumePercent,
                    overlayId: payload.OverlayId);
            }
            else
            {
                result = await _overlayWindow.QueueOverlayAsync(
                    asset,
                    sound,
                    payload.MediaKind,
                    payload.DurationMs,
                    payload.RepeatCount,
                    payload.PlaySound,
                    payload.VolumePercent,
                    overlayId: payload.OverlayId);
            }

            _diag.LogOverlay(DiagnosticSeverity.Info,
                $"PLAY_OK id={payload.OverlayId} kind={payload.MediaKind} duration_ms={payload.DurationMs} repeat_count={payload.RepeatCount} play_sound={payload.PlaySound} volume_percent={payload.VolumePercent} master={preDecision.MasterVolumePercent} category={preDecision.CategoryVolumePercent} effective={preDecision.EffectiveGain.ToString("0.###", CultureInfo.InvariantCulture)} visual={result.VisualShown} visual_started={result.VisualFrameConfirmed} sound_started={result.SoundStarted} visual_err={result.VisualError} sound_err={result.SoundError} asset={asset} sound={sound}");
            CompleteExecution(payload.ExecutionCorrelationId);
            if (!payload.SuppressExecutionAck)
            {
                // Hard failure needs a visual error and also that neither the visual showed nor
                // the sound started. A visual error while the sound plays is still acked as
                // completed.
                var hardFailed = !string.IsNullOrWhiteSpace(result.VisualError)
                                  && !result.VisualShown
                                  && !result.SoundStarted;
                // A "Cleared" visual error takes precedence and is acked as canceled with
                // EMERGENCY_STOP, even when nothing was shown.
                var wasCancelled = string.Equals(result.VisualError, "Cleared", StringComparison.OrdinalIgnoreCase);
                var status = wasCancelled ? "canceled" : (hardFailed ? "failed" : "completed");
                // The fx object reports playback_success 1 only when the status is "completed",
                // and 0 for canceled or failed.
                _runtimeClient.SendExecutionAck(
                    payload.ExecutionCorrelationId,
                    status,
                    payload.RedemptionId,
                    wasCancelled ? "EMERGENCY_STOP" : (hardFailed ? result.VisualError : null),
                    fx: new { kind = "overlay", playback_success = status == "completed" ? 1 : 0 });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the policy lookup or from queuing are acked as failed with
            // "playback_failed" unless acks are suppressed.
            _diag.LogOverlay(
                DiagnosticSeverity.Error,
                $"PLAY_ERR id={payload.OverlayId} message={ex.Message} asset={asset} sound={sound}");
            CompleteExecution(payload.ExecutionCorrelationId);
            if (!payload.SuppressExecutionAck)
            {
                _runtimeClient.SendExecutionAck(
                    payload.ExecutionCorrelationId,
                    "failed",
                    payload.RedemptionId,
                    "playback_failed");
            }
        }
        finally
        {
            // The UI is notified of the runtime state change on every outcome, success or error.
            NotifyRuntimeStateChangedForUi();
        }
    }

    /// <summary>
    /// Both handlers marshal synchronously onto the UI thread with Dispatcher.Invoke. Each call
    /// adds another pair of subscriptions, so calling it twice would handle every event twice.
    /// </summary>
    private void WireChatEvents()
    {
        _twitchIrcClient.StatusChanged += status => Dispatcher.Invoke(() =>
        {
            // A null status becomes empty. The connected flag is true only when the status starts
            // with "Chat: Connected", ignoring case.
            _lastIrcStatus = status ?? string.Empty;
            _ircChatConnected = _lastIrcStatus.StartsWith("Chat: Connected", StringComparison.OrdinalIgnoreCase);
            _chatWindow.SetStatus(_lastIrcStatus);
            NotifyRuntimeStateChangedForUi();
        });
        _twitchIrcClient.MessageReceived += msg => Dispatcher.Invoke(() =>
        {
            // Every message goes through de-duplication first. The notice check then runs whether
            // or not the message was a duplicate.
            EnqueueChatMessage(msg);
            MaybeQueueIrcNoticeAlert(msg);
        });
    }

    /// <summary>
    /// Only "irc-notice" messages are classified, by lowercase keyword. Text containing both "gift"
    /// and "sub" becomes subgift; otherwise "subscribed" or "subscription" becomes sub. The order
    /// matters because "gifted a subscription" also contains "sub" and must resolve to subgift.
    /// </summary>
    private void MaybeQueueIrcNoticeAlert(ChatMessagePayload msg)
    {
        if (!string.Equals(msg.Source, "irc-notice", StringComparison.OrdinalIgnoreCase))
            return;
        var text = (msg.Message ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
            return;

        var normalized = text.ToLowerInvariant();
        string? alertKind = null;
        if (normalized.Contains("gift", StringComparison.Ordinal) && normalized.Contains("sub", StringComparison.Ordinal))
            alertKind = "subgift";
        else if (normalized.Contains("subscribed", StringComparison.Ordinal)
                 || normalized.Contains("subscription", StringComparison.Ordinal))
            alertKind = "sub";
        if (alertKind is null)
            return;

        // The alert has no image or sound, lasts 8000 ms, and uses the IRC user name as both login
        // and display name.
        OnEventAlertReceived(new EventAlertPayload
        {
            Kind = alertKind,
            UserLogin = msg.User,
            UserName = msg.User,
            Viewers = null,
            ImageUrl = null,
            SoundUrl = null,
            DurationMs = 8000,
            PlaySound = false,
            AppHost = null,
        });
    }

    /// <summary>
    /// Drops a message when the same user and text arrived within the last 2500 ms. The queue holds
    /// keys in arrival order, so expired keys are always at its front. For example, identical
    /// messages at 0 ms and 2000 ms show once, and a third at 3000 ms shows again because the 0 ms
    /// entry has expired.
    /// </summary>
    private void EnqueueChatMessage(ChatMessagePayload msg)
    {
        var now = Environment.TickCount64;
        // The unit separator keeps user "ab" with text "c" distinct from user "a" with text "bc".
        var key = msg.User + "\u001F" + msg.Message;
        while (_chatDedupeQueue.Count > 0 && now - _chatDedupeQueue.Peek().Ticks > 2500)
        {
            var old = _chatDedupeQueue.Dequeue();
            _chatDedupeKeys.Remove(old.Key);
        }

        // A key already in the set marks a duplicate. Duplicates are not re-enqueued, so they do
        // not extend the window.
        if (!_chatDedupeKeys.Add(key))
            return;
        _chatDedupeQueue.Enqueue((now, key));
        _chatWindow.AddMessage(msg);
        // The full payload is logged as JSON. The chat log line gets a flattened preview instead.
        _diag.LogChatPayload(DiagnosticSeverity.Info, JsonSerializer.Serialize(msg, ChatPayloadLogJsonOptions));
        var preview = msg.Message ?? "";
        // Text over 100 characters is cut to its first 100 plus an ellipsis. For example, 150
        // characters become 100 characters and "…". Carriage returns and line feeds are then
        // replaced with spaces so the entry stays on one log line.
        if (preview.Length > 100)
            preview = preview[..100] + "…";
        preview = preview.Replace("\r", " ").Replace("\n", " ");
        _diag.LogChat(DiagnosticSeverity.Info, $"RX source={msg.Source} user={msg.User} text={preview}");
    }

    /// <summary>
    /// Default connection settings are applied first, so only a blank WsUrl or AuthKey after
    /// defaults skips the start. Configure must come before StartAsync so the client starts with
    /// the saved endpoint and key.
    /// </summary>
    private async Task TryStartRuntimeFromSavedSettingsAsync()
    {
        EnsureDefaultConnectionSettings();
        if (string.IsNullOrWhiteSpace(_settings.WsUrl) || string.IsNullOrWhiteSpace(_settings.AuthKey))
        {
            _diag.LogRuntime(
                DiagnosticSeverity.Warn,
                "RUNTIME skipped: missing WsUrl or AuthKey in settings — paste a Desktop Auth Key and press Connect (defaults apply for connection endpoints).");
            NotifyRuntimeStateChangedForUi();
            return;
        }

        _runtimeClient.Configure(_settings.WsUrl, _settings.AuthKey, _settings.DesktopInstanceId);
        _diag.LogRuntime(
            DiagnosticSeverity.Info,
            "RUNTIME connect_start appHost=" + _settings.AppHost + " wsUrl=" + _settings.WsUrl);
        await _runtimeClient.StartAsync();
    }

    /// <summary>
    /// Without usable credentials, only the status line is refreshed. Otherwise the token is
    /// validated, scopes aligned and IRC started in that order. An IRC failure sets a transient
    /// status but does not prevent the emote refresh.
    /// </summary>
    private async Task TryStartIrcFromSavedSettingsAsync()
    {
        if (!HasUsableTwitchCredentials())
        {
            RefreshTwitchStatusLine();
            return;
        }

        try
        {
            await EnsureValidTwitchAccessTokenAsync();
            await TryAlignTwitchScopesBestEffortAsync();
            await EnsureIrcStartedAsync(false);
        }
        catch (Exception ex)
        {
            SetTwitchTransientStatus("Chat unavailable: " + ex.Message);
            _diag.LogChat(DiagnosticSeverity.Warn, "IRC session/start failed: " + ex.Message);
        }

        try
        {
            // Emotes are refreshed only when a login is saved, using the session's client id and
            // access token. A failure is logged as non-fatal.
            if (!string.IsNullOrWhiteSpace(_settings.TwitchLogin))
            {
                await _emoteService.RefreshAsync(
                    _settings.TwitchLogin,
                    _twitchSession.ClientId,
                    _twitchSession.AccessToken, CancellationToken.None);
                _chatWindow.SetEmotes(_emoteService.Current);
                _diag.LogChat(
                    DiagnosticSeverity.Info,
                    $"EMOTES loaded={_emoteService.Current.Count} login={_settings.TwitchLogin}");
            }
        }
        catch (Exception ex)
        {
            _diag.LogChat(DiagnosticSeverity.Warn, "Emote refresh failed (non-fatal): " + ex.Message);
        }
    }

    /// <summary>
    /// Requires both the session's secrets and a non-blank TwitchLogin.
    /// </summary>
    private bool HasUsableTwitchCredentials()
    {
        return _twitchSession is { HasAllSecrets: true }
               && !string.IsNullOrWhiteSpace(_settings.TwitchLogin);
    }

    /// <summary>
    /// Uses the primary screen bounds, converted to device-independent units, as the reference for
    /// five windows. Each window takes its saved bounds when HasValidBounds accepts them, or
    /// otherwise gets a default that is also written back to settings. Settings are saved once at
    /// the end, and the screen effect window then mirrors the overlay.
    /// </summary>
    private void InitializeOverlayAndChatBounds()
    {
        var screenRect = System.Windows.Forms.Screen.PrimaryScreen?.Bounds
                         ?? new System.Drawing.Rectangle(
                             0,
                             0,
                             (int)SystemParameters.PrimaryScreenWidth,
                             (int)SystemParameters.PrimaryScreenHeight);
        // Forms reports physical pixels and WPF places windows in device-independent units, so
        // the Forms bounds are divided by the DPI scale; the WPF fallback is already in those units.
        var dpi = System.Windows.Forms.Screen.PrimaryScreen is null
            ? new DpiScale(1, 1)
            : System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // For example, a 2560×1440 screen at 150% scale becomes about 1706.67×960 units.
        var screenLeft = screenRect.Left / dpi.DpiScaleX;
        var screenTop = screenRect.Top / dpi.DpiScaleY;
        var screenWidth = screenRect.Width / dpi.DpiScaleX;
        var screenHeight = screenRect.Height / dpi.DpiScaleY;

        if (HasValidBounds(
                _settings.OverlayLeft,
                _settings.OverlayTop,
                _settings.OverlayWidth,
                _settings.OverlayHeight,
                screenWidth,
                screenHeight))
        {
            _overlayWindow.Left = _settings.OverlayLeft;
            _overlayWindow.Top = _settings.OverlayTop;
            _overlayWindow.Width = _settings.OverlayWidth;
            _overlayWindow.Height = _settings.OverlayHeight;
        }
        else
        {
            // The overlay's default covers the whole primary screen.
            _overlayWindow.Left = screenLeft;
            _overlayWindow.Top = screenTop;
            _overlayWindow.Width = screenWidth;
            _overlayWindow.Height = screenHeight;
            _settings.OverlayLeft = screenLeft;
            _settings.OverlayTop = screenTop;
            _settings.OverlayWidth = screenWidth;
            _settings.OverlayHeight = screenHeight;
        }

        if (HasValidBounds(
                _settings.ChatLeft,
                _settings.ChatTop,
                _settings.ChatWidth,
                _settings.ChatHeight,
                screenWidth,
                screenHeight))
        {
            _chatWindow.Left = _settings.ChatLeft;
            _chatWindow.Top = _settings.ChatTop;
            _chatWindow.Width = _settings.ChatWidth;
            _chatWindow.Height = _settings.ChatHeight;
        }
        else
        {
            var chatWidth = 520d;
            var chatHeight = 420d;
            // The chat default is 520×420, placed 36 units from the right edge and 80 from the
            // top. For example, on a 1920-wide screen Left is 1920 − 520 − 36 = 1364, and Math.Max
            // stops it going left of the screen when the screen is narrower than 556.
            _chatWindow.Left = screenLeft + Math.Max(0, screenWidth - chatWidth - 36);
            _chatWindow.Top = screenTop + 80;
            _chatWindow.Width = chatWidth;
            _chatWindow.Height = chatHeight;
            _settings.ChatLeft = _chatWindow.Left;
            _settings.ChatTop = _chatWindow.Top;
            _settings.ChatWidth = _chatWindow.Width;
            _settings.ChatHeight = _chatWindow.Height;
        }

        if (HasValidBounds(
                _settings.EventAlertLeft,
                _settings.EventAlertTop,
                _settings.EventAlertWidth,
                _settings.EventAlertHeight,
                screenWidth,
                screenHeight))
        {
            _eventAlertWindow.Left = _settings.EventAlertLeft;
            _eventAlertWindow.Top = _settings.EventAlertTop;
            _eventAlertWindow.Width = _settings.EventAlertWidth;
            _eventAlertWindow.Height = _settings.EventAlertHeight;
        }
        else
        {
            var alertWidth = 720d;
            var alertHeight = 280d;
            // The alert default is centred horizontally and sits 80 units above the bottom. For
            // example, on 1920×1080 it gets Left 600 and Top 720.
            _eventAlertWindow.Left = screenLeft + Math.Max(0, (screenWidth - alertWidth) / 2d);
            _eventAlertWindow.Top = screenTop + Math.Max(0, screenHeight - alertHeight - 80);
            _eventAlertWindow.Width = alertWidth;
            _eventAlertWindow.Height = alertHeight;
            _settings.EventAlertLeft = _eventAlertWindow.Left;
            _settings.EventAlertTop = _eventAlertWindow.Top;
            _settings.EventAlertWidth = _eventAlertWindow.Width;
            _settings.EventAlertHeight = _eventAlertWindow.Height;
        }

        if (HasValidBounds(
                _settings.ViewerCountLeft,
                _settings.ViewerCountTop,
                _settings.ViewerCountWidth,
                _settings.ViewerCountHeight,
                screenWidth,
                screenHeight))
        {
            _viewerCountWindow.Left = _settings.ViewerCountLeft;
            _viewerCountWindow.Top = _settings.ViewerCountTop;
            _viewerCountWindow.Width = _settings.ViewerCountWidth;
            _viewerCountWindow.Height = _settings.ViewerCountHeight;
        }
        else
        {
            // The viewer count default is 220×140, inset 24 units from the top-left corner.
            _viewerCountWindow.Left = screenLeft + 24;
            _viewerCountWindow.Top = screenTop + 24;
            _viewerCountWindow.Width = 220;
            _viewerCountWindow.Height = 140;
            _settings.ViewerCountLeft = _viewerCountWindow.Left;
            _settings.ViewerCountTop = _viewerCountWindow.Top;
            _settings.ViewerCountWidth = _viewerCountWindow.Width;
            _settings.ViewerCountHeight = _viewerCountWindow.Height;
        }

        if (HasValidBounds(
                _settings.LiveViewersLeft,
                _settings.LiveViewersTop,
                _settings.LiveViewersWidth,
                _settings.LiveViewersHeight,
                screenWidth,
                screenHeight))
        {
            _liveViewersWindow.Left = _settings.LiveViewersLeft;
            _liveViewersWindow.Top = _settings.LiveViewersTop;
            _liveViewersWindow.Width = _settings.LiveViewersWidth;
            _liveViewersWindow.Height = _settings.LiveViewersHeight;
        }
        else
        {
            // The live viewers default starts at 260, just right of the viewer count window, which
            // ends at 24 + 220 = 244.
            _liveViewersWindow.Left = screenLeft + 260;
            _liveViewersWindow.Top = screenTop + 24;
            _liveViewersWindow.Width = 320;
            _liveViewersWindow.Height = 420;
            _settings.LiveViewersLeft = _liveViewersWindow.Left;
            _settings.LiveViewersTop = _liveViewersWindow.Top;
            _settings.LiveViewersWidth = _liveViewersWindow.Width;
            _settings.LiveViewersHeight = _liveViewersWindow.Height;
        }

        // Defaults chosen above are persisted along with any saved bounds that were kept.
        _settingsStore.Save(_settings);

        ApplyScreenEffectBounds();
    }

    /// <summary>
    /// Copies the overlay's current bounds, so it must run after the overlay window has been
    /// positioned.
    /// </summary>
    private void ApplyScreenEffectBounds()
    {
        _screenEffectWindow.Left = _overlayWindow.Left;
        _screenEffectWindow.Top = _overlayWindow.Top;
        _screenEffectWindow.Width = _overlayWindow.Width;
        _screenEffectWindow.Height = _overlayWindow.Height;
    }
}
