namespace MidaBex.Services.Media;

/// <summary>
/// One playback engine for overlay, alert and clip media.
/// </summary>
public interface IMediaPlaybackAdapter
{
    string EngineId { get; }
    bool IsAvailable { get; }
    bool IsActive { get; }
    bool Play(MediaPlaybackRequest request);
    void Stop();
    void SetGain(double effectiveGain);
}
