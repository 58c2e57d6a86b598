using System.Net;
using System.Security.Cryptography;
using System.Text;
using MidaBex.Services;

namespace MidaBex.Tests;

public sealed class DesktopUpdateOrchestratorTests : IDisposable
{
    private const string Installer = "https://127.0.0.1/api/public/desktop/installer";
    private readonly string _logDir = Directory.CreateTempSubdirectory("mbx-upd-log-").FullName;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_logDir, true);
    }

    private DesktopUpdateOrchestrator Orchestrator() => new(_http, new DiagnosticFileLogger(_logDir));

    [Fact]
    public async Task TryFetchManifest_ValidManifest_IsReturnedAndTheKeyStaysOutOfTheLog()
    {
        using var peer = new Peer(200, "{\"version\":\"1.02.06\",\"installer_url\":\"" + Installer + "\"," +
            "\"sha256\":\" ABCDEF \",\"channel\":\"production\",\"minimum_supported_version\":\"1.0.0\"," +
            "\"release_notes\":[\"Faster alerts\",7,\" \"]}");

        var manifest = await Orchestrator().TryFetchManifestAsync(peer.Url, CancellationToken.None, "key-4321");

        Assert.NotNull(manifest);
        Assert.Equal(("1.02.06", Installer, "abcdef", "1.0.0"),
            (manifest.Version, manifest.InstallerUrl, manifest.Sha256, manifest.MinimumSupportedVersion));
        Assert.Equal(new[] { "Faster alerts" }, manifest.ReleaseNotes);
        Assert.Equal("/api/public/desktop/update-manifest?auth_key=key-4321", peer.LastPath);
        Assert.DoesNotContain("key-4321", File.ReadAllText(Path.Combine(_logDir, "update.log")));
    }

    [Theory]
    [InlineData(500, "1.02.06", Installer, "ab", "production", "MANIFEST_HTTP 500")]
    [InlineData(200, "1.02.06", Installer, "", "production", "MANIFEST_INVALID")]
    [InlineData(200, "1.02.06", Installer, "ab", "beta", "MANIFEST_REJECT_CHANNEL")]
    [InlineData(200, "1.02.06-beta.1", Installer, "ab", "", "MANIFEST_REJECT_VERSION")]
    [InlineData(200, "1.02.06", "https://files.example/api/public/desktop/installer", "ab", "production", "MANIFEST_REJECT_URL")]
    [InlineData(200, "1.02.06", "http://127.0.0.1/api/public/desktop/installer", "ab", "production", "MANIFEST_REJECT_URL")]
    public async Task TryFetchManifest_RejectedManifest_IsNullAndLogged(
        int status, string version, string installer, string sha, string channel, string logged)
    {
        using var peer = new Peer(status, $"{{\"version\":\"{version}\",\"download_url\":\"{installer}\"," +
            $"\"sha256\":\"{sha}\",\"channel\":\"{channel}\"}}");

        var manifest = await Orchestrator().TryFetchManifestAsync(peer.Url, CancellationToken.None);

        Assert.Null(manifest);
        Assert.Contains(logged, File.ReadAllText(Path.Combine(_logDir, "update.log")));
    }

    [Fact]
    public async Task DownloadInstaller_ThenVerifySha256_MatchesOnlyTheServedBytes()
    {
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        using var peer = new Peer(200, bytes);
        var orchestrator = Orchestrator();
        var progress = new LastProgress();

        var path = await orchestrator.DownloadInstallerToTempAsync(peer.Url + "/installer", progress, CancellationToken.None, "k");
        try
        {
            Assert.Equal(bytes, File.ReadAllBytes(path!));
            Assert.Equal(1.0, progress.Value);
            Assert.Equal("/installer?auth_key=k", peer.LastPath);
            Assert.True(orchestrator.VerifySha256(path!, Convert.ToHexString(SHA256.HashData(bytes))));
            Assert.False(orchestrator.VerifySha256(path!, new string('0', 64)));
            Assert.Contains("VERIFY_SHA256 mismatch", File.ReadAllText(Path.Combine(_logDir, "issues.log")));
        }
        finally
        {
            File.Delete(path!);
        }
    }

    private sealed class LastProgress : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }

    /// <summary>Loopback HTTP peer that answers every request with one status and body.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Peer(int status, string body) : this(status, Encoding.UTF8.GetBytes(body))
        {
        }

        public Peer(int status, byte[] body)
        {
            var port = Loopback.FreePort();
            Url = "http://127.0.0.1:" + port;
            Loopback.Start(_listener, port);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { return; }
                    LastPath = ctx.Request.RawUrl;
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public string Url { get; }
        public string? LastPath { get; private set; }

        public void Dispose() => _listener.Close();
    }
}
