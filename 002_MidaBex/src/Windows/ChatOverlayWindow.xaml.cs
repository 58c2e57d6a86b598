using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MidaBex.Models;

namespace MidaBex.Windows;

public partial class ChatOverlayWindow : OverlayFrameWindow
{
    /// <summary>
    /// Once a new line takes the panel past this count, the oldest lines are removed.
    /// </summary>
    private const int MaxMessages = 50;
    /// <summary>
    /// ARGB hex: alpha B3 is 179/255, about 70% opacity.
    /// </summary>
    private const string Backdrop = "#B30A1324";

    private IReadOnlyDictionary<string, string> _emotes = new Dictionary<string, string>();
    /// <summary>One decoded image per URL, so a repeated emote is fetched once.</summary>
    private readonly Dictionary<string, BitmapImage> _images = new(StringComparer.Ordinal);

    public Action<string>? UiDiagnosticLog { get; set; }

    public ChatOverlayWindow()
    {
        InitializeComponent();
    }

    public override void SetMode(bool edit, bool transparent)
    {
        base.SetMode(edit, transparent);
        TextOverlayChrome.ApplyFrame(Frame, edit, transparent, Backdrop);
    }

    /// <summary>Copied, because the emote service refills its live map during a refresh.</summary>
    public void SetEmotes(IReadOnlyDictionary<string, string> emotes)
    {
        // The lookup ignores case, so "kappa" finds a "Kappa" entry; keys that differ only by case
        // make this constructor throw.
        _emotes = new Dictionary<string, string>(emotes, StringComparer.OrdinalIgnoreCase);
    }

    public void SetStatus(string status) => StatusText.Text = status;

    public void SetChatStyle(string family, string color, double size)
    {
        TextOverlayChrome.ApplyText(MessagesFrame, family, color, size);
    }

    public void AddMessage(ChatMessagePayload message)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        var user = new Run(message.User + ": ") { FontWeight = FontWeights.Bold };
        if (TextOverlayChrome.TryBrush(message.UserColor) is { } userBrush)
        {
            user.Foreground = userBrush;
        }

        line.Inlines.Add(user);
        AddBody(line.Inlines, message.Message, message.IrcEmotesTag, message.IrcEmotesIndexOffset);
        MessagesPanel.Children.Add(line);
        while (MessagesPanel.Children.Count > MaxMessages)
        {
            MessagesPanel.Children.RemoveAt(0);
        }
    }

    /// <summary>
    /// IRC emote ranges ("id:start-end,start-end/id2:...") count Unicode code points of the text
    /// Twitch sent; the client may have put a prefix of <paramref name="offset"/> characters in
    /// front of it. The rest of the text is matched word by word against the emote map.
    /// </summary>
    private void AddBody(InlineCollection inlines, string text, string? emotesTag, int offset)
    {
        // One entry per rune, so indices match code-point ranges. In "😀 Kappa" the emoji is two
        // UTF-16 chars but one entry, so Kappa starts at 2.
        var points = new List<string>();
        foreach (var rune in text.EnumerateRunes())
        {
            points.Add(rune.ToString());
        }

        var ranges = new List<(int Start, int End, string Id)>();
        // A null or empty tag gives no ranges, and all text goes through word matching.
        foreach (var emote in (emotesTag ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = emote.IndexOf(':');
            // Entries with no colon or an empty id are skipped.
            if (colon <= 0)
            {
                continue;
            }

            foreach (var range in emote[(colon + 1)..].Split(','))
            {
                var dash = range.IndexOf('-');
                // NumberStyles.None rejects signs and whitespace, so malformed or negative ranges
                // drop out.
                if (dash > 0
                    && int.TryParse(range[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out var start)
                    && int.TryParse(range[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var end))
                {
                    // Ends are inclusive: tag "25:0-4" with offset 3 becomes 3..7.
                    ranges.Add((start + offset, end + offset, emote[..colon]));
                }
            }
        }

        var pos = 0;
        // The tag groups ranges by emote id, not by position, so they are sorted before the text
        // is walked.
        foreach (var (start, end, id) in ranges.OrderBy(r => r.Start))
        {
            // Overlapping or out-of-range entries are skipped rather than cutting the text wrongly.
            if (start < pos || end < start || end >= points.Count)
            {
                continue;
            }

            AddWords(inlines, string.Concat(points.Skip(pos).Take(start - pos)));
            // The inclusive end gives a length of end - start + 1, so 0-4 takes five code points.
            AddEmote(inlines, $"https://static-cdn.jtvnw.net/emoticons/v2/{id}/static/light/2.0", string.Concat(points.Skip(start).Take(end - start + 1)));
            pos = end + 1;
        }

        AddWords(inlines, string.Concat(points.Skip(pos)));
    }

    private void AddWords(InlineCollection inlines, string text)
    {
        var pending = new StringBuilder();
        // Runs of spaces become empty words, which are appended again so the spacing is kept.
        var words = text.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            if (i > 0)
            {
                pending.Append(' ');
            }

            if (words[i].Length > 0 && _emotes.TryGetValue(words[i], out var url))
            {
                // The run flushed before the emote may be empty when the emote is the first word.
                inlines.Add(new Run(pending.ToString()));
                pending.Clear();
                AddEmote(inlines, url, words[i]);
            }
            else
            {
                pending.Append(words[i]);
            }
        }

        if (pending.Length > 0)
        {
            inlines.Add(new Run(pending.ToString()));
        }
    }

    private void AddEmote(InlineCollection inlines, string url, string code)
    {
        // Only bitmaps that construct are cached. If the constructor throws, the code is shown as
        // text and the URL is tried again next time.
        if (!_images.TryGetValue(url, out var bitmap))
        {
            try
            {
                bitmap = new BitmapImage(new Uri(url));
            }
            catch (Exception ex)
            {
                UiDiagnosticLog?.Invoke($"CHAT_EMOTE_FAILED code={code} url={url} error={ex.Message}");
                inlines.Add(new Run(code));
                return;
            }

            // Handlers are attached once per cached URL, so a failing URL logs once, not once per
            // message.
            EventHandler<ExceptionEventArgs> failed = (_, e) => UiDiagnosticLog?.Invoke($"CHAT_EMOTE_FAILED code={code} url={url} error={e.ErrorException?.Message}");
            bitmap.DownloadFailed += failed;
            bitmap.DecodeFailed += failed;
            _images[url] = bitmap;
        }

        // A 16px chat font gives 22.4px tall emotes, up to 67.2px wide.
        var size = (double)MessagesFrame.GetValue(TextElement.FontSizeProperty) * 1.4;
        var image = new Image { Source = bitmap, Height = size, MaxWidth = size * 3, Stretch = Stretch.Uniform };
        inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
    }
}
