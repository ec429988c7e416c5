/*
 * The host's secure storage the signing view-models use: remembered PINs behind Windows Hello, the
 * persisted one-time code of the quick-sign mode, and the unlock of a Hello-protected session.
 */
namespace DraleRio.Core.Security;

/// <summary>PINs remembered per container and released through Windows Hello.</summary>
public interface IPinVault
{
    /// <summary>True when Windows Hello can be used on this machine.</summary>
    Task<bool> IsHelloAvailableAsync();

    /// <summary>True when a PIN is remembered for the container.</summary>
    bool HasSavedPin(string container);

    /// <summary>Releases the remembered PIN after a Hello prompt; null when declined or failed.</summary>
    Task<string?> TryUnlockPinAsync(string container, CancellationToken ct = default);

    /// <summary>Forgets the PIN remembered for the container.</summary>
    void Forget(string container);
}

/// <summary>The persisted one-time code of the quick-sign mode, sealed with the PIN.</summary>
public interface IPersistentOtpStore
{
    /// <summary>When the stored code expires; null when none is stored or it has expired.</summary>
    DateTimeOffset? Expiry(string container, DateTimeOffset now);

    /// <summary>The stored code, opened with the PIN; null when expired or the PIN is wrong.</summary>
    string? Unlock(string container, string pin, DateTimeOffset now);

    /// <summary>Stores the code sealed with the PIN until the given expiry.</summary>
    void Save(string container, string otpCode, string pin, DateTimeOffset expiresAt);

    /// <summary>Removes the stored code.</summary>
    void Forget(string container);
}

/// <summary>Unlocks a stored session whose refresh token is protected by Windows Hello.</summary>
public interface ISigningUnlocker
{
    /// <summary>True while the stored session's refresh token is still sealed.</summary>
    bool SessionLocked { get; }

    /// <summary>Unlocks the session; false when the user declines or the unlock fails.</summary>
    Task<bool> UnlockSessionAsync(CancellationToken ct = default);
}
