using MidaBex.Services;

namespace MidaBex.Tests;

/// <summary>
/// Pure state and policy rules, run without sockets or network.
/// </summary>
public sealed class RulesTests
{
    [Fact]
    public void ChaosGate_DisableCountsRejections_EnableResetsThem()
    {
        var gate = new ChaosExecutionGate();
        var changes = 0;
        gate.Changed += () => changes++;

        gate.Disable();
        Assert.True(gate.TryRejectBecauseDisabled());
        Assert.True(gate.TryRejectBecauseDisabled());
        // Compared against a new instance, so the snapshot type must keep value equality.
        Assert.Equal(new ChaosExecutionSnapshot(false, 2), gate.Snapshot());

        gate.Enable();
        Assert.False(gate.TryRejectBecauseDisabled());
        Assert.Equal(new ChaosExecutionSnapshot(true, 0), gate.Snapshot());
        // Four changes means Disable, Enable and each of the two rejections counted while disabled
        // raise Changed once, and a rejection while enabled raises nothing.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void Tracker_ConnectAuthDropRetry_QuietOnceThenShowsTheFailure()
    {
        var tracker = new RuntimeConnectionTracker();
        // Nothing connects to this address; the tracker only records it.
        const string url = "ws://127.0.0.1:1/ws";

        var first = tracker.BeginAttempt(url, isRetry: false);
        Assert.Equal(RuntimeConnectionPhase.Connecting, first.Phase);
        Assert.Equal(RuntimeConnectionPhase.Authenticating, tracker.TransportConnected(url).Phase);
        Assert.True(tracker.MarkAuthSent().AuthSent);
        var connected = tracker.MarkAuthenticated();
        Assert.Equal((RuntimeConnectionPhase.Connected, false, "Connected"),
            (connected.Phase, connected.ShowWarning, connected.CompactStatus));

        // The first drop of an authenticated session reconnects without a warning.
        var dropped = tracker.Closed(1006, null);
        // The code 1006 after authentication is quiet here, while the theory below expects the
        // same code before authentication to warn.
        Assert.Equal((RuntimeConnectionPhase.ConnectionError, false), (dropped.Phase, dropped.ShowWarning));
        var wait = tracker.BeginReconnectWait();
        Assert.Equal((RuntimeConnectionPhase.Reconnecting, true, false, "Reconnecting..."),
            (wait.Phase, wait.IsRetrying, wait.ShowWarning, wait.UserMessage));
        var retry = tracker.BeginAttempt(url, isRetry: true);
        // The retry counter starts at 1, and every attempt gets a fresh AttemptId.
        Assert.Equal((RuntimeConnectionPhase.Reconnecting, 1), (retry.Phase, retry.ReconnectAttempt));
        Assert.NotEqual(first.AttemptId, retry.AttemptId);

        // A rejected key on the retry is shown, and stays shown through the next wait.
        tracker.TransportConnected(url);
        var rejected = tracker.AuthRejected("AUTH_FAILED", "bad key");
        // An AUTH_FAILED rejection reports close code 4001, the code the theory below classifies
        // as AuthenticationFailed.
        Assert.Equal((RuntimeConnectionPhase.AuthenticationFailed, true, 4001),
            (rejected.Phase, rejected.ShowWarning, rejected.CloseCode));
        // A reconnect wait after a rejected key keeps the failure phase instead of switching to
        // Reconnecting.
        var shown = tracker.BeginReconnectWait();
        Assert.Equal((RuntimeConnectionPhase.AuthenticationFailed, true, "Authentication failed"),
            (shown.Phase, shown.ShowWarning, shown.UserMessage));

        var off = tracker.UserDisconnected();
        // A user disconnect clears AttemptId to empty and drops the warning.
        Assert.Equal((RuntimeConnectionPhase.Disconnected, false, ""), (off.Phase, off.ShowWarning, off.AttemptId));
    }

    [Theory]
    [InlineData(4001, RuntimeConnectionPhase.AuthenticationFailed)]
    [InlineData(1006, RuntimeConnectionPhase.ConnectionError)]
    public void Tracker_CloseBeforeAuth_IsClassifiedAndWarned(int code, RuntimeConnectionPhase phase)
    {
        var tracker = new RuntimeConnectionTracker();
        tracker.BeginAttempt("ws://127.0.0.1:1/ws", isRetry: false);
        tracker.TransportConnected("ws://127.0.0.1:1/ws");
        tracker.MarkAuthSent();

        // The reason carries an auth_key value, which must never reach the snapshot.
        var closed = tracker.Closed(code, "bad auth_key=abc");

        // Before authentication completes, both codes warn.
        Assert.Equal((phase, true, "(redacted)"), (closed.Phase, closed.ShowWarning, closed.CloseReason));
        Assert.True(closed.AuthSent);
    }

    /// <summary>
    /// Parameters are secrets present, unrecoverable, locally valid and the live hint. Missing
    /// secrets or an unrecoverable token always need authentication. A StillValid live answer
    /// outweighs a failed local check. Only ExpiringSoon or Rejected trigger a network refresh.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, TwitchLiveAccessHint.StillValid, TwitchTokenAction.AuthenticationRequired)]
    [InlineData(true, true, true, TwitchLiveAccessHint.StillValid, TwitchTokenAction.AuthenticationRequired)]
    [InlineData(true, false, false, TwitchLiveAccessHint.StillValid, TwitchTokenAction.UseCurrentTokenWithoutNetworkRefresh)]
    [InlineData(true, false, true, TwitchLiveAccessHint.NotChecked, TwitchTokenAction.UseCurrentTokenWithoutNetworkRefresh)]
    [InlineData(true, false, true, TwitchLiveAccessHint.ExpiringSoon, TwitchTokenAction.Refresh)]
    [InlineData(true, false, true, TwitchLiveAccessHint.Rejected, TwitchTokenAction.Refresh)]
    public void TokenHealth_Decide(bool secrets, bool unrecoverable, bool locallyValid, TwitchLiveAccessHint live,
        TwitchTokenAction action)
    {
        Assert.Equal(action, TwitchTokenHealthPolicy.Decide(secrets, unrecoverable, locallyValid, live));
    }

    /// <summary>
    /// At 900 seconds or less the token counts as expiring soon, and 901 is still valid. Only a 401
    /// means rejected; other failures such as 503 leave it not checked.
    /// </summary>
    [Theory]
    [InlineData(true, 200, 901, TwitchLiveAccessHint.StillValid)]
    [InlineData(true, 200, 900, TwitchLiveAccessHint.ExpiringSoon)]
    [InlineData(false, 401, 0, TwitchLiveAccessHint.Rejected)]
    [InlineData(false, 503, 0, TwitchLiveAccessHint.NotChecked)]
    public void TokenHealth_ClassifyValidate(bool ok, int status, int expiresIn, TwitchLiveAccessHint hint)
    {
        Assert.Equal(hint, TwitchTokenHealthPolicy.ClassifyValidate(ok, status, expiresIn));
    }

    [Fact]
    public void ScopeEvaluator_MatchMismatchUnknown()
    {
        // Upper-casing the granted scopes shows that the comparison ignores case.
        var all = TwitchScopeCatalog.Required.Select(s => s.ToUpperInvariant()).ToArray();
        var noChatRead = TwitchScopeCatalog.Required.Where(s => s != TwitchScopeCatalog.ChatRead).ToArray();
        string[] validated = { "chat:read" };

        Assert.Equal(TwitchScopeVerdict.Match, TwitchScopeEvaluator.Evaluate(TwitchScopeCatalog.Required, all, validated).Verdict);
        var mismatch = TwitchScopeEvaluator.Evaluate(TwitchScopeCatalog.Required, noChatRead, validated);
        // Only a missing chat:read among the required scopes sets MissingChatIrcScopes.
        Assert.Equal((TwitchScopeVerdict.Mismatch, true), (mismatch.Verdict, mismatch.MissingChatIrcScopes));
        Assert.Equal(new[] { TwitchScopeCatalog.ChatRead }, mismatch.Missing);
        // With no granted scopes the verdict is Unknown, and the effective set falls back to the
        // validated list.
        var unknown = TwitchScopeEvaluator.Evaluate(TwitchScopeCatalog.Required, Array.Empty<string>(), validated);
        Assert.Equal((TwitchScopeVerdict.Unknown, "chat:read"), (unknown.Verdict, Assert.Single(unknown.EffectiveGranted)));
    }
}
