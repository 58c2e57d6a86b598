/*
 * Builds a map from chat emote name to image URL by querying Twitch Helix, BetterTTV, FrankerFaceZ
 * and 7TV for one channel, and caches the result for ten minutes. RefreshAsync swallows all
 * errors, and RefreshCoreAsync fetches each source in turn into a scratch dictionary, each inside
 * its own try, so one failing source does not stop the rest. Sources merge in the order Twitch,
 * BetterTTV, FrankerFaceZ, 7TV, and a later write replaces an earlier one for the same
 * case-insensitive name, so 7TV wins on conflicts. The shared _emotes dictionary is replaced only
 * when a refresh finishes uncancelled with at least one emote.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MidaBex.Services;

public sealed class EmoteService
{
    private readonly HttpClient _http;
    /// <summary>
    /// Live map exposed through Current. It is cleared and refilled in place, so Current keeps
    /// returning the same instance.
    /// </summary>
    private readonly Dictionary<string, string> _emotes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at MinValue so the first refresh always fetches.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public EmoteService(HttpClient http) => _http = http;

    /// <summary>
    /// Returns the mutable backing dictionary itself, which a later refresh rewrites.
    /// </summary>
    public IReadOnlyDictionary<string, string> Current => _emotes;

    public async Task RefreshAsync(string? twitchLogin, string? twitchClientId, string? twitchAccessToken, CancellationToken ct)
    {
        try
        {
            // Every exception, cancellation included, is discarded, so callers get a completed
            // task and keep the previous emotes.
            await RefreshCoreAsync(twitchLogin, twitchClientId, twitchAccessToken, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task RefreshCoreAsync(string? twitchLogin, string? twitchClientId, string? twitchAccessToken, CancellationToken ct)
    {
        // Normalises the login: " @Streamer" becomes "streamer". Trimming happens before the @ is
        // removed.
        var login = (twitchLogin ?? "").Trim().ToLowerInvariant().TrimStart('@');
        if (string.IsNullOrWhiteSpace(login)) return;
        // Skips the work while the cache is unexpired and non-empty, while an empty map always
        // refetches. The expiry is held once for the service, not per login.
        if (_expiresAt > DateTimeOffset.UtcNow && _emotes.Count > 0) return;

        var token = (twitchAccessToken ?? "").Trim();
        var clientId = (twitchClientId ?? "").Trim();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string? broadcasterId = null;
        // Twitch needs both credentials. Without them, broadcasterId stays null and BetterTTV is
        // queried by login instead.
        if (!string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(clientId))
        {
            try
            {
                broadcasterId = await TwitchUserIdByLoginAsync(login, clientId, token, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(broadcasterId))
                {
                    // Runs only when the user lookup found an id, because channel emotes are
                    // requested by broadcaster id.
                    await MergeTwitchEmotesAsync(map, broadcasterId, clientId, token, ct).ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }

        try
        {
            await MergeBttvAsync(map, login, broadcasterId, ct).ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            await MergeFfzAsync(map, login, ct).ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            // Merged last, so a 7TV emote replaces any earlier entry with the same name.
            await Merge7TvAsync(map, login, ct).ConfigureAwait(false);
        }
        catch
        {
        }

        var sanitized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map)
        {
            if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
            // Keys are trimmed here, so names that differ only by surrounding whitespace collapse
            // into one entry.
            sanitized[kv.Key.Trim()] = kv.Value.Trim();
        }

        // The map is replaced only after all fetches finish. A cancelled refresh, or one where
        // every source failed, leaves the previous emotes in place.
        if (ct.IsCancellationRequested || sanitized.Count == 0)
            return;
        // Cleared and refilled in place, not swapped, which keeps the Current reference stable.
        _emotes.Clear();
        foreach (var kv in sanitized)
            _emotes[kv.Key] = kv.Value;

        // Ten-minute lifetime, checked at the top of this method on the next refresh.
        _expiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
    }

    private async Task<string?> TwitchUserIdByLoginAsync(string login, string clientId, string accessToken, CancellationToken ct)
    {
        // Resolves the user id for a login. A non-success status, a read or parse failure, an
        // empty data array or a missing id all yield null.
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.twitch.tv/helix/users?login=" + Uri.EscapeDataString(login));
        req.Headers.TryAddWithoutValidation("Client-Id", clientId);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return null;
        string body;
        try { body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { return null; }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // When data is absent or not an array, default gives an Undefined element, which the
            // next check turns into null.
            var data = doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array ? d : default;
            if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() < 1) return null;
            var first = data[0];
            var userId = first.TryGetProperty("id", out var id) ? id.GetString() : null;
            return string.IsNullOrWhiteSpace(userId) ? null : userId;
        }
        catch
        {
            return null;
        }
    }

    private async Task MergeTwitchEmotesAsync(
        Dictionary<string, string> map,
        string broadcasterId,
        string clientId,
        string accessToken,
        CancellationToken ct)
    {
        // Global emotes are fetched before channel emotes, so a channel emote with the same name
        // as a global one overwrites it.
        var urls = new[]
        {
            "https://api.twitch.tv/helix/chat/emotes/global",
            "https://api.twitch.tv/helix/chat/emotes?broadcaster_id=" + Uri.EscapeDataString(broadcasterId),
        };
        foreach (var url in urls)
        {
            // Each URL has its own try, so a failed global request still lets the channel request
            // run.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Client-Id", clientId);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                if (!doc.RootElement.TryGetProperty("data", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
                foreach (var e in arr.EnumerateArray())
                {
                    var name = e.TryGetProperty("name", out var n) ? n.GetString() : null;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Entries without a usable image URL are skipped instead of being stored
                    // empty.
                    var imgUrl = PickTwitchEmoteImageUrl(e);
                    if (!string.IsNullOrWhiteSpace(imgUrl))
                        map[name] = imgUrl;
                }
            }
            catch
            {
            }
        }
    }

    private static string? PickTwitchEmoteImageUrl(JsonElement e)
    {
        // Prefers the largest listed size, url_4x, then url_2x, then url_1x, ignoring blank
        // values.
        if (e.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Object)
        {
            var u4 = images.TryGetProperty("url_4x", out var a) ? a.GetString() : null;
            var u2 = images.TryGetProperty("url_2x", out var b) ? b.GetString() : null;
            var u1 = images.TryGetProperty("url_1x", out var c) ? c.GetString() : null;
            var pick = !string.IsNullOrWhiteSpace(u4) ? u4 : (!string.IsNullOrWhiteSpace(u2) ? u2 : u1);
            if (!string.IsNullOrWhiteSpace(pick)) return pick;
        }

        // Fallback for entries that carry a URL template instead of images. The id may be a JSON
        // string or a number.
        var id = GetJsonStringOrNumber(e, "id");
        var template = e.TryGetProperty("template", out var td) ? td.GetString() : null;
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(template)) return null;
        // Fills the template for a static, light, scale 2.0 image: for id 25,
        // "{{id}}/{{format}}/{{theme_mode}}/{{scale}}" becomes "25/static/light/2.0". Placeholders
        // not named here stay unchanged.
        return template
            .Replace("{{id}}", id, StringComparison.Ordinal)
            .Replace("{{format}}", "static", StringComparison.Ordinal)
            .Replace("{{theme_mode}}", "light", StringComparison.Ordinal)
            .Replace("{{scale}}", "2.0", StringComparison.Ordinal);
    }

    private async Task MergeBttvAsync(Dictionary<string, string> map, string login, string? broadcasterId, CancellationToken ct)
    {
        // Uses the Twitch user id when known, otherwise the login.
        var userUrl = !string.IsNullOrWhiteSpace(broadcasterId)
            ? ("https://api.betterttv.net/3/cached/users/twitch/" + Uri.EscapeDataString(broadcasterId))
            : ("https://api.betterttv.net/3/cached/users/twitch/" + Uri.EscapeDataString(login));
        // A non-success user response is skipped, but an exception from this request leaves the
        // method, so the global list is then not fetched.
        using (var res = await _http.GetAsync(userUrl, ct).ConfigureAwait(false))
        {
            if (res.IsSuccessStatusCode)
            {
                try
                {
                    using var json = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    MergeBttvUserJson(json.RootElement, map);
                }
                catch
                {
                }
            }
        }

        // Global BetterTTV emotes merge after channel ones, so they replace a channel emote with
        // the same code.
        using var globalRes = await _http.GetAsync("https://api.betterttv.net/3/cached/emotes/global", ct).ConfigureAwait(false);
        if (!globalRes.IsSuccessStatusCode) return;
        try
        {
            using var json = JsonDocument.Parse(await globalRes.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (json.RootElement.ValueKind != JsonValueKind.Array) return;
            foreach (var e in json.RootElement.EnumerateArray())
            {
                var code = e.TryGetProperty("code", out var c1) ? c1.GetString() : null;
                var id = e.TryGetProperty("id", out var i1) ? i1.GetString() : null;
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(id)) continue;
                // The image URL is built from the emote id at the 2x size, not read from the
                // response.
                map[code] = $"https://cdn.betterttv.net/emote/{id}/2x";
            }
        }
        catch
        {
        }
    }

    private async Task MergeFfzAsync(Dictionary<string, string> map, string login, CancellationToken ct)
    {
        using var res = await _http.GetAsync("https://api.frankerfacez.com/v1/room/" + Uri.EscapeDataString(login), ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return;
        string raw;
        try { raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { return; }
        try
        {
            using var json = JsonDocument.Parse(raw);
            // Every set under sets is merged. A response without a sets object adds nothing.
            if (!json.RootElement.TryGetProperty("sets", out var sets) || sets.ValueKind != JsonValueKind.Object) return;
            foreach (var set in sets.EnumerateObject())
            {
                if (!set.Value.TryGetProperty("emoticons", out var emoteArr) || emoteArr.ValueKind != JsonValueKind.Array) continue;
                foreach (var e in emoteArr.EnumerateArray())
                {
                    var name = e.TryGetProperty("name", out var n) ? n.GetString() : null;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!e.TryGetProperty("urls", out var urls) || urls.ValueKind != JsonValueKind.Object) continue;
                    var u2 = urls.TryGetProperty("2", out var u2e) ? u2e.GetString() : null;
                    var u1 = urls.TryGetProperty("1", out var u1e) ? u1e.GetString() : null;
                    // Prefers the size keyed "2" over "1".
                    var pick = !string.IsNullOrWhiteSpace(u2) ? u2 : u1;
                    if (string.IsNullOrWhiteSpace(pick)) continue;
                    if (!pick.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        pick = "https:" + pick;
                    map[name] = pick;
                }
            }
        }
        catch
        {
        }
    }

    private async Task Merge7TvAsync(Dictionary<string, string> map, string login, CancellationToken ct)
    {
        // The global request has its own try, so its failure does not stop the channel lookup
        // below.
        try
        {
            using var resG = await _http.GetAsync("https://7tv.io/v3/emote-sets/global", ct).ConfigureAwait(false);
            if (resG.IsSuccessStatusCode)
            {
                using (var global = JsonDocument.Parse(await resG.Content.ReadAsStringAsync(ct).ConfigureAwait(false)))
                {
                    if (global.RootElement.TryGetProperty("emotes", out var gEmotes)
                        && gEmotes.ValueKind == JsonValueKind.Array)
                        Merge7TvEmoteArrayIntoMap(gEmotes, map);
                }
            }
        }
        catch
        {
        }

        using var res = await _http.GetAsync("https://7tv.io/v3/users/twitch/" + Uri.EscapeDataString(login), ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return;
        string raw;
        try { raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { return; }
        try
        {
            using var json = JsonDocument.Parse(raw);
            var root = json.RootElement;
            // A body whose status is "Not Found" is treated as having no channel emotes, and the
            // map is left as it is.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("status", out var stEl)
                && stEl.ValueKind == JsonValueKind.String
                && string.Equals(stEl.GetString(), "Not Found", StringComparison.OrdinalIgnoreCase))
                return;
            if (!root.TryGetProperty("emote_set", out var emoteSet) || emoteSet.ValueKind != JsonValueKind.Object) return;
            if (!emoteSet.TryGetProperty("emotes", out var emotes) || emotes.ValueKind != JsonValueKind.Array) return;
            // Channel emotes merge after the global set and override it on shared names.
            Merge7TvEmoteArrayIntoMap(emotes, map);
        }
        catch
        {
        }
    }

    private static void Merge7TvEmoteArrayIntoMap(JsonElement emotesArray, Dictionary<string, string> map)
    {
        foreach (var e in emotesArray.EnumerateArray())
        {
            var name = e.TryGetProperty("name", out var n) ? n.GetString() : null;
            if (!e.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) continue;
            if (!data.TryGetProperty("host", out var host) || host.ValueKind != JsonValueKind.Object) continue;
            var hostUrl = host.TryGetProperty("url", out var hu) ? hu.GetString() : null;
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(hostUrl)
                || !host.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                continue;

            // Chooses the first file whose name contains "2x", otherwise the first named file.
            // Files "1x.webp", "2x.webp" give "2x.webp", and "1x.avif", "3x.avif" give "1x.avif".
            string? best = null;
            foreach (var f in files.EnumerateArray())
            {
                var filename = f.TryGetProperty("name", out var fn) ? fn.GetString() : null;
                if (string.IsNullOrWhiteSpace(filename)) continue;
                if (filename.Contains("2x", StringComparison.OrdinalIgnoreCase))
                {
                    best = filename;
                    break;
                }
                best ??= filename;
            }
            if (string.IsNullOrWhiteSpace(best)) continue;
            var baseUrl = hostUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? hostUrl : "https:" + hostUrl;
            map[name] = baseUrl + "/" + best;
        }
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 25 gives "25". Other kinds and a missing
    /// property give null.
    /// </summary>
    private static string? GetJsonStringOrNumber(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.String) return v.GetString();
        if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
        return null;
    }

    /// <summary>
    /// Reads channelEmotes, then sharedEmotes, so a shared emote replaces a channel emote with the
    /// same code. A missing or non-array list adds nothing.
    /// </summary>
    internal static void MergeBttvUserJson(JsonElement root, Dictionary<string, string> outMap)
    {
        void AddList(JsonElement arr)
        {
            if (arr.ValueKind != JsonValueKind.Array) return;
            foreach (var e in arr.EnumerateArray())
            {
                var code = e.TryGetProperty("code", out var c2) ? c2.GetString() : null;
                var id = e.TryGetProperty("id", out var i2) ? i2.GetString() : null;
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(id)) continue;
                outMap[code] = $"https://cdn.betterttv.net/emote/{id}/2x";
            }
        }

        if (root.TryGetProperty("channelEmotes", out var ce)) AddList(ce);
        if (root.TryGetProperty("sharedEmotes", out var se)) AddList(se);
    }
}
