/*
 * JSON record giving the port, process id, protocol version, channel and host of a running bridge,
 * serialized under the snake_case names in its attributes; the host defaults to the IPv4 loopback
 * address.
 */
using System.Text.Json.Serialization;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>Discovery record describing where the bridge listener can be reached.</summary>
public sealed class StreamDeckBridgeDiscoveryFile
{
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; set; } = StreamDeckBridgeContract.ProtocolVersion;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "127.0.0.1";
}
