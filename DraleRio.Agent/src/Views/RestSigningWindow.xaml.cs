/*
 * Hosts the signing view model in a dialog and turns its events into window behaviour. Completed
 * closes the dialog, with DialogResult true only when a signature exists. A Step change moves
 * focus to the field for that step, and closing the window cancels the model unless it has already
 * completed. A one-second timer tells the model to refresh its cooldown state, and the buttons
 * forward to the model's async steps. The PIN is copied in by hand from the password box.
 */
using DraleRio.Agent.Services;
using DraleRio.Core.UI;
using System.Windows;
using System.Windows.Threading;

namespace DraleRio.Agent.Views;

public partial class RestSigningWindow
{
    private readonly RestSigningViewModel _vm;
    private readonly DispatcherTimer _cooldownTimer;
    /// <summary>
    /// Set once the window has closed, so handlers that finish later skip DialogResult and focus
    /// changes; WPF rejects DialogResult on a closed window.
    /// </summary>
    private bool _closed;

    public RestSigningWindow(RestSigningViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        ResizableWindow.Enable(this, 420);

        _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _cooldownTimer.Tick += (_, _) => _vm.NotifyCooldownTick();
        _cooldownTimer.Start();

        // The close is posted through the Dispatcher so it runs on the UI thread whatever thread
        // raises Completed; the _closed check skips it if the user already closed the window.
        _vm.Completed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            DialogResult = _vm.Signature != null;
            Close();
        });
        _vm.OpenBrowser += RestCertImportFlow.OpenInBrowser;

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RestSigningViewModel.Step))
            {
                // On a step change the matching field takes focus.
                Dispatcher.BeginInvoke(FocusInitialControl, DispatcherPriority.Loaded);
            }
        };

        Closed += (_, _) =>
        {
            _closed = true;
            _cooldownTimer.Stop();
            // Only an unfinished signing is cancelled, so closing after completion leaves the
            // result alone.
            if (!_vm.IsCompleted) _vm.Cancel();
        };
        Loaded += (_, _) =>
        {
            BringToFront();
            // Initialization is started without awaiting it, so focus is set straight away.
            _vm.InitializeAsync(CancellationToken.None);
            FocusInitialControl();
        };
    }

    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.Pin = PinBox.Password;
    }

    // Brings this window to the front and gives it keyboard focus.
    private void BringToFront()
    {
        Activate();
        // Switching Topmost on and then off raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void FocusInitialControl()
    {
        // The code step focuses the OTP box; every other step focuses the PIN box.
        if (_vm.IsCodeStep)
        {
            OtpBox.Focus();
        }
        else
        {
            PinBox.Focus();
        }
    }

    private async void AuthorizeButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button authorizes the entered code on the code step and otherwise continues
        // from the PIN step.
        if (_vm.IsCodeStep)
        {
            await _vm.AuthorizeAsync(CancellationToken.None);
        }
        else
        {
            try
            {
                await _vm.ContinueAsync(CancellationToken.None);
            }
            finally
            {
                // The window may have closed while the call ran, for example after Completed
                // fired.
                if (!_closed)
                {
                    BringToFront();
                }
            }
        }
    }

    private async void ConfirmSignInButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _vm.ConfirmSignInAsync(CancellationToken.None);
        }
        finally
        {
            if (!_closed)
            {
                BringToFront();
                FocusInitialControl();
            }
        }
    }

    private void StopWaitingButton_Click(object sender, RoutedEventArgs e)
    {
        _vm.CancelConfirmSignIn();
    }

    private async void ResendButton_Click(object sender, RoutedEventArgs e)
    {
        await _vm.RequestSmsAsync(CancellationToken.None);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _vm.Back();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _vm.Cancel();
    }
}
