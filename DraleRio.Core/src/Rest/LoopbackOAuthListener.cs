/*
 * Listens once on a fixed localhost port for the OAuth redirect, returns its query parameters,
 * answers the browser with a short HTML page and then shuts itself down. Start must run before
 * WaitForCallbackAsync. Stop, Dispose and a finished wait all clear the same listener field, so
 * one instance serves a single callback.
 */
using System.Net;
using System.Text;

namespace DraleRio.Core.Rest;

/// <summary>One-shot HTTP listener on <c>localhost:9111</c> that captures an OAuth callback.</summary>
public sealed class LoopbackOAuthListener : IDisposable
{
    public const int CallbackPort = 9111;
    public const string RedirectUri = "http://localhost:9111";

    private const string ClosePageHtml =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>TorlafenCloud</title></head>" +
        "<body style=\"font-family:Segoe UI,Helvetica,Arial,sans-serif;text-align:center;padding:3rem\">" +
        "<h2>TorlafenCloud</h2>" +
        "<p>Authentication complete. You can close this window and return to the app.</p>" +
        "</body></html>";

    /// <summary>
    /// Null before Start and after Stop; WaitForCallbackAsync treats null as a listener that could
    /// not start.
    /// </summary>
    private HttpListener? _listener;

    public sealed class ListenerException : Exception
    {
        public FailureKind Kind { get; }
        private ListenerException(FailureKind kind, string message) : base(message) => Kind = kind;

        public static ListenerException CannotStart() =>
            new(FailureKind.CannotStart, Localizer.L("error.rest.loopbackFailed"));
        public static ListenerException Timeout() =>
            new(FailureKind.Timeout, Localizer.L("error.rest.authCancelled"));
        public enum FailureKind { CannotStart, Timeout }
    }

    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{CallbackPort}/");
        try
        {
            // Start failures become a CannotStart error with a translated message, and the field
            // stays null.
            listener.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        {
            throw ListenerException.CannotStart();
        }
        _listener = listener;
    }

    public async Task<IReadOnlyDictionary<string, string>> WaitForCallbackAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var listener = _listener ?? throw ListenerException.CannotStart();

        var getContext = listener.GetContextAsync();
        // The linked source lets the delay end on the caller's token, or on the cancel below once
        // a request arrives first.
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delay = Task.Delay(timeout, delayCts.Token);

        Task winner = await Task.WhenAny(getContext, delay).ConfigureAwait(false);

        // When the delay finishes first, the listener is stopped. Caller cancellation then
        // surfaces as OperationCanceledException, and a plain elapsed timeout as a Timeout error.
        if (winner == delay)
        {
            Stop();
            if (ct.IsCancellationRequested)
            {
                ct.ThrowIfCancellationRequested();
            }
            throw ListenerException.Timeout();
        }

        delayCts.Cancel();

        HttpListenerContext context;
        try
        {
            // Any failure while obtaining the request is reported as a timeout.
            context = await getContext.ConfigureAwait(false);
        }
        catch (Exception)
        {
            throw ListenerException.Timeout();
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var query = context.Request.QueryString;
        // Parameters without a name are skipped and missing values become empty strings; a
        // repeated name yields the collection's comma-joined value.
        foreach (string? key in query.AllKeys)
        {
            if (key != null)
            {
                result[key] = query[key] ?? "";
            }
        }

        // Errors while writing the closing page are ignored, because the parameters are already
        // captured and are still returned.
        try
        {
            var body = Encoding.UTF8.GetBytes(ClosePageHtml);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, ct).ConfigureAwait(false);
            context.Response.Close();
        }
        catch
        {
        }

        Stop();

        return result;
    }

    public void Stop()
    {
        // The field is cleared first so repeated Stop or Dispose calls return at once. Stop and
        // Close are guarded separately so a failing Stop still lets Close run.
        var listener = _listener;
        _listener = null;
        if (listener == null)
        {
            return;
        }

        try
        {
            listener.Stop();
        }
        catch
        {
        }

        try
        {
            listener.Close();
        }
        catch
        {
        }
    }

    public void Dispose() => Stop();
}
