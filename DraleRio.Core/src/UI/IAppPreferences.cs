/*
 * The host-side services the view-models depend on: the start-at-login registration and the
 * user's saved preferences. The Windows agent implements both; tests hand in small fakes.
 */
namespace DraleRio.Core.UI;

/// <summary>Registration of the app to start when the user signs in.</summary>
public interface IStartupRegistry
{
    /// <summary>True when the app is registered to start at sign-in.</summary>
    bool IsRegistered { get; }

    /// <summary>Registers the app; throws when the registration cannot be written.</summary>
    void Register();

    /// <summary>Removes the registration; throws when it cannot be removed.</summary>
    void Unregister();
}

/// <summary>The user's persisted preferences. A null value means none was chosen.</summary>
public interface IAppPreferences
{
    /// <summary>What closing the main window does.</summary>
    CloseAction? CloseAction { get; set; }

    /// <summary>The pinned display language; null follows the system.</summary>
    AppLanguage? Language { get; set; }

    /// <summary>The Terms of Service version the user accepted.</summary>
    string? AcceptedTermsVersion { get; set; }

    /// <summary>The update version that must be installed before signing goes on.</summary>
    string? RequiredUpdateVersion { get; set; }
}
