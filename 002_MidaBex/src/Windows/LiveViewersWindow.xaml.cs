using System.Windows;
using MidaBex.Models;

namespace MidaBex.Windows;

public partial class LiveViewersWindow : OverlayFrameWindow
{
    public LiveViewersWindow()
    {
        InitializeComponent();
    }

    public void ApplyFromSettings(DesktopSettings settings)
    {
        TextOverlayChrome.ApplyText(Frame, settings.LiveViewersFontFamily, settings.LiveViewersFontColor, settings.LiveViewersFontSize);
        TextOverlayChrome.ApplyFrame(Frame, EditMode, settings.LiveViewersTransparent, settings.LiveViewersBackgroundColor);
    }

    public void SetMode(bool edit, bool transparent, DesktopSettings settings)
    {
        SetMode(edit, transparent);
        TextOverlayChrome.ApplyFrame(Frame, edit, transparent, settings.LiveViewersBackgroundColor);
    }

    public void SetViewers(IReadOnlyList<string> names)
    {
        HeaderText.Text = $"Live viewers ({names.Count})";
        NamesList.ItemsSource = names;
    }
}
