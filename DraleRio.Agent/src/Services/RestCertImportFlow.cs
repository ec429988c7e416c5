/*
 * Runs the REST certificate import, preferring a stored session over a new browser sign-in.
 * RunAsync first checks whether a browser sign-in is already waiting; if so, it only reopens that
 * page. Otherwise it wires the view-model's hooks and tries the stored session. That either
 * chooses the single certificate, shows the picker, or falls back to SignInWithBrowserAsync.
 * SignInWithBrowserAsync marks the import as pending in the static _signingIn field for as long as
 * the sign-in runs, and afterwards shows a picker if credentials are still waiting for a choice.
 * Errors reach the caller only through showError, once the view-model has settled.
 */
using System.Diagnostics;
using DraleRio.Core;
using DraleRio.Core.Rest;
using DraleRio.Core.Security;
using DraleRio.Core.UI;
using DraleRio.Agent.Views;

namespace DraleRio.Agent.Services;

/// <summary>
/// Drives the REST import from the moment it is clicked: it adopts a session saved earlier, lets
/// <c>PrepareStoredSessionAsync</c> decide whether it is still usable, and only then moves on to
/// signing in through the browser.
/// </summary>
internal static class RestCertImportFlow
{
    /// <summary>
    /// Run the flow up to the point where the caller should close with <c>ImportedContainer</c>.
    ///
    /// <paramref name="hasCertificate"/> means the agent already holds a certificate; then the user is always
    /// shown the picker rather than having the only credential taken automatically.
    ///
    /// <paramref name="helloProbe"/> decides whether the stay-signed-in question is asked at all.
    /// </summary>
    public static async Task RunAsync(
        RestCertImportViewModel vm,
        System.Windows.Window owner,
        IPinVault helloProbe,
        bool hasCertificate,
        Action<string> showError)
    {
        // Matches only when a sign-in is pending and its URL is non-empty; a pending sign-in that
        // has no URL yet does not match, so the flow carries on with the new view-model.
        if (_signingIn is { AuthorizationUrl.Length: > 0 } signingIn)
        {
            OpenInBrowser(new Uri(signingIn.AuthorizationUrl));
            return;
        }

        // Gives the view-model the stay-signed-in question, bound to this owner and probe, and a
        // way to open pages in the default browser.
        vm.ChoosePersistence = () => AskStaySignedInAsync(owner, helloProbe);
        vm.OpenBrowser += OpenInBrowser;

        if (await vm.PrepareStoredSessionAsync())
        {
            var cached = vm.CachedCredentials();
            // For example, with no certificate held and exactly one cached credential, the picker
            // is skipped and the server is asked for the current list instead.
            if (hasCertificate || cached.Count > 1)
            {
                // The account is already known, so this is only a choice among certificates already in hand;
                // the picker also lets the user switch to another account.
                await PickAsync(vm, owner, cached, showError, refresh: true);
                return;
            }

            // A null result is treated like an empty list, so a failed fetch ends in browser
            // sign-in below.
            var fetched = await vm.FetchCredentialsAsync() ?? Array.Empty<RestCredentialItem>();
            if (fetched.Count == 1)
            {
                // One certificate, one account: there is nothing to ask.
                await vm.ChooseAsync(fetched[0]);
                Report(vm, showError);
                return;
            }

            // Zero fetched credentials fall through to browser sign-in, as does a stored session
            // that PrepareStoredSessionAsync rejects.
            if (fetched.Count > 1)
            {
                await PickAsync(vm, owner, fetched, showError, refresh: false);
                return;
            }
        }

        await SignInWithBrowserAsync(vm, owner, showError);
    }

    private static async Task PickAsync(
        RestCertImportViewModel vm,
        System.Windows.Window owner,
        IReadOnlyList<RestCredentialItem> items,
        Action<string> showError,
        bool refresh)
    {
        // With refresh on, the picker gets a callback that reloads the list from the server; a
        // list that has just been fetched is passed without one.
        var picker = new RestCredentialPickerWindow(items, vm.StoredCredentialId, true, refresh ? () => vm.FetchCredentialsAsync() : null);
        if (owner is not null)
            picker.Owner = owner;

        // Closing the picker without choosing and without asking for another account ends the flow
        // with nothing imported and no error shown.
        if (picker.ShowDialog() == true && picker.Selected is { } chosen)
        {
            await vm.ChooseAsync(chosen);
            Report(vm, showError);
        }
        else if (picker.WantsOtherAccount)
        {
            await SignInWithBrowserAsync(vm, owner, showError);
        }
    }

    /// <summary>
    /// The import whose browser sign-in is in progress. Running the import again while it waits re-opens
    /// its authorization page instead of starting a second sign-in.
    /// </summary>
    private static RestCertImportViewModel? _signingIn;

    private static async Task SignInWithBrowserAsync(RestCertImportViewModel vm, System.Windows.Window owner, Action<string> showError)
    {
        // Cleared in finally, so a sign-in that fails or throws does not make later runs reopen a
        // stale authorization page.
        _signingIn = vm;
        try
        {
            await vm.SignInAsync();
        }
        finally
        {
            _signingIn = null;
        }

        // The picker appears only when sign-in left credentials waiting without importing one and
        // without an error; even a single pending credential is offered for confirmation here.
        if (vm.ImportedContainer is null && vm.ErrorMessage.Length == 0 && vm.PendingCredentials.Count > 0)
        {
            var picker = new RestCredentialPickerWindow(vm.PendingCredentials);
            if (owner is not null)
                picker.Owner = owner;

            if (picker.ShowDialog() == true && picker.Selected is { } chosen)
                await vm.ChooseAsync(chosen);
        }

        Report(vm, showError);
    }

    private static void Report(RestCertImportViewModel vm, Action<string> showError)
    {
        if (vm.ErrorMessage.Length > 0)
            showError(vm.ErrorMessage);
    }

    internal static void OpenInBrowser(Uri url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens the default browser; a
            // launch failure is swallowed and the flow goes on without a page.
            Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Asks whether the session should be kept past this run. The question is only offered when Windows
    /// Hello is available to gate the stored session; otherwise the session is kept for this run only.
    /// </summary>
    private static async Task<SessionPersistence> AskStaySignedInAsync(System.Windows.Window owner, IPinVault? helloProbe)
    {
        bool hello;
        try
        {
            // A missing probe, or one that throws, counts as Hello being unavailable, which keeps
            // the session for this run only.
            hello = helloProbe is not null && await helloProbe.IsHelloAvailableAsync();
        }
        catch
        {
            hello = false;
        }

        if (!hello)
            return SessionPersistence.ForThisRun;

        var keep = MessageDialog.Confirm(
            owner,
            Localizer.L("rest.staySignedIn.heading"),
            Localizer.L("rest.staySignedIn.bodyHello"),
            Localizer.L("rest.staySignedIn.confirm"),
            cancelText: Localizer.L("rest.staySignedIn.decline"),
            width: 420);
        // Declining also gives ForThisRun; only an explicit confirm keeps the session until
        // automatic sign-out.
        return keep ? SessionPersistence.UntilAutomaticSignout : SessionPersistence.ForThisRun;
    }

}
