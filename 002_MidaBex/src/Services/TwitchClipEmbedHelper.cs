/*
 * Builds Twitch clip embed URLs and drives a WebView2 that hosts them. Each NormalizeEmbedUrl
 * variant calls one core routine that forces the autoplay and muted query flags and appends parent
 * hosts. Callers then run one of two paths. The audio path dismisses the content gate and then
 * unmutes. The visual path mutes the WebView, dismisses the gate and then mutes the media. Script
 * failures are swallowed, and the mute and unmute passes repeat because page media can appear
 * after load.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using MidaBex.Services.Media;

namespace MidaBex.Services;

public static class TwitchClipEmbedHelper
{
    /// <summary>
    /// Twitch embeds require parent parameters naming the hosting domain; each entry here is
    /// appended as its own parent= pair unless the URL already contains it.
    /// </summary>
    private static readonly string[] DefaultParents =
    {
        "localhost",
        "127.0.0.1",
        "app.overlay-host.example",
    };

    /// <summary>
    /// Looks for a known data-a-target selector first, then a button whose text contains Start
    /// Watching, then searches every open shadow root the same way. It runs once, then every 350 ms
    /// until a click succeeds or the counter passes 85, about 30 seconds, so the script returns
    /// true while polling goes on in the page.
    /// </summary>
    public const string DismissContentGateScript = """
        (function(){
          function clickGate(root){
            try {
              var quick = root.querySelector('[data-a-target="content-classification-gate-overlay-accept"]')
                || root.querySelector('button[data-a-target*="content-classification"]')
                || root.querySelector('button[data-a-target*="ContentGate"]');
              if (quick) { quick.click(); return true; }
              var btns = root.querySelectorAll('button');
              for (var i = 0; i < btns.length; i++) {
                var t = (btns[i].innerText || btns[i].textContent || '').replace(/\s+/g,' ').trim();
                if (t.indexOf('Start Watching') >= 0) { btns[i].click(); return true; }
              }
              var all = root.querySelectorAll('*');
              for (var j = 0; j < all.length; j++) {
                if (all[j].shadowRoot && clickGate(all[j].shadowRoot)) return true;
              }
            } catch (e) {}
            return false;
          }
          function tick(){ return clickGate(document); }
          tick();
          var n = 0;
          var id = setInterval(function(){
            if (tick() || ++n > 85) clearInterval(id);
          }, 350);
          return true;
        })()
        """;

    /// <summary>
    /// Only elements present at the moment of the call are muted, which is why callers repeat it.
    /// </summary>
    public const string MuteEmbeddedVideosScript = """
        (function(){
          try {
            document.querySelectorAll('video, audio').forEach(function(v){
              v.muted = true;
              if (typeof v.volume === 'number') v.volume = 0;
            });
          } catch (e) {}
          return true;
        })()
        """;

    public static string NormalizeEmbedUrl(string url) =>
        NormalizeEmbedUrlCore(url, silentVisual: false, wantAutoplay: true);

    /// <summary>
    /// New-clip preview: muted visual preview.
    /// </summary>
    public static string NormalizeEmbedUrlForSilentVisual(string url) =>
        NormalizeEmbedUrlCore(url, silentVisual: true, wantAutoplay: true);

    /// <summary>
    /// Library grid: embeds are requested without autoplay.
    /// </summary>
    public static string NormalizeEmbedUrlNoAutoplayPolicy(string url, bool silentVisual) =>
        NormalizeEmbedUrlCore(url, silentVisual, wantAutoplay: false);

    private static string NormalizeEmbedUrlCore(string url, bool silentVisual, bool wantAutoplay)
    {
        // Null becomes an empty string, blank input comes back unchanged, and no parents are added
        // in either case.
        if (string.IsNullOrWhiteSpace(url))
            return url ?? string.Empty;

        var silentFlag = silentVisual ? "true" : "false";
        var autoFlag = wantAutoplay ? "true" : "false";

        url = url.Trim();

        // Absolute URLs are edited through a parsed query collection, so existing autoplay and
        // muted values are overwritten instead of duplicated.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            var builder = new UriBuilder(u);
            var query = System.Web.HttpUtility.ParseQueryString(builder.Query ?? "");
            query["autoplay"] = autoFlag;
            query["muted"] = silentFlag;
            builder.Query = query.ToString();
            url = builder.Uri.ToString();
        }
        else
        {
            // Text edit for non-absolute input: a missing flag is appended with ? or & depending
            // on whether a query exists, and an existing value is replaced by the regex while its
            // separator is kept.
            if (!url.Contains("autoplay=", StringComparison.OrdinalIgnoreCase))
                url += (url.Contains('?', StringComparison.Ordinal) ? "&" : "?") + "autoplay=" + autoFlag;
            else
                url = Regex.Replace(url, @"([?&])autoplay=[^&]*", "$1autoplay=" + autoFlag, RegexOptions.IgnoreCase);

            if (!url.Contains("muted=", StringComparison.OrdinalIgnoreCase))
                url += (url.Contains('?', StringComparison.Ordinal) ? "&" : "?") + "muted=" + silentFlag;
            else
                url = Regex.Replace(url, @"([?&])muted=[^&]*", "$1muted=" + silentFlag, RegexOptions.IgnoreCase);
        }

        // Runs after the flags so the choice between ? and & sees their query, and normalizing the
        // same URL twice adds no duplicate parents.
        foreach (var parent in DefaultParents)
        {
            var needle = "parent=" + Uri.EscapeDataString(parent);
            if (!url.Contains(needle, StringComparison.OrdinalIgnoreCase))
                url += (url.Contains('?', StringComparison.Ordinal) ? "&" : "?") + needle;
        }

        return url;
    }

    public static string UnmuteEmbeddedVideosScript => BuildUnmuteEmbeddedVideosScript();

    /// <summary>
    /// The converted gain is spliced in as raw script text, so it must be a valid JavaScript
    /// number; only video elements are unmuted.
    /// </summary>
    public static string BuildUnmuteEmbeddedVideosScript(double effectiveGain = 1.0)
    {
        var vol = MediaEngineGain.ToHtmlMediaVolumeLiteral(effectiveGain);
        return
            "(function(){try{document.querySelectorAll('video').forEach(function(v){v.muted=false;if(typeof v.volume==='number')v.volume="
            + vol + ";});}catch(e){}return true;})()";
    }

    /// <summary>
    /// Runs the gate script once and returns before the gate is necessarily dismissed, because the
    /// script polls inside the page.
    /// </summary>
    public static async Task TryDismissContentGateAsync(CoreWebView2 core)
    {
        if (core == null)
            return;
        try
        {
            await core.ExecuteScriptAsync(DismissContentGateScript).ConfigureAwait(true);
        }
        catch
        {
            // ignored
        }
    }

    public static async Task TryUnmuteEmbeddedVideosAsync(CoreWebView2 core, double htmlVolume = 1.0)
    {
        if (core == null)
            return;
        var script = BuildUnmuteEmbeddedVideosScript(htmlVolume);
        // Six passes with a 400 ms wait after each take about 2.4 seconds and catch players that
        // create or re-mute video late. ConfigureAwait(true) keeps CoreWebView2 calls on the
        // captured context.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                await core.ExecuteScriptAsync(script).ConfigureAwait(true);
            }
            catch
            {
                // ignored
            }

            await Task.Delay(400).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Best-effort: repeats the mute pass a few times after load.
    /// </summary>
    public static async Task TryMuteEmbeddedVideosAsync(CoreWebView2 core)
    {
        if (core == null)
            return;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                await core.ExecuteScriptAsync(MuteEmbeddedVideosScript).ConfigureAwait(true);
            }
            catch
            {
                // ignored
            }

            await Task.Delay(400).ConfigureAwait(true);
        }
    }
    /// <summary>
    /// The null check runs synchronously and returns a completed task.
    /// </summary>
    public static Task RunClipEmbedAudioFixAsync(CoreWebView2 core, double htmlVolume = 1.0)
    {
        if (core == null)
            return Task.CompletedTask;
        return RunClipEmbedAudioFixCoreAsync(core, htmlVolume);
    }

    /// <summary>
    /// Starts the gate polling first, then runs the unmute passes while it continues.
    /// </summary>
    private static async Task RunClipEmbedAudioFixCoreAsync(CoreWebView2 core, double htmlVolume)
    {
        await TryDismissContentGateAsync(core).ConfigureAwait(true);
        await TryUnmuteEmbeddedVideosAsync(core, htmlVolume).ConfigureAwait(true);
    }

    /// <summary>
    /// Library preview: visual-only, with the WebView and its media muted.
    /// </summary>
    public static Task RunClipEmbedVisualMuteOnlyAsync(CoreWebView2 core)
    {
        if (core == null)
            return Task.CompletedTask;
        return RunClipEmbedVisualMuteOnlyCoreAsync(core);
    }

    private static async Task RunClipEmbedVisualMuteOnlyCoreAsync(CoreWebView2 core)
    {
        try
        {
            // Mutes the WebView's own audio output, separately from the element passes; if this
            // fails, those passes still run.
            core.IsMuted = true;
        }
        catch
        {
            // ignored
        }

        await TryDismissContentGateAsync(core).ConfigureAwait(true);
        await TryMuteEmbeddedVideosAsync(core).ConfigureAwait(true);
    }
}
