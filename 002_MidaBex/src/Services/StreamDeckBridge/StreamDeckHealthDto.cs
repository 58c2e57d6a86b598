/*
 * JSON body of the bridge health response: protocol version, channel, desktop version, pairing
 * flags, and a capabilities object shared with the status response.
 */
using System.Text.Json.Serialization;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>Bridge health response.</summary>
public sealed class StreamDeckHealthDto
{
    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; set; } = StreamDeckBridgeContract.ProtocolVersion;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("desktop_version")]
    public string DesktopVersion { get; set; } = "";

    [JsonPropertyName("pairing_required")]
    public bool PairingRequired { get; set; }

    [JsonPropertyName("paired")]
    public bool Paired { get; set; }

    [JsonPropertyName("capabilities")]
    public StreamDeckBridgeCapabilitiesDto Capabilities { get; set; } = new();
}

/// <summary>
/// The single capability is keyed by the contract's capability name and defaults to true, so a new
/// instance advertises desktop-issued pairing tokens.
/// </summary>
public sealed class StreamDeckBridgeCapabilitiesDto
{
    [JsonPropertyName(StreamDeckBridgeContract.CapabilityDesktopPairingTokenV1)]
    public bool DesktopPairingTokenV1 { get; set; } = true;
}
