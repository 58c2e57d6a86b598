using System.Net;
using System.Net.Sockets;

namespace MidaBex.Tests;

/// <summary>Free loopback ports for the peers the tests play.</summary>
internal static class Loopback
{
    /// <summary>HttpListener cannot bind port 0; a port the OS just handed out is free enough for a test.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Starts a listener on http://127.0.0.1:{port}/.</summary>
    public static void Start(HttpListener listener, int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
    }
}
