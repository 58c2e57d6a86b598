using System.Windows;
using MidaBex.Models;

namespace MidaBex.Windows;

public partial class LiveViewersWindow : Window
{
    private bool _edit;

    public event Action<Rect>? BoundsChanged;

    public LiveViewersWindow()
    {
        InitializeComponent();
        TextOverlayChrome.Attach(this, bounds => BoundsChanged?.Invoke(bounds));
    }

    public void ApplyFromSettings(DesktopSettings settings)
    {
        TextOverlayChrome.ApplyText(Frame, settings.LiveViewersFontFamily, settings.LiveViewersFontColor, settings.LiveViewersFontSize);
        TextOverlayChrome.ApplyFrame(Frame, _edit, settings.LiveViewersTransparent, settings.LiveViewersBackgroundColor);
    }

    public void SetMode(bool edit, bool transparent, DesktopSettings settings)
    {
        _edit = edit;
        TextOverlayChrome.SetMode(this, edit, transparent);
        TextOverlayChrome.ApplyFrame(Frame, edit, transparent, settings.LiveViewersBackgroundColor);
    }

    public void EnsureTopmost() => TextOverlayChrome.EnsureTopmost(this);

    public void SetViewers(IReadOnlyList<string> names)
    {
        HeaderText.Text = $"Live viewers ({names.Count})";
        NamesList.ItemsSource = names;
    }
}
