using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaBex.Interop;
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Plays control redemptions as keyboard and mouse input, one payload at a time in arrival order.
/// Each action is pressed, held for DurationMs and released; an action marked ChordWithPrevious is
/// pressed together with the one before it. Completion statuses: executed, rejected (a kind, key or
/// button with no mapping), failed (Windows did not take the input) and canceled.
/// An execution whose ownership is not granted, or that is still queued when the runtime session
/// is lost, is suppressed: it completes as canceled and is kept until the runtime reopens it.
/// </summary>
public sealed class InputExecutor
{
    public const string OwnershipNotGranted = "ownership_not_granted";
    public const string RuntimeDisconnected = "runtime_disconnected";
    public const string EmergencyStop = "EMERGENCY_STOP";

    private readonly Func<NativeInput.INPUT[], uint> _sendInput;
    private readonly object _lock = new();
    private readonly List<ControlPayload> _queue = new();
    private readonly Dictionary<string, ControlPayload> _suppressed = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ExecutionOwnershipLease> _leases = new(StringComparer.Ordinal);
    /// <summary>Release events of everything pressed and not yet released, in press order.</summary>
    private readonly List<NativeInput.INPUT[]> _held = new();
    private CancellationTokenSource _stopCts = new();
    private bool _draining;

    /// <param name="sendInput">Defaults to <see cref="NativeInput.Send"/>; returns how many events were taken.</param>
    public InputExecutor(Func<NativeInput.INPUT[], uint>? sendInput = null)
    {
        _sendInput = sendInput ?? NativeInput.Send;
    }

    /// <summary>Position is 1 for the next payload to run.</summary>
    public event Action<ControlPayload, int>? ExecutionQueued;

    public event Action<ControlPayload>? ExecutionStarted;

    /// <summary>(payload, status, reason); reason is null for executed.</summary>
    public event Action<ControlPayload, string, string?>? ExecutionCompleted;

    public void Enqueue(ControlPayload payload)
    {
        bool startDrain;
        lock (_lock)
        {
            _queue.Add(payload);
            // Raised under the lock so no "started" can overtake this payload's "queued".
            ExecutionQueued?.Invoke(payload, _queue.Count);
            startDrain = !_draining;
            _draining = true;
        }

        if (startDrain)
        {
            _ = Task.Run(DrainAsync);
        }
    }

    public ExecutionOwnershipLease? GetLease(string? id)
        => !string.IsNullOrWhiteSpace(id) && _leases.TryGetValue(id, out var lease) ? lease : null;

    /// <summary>
    /// Records the runtime's ownership reply; a queued execution it does not grant is suppressed.
    /// A renewed lease keeps the Started mark of the one it replaces.
    /// </summary>
    public void ApplyOwnership(ExecutionOwnershipPayload payload)
    {
        var lease = new ExecutionOwnershipLease(payload, Environment.TickCount64);
        _leases[payload.ExecutionId] = lease;
        if (lease.Granted)
        {
            return;
        }

        ControlPayload? queued;
        lock (_lock)
        {
            queued = _queue.FirstOrDefault(p =>
                string.Equals(p.ExecutionCorrelationId, payload.ExecutionId, StringComparison.Ordinal));
            if (queued is null)
            {
                return;
            }

            _queue.Remove(queued);
            _suppressed[payload.ExecutionId] = queued;
        }

        Complete(queued, "canceled", OwnershipNotGranted);
    }

    /// <summary>
    /// The session's leases end with it. Queued executions are suppressed, so the runtime decides
    /// after reconnecting which of them run here; the one already running finishes.
    /// </summary>
    public void NoteRuntimeDisconnected()
    {
        List<ControlPayload> dropped;
        lock (_lock)
        {
            dropped = new List<ControlPayload>(_queue);
            _queue.Clear();
            foreach (var payload in dropped)
            {
                if (!string.IsNullOrWhiteSpace(payload.ExecutionCorrelationId))
                {
                    _suppressed[payload.ExecutionCorrelationId] = payload;
                }
            }
        }

        _leases.Clear();
        foreach (var payload in dropped)
        {
            Complete(payload, "canceled", RuntimeDisconnected);
        }
    }

    /// <summary>Queues a suppressed execution again (with no lease yet); false when none has this id.</summary>
    public bool TryReopenSuppressed(string id)
    {
        ControlPayload? payload;
        lock (_lock)
        {
            if (!_suppressed.Remove(id, out payload))
            {
                return false;
            }
        }

        _leases.TryRemove(id, out _);
        Enqueue(payload);
        return true;
    }

    /// <summary>Releases every held key and button, cancels the running execution and all queued ones.</summary>
    public void EmergencyStopOperations()
    {
        List<ControlPayload> canceled;
        List<NativeInput.INPUT[]> held;
        CancellationTokenSource running;
        lock (_lock)
        {
            canceled = new List<ControlPayload>(_queue);
            _queue.Clear();
            held = new List<NativeInput.INPUT[]>(_held);
            _held.Clear();
            running = _stopCts;
            _stopCts = new CancellationTokenSource();
        }

        for (var i = held.Count - 1; i >= 0; i--)
        {
            TrySend(held[i]);
        }

        running.Cancel();
        foreach (var payload in canceled)
        {
            Complete(payload, "canceled", EmergencyStop);
        }
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            ControlPayload payload;
            CancellationToken token;
            lock (_lock)
            {
                if (_queue.Count == 0)
                {
                    _draining = false;
                    return;
                }

                payload = _queue[0];
                _queue.RemoveAt(0);
                token = _stopCts.Token;
            }

            await ExecuteAsync(payload, token).ConfigureAwait(false);
        }
    }

    private async Task ExecuteAsync(ControlPayload payload, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            Complete(payload, "canceled", EmergencyStop);
            return;
        }

        var lease = GetLease(payload.ExecutionCorrelationId);
        if (lease is { Granted: false })
        {
            lock (_lock)
            {
                _suppressed[payload.ExecutionCorrelationId!] = payload;
            }

            Complete(payload, "canceled", OwnershipNotGranted);
            return;
        }

        var steps = new List<(ControlAction Action, NativeInput.INPUT[] Down, NativeInput.INPUT[] Up)>();
        foreach (var action in payload.Actions)
        {
            if (!InputNames.TryMap(action, out var down, out var up))
            {
                Complete(payload, "rejected", "unsupported");
                return;
            }

            steps.Add((action, new[] { down }, new[] { up }));
        }

        if (lease is not null)
        {
            lease.Started = true;
        }

        ExecutionStarted?.Invoke(payload);
        try
        {
            var ok = await PlayAsync(steps, token).ConfigureAwait(false);
            Complete(payload, ok ? "executed" : "failed", ok ? null : "send_input_failed");
        }
        catch (OperationCanceledException)
        {
            Complete(payload, "canceled", EmergencyStop);
        }
    }

    private async Task<bool> PlayAsync(
        List<(ControlAction Action, NativeInput.INPUT[] Down, NativeInput.INPUT[] Up)> steps,
        CancellationToken token)
    {
        try
        {
            var i = 0;
            while (i < steps.Count)
            {
                // A chord is this action and every following one marked ChordWithPrevious.
                var end = i + 1;
                while (end < steps.Count && steps[end].Action.ChordWithPrevious)
                {
                    end++;
                }

                var clock = Stopwatch.StartNew();
                for (var j = i; j < end; j++)
                {
                    if (!TrySend(steps[j].Down))
                    {
                        return false;
                    }

                    lock (_lock)
                    {
                        _held.Add(steps[j].Up);
                    }
                }

                // Each action is released after its own hold; equal holds release in reverse
                // press order, so a modifier outlasts the key it modifies.
                var releases = Enumerable.Range(i, end - i)
                    .OrderBy(j => steps[j].Action.DurationMs)
                    .ThenByDescending(j => j);
                foreach (var j in releases)
                {
                    var wait = steps[j].Action.DurationMs - clock.ElapsedMilliseconds;
                    if (wait > 0)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(wait), token).ConfigureAwait(false);
                    }

                    if (!Release(steps[j].Up))
                    {
                        return false;
                    }
                }

                i = end;
            }

            return true;
        }
        finally
        {
            // After a failure or a cancel nothing of this execution stays held.
            for (var j = steps.Count - 1; j >= 0; j--)
            {
                Release(steps[j].Up);
            }
        }
    }

    /// <summary>Sends the release only if it is still held (an emergency stop may have sent it).</summary>
    private bool Release(NativeInput.INPUT[] up)
    {
        lock (_lock)
        {
            if (!_held.Remove(up))
            {
                return true;
            }
        }

        return TrySend(up);
    }

    private bool TrySend(NativeInput.INPUT[] inputs) => _sendInput(inputs) == inputs.Length;

    private void Complete(ControlPayload payload, string status, string? reason)
    {
        ExecutionCompleted?.Invoke(payload, status, reason);
        // Dropped after the event so the terminal ack can still read the claim generation.
        if (!string.IsNullOrWhiteSpace(payload.ExecutionCorrelationId))
        {
            _leases.TryRemove(payload.ExecutionCorrelationId, out _);
        }
    }
}
