/*
 * Holds the required terms version. IsAcceptanceRequired is true unless the stored version matches
 * exactly, so null or "1.0" requires acceptance.
 */
namespace DraleRio.Core.UI;

/// Version of the Terms of Service the user must have accepted.
public static class TermsOfService
{
    public const string CurrentVersion = "1.1";

    public static bool Enabled => false;

    public static bool IsAcceptanceRequired(string? acceptedVersion)
        => !string.Equals(acceptedVersion, CurrentVersion, StringComparison.Ordinal);
}
