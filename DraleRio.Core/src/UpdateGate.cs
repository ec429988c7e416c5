/*
 * Holds signing back while an update is required. An appcast item marked critical whose version is
 * above the running one makes that version required (the highest such); an appcast without one
 * clears it. The verdict is kept in the preferences so that it holds across restarts, and dropped
 * once the running version reaches it. Blocked fires when an operation is held back, Changed when
 * the verdict really changes.
 */
using System.Xml;
using System.Xml.Linq;
using DraleRio.Core.UI;

namespace DraleRio.Core;

/// <summary>The required-update verdict that gates signing operations.</summary>
public sealed class UpdateGate
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    private readonly Version _current;
    private readonly IAppPreferences _prefs;
    private readonly object _lock = new();
    private Version? _required;

    /// <summary>Raised when an operation is held back because an update is required.</summary>
    public event Action? Blocked;

    /// <summary>Raised when the required version changes.</summary>
    public event Action? Changed;

    public UpdateGate(Version current, IAppPreferences prefs)
    {
        _current = Normalize(current ?? throw new ArgumentNullException(nameof(current)));
        _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        if (Version.TryParse(prefs.RequiredUpdateVersion, out var stored) && Normalize(stored) > _current)
            _required = Normalize(stored);
        else if (prefs.RequiredUpdateVersion is not null)
            prefs.RequiredUpdateVersion = null;
    }

    /// <summary>The version that must be installed; null when none is required.</summary>
    public Version? RequiredVersion { get { lock (_lock) return _required; } }

    /// <summary>True while an update is required.</summary>
    public bool IsUpdateRequired => RequiredVersion is not null;

    /// <summary>Lets an operation through; false, with <see cref="Blocked"/> raised, while an update is required.</summary>
    public bool TryEnter()
    {
        if (!IsUpdateRequired) return true;
        Blocked?.Invoke();
        return false;
    }

    /// <summary>Drops the verdict.</summary>
    public void Clear() => Set(null);

    /// <summary>Reads the verdict from an appcast; malformed XML leaves it as it was.</summary>
    public void ApplyAppcast(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (XmlException) { return; }

        Version? highest = null;
        foreach (var item in doc.Descendants("item"))
        {
            if (item.Element(Sparkle + "criticalUpdate") is null) continue;
            string? text = item.Element(Sparkle + "version")?.Value
                           ?? item.Element("enclosure")?.Attribute(Sparkle + "version")?.Value;
            if (!Version.TryParse(text?.Trim(), out var version)) continue;
            version = Normalize(version);
            if (version > _current && (highest is null || version > highest))
                highest = version;
        }
        Set(highest);
    }

    private void Set(Version? required)
    {
        lock (_lock)
        {
            if (Equals(_required, required)) return;
            _required = required;
            _prefs.RequiredUpdateVersion = required?.ToString();
        }
        Changed?.Invoke();
    }

    /// <summary>Four components, missing ones as zero, so that 2.1 and 2.1.0.0 compare equal.</summary>
    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
