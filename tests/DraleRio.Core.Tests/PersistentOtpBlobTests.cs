/*
 * The sealed quick-sign code: it opens with the right PIN only, and an edited expiry or a cut
 * blob does not open at all.
 */
using DraleRio.Core.Security;

namespace DraleRio.Core.Tests;

public class PersistentOtpBlobTests
{
    private static readonly DateTimeOffset Expiry = DateTimeOffset.FromUnixTimeSeconds(1_900_000_000);

    [Fact]
    public void EncryptedCodeOpensWithItsPin()
    {
        var blob = PersistentOtpBlob.Encrypt("123456", "1234", Expiry);

        Assert.Equal("123456", PersistentOtpBlob.TryDecrypt(blob, "1234"));
        Assert.Equal(Expiry, PersistentOtpBlob.ReadExpiry(blob));
    }

    [Fact]
    public void WrongPinEditedExpiryAndShortBlobGiveNull()
    {
        var blob = PersistentOtpBlob.Encrypt("123456", "1234", Expiry);
        Assert.Null(PersistentOtpBlob.TryDecrypt(blob, "9999"));

        var edited = (byte[])blob.Clone();
        edited[1] ^= 0x01;
        Assert.Null(PersistentOtpBlob.TryDecrypt(edited, "1234"));

        Assert.Null(PersistentOtpBlob.TryDecrypt(blob[..40], "1234"));
        Assert.Null(PersistentOtpBlob.ReadExpiry(blob[..40]));
    }
}
