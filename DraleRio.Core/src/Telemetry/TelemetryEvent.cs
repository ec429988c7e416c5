/*
 * Builds the JSON shape of one usage event. A per-session TelemetryContext supplies the machine,
 * version, backend, OS and locale values, and Create stamps them onto a new TelemetryEvent along
 * with a fresh id, a UTC timestamp and a copy of the caller's data. ToJson turns the event into
 * the text that the queue stores, one file per event, and that the sender later joins into a JSON
 * array.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleRio.Core.Telemetry;

/// <summary>Static session properties stamped onto every event.</summary>
public sealed record TelemetryContext(
    string MachineId,
    string AppVersion,
    string Backend,
    string OsBuild,
    string OsArch,
    string OsEdition,
    string Locale);

/// <summary>One telemetry event in the envelope shape (schema 1).</summary>
public sealed record TelemetryEvent
{
    public const int CurrentSchema = 1;

    /// <summary>
    /// Create never sets Schema, so every event built there carries CurrentSchema, which is 1.
    /// </summary>
    [JsonPropertyName("schema")] public int Schema { get; init; } = CurrentSchema;
    [JsonPropertyName("eventId")] public string EventId { get; init; } = "";
    [JsonPropertyName("event")] public string Event { get; init; } = "";
    [JsonPropertyName("occurredAt")] public string OccurredAt { get; init; } = "";
    [JsonPropertyName("machineId")] public string MachineId { get; init; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = "";
    [JsonPropertyName("backend")] public string Backend { get; init; } = "";
    [JsonPropertyName("os")] public OsInfo Os { get; init; } = new();
    [JsonPropertyName("locale")] public string Locale { get; init; } = "";
    [JsonPropertyName("data")] public Dictionary<string, string> Data { get; init; } = new();

    public sealed record OsInfo
    {
        [JsonPropertyName("build")] public string Build { get; init; } = "";
        [JsonPropertyName("arch")] public string Arch { get; init; } = "";
        [JsonPropertyName("edition")] public string Edition { get; init; } = "";
    }

    /// <summary>Build an event from static context + per-event data (allocates a fresh eventId).</summary>
    public static TelemetryEvent Create(
        TelemetryContext ctx,
        string eventName,
        DateTimeOffset occurredAt,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // The time is converted to UTC and cut to whole seconds with a literal Z, so a time at
        // +02:00 comes out two hours earlier and any milliseconds are dropped. The invariant
        // culture keeps the Gregorian year and the ':' separator whatever the user's culture. The
        // data is copied, so later changes to the caller's dictionary don't reach the event, and
        // null becomes an empty object.
        return new TelemetryEvent
        {
            EventId = Guid.NewGuid().ToString(),
            Event = eventName,
            OccurredAt = occurredAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            MachineId = ctx.MachineId,
            AppVersion = ctx.AppVersion,
            Backend = ctx.Backend,
            Os = new OsInfo { Build = ctx.OsBuild, Arch = ctx.OsArch, Edition = ctx.OsEdition },
            Locale = ctx.Locale,
            Data = data is null ? new() : new Dictionary<string, string>(data),
        };
    }

    /// <summary>
    /// Property names come from the JsonPropertyName attributes, so OsInfo is written as a nested
    /// "os" object.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);
}
