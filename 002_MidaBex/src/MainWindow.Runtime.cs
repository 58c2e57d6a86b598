using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex;

/// <summary>
/// Start and shutdown of the window, the runtime's inbound events and the queues they feed.
/// </summary>
public partial class MainWindow
{
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        InitializeOverlayAndChatBounds();
        // The overlay windows are shown before their modes are applied, so click-through and edit
        // mode act on windows that already have a handle; the screen-effect window shows itself
        // for each effect.
        _overlayWindow.Show();
        _eventAlertWindow.Show();
        ApplyPassThroughModules();
        ApplyModesToFrames();
        ApplyChatStyle();
        EnsureTopMost();
        _topmostTimer.Start();
        _twitchRefreshTimer.Start();
        DesktopUpdateOrchestrator.CleanupStaleUpdaterTempDirectories(line => _diag.LogUpdate(DiagnosticSeverity.Info, line));

        await TryStartRuntimeFromSavedSettingsAsync().ConfigureAwait(true);
        await TryStartIrcFromSavedSettingsAsync().ConfigureAwait(true);
        await StartStreamDeckBridgeAsync().ConfigureAwait(true);
        await CheckForUpdatesAsync(manual: false).ConfigureAwait(true);
    }

    /// <summary>
    /// The overlay windows are not owned by this window and keep the application alive until they
    /// are closed last, so the awaited shutdown steps finish before the process ends.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        _topmostTimer.Stop();
        _twitchRefreshTimer.Stop();
        try
        {
            await StopStreamDeckBridgeAsync().ConfigureAwait(true);
            await _runtimeClient.StopAsync(manualDisconnect: true).ConfigureAwait(true);
            await _twitchIrcClient.DisposeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _diag.LogRuntime(DiagnosticSeverity.Warn, "APP_SHUTDOWN stop_failed " + ex.Message);
        }
        finally
        {
            // Inputs are released after the runtime stops, so an ordinary exit does not ack the
            // queued controls as canceled; the session loss leaves them for the runtime to reopen.
            _inputExecutor.EmergencyStopOperations();
            _overlayWindow.Close();
            _eventAlertWindow.Close();
            _screenEffectWindow.Close();
            _chatWindow.Close();
            _viewerCountWindow.Close();
            _liveViewersWindow.Close();
            if (Interlocked.Exchange(ref _clipShutdownCleanupGate, 1) == 0)
            {
                ClipTempCache.DeleteAllOnShutdown(msg => _diag.LogRaidFollow(DiagnosticSeverity.Info, msg));
            }
        }
    }

    /// <summary>
    /// Runtime events arrive off the UI thread; Dispatcher.Invoke keeps them in arrival order with
    /// the ownership, session-loss and reopen events wired in the constructor.
    /// </summary>
    private void WireRuntimeEvents()
    {
        _runtimeClient.ControlReceived += payload => Dispatcher.Invoke(() => _inputExecutor.Enqueue(payload));
        _runtimeClient.OverlayReceived += payload => Dispatcher.Invoke(() =>
        {
            int position;
            lock (_overlayReceiveQueueLock)
            {
                _overlayReceiveQueue.Enqueue(payload);
                position = _overlayReceiveQueue.Count;
            }

            TrackExecution(payload.ExecutionCorrelationId, "queued", position, payload.RedemptionId);
            _ = DrainReceivedOverlaysAsync();
        });
        _runtimeClient.EventAlertReceived += payload => Dispatcher.Invoke(() => OnEventAlertReceived(payload));
        _runtimeClient.ScreenEffectReceived += payload => Dispatcher.Invoke(() =>
        {
            lock (_screenEffectQueueLock)
            {
                _screenEffectQueue.Enqueue(payload);
            }

            _ = DrainScreenEffectsAsync();
        });
        _runtimeClient.ChaosSpinnerReceived += assetUrl => Dispatcher.Invoke(() =>
        {
            lock (_chaosSpinnerQueueLock)
            {
                _chaosSpinnerQueue.Enqueue(assetUrl);
            }

            _ = DrainChaosSpinnersAsync();
        });
        _runtimeClient.ChatMessageReceived += msg => Dispatcher.Invoke(() => EnqueueChatMessage(msg));
        _runtimeClient.ViewerCountReceived += count => Dispatcher.Invoke(() => _viewerCountWindow.SetViewerCount(count));
        _runtimeClient.LiveViewersReceived += names => Dispatcher.Invoke(() => _liveViewersWindow.SetViewers(names));
        _runtimeClient.StatusChanged += _ => Dispatcher.Invoke(NotifyRuntimeStateChangedForUi);
    }

    private void OnEventAlertReceived(EventAlertPayload payload)
    {
        lock (_eventAlertQueueLock)
        {
            _eventAlertQueue.Enqueue(payload);
        }

        _ = DrainEventAlertsAsync();
    }

    private void TrackExecution(string? id, string status, int position, string? redemptionId)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        _executionTracker[id] = (status, position, redemptionId ?? string.Empty);
    }

    private void CompleteExecution(string? id)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            _executionTracker.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// The executions still queued or running, in the execution_ack field names, for the runtime's
    /// queue-status answer.
    /// </summary>
    private IReadOnlyList<object> SnapshotExecutions()
    {
        return _executionTracker
            .Select(kv => (object)new
            {
                execution_id = kv.Key,
                stage = kv.Value.Status,
                queue_position = kv.Value.Position,
                redemption_id = string.IsNullOrEmpty(kv.Value.RedemptionId) ? null : kv.Value.RedemptionId,
            })
            .ToArray();
    }

    /// <summary>
    /// The executor keeps the lease that controls and the overlay drain read. A grant releases an
    /// overlay held for it; a refusal that keeps the local copy holds it until a later decision;
    /// CancelLocalCopy drops the queued copy without a terminal ack, as the executor does for an
    /// execution whose ownership is not granted.
    /// </summary>
    private void HandleExecutionOwnership(ExecutionOwnershipPayload payload)
    {
        _inputExecutor.ApplyOwnership(payload);
        var dropped = 0;
        lock (_overlayReceiveQueueLock)
        {
            if (payload.Accepted || payload.CancelLocalCopy)
            {
                _overlayAwaitingOwnership.Remove(payload.ExecutionId);
            }
            else
            {
                _overlayAwaitingOwnership.Add(payload.ExecutionId);
            }

            if (payload.CancelLocalCopy)
            {
                var kept = _overlayReceiveQueue
                    .Where(o => !string.Equals(o.ExecutionCorrelationId, payload.ExecutionId, StringComparison.Ordinal))
                    .ToArray();
                dropped = _overlayReceiveQueue.Count - kept.Length;
                _overlayReceiveQueue.Clear();
                foreach (var o in kept)
                    _overlayReceiveQueue.Enqueue(o);
            }
        }

        if (dropped > 0)
        {
            CompleteExecution(payload.ExecutionId);
            _diag.LogRuntime(
                DiagnosticSeverity.Info,
                $"OVERLAY_CANCEL_LOCAL_COPY id={payload.ExecutionId} code={payload.Code} owner={payload.OwnerDesktopLabel}");
        }

        _ = DrainReceivedOverlaysAsync();
    }

    /// <summary>
    /// What DisconnectRuntimeAsync clears, with the runtime session left connected. The overlay
    /// drain is run so overlays still queued are closed out as canceled while chaos is disabled.
    /// </summary>
    private void PerformLocalEmergencyStop(string logLine)
    {
        ClearLocalExecutionState();
        _ = DrainReceivedOverlaysAsync();
        _diag.LogRuntime(DiagnosticSeverity.Info, logLine);
        NotifyRuntimeStateChangedForUi();
    }

    /// <summary>
    /// One effect at a time, in DrainEventAlertsAsync's pattern; effects dequeued while chaos is
    /// disabled are dropped.
    /// </summary>
    private async Task DrainScreenEffectsAsync()
    {
        await _screenEffectDrainSem.WaitAsync().ConfigureAwait(false);
        try
        {
            for (;;)
            {
                ScreenEffectPayload payload;
                lock (_screenEffectQueueLock)
                {
                    if (_screenEffectQueue.Count == 0)
                        return;
                    payload = _screenEffectQueue.Dequeue();
                }

                if (!_chaosGate.IsEnabled)
                    continue;

                try
                {
                    var host = EffectiveHostForAssets(payload.AppHost, _settings.AppHost);
                    var asset = await ResolveOverlayAssetBestEffortAsync(payload.AssetUrl ?? string.Empty, host, payload.EffectId, forSound: false)
                        .ConfigureAwait(false);
                    var sound = await ResolveOverlayAssetBestEffortAsync(payload.SoundUrl ?? string.Empty, host, payload.EffectId, forSound: true)
                        .ConfigureAwait(false);
                    var resolved = payload with { AssetUrl = asset, SoundUrl = sound };
                    await (await Dispatcher.InvokeAsync(() => _screenEffectWindow.PlayEffectAsync(resolved, _diag)))
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _diag.LogScreenEvent(DiagnosticSeverity.Error,
                        $"SCREEN_EFFECT_QUEUE_ERR effect_id={payload.EffectId} {ex.Message}");
                }
            }
        }
        finally
        {
            _screenEffectDrainSem.Release();
        }
    }

    /// <summary>
    /// One spinner at a time on the overlay window, in DrainEventAlertsAsync's pattern; spinners
    /// dequeued while chaos is disabled are dropped.
    /// </summary>
    private async Task DrainChaosSpinnersAsync()
    {
        await _chaosSpinnerDrainSem.WaitAsync().ConfigureAwait(false);
        try
        {
            for (;;)
            {
                string assetUrl;
                lock (_chaosSpinnerQueueLock)
                {
                    if (_chaosSpinnerQueue.Count == 0)
                        return;
                    assetUrl = _chaosSpinnerQueue.Dequeue();
                }

                if (!_chaosGate.IsEnabled)
                    continue;

                try
                {
                    var host = EffectiveHostForAssets(string.Empty, _settings.AppHost);
                    var resolved = await ResolveOverlayAssetBestEffortAsync(assetUrl, host, "chaos_spinner", forSound: false)
                        .ConfigureAwait(false) ?? assetUrl;
                    _diag.LogOverlay(DiagnosticSeverity.Info, $"CHAOS_SPINNER_PLAY asset={DescribePath(resolved)}");
                    await (await Dispatcher.InvokeAsync(() => _overlayWindow.PlayChaosSpinnerAsync(resolved)))
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _diag.LogOverlay(DiagnosticSeverity.Error, $"CHAOS_SPINNER_QUEUE_ERR asset={assetUrl} {ex.Message}");
                }
            }
        }
        finally
        {
            _chaosSpinnerDrainSem.Release();
        }
    }
}
