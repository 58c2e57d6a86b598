namespace MidaBex.Services;

/// <summary>
/// What the UI and the Connection dialog show of the runtime connection. RuntimeConnectionTracker
/// builds it; Title, Environment, SafeHost and LastAttemptUtc are the names the readers use.
/// </summary>
public sealed record RuntimeConnectionSnapshot(
    RuntimeConnectionPhase Phase,
    RuntimeConnectionPhase? DisplayedFailure,
    string UserMessage,
    string UserTitle,
    string UserDetail,
    string TechnicalSummary,
    string AttemptId,
    string DiagnosticEnv,
    string WsHostSafe,
    DateTimeOffset AtUtc,
    int? CloseCode,
    string? CloseReason,
    int ReconnectAttempt,
    bool TransportOpened,
    bool AuthSent,
    bool Authenticated,
    bool IsRetrying,
    bool ShowWarning)
{
    public string Title => UserTitle;
    public string CompactStatus => RuntimeConnectionDiagnostics.UserCopy(Phase).Compact;
    public string Environment => DiagnosticEnv;
    public string SafeHost => WsHostSafe;
    public DateTimeOffset LastAttemptUtc => AtUtc;

    public static RuntimeConnectionSnapshot Idle()
    {
        var (title, detail, compact) = RuntimeConnectionDiagnostics.UserCopy(RuntimeConnectionPhase.Disconnected);
        return new RuntimeConnectionSnapshot(
            RuntimeConnectionPhase.Disconnected, null, compact, title, detail, string.Empty, string.Empty,
            RuntimeConnectionDiagnostics.DiagnosticEnvironmentName, string.Empty, DateTimeOffset.UtcNow,
            null, null, 0, false, false, false, false, false);
    }
}
