using System.Globalization;
using System.Windows;
using MidaBex.Models;

namespace MidaBex.Windows;

public partial class ViewerCountWindow : Window
{
    private bool _edit;

    public event Action<Rect>? BoundsChanged;

    public ViewerCountWindow()
    {
        InitializeComponent();
        TextOverlayChrome.Attach(this, bounds => BoundsChanged?.Invoke(bounds));
    }

    public void ApplyFromSettings(DesktopSettings settings)
    {
        TextOverlayChrome.ApplyText(Frame, settings.ViewerCountFontFamily, settings.ViewerCountFontColor, settings.ViewerCountFontSize);
        TextOverlayChrome.ApplyFrame(Frame, _edit, settings.ViewerCountTransparent, settings.ViewerCountBackgroundColor);
    }

    public void SetMode(bool edit, bool transparent, DesktopSettings settings)
    {
        _edit = edit;
        TextOverlayChrome.SetMode(this, edit, transparent);
        TextOverlayChrome.ApplyFrame(Frame, edit, transparent, settings.ViewerCountBackgroundColor);
    }

    public void EnsureTopmost() => TextOverlayChrome.EnsureTopmost(this);

    public void SetViewerCount(int count) => CountText.Text = count.ToString("N0", CultureInfo.CurrentCulture);
}
