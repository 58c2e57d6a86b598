/*
 * Adapts the playbin player to the playback adapter interface, checking a disposed flag before
 * every call that reaches the player. Play returns false instead of throwing when the adapter is
 * disposed or the GStreamer runtime fails to initialize; otherwise it returns the player's own
 * result.
 */
namespace MidaBex.Services.Media.GStreamer
{
    /// <summary>Native <see cref="GStreamerPlaybinPlayer"/> when GStreamer core plugins are available.</summary>
    public sealed class GStreamerMediaPlaybackAdapter : IMediaPlaybackAdapter, IDisposable
    {
        private readonly GStreamerPlaybinPlayer _player = new();
        private bool _disposed;

        public string EngineId => "gstreamer-playbin";

        public bool IsAvailable => GStreamerRuntime.IsAvailable;

        public bool IsActive => _player.IsActive;

        public bool Play(MediaPlaybackRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            if (_disposed) return false;
            if (!GStreamerRuntime.EnsureInitialized())
            {
                GStreamerRuntime.Log("adapter Play — runtime unavailable (fallback expected)");
                return false;
            }

            // When audio is not wanted, the gain is forced to zero; for example, WantAudio false
            // with EffectiveGain 0.8 passes 0 to the player.
            var gain = request.WantAudio ? request.EffectiveGain : 0d;
            return _player.Play(
                request.Uri,
                request.WantVisual,
                request.WantAudio,
                gain,
                request.OnVideoFrame,
                request.OnEnded,
                request.OnError);
        }

        public void Stop()
        {
            if (_disposed) return;
            _player.Stop();
        }

        public void SetGain(double effectiveGain)
        {
            // A gain set while nothing is playing is dropped, not stored; the next Play takes its
            // gain from its request instead.
            if (_disposed || !_player.IsActive) return;
            _player.SetVolume(effectiveGain);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before the player is disposed, so a repeated Dispose returns early.
            _disposed = true;
            _player.Dispose();
        }
    }
}
