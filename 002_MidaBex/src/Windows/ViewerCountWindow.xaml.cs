using System.Globalization;
using System.Windows;
using MidaBex.Models;

namespace MidaBex.Windows;

public partial class ViewerCountWindow : OverlayFrameWindow
{
    public ViewerCountWindow()
    {
        InitializeComponent();
    }

    public void ApplyFromSettings(DesktopSettings settings)
    {
        TextOverlayChrome.ApplyText(Frame, settings.ViewerCountFontFamily, settings.ViewerCountFontColor, settings.ViewerCountFontSize);
        TextOverlayChrome.ApplyFrame(Frame, EditMode, settings.ViewerCountTransparent, settings.ViewerCountBackgroundColor);
    }

    public void SetMode(bool edit, bool transparent, DesktopSettings settings)
    {
        SetMode(edit, transparent);
        TextOverlayChrome.ApplyFrame(Frame, edit, transparent, settings.ViewerCountBackgroundColor);
    }

    public void SetViewerCount(int count) => CountText.Text = count.ToString("N0", CultureInfo.CurrentCulture);
}
