/*
 * Plays a URI through GStreamer, sending audio to a system audio sink and, when visuals are
 * wanted, delivering decoded or still-image frames as packed BGRA byte arrays to a callback. Play
 * first stops any earlier session. Still images get a gst_parse_launch imagefreeze pipeline;
 * everything else gets a reused or newly created playbin with an appsink or fakesink video sink,
 * then its URI and volume are set. Play then starts a bus-watching task and, for visuals, a
 * frame-pulling task, moves the element to PLAYING and waits up to three seconds. Handles and
 * callbacks live behind _gate, and errors set _needRecreate so the next Play rebuilds. Stop keeps
 * the element for reuse, while Dispose releases it.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace MidaBex.Services.Media.GStreamer;

/// <summary>
/// One playbin playback session: audio + optional imagefreeze / video → appsink (BGRA frames).
/// </summary>
public sealed class GStreamerPlaybinPlayer : IDisposable
{
    /// <summary>Convert decoded frames to BGRA before appsink.</summary>
    private const string VideoSinkBinDescription =
        "videoconvert dither=none ! video/x-raw,format=BGRA ! appsink name=sccsink sync=true max-buffers=2 drop=true";

    /// <summary>
    /// Lock for every mutable field. Public methods hold it throughout, while both background loops
    /// only snapshot handles under it and call user callbacks after releasing it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds either a playbin/playbin3 element or, when _customRasterPipeline is set, the
    /// parse-launched still-image pipeline. State changes and the bus always go through this
    /// handle.
    /// </summary>
    private nint _playbin;
    /// <summary>
    /// Non-zero only when a visual pipeline exists. It is a reference this class holds itself (from
    /// gst_bin_get_by_name or a ref-sink), and DestroyPipelineLocked drops it.
    /// </summary>
    private nint _appsink;
    /// <summary>
    /// Set only when the parsed BGRA bin path succeeds. It stays zero for the bare appsink and
    /// still-image paths.
    /// </summary>
    private nint _videoSinkBin;
    /// <summary>
    /// Bus reference from gst_element_get_bus, polled by BusLoop and TryLogPendingBusError.
    /// </summary>
    private nint _bus;
    /// <summary>
    /// The cancellation sources and tasks below are created anew for each Play and torn down and
    /// nulled by StopLocked.
    /// </summary>
    private CancellationTokenSource? _busCts;
    private CancellationTokenSource? _pullCts;
    private Task? _busTask;
    private Task? _pullTask;
    private bool _disposed;
    /// <summary>
    /// Set after an error or failed start so the next Play builds a fresh pipeline instead of
    /// reusing the one that failed.
    /// </summary>
    private bool _needRecreate;
    /// <summary>True when using a gst_parse_launch pipeline instead of playbin.</summary>
    private bool _customRasterPipeline;
    /// <summary>
    /// Receives a tightly packed BGRA pixel array (width * 4 bytes per row), then width and height.
    /// </summary>
    private Action<byte[], int, int>? _onFrame;
    private Action? _onEnded;
    private Action<string>? _onError;
    private bool _wantVisual;

    /// <summary>
    /// Becomes true only once Play has seen PLAYING or PAUSED. StopLocked, an EOS message and a bus
    /// error set it back to false.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Returns true only when the pipeline reaches PLAYING or PAUSED within three seconds. Failures
    /// while building a pipeline return with the new callbacks still stored, while failures at URI,
    /// set-state or wait time also clear them through StopLocked. wantAudio false plays with gain
    /// 0, which mutes playbin.
    /// </summary>
    public bool Play(Uri uri, bool wantVisual, bool wantAudio, double effectiveGain, Action<byte[], int, int>? onFrame, Action? onEnded, Action<string>? onError)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // Runtime initialisation happens before the lock is taken, and failure leaves all state
        // untouched.
        if (!GStreamerRuntime.EnsureInitialized())
        {
            GStreamerRuntime.Log("Play aborted — runtime unavailable");
            return false;
        }

        lock (_gate)
        {
            if (_disposed)
                return false;

            // Ends the previous session but keeps the pipeline handle so it can be reused.
            // Callbacks are not cleared here because they are replaced on the next lines.
            StopLocked(clearCallbacks: false);

            _onFrame = onFrame;
            _onEnded = onEnded;
            _onError = onError;
            _wantVisual = wantVisual;

            var uriStr = uri.IsFile ? new Uri(uri.LocalPath).AbsoluteUri : uri.AbsoluteUri;

            // Still images use imagefreeze via gst_parse_launch.
            if (IsStillImageUri(uri) && wantVisual)
            {
                var usedParseLaunch = CreateStillImagePipelineLocked(uri);
                if (!usedParseLaunch)
                {
                    GStreamerRuntime.Log("still imagefreeze pipeline failed — Play=false (no WPF image fallback on Beta)");
                    return false;
                }
            }
            else
            {
                // Rebuild when the last session used the still-image pipeline (which has no "uri"
                // property), when no pipeline exists yet, or after an error.
                if (_customRasterPipeline || _playbin == nint.Zero || _needRecreate)
                {
                    if (!CreatePipelineLocked(wantVisual))
                    {
                        return false;
                    }

                    _needRecreate = false;
                }
                else if (wantVisual != (_appsink != nint.Zero))
                {
                    DestroyPipelineLocked();
                    if (!CreatePipelineLocked(wantVisual))
                    {
                        return false;
                    }
                }

                if (!GStreamerNative.SetPropertyString(_playbin, "uri", uriStr))
                {
                    GStreamerRuntime.Log("failed to set playbin uri via g_object_set_property");
                    _needRecreate = true;
                    StopLocked(clearCallbacks: true);
                    return false;
                }

                // The still-image branch skips this call, and ApplyVolumeLocked ignores custom
                // pipelines in any case.
                ApplyVolumeLocked(wantAudio ? effectiveGain : 0);
            }

            _busCts = new CancellationTokenSource();
            // The bus task starts before the switch to PLAYING so that errors raised while
            // prerolling are already being watched.
            _busTask = Task.Factory.StartNew(() => BusLoop(_busCts.Token), _busCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // Audio-only playbin uses a fakesink and has no appsink, so no pull task is started
            // for it.
            if (wantVisual && _appsink != nint.Zero)
            {
                _pullCts = new CancellationTokenSource();
                _pullTask = Task.Factory.StartNew(() => PullLoop(_pullCts.Token), _pullCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            // A result of 0 is GST_STATE_CHANGE_FAILURE, and a missing native binding is treated
            // the same way through the ?? fallback.
            var ret = GStreamerNative.GstElementSetState?.Invoke(_playbin, GStreamerNative.GstStatePlaying) ?? 0;
            if (ret == 0)
            {
                GStreamerRuntime.Log("set_state PLAYING failed");
                TryLogPendingBusError();
                _needRecreate = true;
                StopLocked(clearCallbacks: true);
                return false;
            }

            // A preroll that is still asynchronous after three seconds counts as a failed start,
            // just like an outright failure.
            if (!WaitForPlayingState(TimeSpan.FromSeconds(3)))
            {
                GStreamerRuntime.Log("get_state did not reach PLAYING/PAUSED — Play=false (Existing fallback)");
                TryLogPendingBusError();
                _needRecreate = true;
                StopLocked(clearCallbacks: true);
                return false;
            }

            IsActive = true;
            // Invariant culture keeps the decimal separator a dot, e.g. gain 0.5 logs as "0.5" on
            // any locale.
            GStreamerRuntime.Log($"playing uri={uriStr} visual={wantVisual} audio={wantAudio} customRaster={_customRasterPipeline} gain={effectiveGain.ToString("0.###", CultureInfo.InvariantCulture)}");
            return true;
        }
    }

    /// <summary>
    /// Works between sessions too, because Stop keeps the playbin. It does nothing without a
    /// pipeline, and ApplyVolumeLocked ignores still-image pipelines.
    /// </summary>
    public void SetVolume(double effectiveGain)
    {
        lock (_gate)
        {
            if (_playbin == nint.Zero)
                return;
            ApplyVolumeLocked(effectiveGain);
        }
    }

    /// <summary>
    /// Leaves the pipeline in NULL state for reuse by the next Play. Clearing _onFrame also makes a
    /// still-running PullLoop exit on its next check.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            StopLocked(clearCallbacks: true);
        }
    }

    /// <summary>
    /// Repeated calls return early. Once disposed, Play returns false.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            StopLocked(clearCallbacks: true);
            DestroyPipelineLocked();
            _disposed = true;
        }
    }

    internal static bool IsStillImageUri(Uri uri)
    {
        try
        {
            var path = uri.IsFile ? uri.LocalPath : uri.AbsolutePath;
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The result is placed inside double quotes in a pipeline description, so embedded quotes are
    /// backslash-escaped. For example, C:\Media\a.png becomes C:/Media/a.png.
    /// </summary>
    private static string EscapeGstFilesrcLocation(string localPath)
    {
        // filesrc location uses forward slashes; keep drive colon (parse path is not URI decoded).
        return localPath
            .Replace('\\', '/')
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// Picks a dedicated decoder for the three common formats. ".webp" and any other extension fall
    /// back to decodebin.
    /// </summary>
    private static string StillImageDecoderFactory(string localPath)
    {
        var ext = Path.GetExtension(localPath).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "jpegdec",
            ".png" => "pngdec",
            ".bmp" => "bmpdec",
            _ => "decodebin",
        };
    }

    /// <summary>
    /// Destroys any existing pipeline first and sets _customRasterPipeline even if the build then
    /// fails. With _playbin left at zero, the next non-image Play rebuilds.
    /// </summary>
    private bool CreateStillImagePipelineLocked(Uri uri)
    {
        DestroyPipelineLocked();
        _customRasterPipeline = true;

        // The later GstParseLaunch! and GstBinGetByName! calls rely on this check.
        if (GStreamerNative.GstParseLaunch == null || GStreamerNative.GstBinGetByName == null)
        {
            GStreamerRuntime.Log("gst_parse_launch unavailable for still image pipeline");
            return false;
        }

        // filesrc reads a filesystem path, so non-file URIs are rejected.
        if (!uri.IsFile)
        {
            GStreamerRuntime.Log("still image pipeline requires local file URI");
            return false;
        }

        var escapedPath = EscapeGstFilesrcLocation(uri.LocalPath);
        var decode = StillImageDecoderFactory(uri.LocalPath);
        // The caps force square pixels and a size within 1..1920 by 1..1080, so videoscale scales
        // a larger image into those ranges.
        const string SquarePreScale =
            "videoscale add-borders=false ! video/x-raw,pixel-aspect-ratio=1/1,width=(int)[1,1920],height=(int)[1,1080] ! ";
        // imagefreeze → videoconvert → BGRA before appsink.
        const string StillImageAppSinkTail =
            "imagefreeze ! videoconvert dither=none ! " +
            "video/x-raw,format=BGRA,pixel-aspect-ratio=1/1 ! appsink name=sccsink sync=true max-buffers=2 drop=true";

        // Tried in order, and the first variant that parses and contains an element named sccsink
        // wins. Whether it actually reaches PLAYING is checked later in Play, without trying the
        // remaining variants.
        var descriptions = new[]
        {
            // 1) decode → bounded scale → imagefreeze → BGRA
            $"filesrc location=\"{escapedPath}\" ! {decode} ! videoconvert dither=none ! " +
            $"{SquarePreScale}{StillImageAppSinkTail}",
            // 2) Same as (1) without the size bounds
            $"filesrc location=\"{escapedPath}\" ! {decode} ! videoconvert dither=none ! " +
            $"videoscale add-borders=false ! video/x-raw,pixel-aspect-ratio=1/1 ! {StillImageAppSinkTail}",
            // 3) No pre-scale, plain BGRA caps
            $"filesrc location=\"{escapedPath}\" ! {decode} ! videoconvert dither=none ! " +
            "imagefreeze ! videoconvert dither=none ! video/x-raw,format=BGRA ! appsink name=sccsink sync=true max-buffers=2 drop=true",
            // 4) decodebin with bounded scale
            $"filesrc location=\"{escapedPath}\" ! decodebin ! videoconvert dither=none ! " +
            $"{SquarePreScale}{StillImageAppSinkTail}",
        };

        foreach (var desc in descriptions)
        {
            if (TryParseLaunchPipelineLocked(desc, "still-imagefreeze"))
                return true;
        }

        GStreamerRuntime.Log("all still imagefreeze pipeline variants failed");
        return false;
    }

    /// <summary>
    /// On success, takes over the pipeline, the sink reference from gst_bin_get_by_name and the bus
    /// handle. Each failure path releases what it obtained up to that point.
    /// </summary>
    private bool TryParseLaunchPipelineLocked(string desc, string label)
    {
        var pipeline = GStreamerNative.GstParseLaunch!(desc, out var parseError);
        // Any reported parse error rejects this variant.
        if (parseError != nint.Zero)
        {
            var parseMsg = "parse_launch error";
            try
            {
                // The message pointer is read at offset 8 on 64-bit and 32-bit alike: GError's
                // domain and code fields are 4 bytes each.
                var msgPtr = Marshal.ReadIntPtr(parseError, 8);
                if (msgPtr != nint.Zero)
                    parseMsg = Marshal.PtrToStringUTF8(msgPtr) ?? parseMsg;
            }
            catch { }

            GStreamerNative.GErrorFree?.Invoke(parseError);
            GStreamerRuntime.Log(label + " parse_launch failed: " + parseMsg);
            return false;
        }

        if (pipeline == nint.Zero)
        {
            GStreamerRuntime.Log(label + " parse_launch returned null");
            return false;
        }

        var sink = GStreamerNative.GstBinGetByName!(pipeline, "sccsink");
        if (sink == nint.Zero)
        {
            GStreamerRuntime.Log(label + " pipeline missing sccsink");
            GStreamerNative.GstObjectUnref?.Invoke(pipeline);
            return false;
        }

        // Frames are pulled by PullLoop, so signals stay off. With max-buffers 2 and drop, a slow
        // consumer loses older frames instead of stalling playback.
        GStreamerNative.SetPropertyBoolean(sink, "emit-signals", false);
        GStreamerNative.SetPropertyBoolean(sink, "sync", true);
        GStreamerNative.SetPropertyUint(sink, "max-buffers", 2);
        GStreamerNative.SetPropertyBoolean(sink, "drop", true);

        _playbin = pipeline;
        _appsink = sink;
        _videoSinkBin = nint.Zero;
        // BusLoop needs the bus, so a pipeline without one is torn down.
        _bus = GStreamerNative.GstElementGetBus?.Invoke(_playbin) ?? nint.Zero;
        if (_bus == nint.Zero)
        {
            GStreamerRuntime.Log(label + " get_bus failed");
            DestroyPipelineLocked();
            return false;
        }

        GStreamerRuntime.Log("pipeline created (" + label + ")");
        return true;
    }

    /// <summary>
    /// Prefers playbin3 and falls back to playbin. The audio sink is configured in both modes, and
    /// a failure after the element exists destroys it again before returning false.
    /// </summary>
    private bool CreatePipelineLocked(bool wantVisual)
    {
        DestroyPipelineLocked();

        _customRasterPipeline = false;

        var make = GStreamerNative.GstElementFactoryMake!;
        _playbin = make("playbin3", "scc-playbin");
        if (_playbin == nint.Zero)
        {
            _playbin = make("playbin", "scc-playbin");
        }

        if (_playbin == nint.Zero)
        {
            GStreamerRuntime.Log("playbin/playbin3 factory_make failed");
            return false;
        }

        ConfigureAudioSinkLocked();

        if (wantVisual)
        {
            if (!ConfigureVideoSinkBinLocked())
            {
                DestroyPipelineLocked();
                return false;
            }
        }
        else
        {
            // A fakesink consumes any video stream so playbin does not open its own video window,
            // and sync keeps that consumption at clock pace. If fakesink cannot be made, playbin
            // keeps its default video sink.
            var fakeSink = make("fakesink", "scc-fakesink");
            if (fakeSink != nint.Zero)
            {
                GStreamerNative.SetPropertyBoolean(fakeSink, "sync", true);
                GStreamerNative.SetPropertyObject(_playbin, "video-sink", fakeSink);
            }
        }

        _bus = GStreamerNative.GstElementGetBus?.Invoke(_playbin) ?? nint.Zero;
        if (_bus == nint.Zero)
        {
            GStreamerRuntime.Log("gst_element_get_bus failed");
            DestroyPipelineLocked();
            return false;
        }

        GStreamerRuntime.Log(wantVisual
            ? "pipeline created (videoconvert→BGRA appsink bin)"
            : "pipeline created (audio-only fakesink)");
        return true;
    }

    /// <summary>
    /// Preferred visual path: a parsed bin converts to BGRA before the appsink. Each failure to
    /// obtain the bin or its sccsink falls back to a bare appsink. Only a failure to attach the bin
    /// returns false, and the caller then destroys the pipeline.
    /// </summary>
    private bool ConfigureVideoSinkBinLocked()
    {
        if (GStreamerNative.GstParseBinFromDescription == null || GStreamerNative.GstBinGetByName == null)
        {
            GStreamerRuntime.Log("gst_parse_bin_from_description / gst_bin_get_by_name unavailable — falling back to bare appsink");
            return ConfigureBareAppsinkLocked();
        }

        // The 1 asks GStreamer to ghost unlinked pads, giving the bin the sink pad playbin links
        // video into.
        var videoBin = GStreamerNative.GstParseBinFromDescription(VideoSinkBinDescription, 1, out var parseError);
        if (parseError != nint.Zero)
        {
            var parseMsg = "parse_bin error";
            try
            {
                var msgPtr = Marshal.ReadIntPtr(parseError, 8);
                if (msgPtr != nint.Zero)
                    parseMsg = Marshal.PtrToStringUTF8(msgPtr) ?? parseMsg;
            }
            catch { }
            GStreamerNative.GErrorFree?.Invoke(parseError);
            GStreamerRuntime.Log("video-sink bin parse failed: " + parseMsg + " — falling back to bare appsink");
            return ConfigureBareAppsinkLocked();
        }

        if (videoBin == nint.Zero)
        {
            GStreamerRuntime.Log("video-sink bin null — falling back to bare appsink");
            return ConfigureBareAppsinkLocked();
        }

        // The returned reference becomes _appsink and is dropped in DestroyPipelineLocked.
        var sink = GStreamerNative.GstBinGetByName(videoBin, "sccsink");
        if (sink == nint.Zero)
        {
            GStreamerRuntime.Log("sccsink not found in video bin — falling back to bare appsink");
            GStreamerNative.GstObjectUnref?.Invoke(videoBin);
            return ConfigureBareAppsinkLocked();
        }

        _videoSinkBin = videoBin;
        _appsink = sink;

        if (!GStreamerNative.SetPropertyObject(_playbin, "video-sink", _videoSinkBin))
        {
            GStreamerRuntime.Log("failed to set video-sink bin");
            return false;
        }

        GStreamerRuntime.Log("video-sink=videoconvert!BGRA!appsink(sccsink)");
        return true;
    }

    /// <summary>
    /// Fallback without a videoconvert inside the sink, so the BGRA caps restrict what upstream
    /// must deliver to the appsink.
    /// </summary>
    private bool ConfigureBareAppsinkLocked()
    {
        var make = GStreamerNative.GstElementFactoryMake!;
        _appsink = make("appsink", "scc-videosink");
        if (_appsink == nint.Zero)
        {
            GStreamerRuntime.Log("appsink factory_make failed");
            return false;
        }

        // playbin takes its own reference, so this one is ours for DestroyPipelineLocked to drop.
        GStreamerNative.GstObjectRefSink?.Invoke(_appsink);

        GStreamerNative.SetPropertyBoolean(_appsink, "emit-signals", false);
        GStreamerNative.SetPropertyBoolean(_appsink, "sync", true);
        GStreamerNative.SetPropertyUint(_appsink, "max-buffers", 2);
        GStreamerNative.SetPropertyBoolean(_appsink, "drop", true);

        if (GStreamerNative.GstCapsFromString != null)
        {
            var caps = GStreamerNative.GstCapsFromString("video/x-raw,format=BGRA");
            if (caps != nint.Zero)
            {
                GStreamerNative.GstAppSinkSetCaps?.Invoke(_appsink, caps);
                // The local caps reference is released once it has been handed to the appsink.
                GStreamerNative.GstMiniObjectUnref?.Invoke(caps);
            }
        }

        if (!GStreamerNative.SetPropertyObject(_playbin, "video-sink", _appsink))
        {
            GStreamerRuntime.Log("failed to set video-sink appsink");
            return false;
        }

        GStreamerRuntime.Log("video-sink=appsink(BGRA caps)");
        return true;
    }

    /// <summary>
    /// Tries autoaudiosink, then wasapi2sink, then wasapisink. When the factory lookup is
    /// available, missing factories are skipped except autoaudiosink, which is always attempted.
    /// Without the lookup, each name is attempted. If none can be made, playbin keeps its default
    /// audio sink.
    /// </summary>
    private void ConfigureAudioSinkLocked()
    {
        var make = GStreamerNative.GstElementFactoryMake!;
        string? chosen = null;
        var audioSink = nint.Zero;

        foreach (var factory in new[] { "autoaudiosink", "wasapi2sink", "wasapisink" })
        {
            if (GStreamerNative.GstElementFactoryFind != null)
            {
                var exists = GStreamerNative.GstElementFactoryFind(factory);
                if (exists != nint.Zero)
                {
                    // The lookup returned a factory reference, which is released at once because
                    // only existence matters.
                    GStreamerNative.GstObjectUnref?.Invoke(exists);
                }
                else if (factory != "autoaudiosink")
                {
                    continue;
                }
            }

            audioSink = make(factory, "scc-audiosink");
            if (audioSink != nint.Zero)
            {
                chosen = factory;
                break;
            }
        }

        if (audioSink != nint.Zero)
        {
            GStreamerNative.SetPropertyObject(_playbin, "audio-sink", audioSink);
            GStreamerRuntime.Log($"audio-sink={chosen} device=windows-default (no Comm/Multimedia role targeting)");
        }
        else
        {
            GStreamerRuntime.Log("audio-sink=default (factory make failed for auto/wasapi*)");
        }
    }

    /// <summary>
    /// Still-image pipelines are skipped because they have no playbin volume or mute properties.
    /// Mute is set whenever the converted volume is 0 or less, e.g. gain 0 logs "volume=0 mute=1".
    /// </summary>
    private void ApplyVolumeLocked(double effectiveGain)
    {
        if (_customRasterPipeline || _playbin == nint.Zero)
            return;

        var vol = MediaEngineGain.ToGStreamerVolume(effectiveGain, 1d);
        var mute = vol <= 0;
        GStreamerNative.SetPropertyDouble(_playbin, "volume", vol);
        GStreamerNative.SetPropertyBoolean(_playbin, "mute", mute);
        GStreamerRuntime.Log($"volume={vol.ToString("0.###", CultureInfo.InvariantCulture)} mute={(mute ? 1 : 0)}");
    }

    /// <summary>
    /// Handles any already-queued error first, then blocks in get_state. For example, a 3 s timeout
    /// gives 3000 ms * 1_000_000 = 3_000_000_000 ns, never less than 1 ms. An ASYNC result means
    /// the change was still pending at the timeout. PAUSED counts as success alongside PLAYING.
    /// </summary>
    private bool WaitForPlayingState(TimeSpan timeout)
    {
        if (_playbin == nint.Zero || GStreamerNative.GstElementGetState == null)
            return false;

        TryLogPendingBusError();

        var timeoutNs = (ulong)Math.Max(1, timeout.TotalMilliseconds) * 1_000_000UL;
        var ret = GStreamerNative.GstElementGetState(_playbin, out var state, out var pending, timeoutNs);

        if (ret == GStreamerNative.GstStateChangeFailure)
        {
            GStreamerRuntime.Log($"get_state FAILURE state={state} pending={pending}");
            return false;
        }

        if (ret == GStreamerNative.GstStateChangeAsync)
        {
            GStreamerRuntime.Log($"get_state timeout ASYNC state={state} pending={pending}");
            return false;
        }

        if (state == GStreamerNative.GstStatePlaying || state == GStreamerNative.GstStatePaused)
        {
            GStreamerRuntime.Log($"get_state ok ret={ret} state={state} pending={pending}");
            return true;
        }

        GStreamerRuntime.Log($"get_state unexpected state={state} pending={pending} ret={ret}");
        return false;
    }

    /// <summary>
    /// Each pass checks for an error without waiting, then waits up to 100 ms for EOS. The loop
    /// ends after the first error or EOS, on cancellation, or when the bus handle is gone. An error
    /// marks the pipeline for rebuilding, while EOS only deactivates it.
    /// </summary>
    private void BusLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            nint bus;
            lock (_gate)
            {
                bus = _bus;
            }

            if (bus == nint.Zero || GStreamerNative.GstBusTimedPopFiltered == null)
                break;

            var errMsg = GStreamerNative.GstBusTimedPopFiltered(bus, 0, GStreamerNative.GstMessageError);
            if (errMsg != nint.Zero)
            {
                try
                {
                    HandleErrorMessage(errMsg);
                    _needRecreate = true;
                    IsActive = false;
                }
                finally
                {
                    GStreamerNative.GstMiniObjectUnref?.Invoke(errMsg);
                }

                break;
            }

            // 100_000_000 ns is 100 ms, which bounds how long cancellation can go unnoticed
            // between passes.
            var eos = GStreamerNative.GstBusTimedPopFiltered(bus, 100_000_000, GStreamerNative.GstMessageEos);
            if (eos != nint.Zero)
            {
                try
                {
                    GStreamerRuntime.Log("EOS");
                    IsActive = false;
                    // Runs on the bus task rather than the caller's thread, and exceptions from
                    // the handler are swallowed.
                    try { _onEnded?.Invoke(); } catch { }
                }
                finally
                {
                    GStreamerNative.GstMiniObjectUnref?.Invoke(eos);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Pops at most one error message without waiting and reports it. When called from Play,
    /// _onError runs while _gate is held.
    /// </summary>
    private void TryLogPendingBusError()
    {
        if (_bus == nint.Zero || GStreamerNative.GstBusTimedPopFiltered == null)
            return;

        var errMsg = GStreamerNative.GstBusTimedPopFiltered(_bus, 0, GStreamerNative.GstMessageError);
        if (errMsg == nint.Zero)
            return;

        try
        {
            HandleErrorMessage(errMsg);
        }
        finally
        {
            GStreamerNative.GstMiniObjectUnref?.Invoke(errMsg);
        }
    }

    /// <summary>
    /// Ends when the sink, the native pull function or the frame callback is missing. The callback
    /// gets a fresh managed copy, so it may keep the array after the sample is unreferenced.
    /// </summary>
    private void PullLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            nint sink;
            Action<byte[], int, int>? onFrame;
            lock (_gate)
            {
                sink = _appsink;
                onFrame = _onFrame;
            }

            if (sink == nint.Zero || GStreamerNative.GstAppSinkTryPullSample == null || onFrame == null)
                break;

            // 50 ms per pull attempt, so cancellation is checked roughly every 50 ms plus the
            // callback's own time.
            const ulong pullTimeoutNs = 50_000_000;
            var sample = GStreamerNative.GstAppSinkTryPullSample(sink, pullTimeoutNs);
            if (sample == nint.Zero)
                continue;

            try
            {
                if (!TryExtractBgraFrame(sample, out var pixels, out var w, out var h))
                    continue;

                try { onFrame(pixels, w, h); } catch { }
            }
            finally
            {
                GStreamerNative.GstMiniObjectUnref?.Invoke(sample);
            }
        }
    }

    /// <summary>
    /// Reads width and height from the first caps structure, maps the buffer read-only and copies
    /// it into a packed array. For example, 3x2 gives minStride 12 and packedSize 24. If 32 bytes
    /// are mapped, sourceStride is 16 and the rows are read from offsets 0 and 16. If exactly 24
    /// are mapped, one bulk copy is used.
    /// </summary>
    private static bool TryExtractBgraFrame(nint sample, out byte[] pixels, out int width, out int height)
    {
        pixels = Array.Empty<byte>();
        width = 0;
        height = 0;

        var buffer = GStreamerNative.GstSampleGetBuffer?.Invoke(sample) ?? nint.Zero;
        var caps = GStreamerNative.GstSampleGetCaps?.Invoke(sample) ?? nint.Zero;
        if (buffer == nint.Zero || caps == nint.Zero)
            return false;

        var structure = GStreamerNative.GstCapsGetStructure?.Invoke(caps, 0) ?? nint.Zero;
        if (structure == nint.Zero
            || GStreamerNative.GstStructureGetInt == null
            || !GStreamerNative.GstStructureGetInt(structure, "width", out width)
            || !GStreamerNative.GstStructureGetInt(structure, "height", out height)
            || width <= 0
            || height <= 0)
        {
            return false;
        }

        var mapInfoSize = Marshal.SizeOf<GStreamerNative.GstMapInfo>();
        var mapInfoPtr = Marshal.AllocHGlobal(mapInfoSize);
        try
        {
            // Zero-fills the native GstMapInfo before gst_buffer_map writes into it.
            for (var i = 0; i < mapInfoSize; i++)
                Marshal.WriteByte(mapInfoPtr, i, 0);

            if (GStreamerNative.GstBufferMap == null || !GStreamerNative.GstBufferMap(buffer, mapInfoPtr, GStreamerNative.GstMapRead))
                return false;

            try
            {
                var mapInfo = Marshal.PtrToStructure<GStreamerNative.GstMapInfo>(mapInfoPtr);
                var minStride = width * 4;
                var packedSize = minStride * height;
                var mapped = (int)mapInfo.Size;
                if (mapInfo.Data == nint.Zero || mapped < minStride || height <= 0)
                    return false;

                // A buffer larger than the packed frame is read with its per-row pitch.
                var sourceStride = mapped > packedSize ? mapped / height : minStride;
                if (sourceStride < minStride)
                    sourceStride = minStride;

                pixels = new byte[packedSize];
                if (sourceStride == minStride && mapped >= packedSize)
                {
                    Marshal.Copy(mapInfo.Data, pixels, 0, packedSize);
                    return true;
                }

                for (var row = 0; row < height; row++)
                {
                    var src = nint.Add(mapInfo.Data, row * sourceStride);
                    var dstOffset = row * minStride;
                    Marshal.Copy(src, pixels, dstOffset, minStride);
                }

                return true;
            }
            finally
            {
                // Unmaps before the outer finally frees the memory holding the map info.
                GStreamerNative.GstBufferUnmap?.Invoke(buffer, mapInfoPtr);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(mapInfoPtr);
        }
    }

    /// <summary>
    /// Builds the text from the GError message plus the debug string after " | ", frees both, and
    /// keeps "playbin error" when nothing can be read. The text then goes to the log and to
    /// _onError.
    /// </summary>
    private void HandleErrorMessage(nint msg)
    {
        var errMsg = "playbin error";
        try
        {
            if (GStreamerNative.GstMessageParseError != null)
            {
                GStreamerNative.GstMessageParseError(msg, out var gerror, out var debug);
                if (gerror != nint.Zero)
                {
                    var msgPtr = Marshal.ReadIntPtr(gerror, 8);
                    if (msgPtr != nint.Zero)
                        errMsg = Marshal.PtrToStringUTF8(msgPtr) ?? errMsg;
                    GStreamerNative.GErrorFree?.Invoke(gerror);
                }

                if (debug != nint.Zero)
                {
                    var dbg = Marshal.PtrToStringUTF8(debug);
                    if (!string.IsNullOrWhiteSpace(dbg))
                        errMsg += " | " + dbg;
                    GStreamerNative.GFree?.Invoke(debug);
                }
            }
        }
        catch { }

        GStreamerRuntime.Log("error: " + errMsg);
        try { _onError?.Invoke(errMsg); } catch { }
    }

    /// <summary>
    /// Cancels both tasks and waits up to 500 ms for each, then sets the pipeline to NULL without
    /// releasing it, so Play can reuse it.
    /// </summary>
    private void StopLocked(bool clearCallbacks)
    {
        IsActive = false;
        try { _pullCts?.Cancel(); } catch { }
        try { _busCts?.Cancel(); } catch { }
        try { _pullTask?.Wait(TimeSpan.FromMilliseconds(500)); } catch { }
        try { _busTask?.Wait(TimeSpan.FromMilliseconds(500)); } catch { }

        _pullCts?.Dispose();
        _busCts?.Dispose();
        _pullCts = null;
        _busCts = null;
        _pullTask = null;
        _busTask = null;

        if (_playbin != nint.Zero)
        {
            GStreamerNative.GstElementSetState?.Invoke(_playbin, GStreamerNative.GstStateNull);
        }

        if (clearCallbacks)
        {
            _onFrame = null;
            _onEnded = null;
            _onError = null;
        }
    }

    /// <summary>
    /// Releases the bus and appsink references, then sets the pipeline to NULL before unreferencing
    /// it. Resetting _customRasterPipeline lets the next visual or audio Play choose freely.
    /// </summary>
    private void DestroyPipelineLocked()
    {
        if (_bus != nint.Zero)
        {
            GStreamerNative.GstObjectUnref?.Invoke(_bus);
            _bus = nint.Zero;
        }

        if (_appsink != nint.Zero)
        {
            GStreamerNative.GstObjectUnref?.Invoke(_appsink);
            _appsink = nint.Zero;
        }

        _videoSinkBin = nint.Zero;

        if (_playbin != nint.Zero)
        {
            GStreamerNative.GstElementSetState?.Invoke(_playbin, GStreamerNative.GstStateNull);
            GStreamerNative.GstObjectUnref?.Invoke(_playbin);
            _playbin = nint.Zero;
        }

        _customRasterPipeline = false;
    }
}
