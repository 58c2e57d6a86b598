namespace MidaBex.Services;

/// <summary>
/// An idle snapshot starts in Disconnected, with no displayed failure.
/// </summary>
public enum RuntimeConnectionPhase
{
    Connecting,
    Reconnecting,
    Connected,
    Disconnected,
    Authenticating,
    AuthenticationFailed,
    ConnectionError,
    HandshakeFailed,
    ServerUnavailable,
    TlsFailed,
}
