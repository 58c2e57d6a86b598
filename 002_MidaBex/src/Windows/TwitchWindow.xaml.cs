using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MidaBex.Windows;

/// <summary>
/// Twitch account sign-in + status popup. The caller supplies delegates for the three
/// actions so this window stays UI-only and does not hold a direct reference to the Twitch
/// service or credential store.
/// </summary>
/// <remarks>
/// All three delegates are <c>async Task</c> so the window can <c>await</c> them directly.
/// </remarks>
public partial class TwitchWindow : Window
{
    private readonly Func<Task> _signInAsync;
    private readonly Func<Task> _reconnectChatAsync;
    private readonly Func<Task> _signOutAsync;

    public TwitchWindow(Func<Task> signInAsync, Func<Task> reconnectChatAsync, Func<Task> signOutAsync)
    {
        InitializeComponent();
        _signInAsync = signInAsync ?? throw new ArgumentNullException(nameof(signInAsync));
        _reconnectChatAsync = reconnectChatAsync ?? throw new ArgumentNullException(nameof(reconnectChatAsync));
        _signOutAsync = signOutAsync ?? throw new ArgumentNullException(nameof(signOutAsync));
    }

    /// <summary>
    /// Pushes the latest connection + account state into the UI.
    /// </summary>
    public void UpdateStatus(bool accountConnected, bool chatConnected, string? accountLabel, string? chatLabel, string? signedInAs)
    {
        // New brushes are created on each call: green for connected, gray for not.
        var green = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
        var gray = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));

        AccountDotText.Foreground = accountConnected ? green : gray;
        // A non-blank label replaces the default text; a blank one falls back to Connected or
        // Disconnected.
        AccountStatusText.Text = string.IsNullOrWhiteSpace(accountLabel)
            ? (accountConnected ? "Connected" : "Disconnected")
            : accountLabel.Trim();

        ChatDotText.Foreground = chatConnected ? green : gray;
        ChatStatusText.Text = string.IsNullOrWhiteSpace(chatLabel)
            ? (chatConnected ? "Connected" : "Disconnected")
            : chatLabel.Trim();

        SignedInAsText.Text = string.IsNullOrWhiteSpace(signedInAs)
            ? "Not signed in"
            : signedInAs.Trim();
    }

    /// <summary>
    /// Enables/disables the three action buttons.
    /// </summary>
    public void SetButtonsEnabled(bool enabled)
    {
        // These buttons are never disabled by their own clicks; the caller decides when through
        // this method.
        SignInButton.IsEnabled = enabled;
        ReconnectChatButton.IsEnabled = enabled;
        SignOutButton.IsEnabled = enabled;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) resumes on the UI thread. Any exception from the delegate rethrows
        // out of this async void handler onto the dispatcher.
        await _signInAsync().ConfigureAwait(true);
    }

    private async void ReconnectChat_Click(object sender, RoutedEventArgs e)
    {
        await _reconnectChatAsync().ConfigureAwait(true);
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _signOutAsync().ConfigureAwait(true);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
