using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace MidaBex.Windows;

/// <summary>
/// Edit, click-through, topmost and bounds handling shared by the chat, viewer count and live
/// viewers overlays.
/// </summary>
internal static class TextOverlayChrome
{
    private static readonly Brush EditBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x4D, 0x9F, 0xFF)));

    /// <summary>
    /// Creates the handle at once so modes apply before the first Show. Bounds are reported only
    /// when a user move or resize ends, so the caller's own Left/Top/Width/Height writes never echo
    /// back half-applied.
    /// </summary>
    public static void Attach(Window window, Action<Rect> boundsChanged)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        HwndSource.FromHwnd(hwnd)?.AddHook((nint _, int msg, nint _, nint _, ref bool _) =>
        {
            if (msg == OverlayWindowNative.WmExitSizeMove)
            {
                boundsChanged(new Rect(window.Left, window.Top, window.Width, window.Height));
            }

            return 0;
        });
        window.MouseLeftButtonDown += (_, e) =>
        {
            // Only edit mode makes the window resizable, so that doubles as the drag switch.
            if (window.ResizeMode != ResizeMode.NoResize && e.ButtonState == MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        };
    }

    /// <summary>Edit mode takes the mouse even when click-through is asked for, or it could not be moved.</summary>
    public static void SetMode(Window window, bool edit, bool transparent)
    {
        window.ResizeMode = edit ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        OverlayWindowNative.SetClickThrough(window, transparent && !edit);
    }

    public static void EnsureTopmost(Window window)
    {
        if (window.IsVisible)
        {
            OverlayWindowNative.EnsureTopmost(window);
        }
    }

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
    /// A transparent overlay drops its background; edit mode keeps it and adds a border, since a
    /// fully transparent pixel does not take the mouse.
    /// </summary>
    public static void ApplyFrame(Border frame, bool edit, bool transparent, string background)
    {
        frame.Background = transparent && !edit ? Brushes.Transparent : TryBrush(background) ?? Brushes.Transparent;
        frame.BorderBrush = edit ? EditBorder : Brushes.Transparent;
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
