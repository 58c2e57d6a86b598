using System.Collections.Concurrent;
using MidaBex.Interop;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Tests;

public class InputExecutorTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Records the executor's events and the input it sends as short strings.</summary>
    private sealed class Run
    {
        public readonly ConcurrentQueue<string> Events = new();
        public readonly ConcurrentQueue<string> Sent = new();
        public readonly ManualResetEventSlim Gate = new(true);
        private readonly SemaphoreSlim _completed = new(0);
        public readonly InputExecutor Executor;

        public Run(uint accepted = 1)
        {
            Executor = new InputExecutor(inputs =>
            {
                Gate.Wait(Timeout);
                var i = inputs[0];
                Sent.Enqueue(i.type == NativeInput.InputKeyboard
                    ? $"{((i.U.ki.dwFlags & NativeInput.KeyEventKeyUp) != 0 ? "up" : "down")}:{i.U.ki.wVk:X2}"
                    : $"mouse:{i.U.mi.dwFlags:X}");
                return accepted;
            });
            Executor.ExecutionQueued += (p, pos) => Events.Enqueue($"queued:{p.ExecutionCorrelationId}:{pos}");
            Executor.ExecutionStarted += p => Events.Enqueue($"started:{p.ExecutionCorrelationId}");
            Executor.ExecutionCompleted += (p, status, reason) =>
            {
                Events.Enqueue($"completed:{p.ExecutionCorrelationId}:{status}:{reason}");
                _completed.Release();
            };
        }

        public void WaitCompleted(int count = 1)
        {
            for (var i = 0; i < count; i++)
                Assert.True(_completed.Wait(Timeout), "no completion");
        }

        public void WaitFor(string evt)
            => Assert.True(SpinWait.SpinUntil(() => Events.Contains(evt), Timeout), "missing " + evt);
    }

    private static ControlPayload Control(string id, params ControlAction[] actions)
        => new("profile", "control", actions, ExecutionCorrelationId: id);

    private static ControlAction Key(string key, int ms = 0, bool chord = false) => new("key", key, "", ms, chord);

    [Fact]
    public void Chord_IsPressedTogetherAndReleasedInReverse_ThenNextActionRuns()
    {
        var run = new Run();
        run.Executor.Enqueue(Control("e1", Key("LCtrl"), Key("KeyC", chord: true), new("mouse", "", "right", 0)));
        run.WaitCompleted();

        Assert.Equal(new[] { "queued:e1:1", "started:e1", "completed:e1:executed:" }, run.Events);
        Assert.Equal(new[] { "down:A2", "down:43", "up:43", "up:A2", "mouse:8", "mouse:10" }, run.Sent);
    }

    [Theory]
    [InlineData(0u, "key", "A", "completed:e1:failed:send_input_failed")]
    [InlineData(1u, "key", "NoSuchKey", "completed:e1:rejected:unsupported")]
    public void FailedOrUnmappedInput_EndsTheExecution(uint accepted, string kind, string key, string expected)
    {
        var run = new Run(accepted);
        run.Executor.Enqueue(Control("e1", new ControlAction(kind, key, "", 0)));
        run.WaitCompleted();

        Assert.Equal(expected, run.Events.Last());
    }

    [Fact]
    public void Queue_RunsInArrivalOrder_WithPositionsAmongWaiting()
    {
        var run = new Run();
        run.Gate.Reset();
        run.Executor.Enqueue(Control("e1", Key("A")));
        run.WaitFor("started:e1");
        run.Executor.Enqueue(Control("e2", Key("B")));
        run.Executor.Enqueue(Control("e3", Key("C")));
        run.Gate.Set();
        run.WaitCompleted(3);

        Assert.Equal(
            new[] { "queued:e1:1", "started:e1", "queued:e2:1", "queued:e3:2", "completed:e1:executed:",
                "started:e2", "completed:e2:executed:", "started:e3", "completed:e3:executed:" },
            run.Events);
    }

    [Fact]
    public void EmergencyStop_ReleasesHeldInputAndCancelsRunningAndQueued()
    {
        var run = new Run();
        run.Executor.Enqueue(Control("e1", Key("W", ms: 60_000)));
        run.WaitFor("started:e1");
        run.Executor.Enqueue(Control("e2", Key("B")));
        Assert.True(SpinWait.SpinUntil(() => run.Sent.Contains("down:57"), Timeout));

        run.Executor.EmergencyStopOperations();
        run.WaitCompleted(2);

        Assert.Equal(new[] { "down:57", "up:57" }, run.Sent);
        Assert.Contains("completed:e1:canceled:EMERGENCY_STOP", run.Events);
        Assert.Contains("completed:e2:canceled:EMERGENCY_STOP", run.Events);
        Assert.DoesNotContain("started:e2", run.Events);
    }

    [Fact]
    public void NotGrantedOwnership_SuppressesTheExecution_UntilReopened()
    {
        var run = new Run();
        run.Executor.ApplyOwnership(new ExecutionOwnershipPayload("e1", false, "owned_elsewhere", true));
        Assert.False(run.Executor.GetLease("e1")!.IsValidAt(Environment.TickCount64));
        run.Executor.Enqueue(Control("e1", Key("A")));
        run.WaitCompleted();

        Assert.Equal(new[] { "queued:e1:1", "completed:e1:canceled:ownership_not_granted" }, run.Events);
        Assert.Empty(run.Sent);
        Assert.False(run.Executor.TryReopenSuppressed("other"));

        Assert.True(run.Executor.TryReopenSuppressed("e1"));
        run.WaitCompleted();
        Assert.Equal("completed:e1:executed:", run.Events.Last());
        Assert.False(run.Executor.TryReopenSuppressed("e1"));
    }

    [Fact]
    public void RuntimeDisconnect_SuppressesQueued_DropsLeases_AndLetsTheRunningOneFinish()
    {
        var run = new Run();
        run.Gate.Reset();
        run.Executor.ApplyOwnership(new ExecutionOwnershipPayload("e1", true, "ok", false));
        run.Executor.Enqueue(Control("e1", Key("A")));
        run.WaitFor("started:e1");
        run.Executor.Enqueue(Control("e2", Key("B")));
        run.Executor.ApplyOwnership(new ExecutionOwnershipPayload("e2", false, "owned_elsewhere", true));
        run.Executor.Enqueue(Control("e3", Key("C")));

        run.Executor.NoteRuntimeDisconnected();
        run.WaitCompleted(2);
        Assert.Null(run.Executor.GetLease("e1"));
        run.Gate.Set();
        run.WaitCompleted();

        Assert.Equal(
            new[] { "queued:e1:1", "started:e1", "queued:e2:1", "completed:e2:canceled:ownership_not_granted",
                "queued:e3:1", "completed:e3:canceled:runtime_disconnected", "completed:e1:executed:" },
            run.Events);
        Assert.True(run.Executor.TryReopenSuppressed("e3"));
        run.WaitCompleted();
        Assert.Equal("completed:e3:executed:", run.Events.Last());
    }
}
