/*
 * Defines the one exception type for the signing client's failures, created only through static
 * factories that each fix the FaultKind and build a localized message. Server faults keep their
 * original text in RawFault and HTTP errors keep the status code in HttpStatus, so callers can
 * inspect the underlying data while showing Message.
 */
using System.Net.Http;

namespace DraleRio.Core;

/// <summary>
/// Thrown for every transport, HTTP, SOAP-fault and parsing failure. Carries the server's
/// raw fault text separately from the localized message.
/// </summary>
public sealed class SoapException : Exception
{
    public FaultKind Kind { get; }
    public string? RawFault { get; }
    public int? HttpStatus { get; }

    /// <summary>
    /// Private, so every instance comes from a factory, which keeps Kind consistent with whichever
    /// optional fields are set.
    /// </summary>
    private SoapException(FaultKind kind, string message, Exception? inner = null,
                          string? rawFault = null, int? httpStatus = null)
        : base(message, inner)
    {
        Kind = kind;
        RawFault = rawFault;
        HttpStatus = httpStatus;
    }

    /// <summary>
    /// Network failures reuse the inner exception's message unchanged, without localization, and
    /// keep that exception as InnerException.
    /// </summary>
    public static SoapException Network(Exception inner) =>
        new(FaultKind.Network, inner.Message, inner);

    /// <summary>
    /// HTTP error with the given status code.
    /// </summary>
    public static SoapException Http(int statusCode) =>
        new(FaultKind.Http,
            Localizer.L("error.http", statusCode),
            httpStatus: statusCode);

    /// <summary>
    /// Message comes from ServerFaultMap.Localize while the untouched fault text stays available in
    /// RawFault.
    /// </summary>
    public static SoapException SoapFault(string rawFault) =>
        new(FaultKind.SoapFault, ServerFaultMap.Localize(rawFault),
            rawFault: rawFault);

    /// <summary>
    /// Parse, UnexpectedResponse and InvalidBase64 all share FaultKind.Parse; only the localization
    /// key and its detail argument differ.
    /// </summary>
    public static SoapException Parse(string detail) =>
        new(FaultKind.Parse, Localizer.L("error.parseResponse", detail));

    public static SoapException UnexpectedResponse(string method) =>
        new(FaultKind.Parse, Localizer.L("error.unexpectedResponse", method));

    public static SoapException InvalidBase64(string tag) =>
        new(FaultKind.Parse, Localizer.L("error.invalidBase64", tag));

    public static SoapException Empty() =>
        new(FaultKind.EmptyResponse, Localizer.L("error.emptyResponse"));

    public enum FaultKind { Network, Http, SoapFault, Parse, EmptyResponse }
}
