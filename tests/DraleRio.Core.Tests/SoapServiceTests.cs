/*
 * The SOAP client's wire format and error paths: the request it posts, and each kind of failure
 * arriving as its SoapException.
 */
using System.Net;
using DraleRio.Core.Rest;

namespace DraleRio.Core.Tests;

public class SoapServiceTests
{
    /// <summary>
    /// Messages are compared against Localizer.L output, so the language is pinned to English.
    /// </summary>
    public SoapServiceTests() => Localizer.Language = AppLanguage.English;

    /// <summary>
    /// The helper wraps a body in a SOAP 1.1 envelope.
    /// </summary>
    private static string Envelope(string inner)
        => $"<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{inner}</soap:Body></soap:Envelope>";

    /// <summary>
    /// Requests go to the handler given to HttpClient, which records them in Sent.
    /// </summary>
    private static SoapService Soap(StubHandler handler) => new(new HttpClient(handler), "http://127.0.0.1:9/ws.asmx", "app-token");

    [Fact]
    public async Task SignHashPostsTheOperationAndDecodesTheResult()
    {
        var handler = new StubHandler(_ => StubHandler.Text(HttpStatusCode.OK,
            Envelope("<SignHashResponse xmlns=\"http://tempuri.org/\"><SignHashResult>AQID</SignHashResult></SignHashResponse>")));

        // The hash [9, 9] is sent as "CQk=", and the result "AQID" decodes to [1, 2, 3].
        var sig = await Soap(handler).SignHashRawAsync("ana", "1234", "654321", [9, 9], "2.16.840.1.101.3.4.2.1");

        Assert.Equal(new byte[] { 1, 2, 3 }, sig);
        var (request, body) = Assert.Single(handler.Sent);
        // The SOAPAction header is the quoted operation name under the tempuri namespace.
        Assert.Equal("\"http://tempuri.org/SignHash\"", request.Headers.GetValues("SOAPAction").Single());
        Assert.Equal("text/xml", request.Content!.Headers.ContentType!.MediaType);
        Assert.Contains("<appToken>app-token</appToken>", body);
        Assert.Contains("<hash>CQk=</hash>", body);
    }

    /// <summary>
    /// A 500 carrying a fault is a SoapFault and a bare 502 is Http. An empty 200 is EmptyResponse.
    /// Unclosed XML, a wrong element or a non-base64 result are all Parse.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Autentificarea a esuat</faultstring></soap:Fault>", SoapException.FaultKind.SoapFault)]
    [InlineData(HttpStatusCode.BadGateway, "", SoapException.FaultKind.Http)]
    [InlineData(HttpStatusCode.OK, "", SoapException.FaultKind.EmptyResponse)]
    [InlineData(HttpStatusCode.OK, "<unclosed>", SoapException.FaultKind.Parse)]
    [InlineData(HttpStatusCode.OK, "<Other xmlns=\"http://tempuri.org/\" />", SoapException.FaultKind.Parse)]
    [InlineData(HttpStatusCode.OK, "<GetClientCertificateResult xmlns=\"http://tempuri.org/\">@@</GetClientCertificateResult>", SoapException.FaultKind.Parse)]
    public async Task FailuresArriveAsSoapExceptions(HttpStatusCode status, string inner, SoapException.FaultKind kind)
    {
        // The empty and unclosed bodies are sent raw, outside an envelope.
        var body = inner == "" || inner == "<unclosed>" ? inner : Envelope(inner);
        var handler = new StubHandler(_ => StubHandler.Text(status, body));

        var ex = await Assert.ThrowsAsync<SoapException>(() => Soap(handler).GetClientCertificateRawAsync("ana", "1234"));

        Assert.Equal(kind, ex.Kind);
        // For a fault, the message is the localized meaning rather than the raw fault text.
        if (kind == SoapException.FaultKind.SoapFault) Assert.Equal(Localizer.L("error.fault.appTokenRejected"), ex.Message);
        if (kind == SoapException.FaultKind.Http) Assert.Equal(502, ex.HttpStatus);
    }

    [Fact]
    public async Task TransportErrorIsANetworkFailure()
    {
        // Nothing is expected to listen on loopback port 1, so the request fails in transport and
        // arrives as Network.
        var soap = new SoapService(new HttpClient(), "http://127.0.0.1:1/ws.asmx", "t");
        var ex = await Assert.ThrowsAsync<SoapException>(() => soap.RequestOtpCodeRawAsync("ana", "1234", 60));
        Assert.Equal(SoapException.FaultKind.Network, ex.Kind);
    }
}
