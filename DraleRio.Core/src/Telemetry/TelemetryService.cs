/*
 * Queues usage events on disk and sends them to the collection endpoint. Track builds an event,
 * writes it as its own file named by the event id, trims the queue to the cap and, by default,
 * starts a background flush. FlushAsync runs one at a time behind a one-slot semaphore. It
 * repeatedly takes the 50 oldest files by last-write time, posts their contents as one array and
 * deletes them on success. Enabled gates both paths and turns false for the life of the instance
 * once the server answers 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DraleRio.Core.Telemetry;

/// <summary>
/// Offline-first telemetry emitter:
/// events are written to a local queue (one file per eventId), then an async flush
/// POSTs up to 50 per request as a bare JSON array with a Bearer token.
/// Flush is best-effort: on failure the batch stays queued for the next attempt.
/// </summary>
public sealed class TelemetryService
{
    public const int MaxBatchSize = 50;
    public const int MaxQueuedEvents = 200;

    private readonly HttpClient _http;
    private readonly string _endpointUrl;
    private readonly string _token;
    private readonly TelemetryContext _context;
    private readonly string _queueDirectory;
    private readonly Func<DateTimeOffset> _now;
    private readonly bool _autoFlushOnTrack;
    /// <summary>
    /// One slot, so concurrent flushes, such as several fire-and-forget ones started by Track, run
    /// one after another, and each rereads the queue when its turn comes.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private volatile bool _mutedByServer; // 401 → endpoint rejected the token; stop flushing (still queue locally)

    public TelemetryService(
        HttpClient http,
        string? endpointUrl,
        string? token,
        TelemetryContext context,
        string? queueDirectory = null,
        Func<DateTimeOffset>? now = null,
        bool autoFlushOnTrack = true)
    {
        _autoFlushOnTrack = autoFlushOnTrack;
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpointUrl = endpointUrl ?? "";
        _token = token ?? "";
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _queueDirectory = queueDirectory ?? DefaultQueueDirectory();
        // Passing now fixes the event timestamps; it does not affect queue order, which comes from
        // file write times.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public static string DefaultQueueDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraleRio", "telemetry");

    /// <summary>False when no endpoint or token is configured — Track becomes a no-op.</summary>
    public bool Enabled => !_mutedByServer && _endpointUrl.Length > 0 && _token.Length > 0;

    public void Track(string eventName, IReadOnlyDictionary<string, string>? data = null)
    {
        if (!Enabled) return;
        try
        {
            var evt = TelemetryEvent.Create(_context, eventName, _now(), data);
            Directory.CreateDirectory(_queueDirectory);
            // Files are named by a fresh GUID so names never collide, and they are written without
            // a byte-order mark. The write comes before PruneQueue, so the new event counts toward
            // the 200 cap.
            File.WriteAllText(Path.Combine(_queueDirectory, $"{evt.EventId}.json"), evt.ToJson(), new UTF8Encoding(false));
            PruneQueue();
        }
        catch
        {
            // Telemetry must never break the app.
            return;
        }

        // Reached only when the write succeeded; the returned task is discarded, so any failure
        // inside it is swallowed by FlushSafeAsync.
        if (_autoFlushOnTrack) _ = FlushSafeAsync();
    }

    /// <summary>Flush queued events (oldest first) in batches of ≤50 until drained or a request fails.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // This check runs before the lock is taken. The loop below checks Enabled again on every
        // pass, because another flush holding the lock may set the 401 mute while this one waits.
        if (!Enabled || !Directory.Exists(_queueDirectory)) return;

        // If ct is cancelled while waiting, WaitAsync throws before the try, so the finally never
        // releases a slot that was not taken.
        await _flushLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Files this flush has already sent or dropped; one that can't be deleted (locked or
            // read-only) stays on disk but is not taken again, so the loop still ends.
            var handled = new HashSet<string>();
            while (Enabled)
            {
                // Each pass rereads the queue oldest first, and each success deletes its batch, so
                // 120 files go out as batches of 50, 50 and 20.
                var batch = QueuedFiles().Where(f => !handled.Contains(f)).Take(MaxBatchSize).ToList();
                if (batch.Count == 0) break;
                handled.UnionWith(batch);

                // Read + drop unreadable/garbage files; send only valid event JSON.
                var eventJson = new List<string>(batch.Count);
                foreach (var path in batch)
                {
                    string json;
                    // An unreadable file is skipped here but stays in batch, so it is deleted with
                    // the rest if the post succeeds or if the chunk holds nothing valid.
                    try { json = File.ReadAllText(path); }
                    catch { continue; }
                    // Event files are always objects; skip anything corrupt or foreign.
                    if (json.TrimStart().StartsWith('{')) eventJson.Add(json);
                    else TryDelete(path);
                }
                if (eventJson.Count == 0) // nothing valid in this chunk — clear and continue
                {
                    foreach (var path in batch) TryDelete(path);
                    continue;
                }

                // Bare JSON array (not an envelope), Bearer auth.
                using var req = new HttpRequestMessage(HttpMethod.Post, _endpointUrl)
                {
                    Content = new StringContent("[" + string.Join(",", eventJson) + "]",
                        Encoding.UTF8, "application/json"),
                };
                // Added after construction so values with odd chars don't throw in the ctor.
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
                // A network error or cancellation throws out of the loop and leaves this batch's
                // files in place for a later flush.
                using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    foreach (var path in batch) TryDelete(path);
                    continue;
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Server rejected the token.
                    // Stop flushing and drop the backlog for this session so it can't retry forever.
                    _mutedByServer = true;
                    foreach (var path in QueuedFiles()) TryDelete(path);
                    break;
                }
                break; // other failure: keep the batch for the next attempt
            }
        }
        finally
        {
            _flushLock.Release();
        }
    }

    private async Task FlushSafeAsync()
    {
        try { await FlushAsync().ConfigureAwait(false); }
        catch { /* best-effort */ }
    }

    private IEnumerable<string> QueuedFiles()
    {
        // Ordering by last-write time makes both flushing and pruning treat the earliest-written
        // files as the oldest.
        if (!Directory.Exists(_queueDirectory)) return Enumerable.Empty<string>();
        return Directory.EnumerateFiles(_queueDirectory, "*.json")
            .Select(f => new FileInfo(f))
            .OrderBy(f => f.LastWriteTimeUtc)
            .Select(f => f.FullName);
    }

    private void PruneQueue()
    {
        var files = QueuedFiles().ToList();
        // With 203 files, overflow is 3 and the three oldest are deleted; at 200 or fewer it is
        // zero or negative, and nothing is removed.
        var overflow = files.Count - MaxQueuedEvents;
        for (var i = 0; i < overflow; i++) TryDelete(files[i]);
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored, for example when a concurrent flush has already removed the file.
        try { File.Delete(path); } catch { }
    }
}
