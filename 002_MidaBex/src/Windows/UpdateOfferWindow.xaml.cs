/*
 * Shows a dialog offering a desktop update and runs the update the caller supplies. The
 * constructor fills in the heading, the release notes, the portable hint and the visibility of
 * Later from the manifest and flags. While the update delegate runs, the caller reports status
 * through SetPhase and SetDownloadProgress. The Update button awaits the delegate; on failure it
 * logs the error, shows it and re-enables the buttons.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MidaBex.Models;
using MidaBex.Services;

namespace MidaBex.Windows;

public partial class UpdateOfferWindow : Window
{
    /// <summary>
    /// When null, the Update button does nothing.
    /// </summary>
    private readonly Func<Task>? _runUpdateAsync;
    private readonly DiagnosticFileLogger _log;

    /// <summary>True after the user chose to start the update.</summary>
    public bool UpdateStarted { get; private set; }

    public UpdateOfferWindow(
        DesktopUpdateManifest manifest,
        string currentVersion,
        bool updateRequired,
        bool showPortableHint,
        DiagnosticFileLogger log,
        Func<Task>? runUpdateAsync)
    {
        InitializeComponent();
        _log = log;
        _runUpdateAsync = runUpdateAsync;
        Title = "ZensaZa Controls — Update";

        TitleText.Text = updateRequired
            ? $"Update required — latest {manifest.Version} (you have {currentVersion})"
            : $"Update available — {manifest.Version} (you have {currentVersion})";

        var notes = new StringBuilder();
        if (manifest.ReleaseNotes.Count > 0)
        {
            foreach (var line in manifest.ReleaseNotes)
                notes.AppendLine($"• {line}");
        }
        else
            notes.AppendLine("(No release notes from server.)");

        // TrimEnd drops the newline left by the last AppendLine.
        ReleaseNotesText.Text = notes.ToString().TrimEnd();
        PortableHint.Visibility = showPortableHint ? Visibility.Visible : Visibility.Collapsed;
        PortableHint.Text =
            "You appear to be running a portable or older layout. The installer will place the app under your user profile " +
            "(no admin). After install, launch from the Start menu shortcut.";

        // A required update hides Later, so the user cannot defer it from this dialog.
        LaterButton.Visibility = updateRequired ? Visibility.Collapsed : Visibility.Visible;

        StatusText.Text = "Ready.";
        DownloadProgress.IsIndeterminate = false;
        DownloadProgress.Value = 0;
    }

    public void SetPhase(DesktopUpdatePhase phase, string detail)
    {
        StatusText.Text = detail;
        // The bar is indeterminate only while preparing or installing; in any other phase it shows
        // a definite value.
        DownloadProgress.IsIndeterminate = phase is DesktopUpdatePhase.Preparing or DesktopUpdatePhase.Installing;
        // Verifying sets the bar to 1; other phases besides Downloading keep the current value,
        // and download values come from SetDownloadProgress.
        if (phase != DesktopUpdatePhase.Downloading)
            DownloadProgress.Value = phase == DesktopUpdatePhase.Verifying ? 1 : DownloadProgress.Value;
    }

    public void SetDownloadProgress(double fraction)
    {
        // Out-of-range input is clamped, so 1.3 shows as 1 and -0.2 as 0.
        DownloadProgress.Value = Math.Clamp(fraction, 0, 1);
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_runUpdateAsync == null)
            return;
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        try
        {
            // This is set before the await, so it stays true even if the update throws.
            UpdateStarted = true;
            await _runUpdateAsync();
        }
        catch (Exception ex)
        {
            _log.LogUpdate(DiagnosticSeverity.Error, $"UPDATE_UI_FAIL {ex.Message}");
            StatusText.Text = "Update failed: " + ex.Message;
            // Both buttons are re-enabled so the user can retry, but Later stays collapsed when
            // the update was required.
            UpdateButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
    }
}
