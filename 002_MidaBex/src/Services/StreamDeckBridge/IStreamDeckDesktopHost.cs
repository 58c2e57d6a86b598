namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// What the Stream Deck bridge router may do to the desktop; StreamDeckDesktopHost runs each call
/// on the UI thread.
/// </summary>
public interface IStreamDeckDesktopHost
{
    StreamDeckStatusDto ReadStatus();
    void SetChaosEnabled(bool enabled);
    Task SetWebsocketConnectedAsync(bool connected);
    void SetPassThrough(string id, bool enabled);
    bool TogglePassThrough(string id);
    Task<StreamDeckTwitchReconnectResult> ReconnectTwitchChatAsync();
    StreamDeckVolumeStatusDto SetVolume(string category, int? percent, int? delta, bool? toggleMute = null, bool? muted = null);
}
