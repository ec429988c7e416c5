/*
 * Keeps one persisted one-time code per container as a single credential blob whose target is
 * built from the container name. Expiry and Unlock both read the blob and check the expiry it
 * carries against the caller's clock. When that expiry is missing or has passed, they delete the
 * entry and return null. Unlock then tries the PIN on the blob. Save replaces any earlier entry,
 * and Forget removes it.
 */
using DraleRio.Core.Security;

namespace DraleRio.Agent.Services;

internal sealed class CredentialManagerOtpStore : IPersistentOtpStore
{
    private static string Target(string container) => "DraleRio:PersistentOtp:" + container;

    public DateTimeOffset? Expiry(string container, DateTimeOffset now)
    {
        if (!WindowsCredential.TryReadBytes(Target(container), out var blob))
            return null;
        var expiry = PersistentOtpBlob.ReadExpiry(blob);
        // An expiry equal to now already counts as expired, so the entry is deleted at that exact
        // moment.
        if (expiry is null || expiry <= now) { WindowsCredential.Delete(Target(container)); return null; }
        return expiry;
    }

    public string? Unlock(string container, string pin, DateTimeOffset now)
    {
        if (!WindowsCredential.TryReadBytes(Target(container), out var blob))
            return null;
        var expiry = PersistentOtpBlob.ReadExpiry(blob);
        if (expiry is null || expiry <= now) { WindowsCredential.Delete(Target(container)); return null; }
        return PersistentOtpBlob.TryDecrypt(blob, pin);
    }

    public void Save(string container, string otpCode, string pin, DateTimeOffset expiresAt)
    {
        var blob = PersistentOtpBlob.Encrypt(otpCode, pin, expiresAt);
        WindowsCredential.Write(Target(container), blob);
    }

    public void Forget(string container) => WindowsCredential.Delete(Target(container));
}
