/*
 * The host's store for the remote-signing session. RestService reads the stored refresh token and
 * writes back a rotated one; the import view-model saves the session it signs in, either with the
 * persistence the user chose or with the mode already in force.
 */
namespace DraleRio.Core.Rest;

/// <summary>How a remote session is kept beyond this process.</summary>
public enum SessionPersistence
{
    /// <summary>Kept in this process only; nothing is written.</summary>
    Off = 0,
    /// <summary>Stored with its refresh token sealed under a Windows Hello key.</summary>
    Hello = 1,
    /// <summary>Stored with the refresh token in its unprotected form.</summary>
    Full = 2,

    /// <summary>Alias of <see cref="Off"/>.</summary>
    Ephemeral = Off,
    /// <summary>Alias of <see cref="Off"/>.</summary>
    ForThisRun = Off,
    /// <summary>Alias of <see cref="Off"/>.</summary>
    MemoryOnly = Off,
    /// <summary>Alias of <see cref="Hello"/>.</summary>
    Persisted = Hello,
    /// <summary>Alias of <see cref="Hello"/>.</summary>
    UntilAutomaticSignout = Hello,
    /// <summary>Alias of <see cref="Full"/>.</summary>
    UntilSignout = Full,
}

/// <summary>Holds at most one <see cref="RemoteSession"/> for the signed-in account.</summary>
public interface IRemoteSessionStore
{
    /// <summary>The stored session, or null when there is none.</summary>
    RemoteSession? Load();

    /// <summary>Stores a session, keeping the persistence mode already in force.</summary>
    void Save(RemoteSession session);

    /// <summary>Stores a session with an explicit persistence mode.</summary>
    Task SaveAsync(RemoteSession session, SessionPersistence persistence, CancellationToken ct = default);

    /// <summary>Replaces the stored session's refresh token with a rotated one.</summary>
    void UpdateRefreshToken(string refreshToken);
}
