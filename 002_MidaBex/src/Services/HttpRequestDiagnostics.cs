using System.Diagnostics;
using System.Net.Http;

namespace MidaBex.Services;

/// <summary>
/// HttpClient whose every request is written to http.log: "METHOD URL status elapsed ms".
/// </summary>
public static class HttpRequestDiagnostics
{
    public static HttpClient CreateClient(DiagnosticFileLogger log, string channel = "REST", TimeSpan? timeout = null)
    {
        var client = new HttpClient(new LoggingHandler(log, channel) { InnerHandler = new HttpClientHandler() });
        if (timeout.HasValue)
            client.Timeout = timeout.Value;
        return client;
    }

    private sealed class LoggingHandler : DelegatingHandler
    {
        private readonly DiagnosticFileLogger _log;
        private readonly string _channel;

        public LoggingHandler(DiagnosticFileLogger log, string channel)
        {
            _log = log;
            _channel = channel;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The query is left out: it can carry codes or tokens.
            var url = request.RequestUri?.GetLeftPart(UriPartial.Path) ?? "(none)";
            var sw = Stopwatch.StartNew();
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                _log.LogHttp(
                    code >= 400 ? DiagnosticSeverity.Warn : DiagnosticSeverity.Info,
                    $"{_channel} {request.Method} {url} {code} {sw.ElapsedMilliseconds} ms");
                return response;
            }
            catch (Exception ex)
            {
                _log.LogHttp(DiagnosticSeverity.Warn, $"{_channel} {request.Method} {url} failed {sw.ElapsedMilliseconds} ms {ex.GetType().Name}");
                throw;
            }
        }
    }
}
