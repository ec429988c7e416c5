/*
 * The telemetry queue: events kept as files, one flush posting them as a JSON array with the
 * bearer token, the 401 that mutes the service, and the cap on queued events.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using DraleRio.Core.Telemetry;

namespace DraleRio.Core.Tests;

/// <summary>
/// Tests for TelemetryService. Each test gets a fresh TempDir as the queue folder and a
/// StubHandler, so no real network is used and the queue can be checked by counting files.
/// </summary>
public class TelemetryServiceTests
{
    /// <summary>
    /// The one context shared by every service. Its last value, "ro-RO", is what the first test
    /// expects as each event's locale.
    /// </summary>
    private static readonly TelemetryContext Context = new("m1", "1.2.3", "rest", "10.0.19045", "x64", "Windows 10 Pro", "ro-RO");

    /// <summary>
    /// With autoFlushOnTrack off, Track only writes queue files, and sending happens only on an
    /// explicit FlushAsync. This lets the tests count files between the two steps.
    /// </summary>
    private static TelemetryService Service(StubHandler handler, string queue, Func<DateTimeOffset>? now = null)
        => new(new HttpClient(handler), "http://127.0.0.1:9/telemetry", "tok", Context, queue, now, autoFlushOnTrack: false);

    [Fact]
    public async Task EventsQueueAsFilesAndFlushAsOneArray()
    {
        using var dir = new TempDir();
        var handler = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        // A fixed clock at 07:30:05 with a +02:00 offset, so occurredAt can be compared exactly.
        var telemetry = Service(handler, dir.Path, () => new DateTimeOffset(2026, 12, 16, 7, 30, 5, TimeSpan.FromHours(2)));

        // A user culture with another calendar and time separator still gives an ISO UTC time.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH") { DateTimeFormat = { TimeSeparator = "." } };
        try
        {
            // Only the Track calls run under the switched culture. The check therefore covers what
            // Track wrote to the queue, not anything formatted later at flush time.
            telemetry.Track("app_start");
            telemetry.Track("sign_in_completed", new Dictionary<string, string> { ["certSerial"] = "0A" });
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // One file per tracked event.
        Assert.Equal(2, Directory.GetFiles(dir.Path, "*.json").Length);

        await telemetry.FlushAsync();

        // Both queued events must go out in a single request.
        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal("Bearer tok", request.Headers.GetValues("Authorization").Single());
        using var doc = JsonDocument.Parse(body);
        Assert.Equal(2, doc.RootElement.GetArrayLength());
        var names = doc.RootElement.EnumerateArray().Select(e => e.GetProperty("event").GetString()).ToList();
        Assert.Contains("sign_in_completed", names);
        Assert.Equal("ro-RO", doc.RootElement[0].GetProperty("locale").GetString());
        // 07:30:05 at +02:00 becomes 05:30:05 UTC, written with a Z suffix.
        Assert.Equal("2026-12-16T05:30:05Z", doc.RootElement[0].GetProperty("occurredAt").GetString());
        // A 204 answer counts as success, and the sent files are deleted.
        Assert.Empty(Directory.GetFiles(dir.Path));
    }

    [Fact]
    public async Task UnauthorizedMutesAndDropsTheQueue()
    {
        using var dir = new TempDir();
        var handler = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var telemetry = Service(handler, dir.Path);
        telemetry.Track("app_start");

        await telemetry.FlushAsync();

        // A 401 sets Enabled to false and also deletes the queued file rather than keeping it for
        // a retry.
        Assert.False(telemetry.Enabled);
        Assert.Empty(Directory.GetFiles(dir.Path));
        // While muted, Track writes nothing.
        telemetry.Track("app_start");
        Assert.Empty(Directory.GetFiles(dir.Path));
    }

    [Fact]
    public async Task FailedFlushKeepsTheBatchAndTheQueueIsCapped()
    {
        using var dir = new TempDir();
        var handler = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var telemetry = Service(handler, dir.Path);
        // Tracks three events past the cap. Only the count is checked, not which events were
        // dropped.
        for (int i = 0; i < TelemetryService.MaxQueuedEvents + 3; i++)
            telemetry.Track("e" + i);
        Assert.Equal(TelemetryService.MaxQueuedEvents, Directory.GetFiles(dir.Path).Length);

        await telemetry.FlushAsync();

        // One failed attempt per FlushAsync call, with no retry inside it.
        Assert.Single(handler.Sent);
        // A 503 leaves every queued file in place for a later flush.
        Assert.Equal(TelemetryService.MaxQueuedEvents, Directory.GetFiles(dir.Path).Length);
    }
}
