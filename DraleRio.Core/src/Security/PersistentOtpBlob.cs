/*
 * Seals and opens the stored setup code. Encrypt draws a fresh salt and nonce, derives a 32-byte
 * key from the PIN with PBKDF2 and seals the UTF-8 code with AES-GCM. It places expiry, salt,
 * nonce and tag in a fixed header ahead of the ciphertext. TryDecrypt reads the same offsets back,
 * rebuilds the expiry bytes as associated data and returns null when any check fails, while
 * ReadExpiry only parses the header.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DraleRio.Core.Security;

/// <summary>
/// Stores the setup-account OTP encrypted at rest with the persistent PIN, so a
/// persistent (auto-unlock) account survives a process restart.
///
/// AES-256-GCM with a PBKDF2-SHA256 derived key. The record is additionally bound to its
/// expiry via GCM associated data (AAD), so an attacker who edits the expiry (e.g. pushes it
/// far into the future — same OTP, longer window) invalidates the tag and decryption fails.
///
/// Blob layout (53-byte header):
///   [0]      version (1)
///   [1..8]   expiry, unix seconds, little-endian  (also the GCM AAD)
///   [9..24]  PBKDF2 salt (16 bytes)
///   [25..36] AES-GCM nonce (12 bytes)
///   [37..52] AES-GCM tag (16 bytes)
///   [53..]   ciphertext (the OTP, UTF-8)
///
/// PBKDF2 is CPU-bound and runs on the caller's thread for every Encrypt/TryDecrypt call.
/// Don't invoke from UI code without marshalling to a worker thread.
/// </summary>
public static class PersistentOtpBlob
{
    private const byte Version = 1;
    private const int SaltLen = 16;
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private const int KeyLen = 32;
    private const int Pbkdf2Iterations = 200_000;
    private const int ExpiryOff = 1;
    private const int SaltOff = 9;
    private const int NonceOff = 25;
    private const int TagOff = 37;
    /// <summary>
    /// 53 is 1 + 8 + 16 + 12 + 16, the sizes of the version, expiry, salt, nonce and tag fields;
    /// the offsets above are their running totals.
    /// </summary>
    private const int HeaderLen = 53;

    public static byte[] Encrypt(string otpCode, string pin, DateTimeOffset expiresAt)
    {
        // Salt and nonce are new on each call, so encrypting the same code with the same PIN twice
        // gives different blobs, and no nonce is repeated under one key.
        var salt = RandomNumberGenerator.GetBytes(SaltLen);
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var key = DeriveKey(pin, salt);

        var plain = Encoding.UTF8.GetBytes(otpCode);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLen];

        // Unix seconds drop any fraction, so the stored expiry is in whole seconds. The same eight
        // bytes serve as both the associated data and the header field.
        var expiry = expiresAt.ToUnixTimeSeconds();
        Span<byte> aad = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(aad, expiry);

        using (var gcm = new AesGcm(key, TagLen))
            gcm.Encrypt(nonce, plain, cipher, tag, aad);

        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plain);

        // GCM ciphertext is as long as the plaintext, so a six-digit ASCII code gives a 59-byte
        // blob, and an empty code gives a bare 53-byte header.
        var blob = new byte[HeaderLen + cipher.Length];
        var span = blob.AsSpan();
        span[0] = Version;
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(ExpiryOff, 8), expiry);
        salt.CopyTo(span.Slice(SaltOff, SaltLen));
        nonce.CopyTo(span.Slice(NonceOff, NonceLen));
        tag.CopyTo(span.Slice(TagOff, TagLen));
        cipher.CopyTo(span.Slice(HeaderLen));
        return blob;
    }

    /// <summary>Expiry recovered from the blob without decrypting — drives the unlock-time expiry check.</summary>
    public static DateTimeOffset? ReadExpiry(byte[]? blob)
    {
        // The value is taken from the header unchecked; only a successful TryDecrypt shows it
        // matches what was sealed.
        if (blob is null || blob.Length < HeaderLen || blob[0] != Version) return null;
        return DateTimeOffset.FromUnixTimeSeconds(
            BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(ExpiryOff, 8)));
    }

    /// <summary>Returns the decrypted OTP, or null if the blob is malformed or the PIN is wrong (tag mismatch).</summary>
    public static string? TryDecrypt(byte[]? blob, string pin)
    {
        // Short or wrong-version blobs are rejected here, before the costly key derivation; a blob
        // of exactly 53 bytes passes and decrypts to an empty string.
        if (blob is null || blob.Length < HeaderLen || blob[0] != Version) return null;

        var span = blob.AsSpan();
        var expiry = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(ExpiryOff, 8));
        var salt = span.Slice(SaltOff, SaltLen).ToArray();
        var nonce = span.Slice(NonceOff, NonceLen).ToArray();
        var tag = span.Slice(TagOff, TagLen).ToArray();
        var cipher = span.Slice(HeaderLen).ToArray();

        // Writing the parsed value back gives the same eight bytes as the header, so any change to
        // them changes the associated data and makes the tag check fail.
        var aad = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(aad, expiry);

        var key = DeriveKey(pin, salt);
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, TagLen);
            gcm.Decrypt(nonce, cipher, tag, plain, aad);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null; // wrong PIN, or tampered record
        }
        finally
        {
            // This runs on success and failure alike, so the derived key and the plaintext buffer
            // are cleared on every path after derivation.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// The PIN is fed in as its UTF-8 bytes, and 200,000 SHA-256 iterations produce the 32-byte
    /// AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt,
            Pbkdf2Iterations, HashAlgorithmName.SHA256, KeyLen);
}
