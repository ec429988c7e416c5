/*
 * The required-update verdict: read from critical appcast items above the running version, cleared,
 * kept in and restored from the preferences, and the Blocked and Changed events.
 */
using DraleRio.Core.UI;

namespace DraleRio.Core.Tests;

/// <summary>
/// Tests for UpdateGate, built from a running version and in-memory preferences.
/// </summary>
public class UpdateGateTests
{

    /// <summary>
    /// Builds an appcast RSS feed. Each item has a sparkle:version, an optional criticalUpdate
    /// marker and an enclosure.
    /// </summary>
    private static string Appcast(params (string Version, bool Critical)[] items)
        => "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>"
           + string.Concat(items.Select(i =>
               $"<item><sparkle:version>{i.Version}</sparkle:version>{(i.Critical ? "<sparkle:criticalUpdate/>" : "")}" +
               $"<enclosure url=\"http://127.0.0.1/setup.exe\" /></item>"))
           + "</channel></rss>";

    [Fact]
    public void HighestCriticalItemAboveTheRunningVersionIsRequired()
    {
        var prefs = new TestPrefs();
        var gate = new UpdateGate(new Version(1, 2, 0, 0), prefs);

        gate.ApplyAppcast(Appcast(("1.3.0", false), ("1.1.0", true), ("1.2", true)));
        Assert.False(gate.IsUpdateRequired);

        gate.ApplyAppcast(Appcast(("1.3.0", true), ("1.5.0", true), ("1.9.0", false)));
        Assert.Equal(new Version(1, 5, 0, 0), gate.RequiredVersion);
        Assert.Equal("1.5.0.0", prefs.RequiredUpdateVersion);

        // An unclosed, unreadable feed leaves the earlier verdict unchanged.
        gate.ApplyAppcast("<rss><channel>");
        Assert.Equal(new Version(1, 5, 0, 0), gate.RequiredVersion);

        // A readable feed with no qualifying critical item clears both the verdict and the stored
        // preference.
        gate.ApplyAppcast(Appcast(("1.9.0", false)));
        Assert.Null(gate.RequiredVersion);
        Assert.Null(prefs.RequiredUpdateVersion);
    }

    [Fact]
    public void VerdictIsRestoredFromThePreferencesUntilTheRunningVersionReachesIt()
    {
        var prefs = new TestPrefs { RequiredUpdateVersion = "2.0.0.0" };
        Assert.Equal(new Version(2, 0, 0, 0), new UpdateGate(new Version(1, 0), prefs).RequiredVersion);

        // Once the running version reaches the stored one, construction drops the verdict and
        // clears the preference.
        var updated = new UpdateGate(new Version(2, 0, 0, 0), prefs);
        Assert.False(updated.IsUpdateRequired);
        Assert.Null(prefs.RequiredUpdateVersion);
    }

    [Fact]
    public void TryEnterBlocksWhileRequiredAndChangedFiresOnlyOnAChange()
    {
        var gate = new UpdateGate(new Version(1, 0), new TestPrefs());
        int blocked = 0, changed = 0;
        gate.Blocked += () => blocked++;
        gate.Changed += () => changed++;
        Assert.True(gate.TryEnter());

        // The same verdict applied twice raises Changed only once.
        gate.ApplyAppcast(Appcast(("1.1.0", true)));
        gate.ApplyAppcast(Appcast(("1.1.0", true)));
        Assert.Equal(1, changed);
        // A refused TryEnter raises Blocked.
        Assert.False(gate.TryEnter());
        Assert.Equal(1, blocked);

        // The second Clear changes nothing, so Changed rises only to 2. Afterwards TryEnter
        // succeeds without raising Blocked.
        gate.Clear();
        gate.Clear();
        Assert.Equal(2, changed);
        Assert.True(gate.TryEnter());
        Assert.Equal(1, blocked);
    }
}
