/*
 * Stand-in for the signing provider's servers, as one ASP.NET Core minimal API: the OpenID Connect
 * sign-in (a plain stand-in that signs the hinted user in at once), the CSC-style REST API, the
 * SOAP web service, the telemetry collector and the update feed. It listens where --urls says
 * (default http://127.0.0.1:5080); tests build it in-process on a free loopback port.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DraleRio.StandIn;

/// <summary>Builds the stand-in web application.</summary>
public static class StandInServer
{
    private const string AuthPath = "realms/jallelin/protocol/openid-connect/";

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>The stand-in application with its state registered as a singleton.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var options = builder.Configuration.GetSection("StandIn").Get<StandInOptions>() ?? new StandInOptions();
        var state = new StandInState(options);
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.MapGet(AuthPath + "auth", (HttpRequest req) => Authorize(state, req));
        app.MapPost(AuthPath + "token", async (HttpRequest req) => Token(state, await req.ReadFormAsync()));

        app.MapPost("v2/credentials/list", (HttpRequest req) => WithUser(state, req, async (user, _) =>
            Results.Json(new JsonObject { ["credentialInfos"] = new JsonArray(CredentialJson(state, user, withId: true)) })));
        app.MapPost("v2/credentials/info", (HttpRequest req) => WithUser(state, req, async (user, body) =>
            OwnCredential(user, body) ? Results.Json(CredentialJson(state, user, withId: false)) : CredentialNotFound()));
        app.MapPost("v2/credentials/getChallenge", (HttpRequest req) => WithUser(state, req, async (user, body) =>
            OwnCredential(user, body) ? Results.Json(new JsonObject { ["challenge"] = state.NewChallenge(user) }) : CredentialNotFound()));
        app.MapPost("v2/credentials/authorize", (HttpRequest req) => WithUser(state, req, async (user, body) => AuthorizeCredential(state, user, body)));
        app.MapPost("v2/signatures/signHash", (HttpRequest req) => WithUser(state, req, async (user, body) => SignHashes(state, user, body)));

        app.MapPost("RemoteSignaturePublic52/RemoteSignaturePublicWS.asmx", async (HttpRequest req) =>
            StandInSoap.Handle(state, await new StreamReader(req.Body).ReadToEndAsync()));

        app.MapPost(options.TelemetryPath, async (HttpRequest req) =>
        {
            if (req.Headers.Authorization.ToString() != "Bearer " + options.TelemetryToken)
                return Results.Unauthorized();
            if (await JsonNode.ParseAsync(req.Body) is not JsonArray events)
                return Error("invalid_request", "a JSON array of events was expected");
            foreach (var e in events)
            {
                Console.WriteLine($"[telemetry] {e!.ToJsonString()}");
                state.TelemetryEvents.Enqueue(e.DeepClone());
            }
            return Results.NoContent();
        });

        // The update feed, the same for both architectures, and the placeholder download it offers.
        foreach (var feed in new[] { "appcast.xml", "appcast-arm64.xml" })
            app.MapGet(feed, (IWebHostEnvironment env) => ShippedFile(env, "appcast.xml", "application/xml"));
        app.MapGet("stand-in-update.txt", (IWebHostEnvironment env) =>
            ShippedFile(env, "stand-in-update.txt", "application/octet-stream"));
        return app;
    }

    /// <summary>A file shipped beside the stand-in, or 404 when it is not there.</summary>
    private static IResult ShippedFile(IWebHostEnvironment env, string name, string contentType)
    {
        var path = Path.Combine(env.ContentRootPath, name);
        return File.Exists(path) ? Results.File(path, contentType) : Results.NotFound();
    }

    private static IResult Error(string error, string description, int status = 400)
        => Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: status);

    private static IResult CredentialNotFound() => Error("credential_not_found", "no such credential for this user");

    /// <summary>Signs the hinted user (or the first one) in at once and redirects with a code.</summary>
    private static IResult Authorize(StandInState state, HttpRequest req)
    {
        var q = req.Query;
        string redirect = q["redirect_uri"].ToString();
        string separator = redirect.Contains('?') ? "&" : "?";
        string stateParam = Uri.EscapeDataString(q["state"].ToString());
        // An unknown client_id sends the error back to redirect_uri in this stub, unlike a
        // standard OAuth 2.0 authorization endpoint, which must not redirect when the client
        // identifier is invalid and reports the error to the user instead.
        if (q["client_id"] != state.Options.ClientId)
            return Results.Redirect($"{redirect}{separator}error=unauthorized_client&error_description=unknown%20client&state={stateParam}");
        var user = state.UserByEmail(q["login_hint"]) ?? state.Users.FirstOrDefault();
        if (user is null || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
            return Results.Redirect($"{redirect}{separator}error=invalid_request&state={stateParam}");
        // The redirect_uri is taken as given and is never matched against a list of URIs
        // registered for the client, unlike a standard OpenID Connect provider, which rejects a
        // redirect URI that was not registered.
        var code = state.NewAuthorizationCode(user, q["code_challenge"].ToString(), redirect);
        return Results.Redirect($"{redirect}{separator}code={Uri.EscapeDataString(code)}&state={stateParam}");
    }

    private static IResult Token(StandInState state, IFormCollection form)
    {
        if (form["client_id"] != state.Options.ClientId)
            return Error("invalid_client", "unknown client", 401);
        StandInUser? user;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                user = state.RedeemAuthorizationCode(form["code"].ToString(), form["redirect_uri"].ToString(), form["code_verifier"].ToString());
                if (user is null) return Error("invalid_grant", "the code is unknown, used, expired or does not match");
                state.OpenSessionWindow(user);
                break;
            case "refresh_token":
                user = state.RedeemRefreshToken(form["refresh_token"].ToString());
                if (user is null) return Error("invalid_grant", "the refresh token is unknown or was already used");
                break;
            case "password":
                user = state.UserByEmail(form["username"]);
                if (user is null || user.Options.Password != form["password"]) return Error("invalid_grant", "invalid user credentials");
                break;
            default:
                return Error("unsupported_grant_type", "grant type not supported");
        }
        return Results.Json(state.IssueTokens(user));
    }

    /// <summary>Checks the bearer token and hands the user and the JSON body on.</summary>
    private static async Task<IResult> WithUser(StandInState state, HttpRequest req, Func<StandInUser, JsonObject, Task<IResult>> handle)
    {
        var header = req.Headers.Authorization.ToString();
        var user = header.StartsWith("Bearer ", StringComparison.Ordinal) ? state.UserOfAccessToken(header[7..]) : null;
        if (user is null) return Error("invalid_token", "a valid bearer access token is required", 401);
        JsonObject body;
        try { body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return Error("invalid_request", "the body is not JSON"); }
        return await handle(user, body);
    }

    private static bool OwnCredential(StandInUser user, JsonObject body) => (string?)body["credentialID"] == user.CredentialId;

    private static JsonObject CredentialJson(StandInState state, StandInUser user, bool withId)
    {
        var json = new JsonObject();
        if (withId) json["credentialID"] = user.CredentialId;
        json["cert"] = new JsonObject
        {
            ["status"] = "valid",
            ["certificates"] = new JsonArray(Convert.ToBase64String(user.Certificate.RawData), Convert.ToBase64String(state.Ca.RawData)),
            ["subjectDN"] = user.Certificate.Subject,
        };
        json["auth"] = new JsonObject { ["mode"] = "explicit", ["expression"] = "PIN AND SMS" };
        json["jallelin"] = new JsonObject { ["mediumType"] = "CLOUD" };
        if (state.SessionWindow(user) is { } until)
            json["sessionSecondFactor"] = new JsonObject { ["validUntil"] = until.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") };
        return json;
    }

    private static string[] Hashes(JsonObject body)
        => (body["hashes"] as JsonArray)?.Select(h => (string?)h ?? "").ToArray() ?? [];

    private static IResult AuthorizeCredential(StandInState state, StandInUser user, JsonObject body)
    {
        if (!OwnCredential(user, body)) return CredentialNotFound();
        var authData = (body["authData"] as JsonArray ?? []).OfType<JsonObject>()
            .ToDictionary(a => (string?)a["id"] ?? "", a => (string?)a["value"] ?? "");
        if (!authData.TryGetValue("PIN", out var pin) || pin != user.Options.Pin)
            return Error("invalid_pin", "the PIN is not correct");
        if (authData.TryGetValue("SMS", out var sms))
        {
            var challenge = (string?)body["challenge"];
            if (!state.CheckChallenge(user, string.IsNullOrEmpty(challenge) ? null : challenge, sms))
                return Error("invalid_otp", "the SMS code is not correct or has expired");
        }
        else if (state.SessionWindow(user) is null)
        {
            return Error("second_factor_required", "no recent sign-in confirmation: an SMS code is required");
        }
        var hashes = Hashes(body);
        if (hashes.Length == 0) return Error("invalid_request", "no hashes");
        var sad = state.NewSad(user, hashes, (string?)body["hashAlgorithmOID"] ?? "");
        return Results.Json(new JsonObject { ["SAD"] = sad, ["expiresIn"] = 300 });
    }

    private static IResult SignHashes(StandInState state, StandInUser user, JsonObject body)
    {
        if (!OwnCredential(user, body)) return CredentialNotFound();
        var hashes = Hashes(body);
        var hashOid = (string?)body["hashAlgorithmOID"] ?? "";
        if (!state.RedeemSad((string?)body["SAD"] ?? "", user, hashes, hashOid))
            return Error("sad_expired", "the SAD is unknown, used, expired or bound to other hashes");
        try
        {
            var signatures = hashes.Select(h => (JsonNode)Convert.ToBase64String(StandInState.SignHash(user, Convert.FromBase64String(h), hashOid)));
            return Results.Json(new JsonObject { ["signatures"] = new JsonArray(signatures.ToArray()) });
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return Error("invalid_hash", e.Message);
        }
    }
}

/// <summary>The SOAP 1.1 service, in the format that the core's SoapService speaks.</summary>
internal static class StandInSoap
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Ns = "http://tempuri.org/";

    public static IResult Handle(StandInState state, string text)
    {
        XElement call;
        try
        {
            call = XDocument.Parse(text).Root?.Element(Soap + "Body")?.Elements().FirstOrDefault()
                   ?? throw new System.Xml.XmlException("no operation in the SOAP body");
        }
        catch (System.Xml.XmlException e)
        {
            return Fault("soap:Client", e.Message);
        }
        string Arg(string name) => call.Element(Ns + name)?.Value ?? "";
        string op = call.Name.LocalName;

        if (Arg("appToken") != state.Options.AppToken)
            return Fault("soap:Server", "Autentificarea a esuat");
        var user = state.UserBySoapName(Arg("username"));
        if (user is null || user.Options.Pin != Arg("pin"))
            return Fault("soap:Server", "Autentificarea nu s-a putut realiza: Parola este incorectă");

        switch (op)
        {
            case "RequestOtpCode":
                int.TryParse(Arg("cooldownSeconds"), out var cooldown);
                return state.SendSoapCode(user, cooldown)
                    ? Result(op, "true")
                    : Fault("soap:Server", "Codul OTP nu a putut fi trimis: Un SMS a fost deja trimis, așteptați");
            case "SignHash":
                if (!state.CheckSoapCode(user, Arg("otp")))
                    return Fault("soap:Server", "Codul OTP nu a putut fi validat: Codul OTP este incorect");
                try
                {
                    var signature = StandInState.SignHash(user, Convert.FromBase64String(Arg("hash")), Arg("hashAlgorithm"));
                    return Result(op, Convert.ToBase64String(signature));
                }
                catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
                {
                    return Fault("soap:Server", "Semnătura nu a putut fi realizată: " + e.Message);
                }
            case "MarkOtpCodeAsPersistent":
                if (!state.CheckSoapCode(user, Arg("otp")) || !int.TryParse(Arg("minutes"), out var minutes))
                    return Fault("soap:Server", "Operația nu a putut fi efectuată: Codul OTP este incorect");
                state.MarkSoapCodePersistent(user, minutes);
                return Result(op, "true");
            case "GetClientCertificate":
                return Result(op, Convert.ToBase64String(user.Certificate.RawData));
            default:
                return Fault("soap:Client", "Unknown operation " + op);
        }
    }

    private static IResult Envelope(XElement content, int status)
    {
        var doc = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XElement(Soap + "Body", content));
        return Results.Text(doc.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", statusCode: status);
    }

    private static IResult Result(string op, string value)
        => Envelope(new XElement(Ns + (op + "Response"), new XElement(Ns + (op + "Result"), value)), 200);

    private static IResult Fault(string code, string text)
        => Envelope(new XElement(Soap + "Fault", new XElement("faultcode", code), new XElement("faultstring", text)), 500);
}
