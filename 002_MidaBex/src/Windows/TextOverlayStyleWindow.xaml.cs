/*
 * Edits a text overlay's font family, color, size and background color in a modal dialog. When
 * Save sets DialogResult to true, the chosen values are exposed through the Selected* properties.
 * The constructor normalizes incoming values (blank family to Segoe UI, colors to #RRGGBB with
 * fixed fallbacks, size clamped to 8–96) and fills the controls from them. While the user types,
 * swatches preview the normalized text. The pick buttons open a Windows Forms ColorDialog and
 * write its choice back as hex.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace MidaBex.Windows;

public partial class TextOverlayStyleWindow : Window
{
    public string Header { get; init; } = "Text style";
    public string SelectedFontFamily { get; private set; } = "Segoe UI";
    public string SelectedFontColor { get; private set; } = "#E7EFFF";
    public double SelectedFontSize { get; private set; } = 22;
    public string SelectedBackgroundColor { get; private set; } = "#0A1324";

    public TextOverlayStyleWindow(string fontFamily, string fontColor, double fontSize, string backColor, string? header)
    {
        InitializeComponent();
        Header = string.IsNullOrWhiteSpace(header) ? "Text style" : header.Trim();
        HeaderText.Text = Header;
        Title = Header;

        SelectedFontFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily.Trim();
        SelectedFontColor = NormalizeHexColor(fontColor, "#E7EFFF");
        SelectedFontSize = Math.Clamp(fontSize, 8, 96);
        SelectedBackgroundColor = NormalizeHexColor(backColor, "#0A1324");

        PopulateFontFamilies(SelectedFontFamily);
        FontColorText.Text = SelectedFontColor;
        FontSizeText.Text = SelectedFontSize.ToString("0");
        BackColorText.Text = SelectedBackgroundColor;

        ApplySwatch(FontColorSwatch, SelectedFontColor);
        ApplySwatch(BackColorSwatch, SelectedBackgroundColor);
    }

    /// <summary>
    /// Lists installed families sorted case-insensitively; a target that is not installed is
    /// appended at the end so it can still be selected and kept on Save.
    /// </summary>
    private void PopulateFontFamilies(string target)
    {
        FontFamilyCombo.Items.Clear();
        foreach (var name in System.Windows.Media.Fonts.SystemFontFamilies
                     .Select(f => f.Source)
                     .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            FontFamilyCombo.Items.Add(name);
        }

        // Contains compares strings exactly, so a name differing only in case from an installed
        // family is added as a separate entry.
        if (!FontFamilyCombo.Items.Contains(target))
        {
            FontFamilyCombo.Items.Add(target);
        }

        FontFamilyCombo.SelectedItem = target;
    }

    private void FontColorText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Invalid or partial input previews the last saved color, not the default, because
        // SelectedFontColor only changes in the constructor and on Save.
        ApplySwatch(FontColorSwatch, NormalizeHexColor(FontColorText.Text, SelectedFontColor));
    }

    private void BackColorText_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplySwatch(BackColorSwatch, NormalizeHexColor(BackColorText.Text, SelectedBackgroundColor));
    }

    private void PickFontColor_Click(object sender, RoutedEventArgs e)
    {
        TryPickColor(FontColorText, SelectedFontColor);
    }

    private void PickBackColor_Click(object sender, RoutedEventArgs e)
    {
        TryPickColor(BackColorText, SelectedBackgroundColor);
    }

    private void TryPickColor(TextBox box, string fallbackHex)
    {
        // Seeds the dialog with the box's current color; only R, G and B are passed, since the
        // result is written back as #RRGGBB.
        using var dlg = new Forms.ColorDialog();
        try
        {
            var color = System.Windows.Media.ColorConverter.ConvertFromString(NormalizeHexColor(box.Text, fallbackHex));
            if (color is System.Windows.Media.Color c)
            {
                dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            }
        }
        catch
        {
            // Falls back to the same RGB as the default background color.
            dlg.Color = System.Drawing.Color.FromArgb(0x0A, 0x13, 0x24);
        }

        if (dlg.ShowDialog() != Forms.DialogResult.OK)
        {
            return;
        }

        // Writes the pick as #RRGGBB, e.g. R=255, G=0, B=128 becomes #FF0080; the TextChanged
        // handler then refreshes the swatch.
        box.Text = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Save falls back to the fixed defaults, not the prior values, so invalid text resets that
        // field to its default.
        SelectedFontFamily = (FontFamilyCombo.SelectedItem?.ToString() ?? "Segoe UI").Trim();
        SelectedFontColor = NormalizeHexColor(FontColorText.Text, "#E7EFFF");
        SelectedFontSize = ParseFontSize(FontSizeText.Text, 22);
        SelectedBackgroundColor = NormalizeHexColor(BackColorText.Text, "#0A1324");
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
            // A color that fails to parse leaves the swatch with its previous brush.
            var color = System.Windows.Media.ColorConverter.ConvertFromString(hex);
            if (color is System.Windows.Media.Color c)
            {
                swatch.Background = new System.Windows.Media.SolidColorBrush(c);
            }
        }
        catch
        {
            // Ignore invalid colors during live typing.
        }
    }

    private static double ParseFontSize(string raw, double fallback)
    {
        // Parsing uses the current culture; null or unparseable text gives the fallback, and any
        // number is clamped, e.g. 120 becomes 96 and 3 becomes 8.
        if (!double.TryParse(raw?.Trim(), out var value))
        {
            return Math.Clamp(fallback, 8, 96);
        }

        return Math.Clamp(value, 8, 96);
    }

    /// <summary>
    /// Example: "abc" becomes "#abc", expands to "#aabbcc" and returns "#AABBCC"; eight-digit
    /// "#AARRGGBB" has length 9 and returns the fallback. The fallback is returned as given,
    /// without the prefix or upper-casing.
    /// </summary>
    private static string NormalizeHexColor(string raw, string fallback)
    {
        var value = string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
        if (!value.StartsWith("#", StringComparison.Ordinal))
        {
            value = "#" + value;
        }

        if (value.Length == 4)
        {
            value = "#" + value[1] + value[1] + value[2] + value[2] + value[3] + value[3];
        }

        if (value.Length != 7)
        {
            return fallback;
        }

        // A seven-character string can still be invalid, e.g. "#GGGGGG", so ColorConverter must
        // parse it before it is accepted.
        try
        {
            _ = System.Windows.Media.ColorConverter.ConvertFromString(value);
            return value.ToUpperInvariant();
        }
        catch
        {
            return fallback;
        }
    }
}
