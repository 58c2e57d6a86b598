/*
 * Lets the user choose a chat font family, colour and size in a modal dialog, and exposes the
 * choices through the three Selected properties once Save closes it with a true DialogResult. The
 * constructor normalizes the incoming values, fills the controls and paints the colour swatch.
 * Edits to the colour text repaint the swatch as the user types, and the colour picker writes back
 * into that same text box. All colour text passes through NormalizeHexColor and all sizes are
 * clamped to 12–72, so the properties hold either a #RRGGBB string or a fallback, and a size
 * within bounds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MidaBex.Windows;

public partial class ChatStyleWindow : Window
{
    public string SelectedFontFamily { get; private set; }
    public string SelectedFontColor { get; private set; }
    public double SelectedFontSize { get; private set; }

    public ChatStyleWindow(
        string currentFontFamily,
        string currentFontColor,
        double currentFontSize)
    {
        InitializeComponent();

        // Blank input falls back to Segoe UI; otherwise the name is trimmed, because the combo
        // lookup below compares strings exactly.
        SelectedFontFamily = string.IsNullOrWhiteSpace(currentFontFamily)
            ? "Segoe UI"
            : currentFontFamily.Trim();
        SelectedFontColor = NormalizeHexColor(currentFontColor, "#E7EFFF");
        // A stored size of 100 becomes 72 and 8 becomes 12 before it is shown.
        SelectedFontSize = Math.Clamp(currentFontSize, 12, 72);

        PopulateFontFamilies(SelectedFontFamily);
        FontColorText.Text = SelectedFontColor;
        FontSizeText.Text = SelectedFontSize.ToString("0");
        ApplySwatch(FontColorSwatch, SelectedFontColor);
    }

    private void PopulateFontFamilies(string target)
    {
        FontFamilyCombo.Items.Clear();
        foreach (string name in Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            FontFamilyCombo.Items.Add(name);

        // If the current family is not among the installed fonts, it is added so the stored choice
        // stays selectable rather than leaving the combo with no selection.
        if (!FontFamilyCombo.Items.Contains(target))
            FontFamilyCombo.Items.Add(target);

        FontFamilyCombo.SelectedItem = target;
    }

    private void FontColorText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Invalid or partial text falls back to SelectedFontColor, so the swatch keeps the last
        // good colour while the user is mid-edit.
        ApplySwatch(FontColorSwatch, NormalizeHexColor(FontColorText.Text, SelectedFontColor));
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.ColorDialog();

        try
        {
            // The dialog colour is built from red, green and blue only, so any alpha is dropped.
            if (System.Windows.Media.ColorConverter.ConvertFromString(NormalizeHexColor(FontColorText.Text, "#E7EFFF")) is Color current)
                dialog.Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B);
        }
        catch
        {
            dialog.Color = System.Drawing.Color.FromArgb(231, 239, 255);
        }

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            FontColorText.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SelectedFontFamily = (FontFamilyCombo.SelectedItem?.ToString() ?? "Segoe UI").Trim();
        SelectedFontColor = NormalizeHexColor(FontColorText.Text, "#E7EFFF");
        // Text that cannot be parsed saves 22; any number is clamped, so "100" saves 72.
        SelectedFontSize = ParseFontSize(FontSizeText.Text, 22);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static void ApplySwatch(Border swatch, string hex)
    {
        try
        {
            // Conversion failures are swallowed and leave the previous background in place.
            if (System.Windows.Media.ColorConverter.ConvertFromString(hex) is Color color)
                swatch.Background = new SolidColorBrush(color);
        }
        catch
        {
        }
    }

    private static double ParseFontSize(string raw, double fallback)
    {
        // TryParse uses the current culture's number format.
        if (!double.TryParse(raw?.Trim(), out double value))
            return Math.Clamp(fallback, 12, 72);

        return Math.Clamp(value, 12, 72);
    }

    /// <summary>
    /// Returns an uppercase #RRGGBB string, or the fallback unchanged. For example, "abc" gains a
    /// hash to become "#abc", expands to "#aabbcc" and returns "#AABBCC"; "#12345" has length six
    /// and returns the fallback.
    /// </summary>
    private static string NormalizeHexColor(string raw, string fallback)
    {
        string value = string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
        if (!value.StartsWith("#", StringComparison.Ordinal))
            value = "#" + value;

        if (value.Length == 4)
            value = $"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}";

        if (value.Length != 7)
            return fallback;

        try
        {
            // The converter throws for non-hex digits such as "#GGGGGG"; that exception is caught
            // and yields the fallback.
            System.Windows.Media.ColorConverter.ConvertFromString(value);
            return value.ToUpperInvariant();
        }
        catch
        {
            return fallback;
        }
    }
}
