using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Pure UI state for Connect/Disconnect actions.
/// </summary>
public static class ConnectionActionState
{
    /// <summary>
    /// Main window uses one toggle button whose label follows the connection state.
    /// </summary>
    public static string MainWindowButtonLabel(bool runtimeConnected) =>
        runtimeConnected ? "Disconnect" : "Connect";

    /// <summary>
    /// Settings shows two buttons; exactly one is enabled at a time.
    /// </summary>
    public static bool SettingsConnectEnabled(bool runtimeConnected) => !runtimeConnected;

    public static bool SettingsDisconnectEnabled(bool runtimeConnected) => runtimeConnected;

    /// <summary>Manual disconnect must not trigger background reconnect loop.</summary>
    public static bool ShouldAutoReconnect(bool userRequestedDisconnect) => !userRequestedDisconnect;
}
