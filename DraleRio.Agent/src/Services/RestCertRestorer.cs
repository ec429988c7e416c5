/*
 * Restores, at startup, the certificate of a remote session saved earlier. RestoreAsync loads the
 * session. If the session store is locked, it installs the certificate stored with the session;
 * otherwise it lists the credentials from the server, installs the matching one and writes that
 * choice back into the session. Both paths clear CertificateStore before saving and installing
 * exactly one certificate. The result is 1 when a certificate was put back and 0 in every other
 * case, including a missing session.
 */
using DraleRio.Core;
using DraleRio.Core.Rest;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Services;

internal sealed class RestCertRestorer
{
    /// <summary>
    /// Puts the certificate of a saved remote session back into the certificate stores. While the session
    /// store is locked, the certificate stored with the session is used; otherwise the server is asked for
    /// the session's credentials.
    /// </summary>
    public async Task<int> RestoreAsync(CancellationToken ct = default)
    {
        var session = _sessionStore.Load();
        if (session is null)
            return 0;

        // A session kept UntilSignout is saved again as ForThisRun; if that save fails, the error
        // is ignored and restoring continues.
        if (_sessionStore.Persistence == SessionPersistence.UntilSignout)
        {
            try
            {
                await _sessionStore.SaveAsync(session, SessionPersistence.ForThisRun, ct).ConfigureAwait(true);
            }
            catch
            {
            }
        }

        // While the store is locked the server cannot be reached with this session, so the certificate
        // stored with the session is what gets restored. Without one there is nothing to put back.
        if (_sessionStore.IsLocked)
        {
            if (string.IsNullOrEmpty(session.CredentialID) || session.CertificateDer is not { Length: > 0 } der
                || RestCredentialItem.From(new RestService.CredentialInfo(session.CredentialID, der, null, null, null, null, null)) is not { } stored)
                return 0;

            // DeleteAll runs first, so after a restore the store holds only this one certificate.
            _store.DeleteAll();
            _store.Save(stored.Container, stored.CertificateDer);
            _installer.Install(stored.Container, stored.CertificateDer);
            return 1;
        }

        try
        {
            var infos = await _rest.ListCredentialsAsync(ct).ConfigureAwait(true);
            // Without a credential ID nothing is restored, even when the server lists credentials.
            if (string.IsNullOrEmpty(session.CredentialID))
                return 0;

            // The session's own credential if the server still offers it, otherwise the first one offered.
            var info = infos.FirstOrDefault(c => c.CredentialID == session.CredentialID)
                ?? infos.FirstOrDefault();
            if (info is null)
                return 0;

            if (RestCredentialItem.From(info) is not { } restored)
                return 0;

            _store.DeleteAll();
            _store.Save(restored.Container, restored.CertificateDer);
            _installer.Install(restored.Container, restored.CertificateDer);

            // The chosen credential is written back into the session, so the next start does not have to
            // ask the server the same question again.
            var current = _sessionStore.Load();
            // The session is loaded again, so the write-back starts from what the store holds now.
            // It is written only when the certificate is missing or the ID differs, for example
            // when the fallback picked the first credential offered.
            if (current is not null && (current.CertificateDer is null || current.CredentialID != restored.CredentialId))
                _sessionStore.Save(current with { CredentialID = restored.CredentialId, CertificateDer = restored.CertificateDer });

            return 1;
        }
        catch (RestException ex)
        {
            // Only an expired session (its refresh token refused) discards the saved session; other
            // REST errors keep it for the next start.
            if (ex.Kind == RestException.RestErrorKind.SessionExpired)
                _sessionStore.Clear();
            return 0;
        }
    }

    private readonly RestService _rest;
    private readonly CredentialManagerRemoteSessionStore _sessionStore;
    private readonly CertificateStore _store;
    private readonly WindowsCertStoreInstaller _installer;

    public RestCertRestorer(RestService rest, CredentialManagerRemoteSessionStore sessionStore, CertificateStore store, WindowsCertStoreInstaller installer)
    {
        _rest = rest;
        _sessionStore = sessionStore;
        _store = store;
        _installer = installer;
    }
}
