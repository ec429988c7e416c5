/*
 * The REST client's rules that need no server: PKCE, the authorization URL, base64url, the factors
 * of an auth expression, the leaf of a certificate chain and the chooser's item for a certificate.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DraleRio.Core.Rest;
using DraleRio.Core.UI;

namespace DraleRio.Core.Tests;

public class RestRulesTests
{

    [Fact]
    public void PkceChallengeIsTheBase64UrlSha256OfTheVerifier()
    {
        var pkce = RestService.MakePkce();
        // The challenge is recomputed the S256 way: SHA-256 of the ASCII verifier, then base64url.
        Assert.Equal(43, pkce.Verifier.Length);
        Assert.Equal(RestService.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(pkce.Verifier))), pkce.Challenge);
        // Two calls give different verifiers, so the verifier is not a fixed value.
        Assert.NotEqual(pkce.Verifier, RestService.MakePkce().Verifier);
    }

    [Fact]
    public void AuthorizationUrlCarriesTheFlowParameters()
    {
        // The authorization path is built under the second URL, which is why it starts with
        // "/base/".
        var rest = new RestService(new HttpClient(), new EmptySessions(), "http://127.0.0.1:5080/", "http://127.0.0.1:5080/base/", "client-1");
        var url = rest.BuildAuthorizationUrl("http://localhost:9111", "st", "ch", "ana@example.test");

        Assert.Equal("/base/realms/jallelin/protocol/openid-connect/auth", url.AbsolutePath);
        var q = url.Query;
        Assert.Contains("response_type=code", q);
        Assert.Contains("client_id=client-1", q);
        // Reserved characters are percent-encoded, and the space in the scope becomes %20 rather
        // than '+'.
        Assert.Contains("redirect_uri=http%3A%2F%2Flocalhost%3A9111", q);
        Assert.Contains("scope=openid%20credential", q);
        Assert.Contains("code_challenge=ch&code_challenge_method=S256", q);
        Assert.Contains("login_hint=ana%40example.test", q);
        // Without the email argument, no login_hint parameter is added at all.
        Assert.DoesNotContain("login_hint", rest.BuildAuthorizationUrl("r", "s", "c").Query);
    }

    [Fact]
    public void Base64UrlRoundTripsAndRejectsImpossibleLengths()
    {
        var bytes = new byte[] { 0xfb, 0xff, 0xfe, 0x01 };
        var text = RestService.Base64UrlEncode(bytes);
        // Standard base64 of fb ff fe is "+//+", and url-safe characters turn it into "-__-". The
        // byte 01 gives "AQ==", and dropping the padding leaves "AQ".
        Assert.Equal("-__-AQ", text);
        Assert.Equal(bytes, RestService.Base64UrlDecode(text));
        // A length of 5 leaves one character over a multiple of four, which no byte count can
        // produce, so decoding gives null.
        Assert.Null(RestService.Base64UrlDecode("abcde"));
    }

    [Fact]
    public void AuthFactorsDropOperatorsAndDecideSms()
    {
        // AND, OR and the parentheses are dropped, and factor names are upper-cased, so "sms" and
        // "Otp" become "SMS" and "OTP".
        Assert.Equal(new HashSet<string> { "PIN", "SMS", "OTP" }, RestService.AuthFactors("PIN and (sms OR Otp)"));
        Assert.True(new RestService.CredentialInfo("c", null, null, "PIN AND SMS").UsesSMS);
        Assert.False(new RestService.CredentialInfo("c", null, null, "PIN").UsesSMS);
        // A credential with no auth expression is treated as using SMS.
        Assert.True(new RestService.CredentialInfo("c", null, null, null).UsesSMS);
    }

    [Fact]
    public void LeafOfAChainIsTheCertificateThatIssuesNoOther()
    {
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The basic constraints mark this certificate as a CA, so it can issue the leaf.
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        using var leafKey = RSA.Create(2048);
        var leafReq = new CertificateRequest("CN=Leaf", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var leaf = leafReq.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), [1, 2, 3]);

        // The chain mixes bare base64 DER with PEM, and the leaf comes second, so neither format
        // nor position decides which is the leaf.
        var chain = new[] { Convert.ToBase64String(ca.RawData), leaf.ExportCertificatePem() };
        Assert.Equal(leaf.RawData, RestService.LeafCertificateDer(chain));
        // The unparseable "%%%" is skipped. The CA on its own then issues no other certificate and
        // counts as the leaf.
        Assert.Equal(ca.RawData, RestService.LeafCertificateDer(["%%%", Convert.ToBase64String(ca.RawData)]));
        Assert.Null(RestService.LeafCertificateDer([]));
    }

    [Fact]
    public void CertificateWhoseNameJoinsTwoValuesInOnePartIsStillOffered()
    {
        // The common name and the serial number in one relative distinguished name.
        var name = new AsnWriter(AsnEncodingRules.DER);
        // A single SET holds both attribute pairs, CN and then serialNumber, which makes one
        // relative distinguished name with two values.
        using (name.PushSequence())
        using (name.PushSetOf())
        {
            using (name.PushSequence()) { name.WriteObjectIdentifier("2.5.4.3"); name.WriteCharacterString(UniversalTagNumber.UTF8String, "Ana Popescu"); }
            using (name.PushSequence()) { name.WriteObjectIdentifier("2.5.4.5"); name.WriteCharacterString(UniversalTagNumber.PrintableString, "PNORO-123"); }
        }
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest(new X500DistinguishedName(name.Encode()), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

        var item = RestCredentialItem.From(new RestService.CredentialInfo("c", cert.RawData, null, null));
        // The expected common name is whatever .NET reports as the simple name, whichever value
        // that picks.
        Assert.Equal(cert.GetNameInfo(X509NameType.SimpleName, false), item!.CommonName);
    }
}
