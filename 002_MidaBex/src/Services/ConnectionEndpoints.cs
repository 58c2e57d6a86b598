using System.Text.Json;
using System.Text.Json.Nodes;
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Forwarding shim for backward compatibility. All callers should be migrated to
/// <see cref="ChannelEndpoints"/>.
/// </summary>
[Obsolete("Use ChannelEndpoints for compile-time release channel endpoints.")]
public static class ConnectionEndpoints
{
    /// <summary>
    /// Returns what ChannelEndpoints reports and passes remappedFrom through unchanged.
    /// </summary>
    public static bool EnsureProductionDefaults(DesktopSettings settings, out string remappedFrom)
    {
        return ChannelEndpoints.ApplyCompiledEndpoints(settings, out remappedFrom);
    }
}
