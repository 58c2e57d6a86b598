/*
 * Immutable, init-only state for the pairing screen: the current phase, the headline, code,
 * countdown and instruction texts, and flags that decide which code, token and action controls are
 * shown.
 */
namespace MidaBex.Services.StreamDeckBridge;

public sealed class StreamDeckPairingUiModel
{
    public StreamDeckPairingPhase Phase { get; init; }
    public string Headline { get; init; } = "";
    public string Code { get; init; } = "";
    public string Countdown { get; init; } = "";
    public string Instruction { get; init; } = "";
    public bool ShowCode { get; init; }
    public bool ShowCancel { get; init; }
    public bool ShowRevoke { get; init; }
    public bool ShowGenerate { get; init; }
    public bool ShowRegenerate { get; init; }
    public bool ShowDurableToken { get; init; }
}
