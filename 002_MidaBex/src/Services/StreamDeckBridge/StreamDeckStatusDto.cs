/*
 * JSON snapshot of desktop state sent to the Stream Deck bridge. It is grouped into nested objects
 * for the websocket link, Twitch chat, chaos mode, passthrough switches and volume. Nested objects
 * start as new instances, so a freshly built snapshot serializes each group as an object rather
 * than null. The protocol version is preset from the contract.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// Read-only status snapshot reported to the Stream Deck bridge.
/// </summary>
public sealed class StreamDeckStatusDto
{
    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; set; } = StreamDeckBridgeContract.ProtocolVersion;

    [JsonPropertyName("desktop_running")]
    public bool DesktopRunning { get; set; } = true;

    [JsonPropertyName("desktop_version")]
    public string DesktopVersion { get; set; } = "";

    [JsonPropertyName("deployment_channel")]
    public string DeploymentChannel { get; set; } = "";

    [JsonPropertyName("websocket")]
    public StreamDeckWebsocketStatusDto Websocket { get; set; } = new();

    [JsonPropertyName("twitch_chat")]
    public StreamDeckTwitchChatStatusDto TwitchChat { get; set; } = new();

    [JsonPropertyName("chaos")]
    public StreamDeckChaosStatusDto Chaos { get; set; } = new();

    /// <summary>
    /// Keys are compared ordinally, so lookups through this dictionary are case-sensitive.
    /// </summary>
    [JsonPropertyName("passthrough")]
    public Dictionary<string, bool> Passthrough { get; set; } = new(System.StringComparer.Ordinal);

    [JsonPropertyName("volume")]
    public StreamDeckVolumeStatusDto Volume { get; set; } = new();

    [JsonPropertyName("capabilities")]
    public StreamDeckBridgeCapabilitiesDto Capabilities { get; set; } = new();
}

public sealed class StreamDeckWebsocketStatusDto
{
    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("intentional_disconnect")]
    public bool IntentionalDisconnect { get; set; }
}

public sealed class StreamDeckTwitchChatStatusDto
{
    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
}

public sealed class StreamDeckChaosStatusDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("rejected_since_disable")]
    public long RejectedSinceDisable { get; set; }
}
