namespace MidaBex.Services.Media;

public enum MediaCategory
{
    Overlay,
    OverlayAudioOnly,
    Alert,
    Clip,
    ChaosWheel,
}
