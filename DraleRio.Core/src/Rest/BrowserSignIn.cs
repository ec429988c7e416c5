/*
 * Runs an OAuth authorization-code sign-in with PKCE through the system browser. A loopback
 * listener is started, and the authorization URL is handed to the caller's browser callback. The
 * one callback's query is then checked for an error, a matching state and a code, and the code is
 * returned with its verifier.
 */
namespace DraleRio.Core.Rest;

/// <summary>Raised when the browser or callback flow fails and cannot continue.</summary>
public sealed class BrowserSignInException : Exception
{
    public BrowserSignInException(string message) : base(message)
    {
    }
}

/// <summary>Browser-based OAuth sign-in flow: start loopback listener, open browser, wait for callback.</summary>
public static class BrowserSignIn
{
    public sealed record Result(string Code, string CodeVerifier);

    public static async Task<Result> RunAsync(
        RestService rest,
        Action<Uri> openBrowser,
        TimeSpan timeout,
        string? loginHint = null,
        CancellationToken ct = default)
    {
        // The listener starts before the browser opens so the redirect cannot arrive unheard, and
        // the using statement disposes it on every exit, including each throw below.
        using var listener = new LoopbackOAuthListener();
        listener.Start();

        var pkce = RestService.MakePkce();
        // Sixteen random bytes, base64url-encoded, form the state that must come back unchanged in
        // the callback.
        var state = RestService.Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

        var authUrl = rest.BuildAuthorizationUrl(LoopbackOAuthListener.RedirectUri, state, pkce.Challenge, loginHint);
        openBrowser.Invoke(authUrl);

        var query = await listener.WaitForCallbackAsync(timeout, ct).ConfigureAwait(false);

        // A reported error takes precedence over the other checks; its description is shown when
        // present, otherwise the bare error value.
        if (query.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
        {
            var message = query.TryGetValue("error_description", out var description) && !string.IsNullOrEmpty(description)
                ? description
                : error;
            throw new BrowserSignInException(Localizer.L("rest.import.authFailed", message));
        }

        if (!query.TryGetValue("state", out var returnedState) || returnedState != state)
        {
            throw new BrowserSignInException(Localizer.L("rest.import.stateMismatch"));
        }

        // A callback with a matching state but no code is treated as a cancelled sign-in.
        if (!query.TryGetValue("code", out var code) || string.IsNullOrEmpty(code))
        {
            throw new BrowserSignInException(Localizer.L("error.rest.authCancelled"));
        }

        return new Result(code, pkce.Verifier);
    }
}
