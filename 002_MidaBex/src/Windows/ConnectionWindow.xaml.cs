/*
 * Shows the connection status and an editable auth key, and forwards Save, Connect and Disconnect
 * clicks to callbacks passed in by the owner, which pushes results back through UpdateStatus. The
 * key lives in two controls, a masked password field and a plain text field. _revealed chooses
 * which of the two is visible and is read by CurrentAuthKey. Each copy from one control into the
 * other is wrapped in _syncingAuthFields, so the change handler of the control being written does
 * not copy the value straight back.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace MidaBex.Windows
{
    public partial class ConnectionWindow : Window
    {
        /// <summary>
        /// Owner-supplied callbacks; the constructor rejects a null for any of them.
        /// </summary>
        private readonly Func<string, Task> _saveAsync;
        private readonly Func<string, Task> _connectAsync;
        private readonly Func<Task> _disconnectAsync;
        /// <summary>
        /// True while the plain field is shown; the getter and both change handlers use it to pick
        /// the source field.
        /// </summary>
        private bool _revealed;
        /// <summary>
        /// Set only while a programmatic copy between the two fields is in progress.
        /// </summary>
        private bool _syncingAuthFields;

        public ConnectionWindow(
            string authKey,
            string statusText,
            string environmentDisplayName,
            string serverDisplay,
            Func<string, Task> saveAsync,
            Func<string, Task> connectAsync,
            Func<Task> disconnectAsync,
            string detailsText = null)
        {
            this.InitializeComponent();

            _saveAsync = saveAsync ?? throw new ArgumentNullException(nameof(saveAsync));
            _connectAsync = connectAsync ?? throw new ArgumentNullException(nameof(connectAsync));
            _disconnectAsync = disconnectAsync ?? throw new ArgumentNullException(nameof(disconnectAsync));

            // Both fields are loaded under the guard so neither change handler copies during
            // setup; a null key becomes empty text.
            _syncingAuthFields = true;
            try
            {
                AuthKeyPassword.Password = authKey ?? string.Empty;
                AuthKeyPlain.Text = authKey ?? string.Empty;
            }
            finally
            {
                _syncingAuthFields = false;
            }

            UpdateStatus(statusText, environmentDisplayName, serverDisplay, detailsText);
            ApplyRevealState();
        }

        /// <summary>Text currently in the auth key field (both masked + plain fields stay in sync).</summary>
        public string CurrentAuthKey
        {
            get
            {
                // Reads only the visible field and trims it, so " abc " yields "abc".
                if (_revealed)
                    return (AuthKeyPlain.Text ?? string.Empty).Trim();

                return (AuthKeyPassword.Password ?? string.Empty).Trim();
            }
        }

        /// <summary>Refreshes the connection status shown in this window.</summary>
        public void UpdateStatus(
            string statusText,
            string environmentDisplayName,
            string serverDisplay,
            string detailsText = null)
        {
            var status = string.IsNullOrWhiteSpace(statusText) ? "Disconnected" : statusText.Trim();
            // This is a case-insensitive prefix test: "connected to X" counts as connected, while
            // "Disconnected" does not. A blank status becomes "Disconnected".
            var connected = status.StartsWith("Connected", StringComparison.OrdinalIgnoreCase);
            StatusText.Text = connected ? $"Status: ● {status}" : $"Status: {status}";
            EnvironmentText.Text = string.IsNullOrWhiteSpace(environmentDisplayName)
                ? string.Empty
                : $"Environment: {environmentDisplayName.Trim()}";
            ServerText.Text = string.IsNullOrWhiteSpace(serverDisplay)
                ? string.Empty
                : $"Server: {serverDisplay.Trim()}";
            // A null detailsText leaves the previous details in place instead of clearing them.
            if (DetailsText != null && detailsText != null)
                DetailsText.Text = detailsText;

            SetConnectionActionsEnabled(connected);
        }

        /// <summary>Enables Connect/Disconnect to match the main window’s connection state.</summary>
        public void SetConnectionActionsEnabled(bool connected)
        {
            // For any value of connected, exactly one of the two buttons is enabled.
            if (ConnectRuntimeButton != null)
            {
                ConnectRuntimeButton.IsEnabled = !connected;
                ConnectRuntimeButton.ToolTip = connected
                    ? "Already connected — use Disconnect first"
                    : "Connect using the auth key above (same path as main-window Connect)";
            }

            if (DisconnectRuntimeButton != null)
            {
                DisconnectRuntimeButton.IsEnabled = connected;
                DisconnectRuntimeButton.ToolTip = connected
                    ? "Disconnect and stay disconnected until Connect"
                    : "Not connected";
            }
        }

        private void ToggleReveal_Click(object sender, RoutedEventArgs e)
        {
            // Before switching, the visible field's text is copied into the field about to be
            // shown, so the key survives the toggle.
            if (_revealed)
            {
                _syncingAuthFields = true;
                try
                {
                    AuthKeyPassword.Password = AuthKeyPlain.Text ?? string.Empty;
                }
                finally
                {
                    _syncingAuthFields = false;
                }

                _revealed = false;
            }
            else
            {
                _syncingAuthFields = true;
                try
                {
                    AuthKeyPlain.Text = AuthKeyPassword.Password ?? string.Empty;
                }
                finally
                {
                    _syncingAuthFields = false;
                }

                _revealed = true;
            }

            ApplyRevealState();
        }

        private void ApplyRevealState()
        {
            if (_revealed)
            {
                AuthKeyPassword.Visibility = Visibility.Collapsed;
                AuthKeyPlain.Visibility = Visibility.Visible;
                ToggleRevealButton.Content = "Hide";
            }
            else
            {
                AuthKeyPlain.Visibility = Visibility.Collapsed;
                AuthKeyPassword.Visibility = Visibility.Visible;
                ToggleRevealButton.Content = "Show";
            }
        }

        private void AuthKey_Changed(object sender, RoutedEventArgs e)
        {
            // Masked edits are mirrored into the plain field only while the masked field is
            // active.
            if (_syncingAuthFields || _revealed)
                return;

            _syncingAuthFields = true;
            try
            {
                AuthKeyPlain.Text = AuthKeyPassword.Password ?? string.Empty;
            }
            finally
            {
                _syncingAuthFields = false;
            }
        }

        private void AuthKeyPlain_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // This is the reverse direction: plain edits flow into the masked field only while
            // revealed.
            if (_syncingAuthFields || !_revealed)
                return;

            _syncingAuthFields = true;
            try
            {
                AuthKeyPassword.Password = AuthKeyPlain.Text ?? string.Empty;
            }
            finally
            {
                _syncingAuthFields = false;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // The callback is awaited on the UI context with the trimmed key, and any exception it
            // raises is not caught here.
            await _saveAsync(CurrentAuthKey).ConfigureAwait(true);
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            await _connectAsync(CurrentAuthKey).ConfigureAwait(true);
        }

        private async void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            // Button enabling is not changed here; it changes only when the owner calls
            // UpdateStatus or SetConnectionActionsEnabled.
            await _disconnectAsync().ConfigureAwait(true);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
