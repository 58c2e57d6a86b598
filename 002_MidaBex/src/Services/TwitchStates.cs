namespace MidaBex.Services;

public enum TwitchChatConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    AuthenticationRequired,
    ReauthorizationRequired,
}

public enum TwitchIrcRestartDecision
{
    LeaveRunning,
    ReconnectOnce,
    StopAuthInvalid,
    StopInsufficientScopes,
}

public enum TwitchLiveAccessHint
{
    NotChecked,
    StillValid,
    ExpiringSoon,
    Rejected,
}

public enum TwitchScopeVerdict
{
    Unknown,
    Valid,
    Mismatch,
    /// <summary>The name MainWindow tests; the same verdict as <see cref="Valid"/>.</summary>
    Match = Valid,
}

public enum TwitchTokenAction
{
    None,
    Refresh,
    AuthenticationRequired,
    /// <summary>The name MainWindow tests; the same action as <see cref="None"/>.</summary>
    UseCurrentTokenWithoutNetworkRefresh = None,
}
