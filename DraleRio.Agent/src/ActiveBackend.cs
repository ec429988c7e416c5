/*
 * Gathers the agent's REST signing actions into stateless helpers that take the shared services as
 * arguments. It builds the signing coordinator, whose delegates look up the host each time they
 * are used. It runs the certificate import and then installs the imported certificate into the
 * Windows store, and it rebuilds stored sessions at boot. The stay-signed-in state depends only on
 * the session store's saved session and its Persistence mode. StaySignedIn reads that state and
 * ToggleStaySignedInAsync inverts it through SetStaySignedInAsync, so the two must agree on what
 * counts as persisted.
 */
using DraleRio.Agent.Services;
using DraleRio.Core;
using DraleRio.Core.Ipc;
using DraleRio.Core.Rest;
using DraleRio.Core.Security;
using DraleRio.Core.UI;

namespace DraleRio.Agent;

/// <summary>
/// The Agent's signing backend.
///
/// DraleRio Agent works through the Remote Signature REST API only — a REST
/// coordinator, the cert import flow, a <see cref="RestCertRestorer"/> that
/// rebuilds the certs' sessions on boot, and the "stay signed in" switch.
///
/// Everything here takes the shared dependencies (<see cref="AgentHost"/>, the Hello
/// vault, the OTP store, the store installer, the error channel) as parameters, so
/// these are ordinary methods with no state of their own.
/// </summary>
internal static class ActiveBackend
{
    /// <summary>
    /// Backend identifier; AgentHost builds its telemetry environment with it.
    /// </summary>
    public const string Name = "rest";

    /// <summary>
    /// Each delegate calls host() when used instead of capturing a host, because App creates the
    /// coordinator before the AgentHost exists, and the host's constructor needs this coordinator.
    /// </summary>
    public static ISigningCoordinator CreateCoordinator(
        System.Windows.Application app,
        Func<AgentHost> host,
        IPinVault pinVault,
        IPersistentOtpStore otpStore)
        => new RestSigningCoordinator(
            app,
            restAccessor: () => host().Rest,
            sessionAccessor: () => host().SessionStore,
            displayNameResolver: container => host().Store.DisplayName(container));

    /// <summary>Tray "Adaugă certificat": sign in / import a cert (same flow as the window's Sign in on this device button).</summary>
    public static async Task ImportAsync(
        System.Windows.Window owner,
        AgentHost host,
        IPinVault pinVault,
        IPersistentOtpStore otpStore,
        WindowsCertStoreInstaller installer,
        Action<string> showError)
    {
        // A missing gate lets the import proceed; only an explicit false from TryEnter cancels it.
        if (host.UpdateGate?.TryEnter() == false) return;

        // UnlockStoredSession lets the view model unlock a session already saved in the store with
        // Windows Hello.
        var vm = new RestCertImportViewModel(
            host.Rest,
            host.Store,
            host.SessionStore)
        {
            UnlockStoredSession = () =>
                host.SessionStore.UnlockWithHelloAsync(CancellationToken.None),
        };

        // remember is true only when the store already lists a container, e.g. 0 containers gives
        // false and 2 gives true.
        await RestCertImportFlow.RunAsync(
            vm,
            owner,
            pinVault,
            hasCertificate: host.Store.ListContainers().Count > 0,
            showError: showError);

        // Only a completed import sets ImportedContainer; otherwise installation and telemetry are
        // skipped, but the persist-warning check below still runs.
        if (vm.ImportedContainer is { } container)
        {
            var der = host.Store.DerBytes(container);
            // A missing or empty DER blob skips both the Windows store install and the
            // sign_in_completed event.
            if (der is { Length: > 0 })
            {
                // The agent's store now holds only this certificate, so every earlier entry leaves
                // Windows too. A failed store install is reported to the user but does not stop
                // the telemetry event that follows.
                try { installer.UninstallAll(); installer.Install(container, der); }
                catch (Exception ex) { showError(Localizer.L("err.registerStoreImport", ex.Message)); }

                var info = host.Store.Info(container);
                // Missing certificate info sends empty strings; NotAfter is written in UTC with a
                // trailing Z, and termsVersion is empty when terms are disabled.
                host.Telemetry.Track("sign_in_completed", new Dictionary<string, string>
                {
                    ["certSerial"] = info?.SerialNumberHex ?? "",
                    ["certNotAfter"] = info?.NotAfter.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") ?? "",
                    ["termsVersion"] = TermsOfService.Enabled ? TermsOfService.CurrentVersion : "",
                });
            }
        }
        // The persistence warning is shown even when nothing was imported.
        if (!string.IsNullOrEmpty(vm.PersistWarning)) showError(vm.PersistWarning);
    }

    /// <summary>Rebuild the signing session of just-registered certs (see <see cref="RestCertRestorer"/>).</summary>
    public static Task<int> RestoreCertsAsync(
        AgentHost host,
        WindowsHelloPinVault pinVault,
        WindowsCertStoreInstaller installer)
    {
        // The caller uses the returned count; App refreshes the tray and window only when it is
        // above zero.
        var restorer = new RestCertRestorer(
            host.Rest,
            host.SessionStore,
            host.Store,
            installer);
        return restorer.RestoreAsync();
    }

    /// <summary>
    /// The stored session and the REST token cache are cleared together, so no cached token
    /// outlives the cleared session.
    /// </summary>
    public static void OnCertificateRemoved(AgentHost host)
    {
        host.SessionStore.Clear();
        host.Rest.ClearTokenCache();
    }

    /// <summary>The signed-in account's email, for the window header; null when there isn't one.</summary>
    public static string? AccountEmail(AgentHost host)
    {
        // A stored value without '@' is treated as no email.
        var email = host.SessionStore.Load()?.Email;
        return email is not null && email.Contains('@') ? email : null;
    }

    /// <summary>True when a session is stored (even if its OTP is only on disk and not yet unlocked).</summary>
    public static bool IsSignedIn(AgentHost host) => host.SessionStore.Load() is not null;

    /// <summary>
    /// The "Rămâi autentificat" toggle — false = this session is kept only in this agent's memory (gone
    /// when it exits); true = also persisted. <c>null</c> when there's no session to apply this to, or
    /// nothing to toggle to (Hello is unavailable and the setting is already off).
    /// </summary>
    public static bool? StaySignedIn(AgentHost host, bool helloAvailable)
    {
        var session = host.SessionStore.Load();
        if (session is null) return null;
        // Any mode other than Ephemeral counts as persisted.
        var persisted = host.SessionStore.Persistence != SessionPersistence.Ephemeral;
        // No Hello and ephemeral gives null, because there is nothing to switch to; otherwise the
        // persisted flag, so a persisted session without Hello still returns true and can be
        // switched off.
        return !helloAvailable && !persisted ? null : persisted;
    }

    /// <summary>
    /// Switch the "Rămâi autentificat" toggle. Turning it on when Hello isn't available returns false
    /// (nothing to protect it with instead).
    /// </summary>
    public static async Task<bool> SetStaySignedInAsync(AgentHost host, bool stay, bool helloAvailable)
    {
        // Switching off needs no Hello; only switching on does.
        if (stay && !helloAvailable) return false;

        var store = host.SessionStore;
        // A locked store is unlocked with Hello before the session is re-saved; a refused unlock
        // returns false and changes nothing.
        if (store.IsLocked && !await store.UnlockWithHelloAsync())
            return false;
        var current = store.Load();
        if (current is null) return false;

        var target = stay ? SessionPersistence.Persisted : SessionPersistence.Ephemeral;
        // Any save failure becomes false, and the caller decides whether to tell the user.
        try
        {
            await store.SaveAsync(current, target);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Forget every remembered one-time signing password from the Windows vault. Called at agent
    /// startup.
    /// </summary>
    public static void ForgetRememberedPasswords(WindowsHelloPinVault pinVault)
    {
        // Errors are swallowed so startup continues; an exception ends the loop, leaving the
        // remaining entries in the vault.
        try
        {
            foreach (var container in pinVault.ListRememberedContainers())
                pinVault.Forget(container);
        }
        catch { }
    }

    /// <summary>The tray/UI "Rămâi autentificat" switch.</summary>
    public static async Task ToggleStaySignedInAsync(
        AgentHost host,
        bool helloAvailable,
        Action<string> showError)
    {
        // Only a current value of true switches off; null and false both attempt to switch on, so
        // a failed switch-on (e.g. no session) shows the error, while a failed switch-off stays
        // silent.
        var stay = StaySignedIn(host, helloAvailable) != true;
        var ok = await SetStaySignedInAsync(host, stay, helloAvailable);
        if (!ok && stay) showError(Localizer.L("rest.staySignedIn.failed"));
    }

    public static string ServiceHostName(DraleRioConfig config)
    {
        var url = config.ApiBaseUrl;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
    }
}
