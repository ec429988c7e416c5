/*
 * The two steps of the REST signing dialog: the PIN, then, when the server wants one, the SMS code.
 */
namespace DraleRio.Core.UI;

/// <summary>The step the REST signing dialog is on.</summary>
public enum RestSigningStep
{
    /// <summary>Entering the certificate PIN.</summary>
    Pin,
    /// <summary>Entering the SMS code.</summary>
    Code,
}
