using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MidaBex.Services.Media;

namespace MidaBex.Services;

/// <summary>
/// Local copies of overlay, alert and sound assets: each URL is downloaded once into the app data
/// folder and later calls reuse the file without a request.
/// </summary>
public sealed class AssetCache
{
    private readonly string _cacheDir;
    private readonly DiagnosticFileLogger _log;
    private readonly HttpClient _http;

    public AssetCache(string appDataDir, DiagnosticFileLogger log)
    {
        // Same folder name as MediaIntelligencePaths.AssetCacheDirectory, which the media allowlist admits.
        _cacheDir = Path.Combine(appDataDir, "asset-cache");
        _log = log;
        _http = HttpRequestDiagnostics.CreateClient(log, "ASSET");
    }

    /// <summary>
    /// Returns the cached file as a file URI (the caller keeps only http, https and file results),
    /// or null when the URL cannot be made absolute or the download fails.
    /// </summary>
    public async Task<string?> ResolveAsync(string url, string appHost)
    {
        if (LocalMediaPath.TryResolveExistingFile(url, out var existing))
            return new Uri(existing).AbsoluteUri;

        if (!Uri.TryCreate(appHost.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var host)
            || !Uri.TryCreate(host, url.Trim(), out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _log.LogAsset(DiagnosticSeverity.Warn, $"ASSET_BAD_URL url={url} host={appHost}");
            return null;
        }

        // The extension is kept because the players pick a decoder from it.
        var ext = Path.GetExtension(uri.AbsolutePath);
        if (ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            ext = string.Empty;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).ToLowerInvariant();
        var target = Path.Combine(_cacheDir, hash + ext);
        if (File.Exists(target))
        {
            _log.LogAsset(DiagnosticSeverity.Info, $"ASSET_CACHE_HIT url={uri.AbsoluteUri} file={target}");
            return new Uri(target).AbsoluteUri;
        }

        // Written under a temporary name and moved into place, so a broken download never
        // counts as a cache hit.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            Directory.CreateDirectory(_cacheDir);
            using var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogAsset(DiagnosticSeverity.Warn, $"ASSET_DOWNLOAD_FAIL url={uri.AbsoluteUri} status={(int)resp.StatusCode}");
                return null;
            }

            await using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32768, useAsync: true))
            {
                await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
            }

            File.Move(temp, target, overwrite: true);
            _log.LogAsset(DiagnosticSeverity.Info, $"ASSET_DOWNLOAD_OK url={uri.AbsoluteUri} bytes={new FileInfo(target).Length} file={target}");
            return new Uri(target).AbsoluteUri;
        }
        catch (Exception ex)
        {
            _log.LogAsset(DiagnosticSeverity.Warn, $"ASSET_DOWNLOAD_FAIL url={uri.AbsoluteUri} error={ex.Message}");
            try { File.Delete(temp); }
            catch
            {
                // ignore
            }
            return null;
        }
    }
}
