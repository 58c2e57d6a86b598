namespace MidaBex.Services.StreamDeckBridge;

public enum StreamDeckTwitchReconnectResult
{
    Success,
    AlreadyReconnecting,
    OAuthStarted,
    NotConfigured,
    AuthenticationFailure,
    ConnectionFailure,
    /// <summary>The name the desktop host returns; the router maps it as <see cref="AuthenticationFailure"/>.</summary>
    Unauthorized = AuthenticationFailure,
}

public enum StreamDeckPairingPhase
{
    Idle,
    PairingActive,
    Expired,
    Paired,
    TokenRevealed,
}
