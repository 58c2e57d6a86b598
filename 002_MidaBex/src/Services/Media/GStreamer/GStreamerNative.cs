/*
 * Binds part of the GStreamer, GObject and GLib C APIs at run time. It loads the DLLs from a
 * directory the caller supplies and turns their exported function pointers into static delegate
 * fields. TryResolveFromDirectory must run first: until it succeeds, the delegates are null and
 * the SetProperty helpers return false without calling native code. Each helper follows the same
 * sequence: allocate a zeroed unmanaged GValue, initialize it to a fundamental type, store the
 * value, pass it to g_object_set_property, then unset and free it. The module handles and
 * delegates are process-wide static state shared by every caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MidaBex.Services.Media.GStreamer;

/// <summary>
/// Minimal P/Invoke declarations for the subset of GStreamer we need:
/// init, parse a bin from a text description, find named appsink, set emit-signals,
/// try_pull_sample with timeout, access buffer (map for CPU read), and basic
/// element state transitions (NULL -> READY -> PAUSED -> PLAYING).
///
/// All symbols are resolved at run time from the DLLs in a given directory.
/// The appsink functions live in gstapp-1.0-0.dll; if that library or its symbols
/// are missing, those delegates stay null and callers must handle their absence.
/// </summary>
internal static class GStreamerNative
{
    /// <summary>
    /// These file names are joined to the caller's directory with Path.Combine, so they must match
    /// the DLL files on disk exactly.
    /// </summary>
    internal const string GstDll = "gstreamer-1.0-0.dll";
    internal const string GstAppDll = "gstapp-1.0-0.dll";   // gst-plugins-base (may be absent)
    internal const string GObjectDll = "gobject-2.0-0.dll";
    internal const string GLibDll = "glib-2.0-0.dll";

    // GstState
    internal const int GstStateNull = 1;
    internal const int GstStateReady = 2;
    internal const int GstStatePaused = 3;
    internal const int GstStatePlaying = 4;

    // GstStateChangeReturn
    internal const int GstStateChangeFailure = 0;
    /// <summary>
    /// gst_element_set_state returns these codes. Async means the transition finishes later, so the
    /// caller must wait through GstElementGetState or the bus before relying on the new state.
    /// </summary>
    internal const int GstStateChangeSuccess = 1;
    internal const int GstStateChangeAsync = 2;
    internal const int GstStateChangeNoPreroll = 3;

    // GstMessageType
    internal const uint GstMessageEos = 1 << 0;
    /// <summary>
    /// Each message type is a single bit, so types can be OR-ed into the mask given to
    /// GstBusTimedPopFiltered; for example, Eos | Error = 1 | 2 = 3.
    /// </summary>
    internal const uint GstMessageError = 1 << 1;
    internal const uint GstMessageStateChanged = 1 << 6;
    internal const uint GstMessageAsyncDone = 1 << 21;

    // GstClockTime sentinel
    internal const ulong GstClockTimeNone = 0xFFFFFFFFFFFFFFFFUL;

    // GstMapFlags
    internal const int GstMapRead = 1;

    // ---- module handles, resolved lazily from the bin directory ----

    private static nint _gstModule;
    private static nint _gstAppModule;
    private static nint _gobjectModule;
    private static nint _glibModule;
    /// <summary>
    /// Becomes true only when the required delegates checked at the end of TryResolveFromDirectory
    /// are all present, and this enables the fast path on later calls.
    /// </summary>
    private static bool _resolved = false;

    // ---- init ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstInitFn(nint argc, nint argv);
    /// <summary>
    /// gst_init accepts null for both argc and argv, so passing nint.Zero for both initializes
    /// without command-line parsing.
    /// </summary>
    internal static GstInitFn? GstInit;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool GstIsInitializedFn();
    internal static GstIsInitializedFn? GstIsInitialized;

    // ---- element creation & state ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstElementFactoryMakeFn([MarshalAs(UnmanagedType.LPUTF8Str)] string factoryName, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    internal static GstElementFactoryMakeFn? GstElementFactoryMake;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstElementFactoryFindFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    internal static GstElementFactoryFindFn? GstElementFactoryFind;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GstElementSetStateFn(nint element, int state);
    internal static GstElementSetStateFn? GstElementSetState;

    /// <summary>
    /// The timeout is in nanoseconds, and GstClockTimeNone makes the call block until the state
    /// change completes. The return value is one of the GstStateChange codes, with the current and
    /// pending states written to the out parameters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GstElementGetStateFn(nint element, out int state, out int pending, ulong timeout);
    internal static GstElementGetStateFn? GstElementGetState;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstElementGetBusFn(nint element);
    internal static GstElementGetBusFn? GstElementGetBus;

    /// <summary>
    /// Returns nint.Zero if no message matching the types mask arrives within the timeout. A
    /// returned message belongs to the caller, who releases it with GstMiniObjectUnref.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstBusTimedPopFilteredFn(nint bus, ulong timeout, uint types);
    internal static GstBusTimedPopFilteredFn? GstBusTimedPopFiltered;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstMessageParseErrorFn(nint message, out nint gerror, out nint debug);
    internal static GstMessageParseErrorFn? GstMessageParseError;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstMessageParseStateChangedFn(nint message, out int oldState, out int newState, out int pending);
    internal static GstMessageParseStateChangedFn? GstMessageParseStateChanged;

    // ---- object unref & lifetime ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstObjectUnrefFn(nint obj);
    internal static GstObjectUnrefFn? GstObjectUnref;

    /// <summary>
    /// Converts a floating reference into a normal one, so the caller then owns exactly one
    /// reference to release with GstObjectUnref.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstObjectRefSinkFn(nint obj);
    internal static GstObjectRefSinkFn? GstObjectRefSink;

    // ---- caps ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstCapsFromStringFn([MarshalAs(UnmanagedType.LPUTF8Str)] string caps);
    internal static GstCapsFromStringFn? GstCapsFromString;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstCapsGetStructureFn(nint caps, uint index);
    internal static GstCapsGetStructureFn? GstCapsGetStructure;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool GstStructureGetIntFn(nint structure, [MarshalAs(UnmanagedType.LPUTF8Str)] string fieldName, out int value);
    internal static GstStructureGetIntFn? GstStructureGetInt;

    // ---- sample / buffer ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstSampleGetBufferFn(nint sample);
    internal static GstSampleGetBufferFn? GstSampleGetBuffer;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstSampleGetCapsFn(nint sample);
    internal static GstSampleGetCapsFn? GstSampleGetCaps;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool GstBufferMapFn(nint buffer, nint mapInfo, int flags);
    internal static GstBufferMapFn? GstBufferMap;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstBufferUnmapFn(nint buffer, nint mapInfo);
    internal static GstBufferUnmapFn? GstBufferUnmap;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstMiniObjectUnrefFn(nint miniObject);
    internal static GstMiniObjectUnrefFn? GstMiniObjectUnref;

    // ---- bins & parsing ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstParseBinFromDescriptionFn([MarshalAs(UnmanagedType.LPUTF8Str)] string binDescription, int ghostUnlinkedPads, out nint error);
    internal static GstParseBinFromDescriptionFn? GstParseBinFromDescription;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstParseLaunchFn([MarshalAs(UnmanagedType.LPUTF8Str)] string pipelineDescription, out nint error);
    internal static GstParseLaunchFn? GstParseLaunch;

    /// <summary>
    /// The returned element carries a new reference that the caller must release with
    /// GstObjectUnref; zero means no child has that name.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstBinGetByNameFn(nint bin, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    internal static GstBinGetByNameFn? GstBinGetByName;

    // ---- appsink (resolved from gstapp-1.0-0.dll if loaded) ----
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstAppSinkSetCapsFn(nint appsink, nint caps);
    internal static GstAppSinkSetCapsFn? GstAppSinkSetCaps;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GstAppSinkSetEmitSignalsFn(nint appsink, [MarshalAs(UnmanagedType.Bool)] bool emit);
    internal static GstAppSinkSetEmitSignalsFn? GstAppSinkSetEmitSignals;

    /// <summary>
    /// The timeout is in nanoseconds. A zero result means no sample arrived in time or the stream
    /// ended. A non-zero sample is released with GstMiniObjectUnref after its buffer is used.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GstAppSinkTryPullSampleFn(nint appsink, ulong timeout);
    internal static GstAppSinkTryPullSampleFn? GstAppSinkTryPullSample;

    // ---- g_object_set_property ----
    // signature: void g_object_set_property (GObject *object, const gchar *property_name, const GValue *value)
    // We use a minimal wrapper that sets a single valued property via g_value_* constructors.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GObjectSetPropertyFn(nint obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string propertyName, nint value);
    internal static GObjectSetPropertyFn? GObjectSetProperty;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GValueInitFn(nint value, ulong gtype);
    internal static GValueInitFn? GValueInit;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueSetStringFn(nint value, [MarshalAs(UnmanagedType.LPUTF8Str)] string v);
    internal static GValueSetStringFn? GValueSetString;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueSetDoubleFn(nint value, double v);
    internal static GValueSetDoubleFn? GValueSetDouble;

    /// <summary>
    /// gboolean is a C int, so SetPropertyBoolean passes 1 or 0 here rather than a marshalled bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueSetBooleanFn(nint value, int v);
    internal static GValueSetBooleanFn? GValueSetBoolean;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueSetIntFn(nint value, int v);
    internal static GValueSetIntFn? GValueSetInt;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueSetUintFn(nint value, uint v);
    internal static GValueSetUintFn? GValueSetUint;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueSetObjectFn(nint value, nint v);
    internal static GValueSetObjectFn? GValueSetObject;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GValueUnsetFn(nint value);
    internal static GValueUnsetFn? GValueUnset;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GObjectUnrefFn(nint obj);
    internal static GObjectUnrefFn? GObjectUnref;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GFreeFn(nint mem);
    internal static GFreeFn? GFree;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GErrorFreeFn(nint error);
    internal static GErrorFreeFn? GErrorFree;

    // Fundamental GType ids for GValue-based property set (G_TYPE_MAKE_FUNDAMENTAL(n) == n << 2)
    internal const ulong GTypeBoolean = 20UL;
    internal const ulong GTypeInt = 24UL;
    internal const ulong GTypeUint = 28UL;
    internal const ulong GTypeDouble = 60UL;
    internal const ulong GTypeString = 64UL;
    internal const ulong GTypeObject = 80UL;

    // GValue struct size:
    // struct _GValue { GType g_type; union { gint, gboolean, gdouble, gpointer } data[2]; }
    // = 8 + 2*8 = 24 bytes on 64-bit. We always allocate it zeroed.
    internal const int GValueSize = 24;

    /// <summary>
    /// With CharSet.Unicode the wide-string form is used, and a full path is passed. It returns
    /// zero on failure, and SetLastError lets Marshal.GetLastWin32Error report the reason.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibrary(string lpFileName);

    /// <summary>
    /// Export names in a DLL are narrow strings, so the symbol name is marshalled as ANSI even
    /// though the library path uses Unicode.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern nint GetProcAddress(nint hModule, string procName);

    /// <summary>
    /// Resolve all GStreamer symbols from a directory containing the DLLs
    /// (gstreamer-1.0-0.dll, gstapp-1.0-0.dll, gobject-2.0-0.dll, glib-2.0-0.dll).
    /// If gstapp-1.0-0.dll is absent, the appsink delegates stay null.
    /// </summary>
    internal static bool TryResolveFromDirectory(string binDirectory)
    {
        // Repeat calls return at once once resolution has already succeeded and the key delegates
        // are present, so modules are not reloaded.
        if (_resolved && GstInit is not null && GstElementGetState is not null && GObjectSetProperty is not null)
            return true;

        try
        {
            // The libraries are loaded in dependency order (glib, gobject, gstreamer, gstapp), so
            // each later library's imports can bind to modules already loaded in the process.
            _glibModule = LoadLibrary(Path.Combine(binDirectory, GLibDll));
            _gobjectModule = LoadLibrary(Path.Combine(binDirectory, GObjectDll));
            _gstModule = LoadLibrary(Path.Combine(binDirectory, GstDll));
            // gstapp is loaded but left out of the check below: a zero handle here only leaves the
            // appsink delegates unresolved.
            _gstAppModule = LoadLibrary(Path.Combine(binDirectory, GstAppDll));

            if (_gstModule == nint.Zero || _gobjectModule == nint.Zero || _glibModule == nint.Zero)
                return false;

            GstInit = Load<GstInitFn>(_gstModule, "gst_init");
            GstIsInitialized = Load<GstIsInitializedFn>(_gstModule, "gst_is_initialized");
            GstElementFactoryMake = Load<GstElementFactoryMakeFn>(_gstModule, "gst_element_factory_make");
            GstElementFactoryFind = Load<GstElementFactoryFindFn>(_gstModule, "gst_element_factory_find");
            GstElementSetState = Load<GstElementSetStateFn>(_gstModule, "gst_element_set_state");
            GstElementGetState = Load<GstElementGetStateFn>(_gstModule, "gst_element_get_state");
            GstElementGetBus = Load<GstElementGetBusFn>(_gstModule, "gst_element_get_bus");
            GstBusTimedPopFiltered = Load<GstBusTimedPopFilteredFn>(_gstModule, "gst_bus_timed_pop_filtered");
            GstMessageParseError = Load<GstMessageParseErrorFn>(_gstModule, "gst_message_parse_error");
            GstMessageParseStateChanged = Load<GstMessageParseStateChangedFn>(_gstModule, "gst_message_parse_state_changed");
            // If gst_object_unref is not exported, g_object_unref is used instead; both take a
            // single object pointer and drop one reference.
            GstObjectUnref = Load<GstObjectUnrefFn>(_gstModule, "gst_object_unref") ?? LoadDelegate<GstObjectUnrefFn>(_gobjectModule, "g_object_unref");
            GstObjectRefSink = Load<GstObjectRefSinkFn>(_gstModule, "gst_object_ref_sink");
            GstCapsFromString = Load<GstCapsFromStringFn>(_gstModule, "gst_caps_from_string");
            GstCapsGetStructure = Load<GstCapsGetStructureFn>(_gstModule, "gst_caps_get_structure");
            GstStructureGetInt = Load<GstStructureGetIntFn>(_gstModule, "gst_structure_get_int");
            GstSampleGetBuffer = Load<GstSampleGetBufferFn>(_gstModule, "gst_sample_get_buffer");
            GstSampleGetCaps = Load<GstSampleGetCapsFn>(_gstModule, "gst_sample_get_caps");
            GstBufferMap = Load<GstBufferMapFn>(_gstModule, "gst_buffer_map");
            GstBufferUnmap = Load<GstBufferUnmapFn>(_gstModule, "gst_buffer_unmap");
            GstMiniObjectUnref = Load<GstMiniObjectUnrefFn>(_gstModule, "gst_mini_object_unref");
            GstParseBinFromDescription = Load<GstParseBinFromDescriptionFn>(_gstModule, "gst_parse_bin_from_description");
            GstParseLaunch = Load<GstParseLaunchFn>(_gstModule, "gst_parse_launch");
            GstBinGetByName = Load<GstBinGetByNameFn>(_gstModule, "gst_bin_get_by_name");

            // Without gstapp this block is skipped and the three appsink fields are left as they
            // were, which is null on a first call.
            if (_gstAppModule != nint.Zero)
            {
                GstAppSinkSetCaps = Load<GstAppSinkSetCapsFn>(_gstAppModule, "gst_app_sink_set_caps");
                GstAppSinkTryPullSample = Load<GstAppSinkTryPullSampleFn>(_gstAppModule, "gst_app_sink_try_pull_sample");
                GstAppSinkSetEmitSignals = Load<GstAppSinkSetEmitSignalsFn>(_gstAppModule, "gst_app_sink_set_emit_signals");
            }

            // The GObject and GLib symbols go through LoadDelegate directly, which behaves the
            // same as Load.
            GObjectSetProperty = LoadDelegate<GObjectSetPropertyFn>(_gobjectModule, "g_object_set_property");
            GValueInit = LoadDelegate<GValueInitFn>(_gobjectModule, "g_value_init");
            GValueSetString = LoadDelegate<GValueSetStringFn>(_gobjectModule, "g_value_set_string");
            GValueSetDouble = LoadDelegate<GValueSetDoubleFn>(_gobjectModule, "g_value_set_double");
            GValueSetBoolean = LoadDelegate<GValueSetBooleanFn>(_gobjectModule, "g_value_set_boolean");
            GValueSetInt = LoadDelegate<GValueSetIntFn>(_gobjectModule, "g_value_set_int");
            GValueSetUint = LoadDelegate<GValueSetUintFn>(_gobjectModule, "g_value_set_uint");
            GValueSetObject = LoadDelegate<GValueSetObjectFn>(_gobjectModule, "g_value_set_object");
            GValueUnset = LoadDelegate<GValueUnsetFn>(_gobjectModule, "g_value_unset");
            GObjectUnref = LoadDelegate<GObjectUnrefFn>(_gobjectModule, "g_object_unref");
            GFree = LoadDelegate<GFreeFn>(_glibModule, "g_free");
            GErrorFree = LoadDelegate<GErrorFreeFn>(_glibModule, "g_error_free");

            // Only these delegates decide success. Bus, parse, caps, buffer and appsink delegates
            // may still be null after a true result, so callers check each one before use.
            _resolved = GstInit is not null && GstElementFactoryMake is not null && GstElementSetState is not null && GstElementGetState is not null && GObjectSetProperty is not null && GValueInit is not null && GValueSetString is not null && GValueSetDouble is not null && GValueUnset is not null;
            return _resolved;
        }
        catch
        {
            // Any exception during loading or delegate creation is reported as plain failure.
            // Handles and delegates already assigned before the throw keep their values.
            return false;
        }
    }

    /// <summary>
    /// Returns false only when obj is zero or a needed delegate is missing. A true result means the
    /// native call was made, not that the object has a string property with this name.
    /// </summary>
    internal static bool SetPropertyString(nint obj, string name, string value)
    {
        if (obj == nint.Zero || GObjectSetProperty is null || GValueInit is null || GValueSetString is null || GValueUnset is null)
            return false;
        nint gvalPtr = Marshal.AllocHGlobal(GValueSize);
        try
        {
            // g_value_init requires a zeroed GValue, and AllocHGlobal does not clear memory, so
            // all GValueSize bytes are cleared first.
            ZeroMemory(gvalPtr, GValueSize);
            GValueInit(gvalPtr, GTypeString);
            GValueSetString(gvalPtr, value);
            // g_object_set_property copies the value into the object, so the GValue can be
            // released right after this call.
            GObjectSetProperty(obj, name, gvalPtr);
            return true;
        }
        finally
        {
            // Unsetting releases the string copy held by the GValue. Any exception is swallowed so
            // that FreeHGlobal still runs and the 24-byte block is always freed.
            try { GValueUnset(gvalPtr); } catch { }
            Marshal.FreeHGlobal(gvalPtr);
        }
    }

    /// <summary>
    /// Same sequence as SetPropertyString, with the GValue initialized as a double. The native call
    /// can convert the value when the property type differs.
    /// </summary>
    internal static bool SetPropertyDouble(nint obj, string name, double value)
    {
        if (obj == nint.Zero || GObjectSetProperty is null || GValueInit is null || GValueSetDouble is null || GValueUnset is null)
            return false;
        nint gvalPtr = Marshal.AllocHGlobal(GValueSize);
        try
        {
            ZeroMemory(gvalPtr, GValueSize);
            GValueInit(gvalPtr, GTypeDouble);
            GValueSetDouble(gvalPtr, value);
            GObjectSetProperty(obj, name, gvalPtr);
            return true;
        }
        finally
        {
            try { GValueUnset(gvalPtr); } catch { }
            Marshal.FreeHGlobal(gvalPtr);
        }
    }

    internal static bool SetPropertyBoolean(nint obj, string name, bool value)
    {
        if (obj == nint.Zero || GObjectSetProperty is null || GValueInit is null || GValueSetBoolean is null || GValueUnset is null)
            return false;
        nint gvalPtr = Marshal.AllocHGlobal(GValueSize);
        try
        {
            ZeroMemory(gvalPtr, GValueSize);
            GValueInit(gvalPtr, GTypeBoolean);
            // The bool maps to 1 or 0 because the GValue stores a C int for gboolean.
            GValueSetBoolean(gvalPtr, value ? 1 : 0);
            GObjectSetProperty(obj, name, gvalPtr);
            return true;
        }
        finally
        {
            try { GValueUnset(gvalPtr); } catch { }
            Marshal.FreeHGlobal(gvalPtr);
        }
    }

    /// <summary>
    /// Same sequence, with an unsigned int GValue; for example, value 5 is stored as the guint 5.
    /// </summary>
    internal static bool SetPropertyUint(nint obj, string name, uint value)
    {
        if (obj == nint.Zero || GObjectSetProperty is null || GValueInit is null || GValueSetUint is null || GValueUnset is null)
            return false;
        nint gvalPtr = Marshal.AllocHGlobal(GValueSize);
        try
        {
            ZeroMemory(gvalPtr, GValueSize);
            GValueInit(gvalPtr, GTypeUint);
            GValueSetUint(gvalPtr, value);
            GObjectSetProperty(obj, name, gvalPtr);
            return true;
        }
        finally
        {
            try { GValueUnset(gvalPtr); } catch { }
            Marshal.FreeHGlobal(gvalPtr);
        }
    }

    /// <summary>
    /// g_value_set_object takes its own reference on valueObj, and GValueUnset drops it again, so
    /// the caller's reference to valueObj is unaffected.
    /// </summary>
    internal static bool SetPropertyObject(nint obj, string name, nint valueObj)
    {
        if (obj == nint.Zero || GObjectSetProperty is null || GValueInit is null || GValueSetObject is null || GValueUnset is null)
            return false;
        nint gvalPtr = Marshal.AllocHGlobal(GValueSize);
        try
        {
            ZeroMemory(gvalPtr, GValueSize);
            GValueInit(gvalPtr, GTypeObject);
            GValueSetObject(gvalPtr, valueObj);
            GObjectSetProperty(obj, name, gvalPtr);
            return true;
        }
        finally
        {
            try { GValueUnset(gvalPtr); } catch { }
            Marshal.FreeHGlobal(gvalPtr);
        }
    }

    /// <summary>
    /// Clears memory one byte at a time. With GValueSize this means 24 writes, which is enough to
    /// satisfy the zeroed-GValue precondition.
    /// </summary>
    private static void ZeroMemory(nint ptr, int size)
    {
        for (int i = 0; i < size; i++)
            Marshal.WriteByte(ptr, i, 0);
    }

    /// <summary>
    /// Behaves the same as LoadDelegate; both names return null for a zero module or a missing
    /// export.
    /// </summary>
    private static T? Load<T>(nint module, string name) where T : Delegate => LoadDelegate<T>(module, name);

    /// <summary>
    /// Returns null instead of throwing when the module handle is zero or the export is missing.
    /// This lets optional symbols, such as the gstapp ones or the gst_object_unref fallback,
    /// degrade to null fields.
    /// </summary>
    private static T? LoadDelegate<T>(nint module, string name) where T : Delegate
    {
        if (module == nint.Zero)
            return null;
        nint proc = GetProcAddress(module, name);
        if (proc == nint.Zero)
            return null;
        return Marshal.GetDelegateForFunctionPointer<T>(proc);
    }

    // GstMapInfo layout (GstMemory*, flags, data, size, maxsize, user_data[4], reserved[4]).
    internal struct GstMapInfo
    {
        /// <summary>
        /// The fields use default sequential layout. On 64-bit, Flags occupies bytes 8–11 and is
        /// followed by 4 padding bytes, so Data starts at offset 16 and the whole struct spans 104
        /// bytes.
        /// </summary>
        public nint Memory;
        public int Flags;
        /// <summary>
        /// After a successful GstBufferMap, Data points at the mapped bytes and Size holds how many
        /// of them may be read.
        /// </summary>
        public nint Data;
        public nuint Size;
        public nuint MaxSize;
        public nint UserData0;
        public nint UserData1;
        public nint UserData2;
        public nint UserData3;
        public nint Reserved0;
        public nint Reserved1;
        public nint Reserved2;
        public nint Reserved3;
    }
}
