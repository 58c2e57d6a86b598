using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MidaBex.Models;
using MidaBex.Services;
using MidaBex.Services.Media;

namespace MidaBex.Windows;

public partial class VolumeWindow : Window
{
    private readonly DesktopSettings _settings;
    private readonly SettingsStore _settingsStore;
    /// <summary>Each row adds how it reads its two settings back into its controls.</summary>
    private Action? _reloadRows;
    /// <summary>True while the controls are filled from settings, so that is not saved back.</summary>
    private bool _loading;

    public VolumeWindow(DesktopSettings settings, SettingsStore settingsStore)
    {
        InitializeComponent();
        _settings = settings;
        _settingsStore = settingsStore;
        var s = settings;
        AddRow("Master", () => s.MasterVolumePercent, v => s.MasterVolumePercent = v, () => s.MasterVolumeMuted, m => s.MasterVolumeMuted = m);
        AddRow("Overlay", () => s.OverlayVolumePercent, v => s.OverlayVolumePercent = v, () => s.OverlayVolumeMuted, m => s.OverlayVolumeMuted = m);
        AddRow("Overlay audio only", () => s.OverlayAudioOnlyVolumePercent, v => s.OverlayAudioOnlyVolumePercent = v, () => s.OverlayAudioOnlyVolumeMuted, m => s.OverlayAudioOnlyVolumeMuted = m);
        AddRow("Alerts", () => s.AlertVolumePercent, v => s.AlertVolumePercent = v, () => s.AlertVolumeMuted, m => s.AlertVolumeMuted = m);
        AddRow("Clips", () => s.ClipVolumePercent, v => s.ClipVolumePercent = v, () => s.ClipVolumeMuted, m => s.ClipVolumeMuted = m);
        AddRow("Chaos wheel", () => s.ChaosWheelVolumePercent, v => s.ChaosWheelVolumePercent = v, () => s.ChaosWheelVolumeMuted, m => s.ChaosWheelVolumeMuted = m);
        ReloadFromSettings();
    }

    /// <summary>Called after the Stream Deck changed a volume in the same settings object.</summary>
    public void ReloadFromSettings()
    {
        _loading = true;
        try
        {
            _reloadRows?.Invoke();
        }
        finally
        {
            _loading = false;
        }
    }

    private void AddRow(string label, Func<int> get, Action<int> set, Func<bool> getMuted, Action<bool> setMuted)
    {
        var row = VolumeGrid.RowDefinitions.Count;
        VolumeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var margin = new Thickness(0, 0, 12, 8);
        var slider = new Slider { Minimum = 0, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = margin };
        var value = new TextBlock { Margin = margin };
        value.SetBinding(TextBlock.TextProperty, new Binding(nameof(Slider.Value)) { Source = slider, StringFormat = "0" });
        var mute = new CheckBox { Content = "Mute", Margin = new Thickness(0, 0, 0, 8) };
        Place(new TextBlock { Text = label, Margin = margin }, row, 0);
        Place(slider, row, 1);
        Place(value, row, 2);
        Place(mute, row, 3);

        slider.ValueChanged += (_, _) => Apply(() => set(MediaVolumePolicy.SanitizeVolumePercent((int)Math.Round(slider.Value))));
        mute.Checked += (_, _) => Apply(() => setMuted(true));
        mute.Unchecked += (_, _) => Apply(() => setMuted(false));
        _reloadRows += () =>
        {
            slider.Value = get();
            mute.IsChecked = getMuted();
        };
    }

    private void Place(FrameworkElement element, int row, int column)
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        VolumeGrid.Children.Add(element);
    }

    private void Apply(Action change)
    {
        if (_loading)
        {
            return;
        }

        change();
        // Applied at once so playing media follows the slider; saved so the change survives a restart.
        DesktopMediaPolicy.UpdateFromSettings(_settings);
        _settingsStore.Save(_settings);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
