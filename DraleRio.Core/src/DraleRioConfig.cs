/*
 * Holds the server addresses, credentials and client identity the desktop client uses, as one
 * immutable record. Only SoapEndpoint and ApiToken must be passed, and the rest fall back to the
 * parameter defaults. Default builds a fresh instance with the built-in production values on every
 * access, leaving ApiToken and OAuthClientSecret empty.
 */
namespace DraleRio.Core;

/// <summary>
/// Desktop-client endpoint config: which servers the client talks to.
///
/// The desktop signs in against <see cref="AuthUrl"/> and calls the REST API
/// at <see cref="ApiBaseUrl"/>; signing goes through the SOAP endpoint
/// <see cref="SoapEndpoint"/>.
///
/// Every default URL is https://.
/// </summary>
public sealed record DraleRioConfig(
    string SoapEndpoint,
    string ApiToken,
    string UpdateFeedUrl = "",
    string TelemetryUrl = "",
    string TelemetryToken = "",
    string OAuthClientId = "your-oauth-client-id",
    string OAuthClientSecret = "",
    string ApiBaseUrl = "https://api.signing-service.example",
    string AuthUrl = "https://auth.signing-service.example")
{
    /// <summary>
    /// Default production configuration: hardcoded SOAP listener, OAuth2
    /// issuer, public REST API. Deploying a different server is a source
    /// build that edits the values here before building.
    /// </summary>
    public static DraleRioConfig Default => new(
        SoapEndpoint: "https://ca.signing-provider.example/RemoteSignaturePublic52/RemoteSignaturePublicWS.asmx",
        ApiToken: "",
        UpdateFeedUrl: "",
        OAuthClientId: "your-oauth-client-id",
        OAuthClientSecret: "",
        ApiBaseUrl: "https://api.signing-service.example",
        AuthUrl: "https://auth.signing-service.example");

    /// <summary>
    /// Fixed key string for this settings section; as a const it is copied into calling assemblies
    /// at build time, so changing it needs those callers rebuilt.
    /// </summary>
    public const string SectionName = "DraleRio";
}
