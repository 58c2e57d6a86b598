/*
 * Serves one HTTP/1.1 exchange per connection on a loopback TCP port and hands each parsed request
 * to StreamDeckBridgeRouter. StartAsync binds the first free port in a short range and writes a
 * discovery file with the channel, port and process id. It then starts a background accept loop;
 * each connection is handled on its own task, read once, answered with the router's JSON and
 * closed. Requests are parsed by hand with fixed size limits for headers and body. DisposeAsync
 * cancels the shared token, stops the listener, waits for the accept loop and removes the
 * discovery file.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MidaBex.Services.StreamDeckBridge;

/// <summary>
/// Loopback HTTP host for the optional Stream Deck plugin bridge.
/// </summary>
public sealed class StreamDeckLoopbackHttpServer : IAsyncDisposable
{
    private readonly StreamDeckBridgeRouter _router;
    private readonly string _appDataDir;
    private readonly Action<string>? _log;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <summary>
    /// The port actually bound, set by StartAsync; it may be higher than the preferred port.
    /// </summary>
    public int Port { get; private set; }

    public StreamDeckLoopbackHttpServer(
        StreamDeckBridgeRouter router,
        string appDataDir,
        Action<string>? log = null)
    {
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _appDataDir = appDataDir ?? throw new ArgumentNullException(nameof(appDataDir));
        _log = log;
    }

    public async Task StartAsync(int preferredPort, CancellationToken cancellationToken = default)
    {
        Exception? lastError = null;
        // Tries preferredPort and the next nine ports. For example, if 40000 and 40001 are taken,
        // the listener binds 40002 and Port becomes 40002. Only a SocketException moves on to the
        // next port.
        for (var delta = 0; delta < 10; delta++)
        {
            var port = preferredPort + delta;
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start(backlog: 16);
                _listener = listener;
                Port = port;
                lastError = null;
            }
            catch (SocketException ex)
            {
                lastError = ex;
                continue;
            }

            break;
        }

        // Reached with no listener only when all ten binds failed; the last socket error becomes
        // the inner exception.
        if (_listener is null)
        {
            throw new InvalidOperationException("Could not bind Stream Deck loopback bridge.", lastError);
        }

        // Written only after a successful bind, so the file holds the bound Port. The token is
        // linked, so cancelling the caller's token also stops the loop.
        WriteDiscovery();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Accept errors other than cancellation pause for 50 ms and retry. If cancellation
                // arrives during that pause, Task.Delay throws and the loop ends faulted, which
                // DisposeAsync swallows.
                await Task.Delay(50, ct).ConfigureAwait(false);
                continue;
            }

            // Each client is handled on its own fire-and-forget task, so a slow client does not
            // delay accepting the next one.
            _ = Task.Run(() => HandleClientAsync(client, ct), ct);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                // A peer whose address is not loopback is closed without any response.
                if (client.Client.RemoteEndPoint is IPEndPoint remoteEndPoint &&
                    !IPAddress.IsLoopback(remoteEndPoint.Address))
                {
                    return;
                }

                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                using var stream = client.GetStream();
                var req = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
                StreamDeckBridgeHttpResponse res;
                if (req is null)
                {
                    res = StreamDeckBridgeHttpResponse.Error(400, "MALFORMED_REQUEST", "Could not parse HTTP request.");
                }
                else
                {
                    res = await _router.HandleAsync(req).ConfigureAwait(false);
                    // Logs only whether Origin, Host and Authorization were present, never their
                    // values.
                    _log?.Invoke(
                        $"STREAMDECK_BRIDGE_HTTP method={req.Method} path={req.Path} status={res.Status} " +
                        $"origin_present={!string.IsNullOrEmpty(req.Origin)} host_present={!string.IsNullOrEmpty(req.Host)} " +
                        $"auth_present={!string.IsNullOrEmpty(req.Authorization)}");
                }

                await WriteResponseAsync(stream, res, ct).ConfigureAwait(false);
            }
            catch
            {
                // Ignore malformed local clients.
            }
        }
    }

    private static async Task<StreamDeckBridgeHttpRequest?> ReadRequestAsync(
        NetworkStream stream,
        CancellationToken ct)
    {
        // Holds the headers plus part of the body. Reading stops at the blank line that ends the
        // headers, at end of stream, or when the buffer is full. A header block that does not fit
        // yields null and a 400.
        var buffer = new byte[16384 + 2048];
        var filled = 0;
        int headerEnd = -1;

        while (filled < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(filled, buffer.Length - filled), ct)
                .ConfigureAwait(false);
            if (n <= 0)
            {
                break;
            }

            filled += n;
            headerEnd = IndexOfHeaderEnd(buffer, filled);
            if (headerEnd >= 0)
            {
                break;
            }
        }

        if (headerEnd < 0)
        {
            return null;
        }

        // Headers are decoded as ASCII and split on CRLF. The request line needs at least a method
        // and a path; any version token is ignored.
        var headerText = Encoding.ASCII.GetString(buffer, 0, headerEnd);
        var lines = headerText.Split("\r\n", StringSplitOptions.None);
        if (lines.Length == 0)
        {
            return null;
        }

        var requestLine = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (requestLine.Length < 2)
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 1; index < lines.Length; index++)
        {
            var line = lines[index];
            // Lines with no colon, or starting with one, are skipped. Header names match
            // case-insensitively, and a repeated header keeps its last value.
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            headers[name] = value;
        }

        // A missing or non-numeric Content-Length means no body.
        var contentLength = 0;
        if (headers.TryGetValue("Content-Length", out var contentLengthRaw) &&
            int.TryParse(contentLengthRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLength))
        {
            contentLength = parsedLength;
        }

        // A body over 16384 bytes is not read. Only the method, the path and the declared size are
        // passed on, without the Authorization, Origin or Host headers.
        if (contentLength > 16384)
        {
            return new StreamDeckBridgeHttpRequest
            {
                Method = requestLine[0],
                Path = requestLine[1],
                BodyByteCount = contentLength
            };
        }

        // Body bytes that arrived with the headers start four bytes past headerEnd, after the
        // CRLFCRLF. For example, headerEnd 100 and 150 bytes filled give 46 bytes already read;
        // with Content-Length 80, 34 more are read from the stream.
        var bodyStart = headerEnd + 4;
        var already = Math.Max(0, filled - bodyStart);
        var bodyBytes = new byte[contentLength];
        if (already > 0)
        {
            Buffer.BlockCopy(buffer, bodyStart, bodyBytes, 0, Math.Min(already, contentLength));
        }

        var copied = Math.Min(already, contentLength);
        // If the stream ends early, the body is shorter than declared: Body decodes only the
        // copied bytes, while BodyByteCount keeps the declared length.
        while (copied < contentLength)
        {
            var n = await stream.ReadAsync(bodyBytes.AsMemory(copied, contentLength - copied), ct)
                .ConfigureAwait(false);
            if (n <= 0)
            {
                break;
            }

            copied += n;
        }

        headers.TryGetValue("Authorization", out var authorization);
        headers.TryGetValue("Origin", out var origin);
        headers.TryGetValue("Host", out var host);

        return new StreamDeckBridgeHttpRequest
        {
            Method = requestLine[0],
            Path = requestLine[1],
            Authorization = authorization,
            Origin = origin,
            Host = host,
            Body = contentLength == 0 ? "" : Encoding.UTF8.GetString(bodyBytes, 0, copied),
            BodyByteCount = contentLength
        };
    }

    private static int IndexOfHeaderEnd(byte[] buffer, int length)
    {
        // Rescans from the start on each call and returns the index of the first byte of CRLFCRLF,
        // or -1.
        for (var index = 0; index + 3 < length; index++)
        {
            if (buffer[index] == '\r' &&
                buffer[index + 1] == '\n' &&
                buffer[index + 2] == '\r' &&
                buffer[index + 3] == '\n')
            {
                return index;
            }
        }

        return -1;
    }

    private static async Task WriteResponseAsync(
        NetworkStream stream,
        StreamDeckBridgeHttpResponse res,
        CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(res.Json);
        // Every response closes the connection and gives Content-Length as the UTF-8 byte count,
        // so a client can read exactly one complete reply.
        var header =
            $"HTTP/1.1 {res.Status} {Reason(res.Status)}\r\n" +
            "Content-Type: application/json; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\n" +
            "Access-Control-Allow-Origin: \r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Statuses outside this list get the reason phrase Error, but the numeric status is still
    /// sent.
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        409 => "Conflict",
        413 => "Payload Too Large",
        429 => "Too Many Requests",
        _ => "Error"
    };

    private void WriteDiscovery()
    {
        Directory.CreateDirectory(_appDataDir);
        var file = new StreamDeckBridgeDiscoveryFile
        {
            Channel = StreamDeckBridgeContract.ChannelName,
            Port = Port,
            Pid = Environment.ProcessId
        };
        var json = JsonSerializer.Serialize(file, StreamDeckBridgeJson.Options);
        File.WriteAllText(StreamDeckBridgeContract.DiscoveryPath(_appDataDir), json);
    }

    private void DeleteDiscovery()
    {
        try
        {
            var path = StreamDeckBridgeContract.DiscoveryPath(_appDataDir);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Shutdown order: cancel the token, stop the listener to end a pending accept, wait
            // for the loop, then delete the discovery file and dispose the token source. Each step
            // ignores its own failures so the later steps still run.
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _listener?.Stop();
        }
        catch
        {
        }

        if (_acceptLoop is not null)
        {
            try
            {
                await _acceptLoop.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        DeleteDiscovery();
        _cts?.Dispose();
    }
}
