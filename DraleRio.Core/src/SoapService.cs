/*
 * Calls the signing provider's SOAP web service. Each operation is one SOAP 1.1 POST whose body
 * element carries the app token and the operation's arguments, bytes as base64, and whose answer
 * comes back in <OperationNameResult>. Every failure leaves as a SoapException: a SOAP fault with
 * its faultstring, a non-success status, a transport error or time-out, an empty body, unreadable
 * XML, a missing result or bad base64.
 */
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DraleRio.Core;

/// <summary>Client of the provider's SOAP signing service (OTP by SMS, hash signing, certificates).</summary>
public sealed class SoapService
{
    /// <summary>The XML namespace of the operation elements and the prefix of every SOAPAction.</summary>
    public const string Namespace = "http://tempuri.org/";

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Ns = Namespace;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _apiToken;

    public SoapService(HttpClient http, string endpoint, string apiToken)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = new Uri(endpoint ?? throw new ArgumentNullException(nameof(endpoint)));
        _apiToken = apiToken ?? "";
    }

    /// <summary>Has the provider send a one-time code by SMS to the user's phone; another may be
    /// requested once <paramref name="cooldownSeconds"/> have passed.</summary>
    public Task RequestOtpCodeRawAsync(string username, string pin, int cooldownSeconds, CancellationToken ct = default)
        => CallAsync("RequestOtpCode", ct,
            ("username", username), ("pin", pin), ("cooldownSeconds", cooldownSeconds.ToString()));

    /// <summary>Signs a precomputed hash with the user's key; returns the raw signature.</summary>
    public async Task<byte[]> SignHashRawAsync(string username, string pin, string otp, byte[] hash,
                                               string hashAlgorithmOid, CancellationToken ct = default)
    {
        string result = await CallAsync("SignHash", ct,
            ("username", username), ("pin", pin), ("otp", otp),
            ("hash", Convert.ToBase64String(hash)), ("hashAlgorithm", hashAlgorithmOid)).ConfigureAwait(false);
        return DecodeBase64(result, "SignHashResult");
    }

    /// <summary>Keeps an accepted one-time code valid for the given minutes (quick signing).</summary>
    public Task MarkOtpCodeAsPersistentRawAsync(string username, string pin, string otp, int minutes,
                                                CancellationToken ct = default)
        => CallAsync("MarkOtpCodeAsPersistent", ct,
            ("username", username), ("pin", pin), ("otp", otp), ("minutes", minutes.ToString()));

    /// <summary>The user's signing certificate as DER.</summary>
    public async Task<byte[]> GetClientCertificateRawAsync(string username, string pin, CancellationToken ct = default)
    {
        string result = await CallAsync("GetClientCertificate", ct,
            ("username", username), ("pin", pin)).ConfigureAwait(false);
        return DecodeBase64(result, "GetClientCertificateResult");
    }

    private static byte[] DecodeBase64(string text, string tag)
    {
        try { return Convert.FromBase64String(text.Trim()); }
        catch (FormatException) { throw SoapException.InvalidBase64(tag); }
    }

    /// <summary>Posts one operation and returns the text of its result element.</summary>
    private async Task<string> CallAsync(string operation, CancellationToken ct, params (string Name, string Value)[] args)
    {
        var call = new XElement(Ns + operation, new XElement(Ns + "appToken", _apiToken));
        foreach (var (name, value) in args)
            call.Add(new XElement(Ns + name, value));
        var envelope = new XDocument(new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XElement(Soap + "Body", call)));

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"),
        };
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{Namespace}{operation}\"");

        string body;
        int status;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(Timeout);
            using var response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw SoapException.Network(new TimeoutException("Request timed out"));
        }
        catch (HttpRequestException e)
        {
            throw SoapException.Network(e);
        }

        bool success = status is >= 200 and <= 299;
        if (success && string.IsNullOrWhiteSpace(body))
            throw SoapException.Empty();

        XDocument doc;
        try
        {
            doc = XDocument.Parse(body);
        }
        catch (XmlException e)
        {
            // A failed status with a body that is not SOAP is reported by its status.
            throw success ? SoapException.Parse(e.Message) : SoapException.Http(status);
        }

        if (doc.Descendants(Soap + "Fault").FirstOrDefault() is { } fault)
            throw SoapException.SoapFault(fault.Element("faultstring")?.Value ?? "");
        if (!success)
            throw SoapException.Http(status);

        return doc.Descendants(Ns + operation + "Result").FirstOrDefault()?.Value
               ?? throw SoapException.UnexpectedResponse(operation);
    }
}
