/*
 * Turns an IPC signing request into a signature the user approves. It maps the hash algorithm name
 * to an OID, then shows OtpPinWindow modally on the WPF dispatcher thread. The dialog's outcome
 * goes into a TaskCompletionSource that the caller awaits. A signature completes it. A cancel or a
 * missing signature faults it with IpcRequestException. Any exception while building or showing
 * the dialog faults it with that exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DraleRio.Core;
using DraleRio.Core.Ipc;
using DraleRio.Core.Security;
using DraleRio.Core.UI;
using DraleRio.Agent.Views;

namespace DraleRio.Agent.Services
{
    public sealed class SigningCoordinator : ISigningCoordinator
    {
        private readonly Application _app;
        private readonly Func<SoapService> _soapAccessor;
        private readonly IPinVault _pinVault;
        private readonly IPersistentOtpStore _otpStore;
        /// <summary>
        /// Optional; when null, displayName stays null and the view model gets no display name.
        /// </summary>
        private readonly Func<string, string> _displayNameResolver;

        public SigningCoordinator(
            Application app,
            Func<SoapService> soapAccessor,
            IPinVault? pinVault = null,
            IPersistentOtpStore? otpStore = null,
            Func<string, string>? displayNameResolver = null)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _soapAccessor = soapAccessor ?? throw new ArgumentNullException(nameof(soapAccessor));
            _pinVault = pinVault;
            _otpStore = otpStore;
            _displayNameResolver = displayNameResolver;
        }

        public async Task<byte[]> RequestSignatureAsync(
            string container,
            byte[] hashBytes,
            string hashAlg,
            IpcCallerInfo caller,
            CancellationToken ct)
        {
            // Runs before any UI is shown, so an unsupported algorithm fails the request without
            // opening a dialog.
            var hashOid = MapHashAlgToOid(hashAlg);
            var username = container;
            var displayName = _displayNameResolver?.Invoke(container);

            // RunContinuationsAsynchronously stops the awaiting code from resuming inline on the
            // UI thread when the dispatcher callback completes the task.
            var tcs = new TaskCompletionSource<byte[]>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Each TrySet call succeeds only if the task is still pending, so whichever outcome
            // comes first wins; registered before the dialog opens, so a cancellation while it is
            // shown wins, and disposing the registration at method exit detaches the callback.
            using var reg = ct.Register(() => tcs.TrySetCanceled(ct));

            // ShowDialog must run on the thread that owns the Application's dispatcher; this await
            // returns only after the modal window has closed.
            await _app.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var vm = new OtpPinViewModel(
                        _soapAccessor(),
                        username,
                        container,
                        hashBytes,
                        hashOid,
                        _pinVault,
                        _otpStore,
                        caller,
                        displayName: displayName);

                    var window = new OtpPinWindow(vm);
                    // The caller's cancellation cancels the dialog as its Cancel button does, which
                    // closes the window.
                    using var cancelDialog = ct.Register(() => _app.Dispatcher.BeginInvoke(vm.Cancel));
                    window.ShowDialog();

                    // Both checks matter: a window closed without producing a signature is treated
                    // the same as an explicit cancel.
                    if (vm.WasCancelled || vm.Signature is null)
                        tcs.TrySetException(new IpcRequestException("Signature was cancelled by the user."));
                    else
                        tcs.TrySetResult(vm.Signature);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "sha256" is rejected as unsupported.
        /// </summary>
        private static string MapHashAlgToOid(string hashAlg) => hashAlg switch
        {
            "SHA1"   => "1.3.14.3.2.26",
            "SHA256" => "2.16.840.1.101.3.4.2.1",
            "SHA384" => "2.16.840.1.101.3.4.2.2",
            "SHA512" => "2.16.840.1.101.3.4.2.3",
            _        => throw new IpcRequestException($"unsupported hash_alg '{hashAlg}'"),
        };
    }
}
