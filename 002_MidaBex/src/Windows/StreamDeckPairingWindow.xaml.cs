/*
 * Drives a window that shows Stream Deck pairing state: a live pairing code with a countdown, a
 * paired or idle view, and a one-time display of a newly generated desktop token. Router events
 * and button clicks each build a StreamDeckPairingUiModel through StreamDeckPairingUiState.
 * ApplyModel is the one place that copies a model onto the controls and records its phase. A 250
 * ms DispatcherTimer re-reads the router's pending pairing while the phase is PairingActive.
 * Router handlers go through OnUi, so their work runs on the dispatcher thread whichever thread
 * raises them, and the window unsubscribes and clears the revealed token when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MidaBex.Services.StreamDeckBridge;

namespace MidaBex.Windows;

public partial class StreamDeckPairingWindow : Window
{
    private readonly StreamDeckBridgeAuthStore _auth;
    private readonly StreamDeckBridgeRouter _router;
    private readonly Action<string>? _log;
    /// <summary>
    /// Runs only while a code is shown; TickCountdown stops it as soon as the phase leaves
    /// PairingActive.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _countdown;
    /// <summary>
    /// Deadline from the last ShowActiveChallenge call; TickCountdown checks it against the clock
    /// as well as asking the router.
    /// </summary>
    private DateTimeOffset _challengeExpiresUtc;
    /// <summary>
    /// Phase of the model last applied, read by TickCountdown to decide whether the timer should
    /// keep running.
    /// </summary>
    private StreamDeckPairingPhase _phase;
    /// <summary>
    /// Token from GenerateDesktopOwnedToken, held only in memory for display; cleared when pairing
    /// completes, on revoke, on an idle refresh with no pending code, and on close.
    /// </summary>
    private string? _revealedToken;

    public StreamDeckPairingWindow(
        StreamDeckBridgeAuthStore auth,
        StreamDeckBridgeRouter router,
        Action<string>? log = null)
    {
        InitializeComponent();
        _auth = auth;
        _router = router;
        _log = log;

        _countdown = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _countdown.Tick += (_, _) => TickCountdown();

        // Each subscription has a matching removal in the Closed handler, so a closed window stops
        // reacting to router events.
        _router.PairingCodeIssued += OnPairingCodeIssued;
        _router.PairingCompleted += OnPairingCompleted;
        _router.PairingRevoked += OnPairingIdleRefresh;
        _router.PairingCancelled += OnPairingIdleRefresh;

        Closed += (_, _) =>
        {
            _countdown.Stop();
            // Both the field and the text box are wiped so the token is not left behind in the
            // closed window.
            _revealedToken = null;
            if (DurableTokenText is not null)
            {
                DurableTokenText.Text = "";
            }

            _router.PairingCodeIssued -= OnPairingCodeIssued;
            _router.PairingCompleted -= OnPairingCompleted;
            _router.PairingRevoked -= OnPairingIdleRefresh;
            _router.PairingCancelled -= OnPairingIdleRefresh;
        };

        // Opening while the router already holds a pending code resumes that challenge and its
        // countdown; otherwise the view is derived from whether a token is stored, with no code
        // and a default expiry.
        if (_router.TryGetPendingPairing(out var pendingCode, out var pendingExpiresUtc))
        {
            ShowActiveChallenge(pendingCode, pendingExpiresUtc);
        }
        else
        {
            ApplyModel(StreamDeckPairingUiState.Derive(_auth.HasToken, null, default, DateTimeOffset.UtcNow));
        }
    }

    public void ShowActiveChallenge(string? code, DateTimeOffset expiresUtc)
    {
        OnUi(() =>
        {
            // Remaining time is expiry minus now, e.g. an expiry 45 s ahead shows 45 s left; a
            // deadline already passed gives a negative TimeSpan, passed on unchanged. Stop then
            // Start restarts the timer even if it was already running.
            _challengeExpiresUtc = expiresUtc;
            ApplyModel(StreamDeckPairingUiState.PairingActive(code, expiresUtc - DateTimeOffset.UtcNow));
            _countdown.Stop();
            _countdown.Start();
        });
    }

    /// <summary>
    /// Activates and focuses this window on the UI thread.
    /// Uses temporary Topmost to force it above other windows, then clears it.
    /// </summary>
    public void BringToForeground()
    {
        OnUi(() =>
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Show();
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        });
    }

    private void OnUi(Action action)
    {
        // On the dispatcher thread the action runs inline; from any other thread it is queued with
        // BeginInvoke and OnUi returns without waiting, so the UI may not have changed yet when it
        // returns.
        if (Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.BeginInvoke(action);
        }
    }

    private void OnPairingCodeIssued(string code, DateTimeOffset expiresUtc)
    {
        ShowActiveChallenge(code, expiresUtc);
    }

    private void OnPairingCompleted()
    {
        OnUi(() =>
        {
            _countdown.Stop();
            _revealedToken = null;
            ApplyModel(StreamDeckPairingUiState.Paired());
        });
    }

    private void OnPairingIdleRefresh()
    {
        OnUi(() =>
        {
            // If the router still reports a pending code after a revoke or cancel event, the
            // challenge stays on screen instead of dropping to the idle view.
            if (_router.TryGetPendingPairing(out var code, out var expiresUtc))
            {
                ShowActiveChallenge(code, expiresUtc);
                return;
            }

            _countdown.Stop();
            _revealedToken = null;
            ApplyModel(StreamDeckPairingUiState.Derive(_auth.HasToken, null, default, DateTimeOffset.UtcNow));
        });
    }

    private void TickCountdown()
    {
        // Stops ticks that arrive after the phase has already changed, such as after
        // OnPairingCompleted applied Paired.
        if (_phase != StreamDeckPairingPhase.PairingActive)
        {
            _countdown.Stop();
            return;
        }

        // Either the stored deadline passing or the router no longer having a pending code counts
        // as expiry; the code and time shown otherwise come fresh from the router.
        if (_challengeExpiresUtc <= DateTimeOffset.UtcNow ||
            !_router.TryGetPendingPairing(out var code, out var expiresUtc))
        {
            _countdown.Stop();
            ApplyModel(StreamDeckPairingUiState.Expired());
            return;
        }

        ApplyModel(StreamDeckPairingUiState.PairingActive(code, expiresUtc - DateTimeOffset.UtcNow));
    }

    private void ApplyModel(StreamDeckPairingUiModel model)
    {
        // Set before the controls so _phase always matches the model on screen.
        _phase = model.Phase;

        StatusText.Text = model.Headline;
        InstructionText.Text = model.Instruction;
        CountdownText.Text = model.Countdown;

        CodeLabel.Visibility = model.ShowCode ? Visibility.Visible : Visibility.Collapsed;
        // The code is shown only when the model asks for it and IsDisplayablePairingCode accepts
        // it; otherwise the text is blanked while its visibility still follows ShowCode.
        CodeText.Text = model.ShowCode && StreamDeckPairingUiState.IsDisplayablePairingCode(model.Code)
            ? model.Code
            : "";
        CodeText.Visibility = model.ShowCode ? Visibility.Visible : Visibility.Collapsed;
        CountdownText.Visibility = string.IsNullOrEmpty(model.Countdown) ? Visibility.Collapsed : Visibility.Visible;

        CancelButton.Visibility = model.ShowCancel ? Visibility.Visible : Visibility.Collapsed;
        RevokeButton.Visibility = model.ShowRevoke ? Visibility.Visible : Visibility.Collapsed;
        GenerateButton.Visibility = model.ShowGenerate ? Visibility.Visible : Visibility.Collapsed;
        RegenerateButton.Visibility = model.ShowRegenerate ? Visibility.Visible : Visibility.Collapsed;

        // The token shows only if the model allows it and one was generated in this window's
        // lifetime; any model applied after _revealedToken is cleared hides it and blanks the
        // text.
        var showToken = model.ShowDurableToken && !string.IsNullOrEmpty(_revealedToken);
        DurableTokenLabel.Visibility = showToken ? Visibility.Visible : Visibility.Collapsed;
        DurableTokenText.Visibility = showToken ? Visibility.Visible : Visibility.Collapsed;
        DurableTokenText.Text = showToken ? _revealedToken! : "";
        CopyButton.Visibility = showToken ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        RevealNewToken(revokeFirst: false);
    }

    private void Regenerate_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            this,
            "Generating a new pairing token will disconnect Stream Deck integrations using the previous Desktop pairing token.",
            "Regenerate Pairing Token",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        RevealNewToken(revokeFirst: true);
    }

    private void RevealNewToken(bool revokeFirst)
    {
        // Regenerate first drops any pending code and revokes the stored token, then creates a new
        // one; Generate skips this step.
        if (revokeFirst)
        {
            _router.CancelPendingPairing();
            _auth.Revoke();
            _log?.Invoke("STREAMDECK_PAIR token_revoked");
        }

        // TokenRevealed lets ApplyModel show this token with the copy button; it is not shown
        // again once cleared.
        _revealedToken = _auth.GenerateDesktopOwnedToken();
        _log?.Invoke("STREAMDECK_PAIR token_generated");
        ApplyModel(StreamDeckPairingUiState.TokenRevealed());
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_revealedToken))
        {
            return;
        }

        try
        {
            Clipboard.SetText(_revealedToken);
        }
        catch
        {
            // Clipboard unavailable; ignore.
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Unlike revoke, cancelling keeps the stored token and any revealed token, and re-derives
        // the view from HasToken.
        _router.CancelPendingPairing();
        _countdown.Stop();
        ApplyModel(StreamDeckPairingUiState.Derive(_auth.HasToken, null, default, DateTimeOffset.UtcNow));
    }

    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        // Clears the pending code, the stored token, the revealed token and the timer before
        // applying Idle.
        _router.CancelPendingPairing();
        _auth.Revoke();
        _revealedToken = null;
        DurableTokenText.Text = "";
        _countdown.Stop();
        _log?.Invoke("STREAMDECK_PAIR token_revoked");
        ApplyModel(StreamDeckPairingUiState.Idle());
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
