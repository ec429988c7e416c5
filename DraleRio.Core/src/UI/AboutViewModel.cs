/*
 * Backs the About window: the running version and the signing service the agent talks to, with the
 * fixed texts coming from the Localizer in the view.
 */
namespace DraleRio.Core.UI;

/// <summary>The About window's values.</summary>
public sealed class AboutViewModel(string version, string serviceHost)
{
    /// <summary>"Version 1.2.3" in the current language.</summary>
    public string VersionText => Localizer.L("about.version", version);

    /// <summary>The host name of the signing service.</summary>
    public string ServiceHost { get; } = serviceHost;
}
