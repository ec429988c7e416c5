/*
 * Hosts the PIN and one-time-code prompt over OtpPinViewModel. The view model handles unlocking,
 * SMS requests and authorization, while the window forwards clicks, runs a one-second cooldown
 * tick and closes itself when the view model signals completion. The dialog result is true only
 * when a signature was produced, and closing the window before completion cancels the view model.
 */
using System.Windows;
using DraleRio.Agent.Services;
using DraleRio.Core;
using DraleRio.Core.UI;
using Wpf.Ui.Controls;

namespace DraleRio.Agent.Views;

public partial class OtpPinWindow
{
    private readonly OtpPinViewModel _vm;
    private readonly System.Windows.Threading.DispatcherTimer _cooldownTimer;
    /// <summary>
    /// Stops a late Completed event from closing or setting a result on a window that has already
    /// closed.
    /// </summary>
    private bool _closed;

    public OtpPinWindow(OtpPinViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        ResizableWindow.Enable(this, 420);

        _cooldownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _cooldownTimer.Tick += (_, _) => _vm.NotifyCooldownTick();
        _cooldownTimer.Start();

        // The close is queued on the dispatcher rather than done inside the event handler, and it
        // is skipped if the window was closed first.
        _vm.Completed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            DialogResult = _vm.Signature is not null;
            Close();
        });

        Closed += (_, _) =>
        {
            _closed = true;
            _cooldownTimer.Stop();
            // A close that arrives before completion, such as from the title bar or Escape,
            // cancels the view model. After completion, Cancel is not called.
            if (!_vm.IsCompleted) _vm.Cancel();
        };

        Loaded += async (_, _) =>
        {
            BringToFront();
            // When a remembered PIN is still locked, Hello is tried automatically before focus is
            // placed.
            if (_vm.HasRememberedPin && !_vm.PinUnlocked)
                await RunHelloUnlockAsync();
            FocusInitialControl();
        };
    }

    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.Pin = PinBox.Password;

    private async void UnlockHelloButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHelloUnlockAsync();
        FocusInitialControl();
    }

    private async Task RunHelloUnlockAsync()
    {
        try { await _vm.UnlockWithHelloAsync(); }
        finally { BringToFront(); }   // the Hello prompt steals focus
    }

    private void BringToFront()
    {
        Activate();
        // Switching Topmost on and then off raises the window above others without leaving it
        // pinned there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void FocusInitialControl()
    {
        // Focus goes to the next step. That is the PIN box while locked, then Authorize when a
        // persistent code is in use, and otherwise the SMS send button.
        if (_vm.PinUnlocked)
        {
            if (_vm.UsingPersistentOtp) AuthorizeButton.Focus();
            else SendSmsButton.Focus();
        }
        else
            PinBox.Focus();
    }

    private async void SendSmsButton_Click(object sender, RoutedEventArgs e)
        => await _vm.RequestSmsAsync();

    private async void AuthorizeButton_Click(object sender, RoutedEventArgs e)
        => await _vm.AuthorizeAsync();

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => _vm.Cancel();

    private void RequestNewCodeButton_Click(object sender, RoutedEventArgs e)
        => _vm.RequestNewCode();

    private void RememberOtpCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox box) return;
        // Only turning the option on needs the security warning. Declining the warning reverts the
        // checkbox.
        if (box.IsChecked != true) return;   // unchecking is always safe

        var confirmed = MessageDialog.Confirm(
            this,
            Localizer.L("warn.security.title"),
            Localizer.L("warn.skipOtp.body"),
            Localizer.L("warn.skipOtp.confirm"),
            MessageDialog.Kind.Warning,
            width: 380);
        if (!confirmed) box.IsChecked = false;
    }
}
