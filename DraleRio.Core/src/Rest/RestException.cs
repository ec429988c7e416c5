/*
 * Carries REST failures as one exception type whose Kind says where the failure arose. Factories
 * build a translated message for each kind. API errors also keep the server's code, HTTP status
 * and description alongside a message chosen from the code.
 */
namespace DraleRio.Core.Rest;

/// <summary>Error raised by <see cref="RestService"/>, convertible to a localized, user-facing message.</summary>
public sealed class RestException : Exception
{
    public enum RestErrorKind
    {
        Network,
        Http,
        Api,
        Parse,
        NotConfigured,
        SessionExpired,
    }

    /// <summary>
    /// Code and Description are set only by Api; HttpStatus is set by Http and Api.
    /// </summary>
    public RestErrorKind Kind { get; }
    public string? Code { get; }
    public int? HttpStatus { get; }
    public string? Description { get; }

    private RestException(RestErrorKind kind, string message, Exception? inner = null, string? code = null, int? httpStatus = null, string? description = null)
        : base(message, inner)
    {
        Kind = kind;
        Code = code;
        HttpStatus = httpStatus;
        Description = description;
    }

    /// <summary>
    /// Keeps the inner exception and reuses its message untranslated.
    /// </summary>
    public static RestException Network(Exception inner) =>
        new(RestErrorKind.Network, inner.Message, inner);

    public static RestException Http(int statusCode) =>
        new(RestErrorKind.Http, Localizer.L("error.http", statusCode), httpStatus: statusCode);

    public static RestException Api(string code, string? description, int status) =>
        new(RestErrorKind.Api, LocalizeApiError(code, description), code: code, httpStatus: status, description: description);

    public static RestException Parse(string detail) =>
        new(RestErrorKind.Parse, Localizer.L("error.parseResponse", detail));

    /// <summary>
    /// Uses the same message that LocalizeApiError gives a rejected client.
    /// </summary>
    public static RestException NotConfigured() =>
        new(RestErrorKind.NotConfigured, Localizer.L("error.fault.appTokenRejected"));

    public static RestException SessionExpired() =>
        new(RestErrorKind.SessionExpired, Localizer.L("error.rest.sessionExpired"));

    /// <summary>Maps an TorlafenCloud API <c>ErrorCode</c> to a translated message.</summary>
    internal static string LocalizeApiError(string code, string? description)
    {
        // Codes are lowercased invariantly, so "Invalid_PIN" maps like "invalid_pin". Unknown
        // codes fall back to a generic message built from the trimmed description, or from the
        // code itself when the description is null, empty or whitespace. For example, code "quota"
        // with description " Too many " produces a message containing "Too many".
        return code.ToLowerInvariant() switch
        {
            "invalid_grant" => Localizer.L("error.fault.invalidCredentials"),
            "unauthorized_client" or "unsupported_grant_type" or "invalid_client" =>
                Localizer.L("error.fault.appTokenRejected"),
            "invalid_pin" => Localizer.L("error.fault.invalidPin"),
            "invalid_authentication_data" => Localizer.L("error.fault.invalidAuthData"),
            "invalid_otp" or "invalid_challenge" => Localizer.L("error.fault.invalidOtp"),
            "invalid_hash" => Localizer.L("error.fault.invalidHash"),
            "sad_expired" => Localizer.L("error.fault.sadExpired"),
            "second_factor_required" => Localizer.L("error.fault.secondFactorRequired"),
            "sad_exhausted" => Localizer.L("error.fault.sadExhausted"),
            "credential_locked" => Localizer.L("error.fault.accountLocked"),
            "credential_not_found" => Localizer.L("error.fault.credentialNotFound"),
            "credential_revoked" => Localizer.L("error.fault.certificateRevoked"),
            _ => Localizer.L("error.serverGeneric", string.IsNullOrEmpty(description?.Trim()) ? code : description!.Trim()),
        };
    }
}

/// <summary>An authorized remote-signing session opened against TorlafenCloud REST.</summary>
public sealed record RemoteSession(
    string Email,
    string CredentialID,
    string RefreshToken,
    byte[]? CertificateDer = null
);
