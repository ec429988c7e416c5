/*
 * Walks each remembered container in turn: it gets the PIN from the vault, fetches the client
 * certificate with that PIN, then saves and installs it. A container whose PIN doesn't unlock, or
 * whose fetch returns no bytes, is skipped. An exception from the fetch, the save or the install
 * skips only that container. The count returned includes only containers that passed all three
 * steps.
 */
namespace DraleRio.Agent.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using DraleRio.Core;

/// <summary>
/// Restores the certificates of remembered containers: unlocks each stored PIN, fetches the
/// certificate, saves it and installs it.
/// </summary>
internal sealed class RememberedCertRestorer(WindowsHelloPinVault vault, SoapService soap,
                                               CertificateStore store, WindowsCertStoreInstaller installer)
{
    /// <summary>Unlock + fetch + install each remembered certificate; returns how many were restored.</summary>
    public async Task<int> RestoreAsync(CancellationToken ct = default)
    {
        int restored = 0;
        foreach (var container in vault.ListRememberedContainers())
        {
            var pin = await vault.TryUnlockPinAsync(container, ct).ConfigureAwait(true);
            if (string.IsNullOrEmpty(pin)) continue; // not unlocked
            try
            {
                var raw = await soap.GetClientCertificateRawAsync(container, pin, ct).ConfigureAwait(true);
                if (raw.Length == 0) continue;
                store.Save(container, raw);
                installer.Install(container, raw);
                restored++;
            }
            catch { /* one bad cert shouldn't abort the rest */ }
        }
        return restored;
    }
}
