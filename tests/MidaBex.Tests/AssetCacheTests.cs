using System.Net;
using MidaBex.Services;
using MidaBex.Services.Media;

namespace MidaBex.Tests;

public sealed class AssetCacheTests : IDisposable
{
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "assetcache-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _listener = new();
    private readonly List<string> _requests = new();
    private readonly string _host;
    private readonly AssetCache _cache;

    public AssetCacheTests()
    {
        var port = Loopback.FreePort();
        _host = $"http://127.0.0.1:{port}";
        Loopback.Start(_listener, port);
        _ = ServeAsync();
        _cache = new AssetCache(_dir, new DiagnosticFileLogger(_dir));
    }

    // Serves /uploads/a.png; any other path is a 404.
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            lock (_requests) _requests.Add(ctx.Request.Url!.AbsolutePath);
            if (ctx.Request.Url!.AbsolutePath == "/uploads/a.png")
                await ctx.Response.OutputStream.WriteAsync(Png);
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    private static byte[] ReadFileUri(string? uri)
    {
        Assert.NotNull(uri);
        Assert.StartsWith("file://", uri);
        // The players open the cached file through LocalMediaPath, so the URI must resolve there.
        Assert.True(LocalMediaPath.TryResolveExistingFile(uri, out var path));
        return File.ReadAllBytes(path);
    }

    [Fact]
    public async Task First_call_downloads_and_second_is_served_from_cache_without_request()
    {
        var first = await _cache.ResolveAsync(_host + "/uploads/a.png", "https://unused.example");
        Assert.Equal(Png, ReadFileUri(first));
        Assert.EndsWith(".png", first);

        var second = await _cache.ResolveAsync(_host + "/uploads/a.png", "https://unused.example");
        Assert.Equal(first, second);
        Assert.Single(_requests);
    }

    [Fact]
    public async Task Relative_url_resolves_against_app_host()
    {
        var resolved = await _cache.ResolveAsync("/uploads/a.png", _host);

        Assert.Equal(Png, ReadFileUri(resolved));
        Assert.Equal(["/uploads/a.png"], _requests);
    }

    [Fact]
    public async Task Not_found_gives_null_and_caches_nothing()
    {
        Assert.Null(await _cache.ResolveAsync("/uploads/missing.png", _host));

        var cacheDir = Path.Combine(_dir, "asset-cache");
        Assert.Empty(Directory.Exists(cacheDir) ? Directory.GetFiles(cacheDir) : []);
        Assert.Contains("ASSET_DOWNLOAD_FAIL", File.ReadAllText(Path.Combine(_dir, "asset.log")));
    }

    public void Dispose()
    {
        _listener.Close();
        try { Directory.Delete(_dir, recursive: true); }
        catch { }
    }
}
