/*
 * Windows Hello for the agent. Remembered certificate PINs are kept in Credential Manager, sealed
 * with AES-GCM under a key that only a Windows Hello confirmation releases. Such a key is derived
 * per scope: a Hello key credential (KeyCredentialManager) signs the scope's name, and the SHA-256
 * of that signature (RSA PKCS#1 v1.5, the same every time) is the 32-byte key. The session store
 * uses the same derivation and sealing for its refresh token.
 */
using System.Security.Cryptography;
using System.Text;
using DraleRio.Core.Security;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace DraleRio.Agent.Services;

/// <summary>PINs remembered per container, released by Windows Hello; and Hello-derived sealing keys.</summary>
public sealed class WindowsHelloPinVault : IPinVault
{
    private const string PinTargetPrefix = "DraleRio:HelloPin:";
    private const string PinScope = "\u0001DraleRio.RememberedPin.v1";
    private const int NonceLength = 12;
    private const int TagLength = 16;

    private static string Target(string container) => PinTargetPrefix + container;

    public async Task<bool> IsHelloAvailableAsync() => await KeyCredentialManager.IsSupportedAsync();

    public bool HasSavedPin(string container) => WindowsCredential.TryReadBytes(Target(container), out var blob) && blob.Length > 0;

    public async Task<string?> TryUnlockPinAsync(string container, CancellationToken ct = default)
    {
        if (!WindowsCredential.TryReadBytes(Target(container), out var sealedPin) || sealedPin.Length == 0)
            return null;
        byte[]? key = null;
        try
        {
            key = await DeriveScopedKeyAsync(PinScope, forceRecreate: false, ct).ConfigureAwait(true);
            var pin = Unseal(key, sealedPin);
            try { return Encoding.UTF8.GetString(pin); }
            finally { CryptographicOperations.ZeroMemory(pin); }
        }
        catch (Exception)
        {
            // Declined, cancelled, no Hello, or a key that no longer opens the PIN.
            return null;
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
        }
    }

    public void Forget(string container) => WindowsCredential.Delete(Target(container));

    /// <summary>The containers that have a remembered PIN.</summary>
    public IReadOnlyList<string> ListRememberedContainers()
        => WindowsCredential.Enumerate(PinTargetPrefix).Select(t => t[PinTargetPrefix.Length..]).ToList();

    /// <summary>
    /// The 32-byte key of <paramref name="scope"/>, after one Windows Hello confirmation.
    /// <paramref name="forceRecreate"/> replaces the scope's Hello key, so anything sealed before
    /// can no longer be opened; otherwise the existing key is used (and made when there is none).
    /// </summary>
    public static async Task<byte[]> DeriveScopedKeyAsync(string scope, bool forceRecreate, CancellationToken ct)
    {
        string name = "DraleRio.Hello." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)))[..16];
        KeyCredentialRetrievalResult result = forceRecreate
            ? await KeyCredentialManager.RequestCreateAsync(name, KeyCredentialCreationOption.ReplaceExisting).AsTask(ct)
            : await KeyCredentialManager.OpenAsync(name).AsTask(ct);
        if (!forceRecreate && result.Status == KeyCredentialStatus.NotFound)
            result = await KeyCredentialManager.RequestCreateAsync(name, KeyCredentialCreationOption.FailIfExists).AsTask(ct);
        if (result.Status != KeyCredentialStatus.Success)
            throw new InvalidOperationException($"Windows Hello did not release the key ({result.Status}).");

        var challenge = CryptographicBuffer.ConvertStringToBinary(scope, BinaryStringEncoding.Utf8);
        var signed = await result.Credential.RequestSignAsync(challenge).AsTask(ct);
        if (signed.Status != KeyCredentialStatus.Success)
            throw new InvalidOperationException($"Windows Hello did not sign ({signed.Status}).");
        CryptographicBuffer.CopyToByteArray(signed.Result, out byte[] signature);
        try { return SHA256.HashData(signature); }
        finally { CryptographicOperations.ZeroMemory(signature); }
    }

    /// <summary>AES-GCM: nonce (12 bytes), tag (16 bytes), then the ciphertext.</summary>
    public static byte[] Seal(byte[] key, byte[] plaintext)
    {
        var blob = new byte[NonceLength + TagLength + plaintext.Length];
        var nonce = blob.AsSpan(0, NonceLength);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagLength);
        gcm.Encrypt(nonce, plaintext, blob.AsSpan(NonceLength + TagLength), blob.AsSpan(NonceLength, TagLength));
        return blob;
    }

    /// <summary>Opens what <see cref="Seal"/> made; throws CryptographicException for a wrong key or an edited blob.</summary>
    public static byte[] Unseal(byte[] key, byte[] sealedBlob)
    {
        if (sealedBlob.Length < NonceLength + TagLength)
            throw new CryptographicException("The sealed value is too short.");
        var plaintext = new byte[sealedBlob.Length - NonceLength - TagLength];
        using var gcm = new AesGcm(key, TagLength);
        gcm.Decrypt(sealedBlob.AsSpan(0, NonceLength), sealedBlob.AsSpan(NonceLength + TagLength),
            sealedBlob.AsSpan(NonceLength, TagLength), plaintext);
        return plaintext;
    }
}
