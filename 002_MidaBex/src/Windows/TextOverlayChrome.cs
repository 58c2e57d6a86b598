using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MidaBex.Windows;

/// <summary>
/// Text styling shared by the chat, viewer count and live viewers overlays; moving, click-through
/// and topmost come from OverlayFrameWindow.
/// </summary>
internal static class TextOverlayChrome
{
    /// <summary>Set on the frame so every text inside inherits them.</summary>
    public static void ApplyText(Border frame, string family, string color, double size)
    {
        frame.SetValue(TextElement.FontFamilyProperty, new FontFamily(string.IsNullOrWhiteSpace(family) ? "Segoe UI" : family));
        frame.SetValue(TextElement.FontSizeProperty, size);
        if (TryBrush(color) is { } brush)
        {
            frame.SetValue(TextElement.ForegroundProperty, brush);
        }
    }

    /// <summary>
    /// A transparent overlay drops its background, except in edit mode, where the window frame
    /// (OverlayFrameWindow) draws the edit border.
    /// </summary>
    public static void ApplyFrame(Border frame, bool edit, bool transparent, string background)
    {
        frame.Background = transparent && !edit ? Brushes.Transparent : TryBrush(background) ?? Brushes.Transparent;
    }

    public static Brush? TryBrush(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return null;
        }

        try
        {
            return ColorConverter.ConvertFromString(color) is Color c ? Freeze(new SolidColorBrush(c)) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
