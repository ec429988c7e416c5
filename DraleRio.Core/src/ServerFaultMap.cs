/*
 * Maps a raw server fault string to a localized message by trying three tables in a fixed order:
 * whole-sentence anchors that must start the fault, operation prefixes whose remaining text may
 * still name a cause, and keyword rules applied to the whole text. Every comparison runs on
 * Normalize output, which strips diacritics and lowercases, so matching ignores accents and case.
 * Text that nothing matches falls through to a generic message carrying the server text verbatim.
 * All tables are static and read-only, and Localizer.L turns the chosen key and any detail into
 * the final string.
 */
using System.Globalization;
using System.Text;

namespace DraleRio.Core;

/// <summary>
/// Turns the fault text the server returns into a message in the user's language.
///
/// Two jobs, in order:
/// <list type="number">
///   <item>
///     <description>
///       <b>Classify.</b> A fault is either <em>self-contained</em> (it already names its
///       cause) or a <em>wrapper</em> (it only names the operation that failed, e.g.
///       "Autentificarea nu s-a putut realiza: <i>null</i>").
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Match on meaning, not bytes.</b> One keyword set per cause instead of one
///       literal per phrasing, so a reworded fault still matches.
///     </description>
///   </item>
/// </list>
///
/// The Romanian fault strings are the matching <em>anchors</em>, not output: they're what
/// the server sends, so they stay here as technical constants.
/// </summary>
public static class ServerFaultMap
{
    /// <summary>
    /// Causes recognised by keywords: a rule matches when every one of its keywords
    /// occurs in the normalized text.
    /// </summary>
    static readonly Rule[] Rules =
    [
        new("error.fault.expiredOtp", ["otp", "expirat"]),

        new("error.fault.invalidOtp", ["otp", "incorect"]),
        new("error.fault.invalidOtp", ["otp", "corect"]),
        new("error.fault.invalidOtp", ["otp", "invalid"]),
        new("error.fault.invalidOtp", ["padding is invalid"]),

        new("error.fault.invalidCredentials", ["parol", "incorect"]),
        new("error.fault.invalidCredentials", ["autentificare", "esuat"]),
        new("error.fault.invalidCredentials", ["date", "autentificare", "validate"]),

        new("error.fault.smsRateLimit", ["sms", "deja"]),

        new("error.fault.certificateRevoked", ["certificat", "revocat"]),
        new("error.fault.certificateRevoked", ["certificat", "suspendat"]),
        new("error.fault.accountLocked", ["cont", "blocat"]),
    ];

    /// <summary>
    /// Self-contained faults. The anchor is a whole fixed sentence, matched positionally:
    /// it must <em>start</em> the normalized fault.
    /// </summary>
    static readonly SelfContained[] SelfContainedFaults =
    [
        new("error.fault.md5NotSupported", Normalize("Algoritmul MD5 nu este suportat")),
        new("error.fault.appTokenRejected", Normalize("Autentificarea a esuat")),
    ];

    /// <summary>
    /// Wrappers: the server names the failed operation, followed by the cause
    /// (often just <c>null</c>).
    /// </summary>
    static readonly WrapperPrefix[] WrapperPrefixes =
    [
        new("Autentificarea nu s-a putut realiza: ",                    "error.fault.op.validateCredentials"),
        new("Codul OTP nu a putut fi trimis: ",                         "error.fault.op.requestOtp"),
        new("Codul OTP nu a putut fi validat: ",                        "error.fault.op.validateOtp"),
        new("Operația nu a putut fi efectuată: ",                       "error.fault.op.markOtpPersistent"),
        new("Numărul de semnături rămase nu a putut fi obținut: ",      "error.fault.op.remainingSignatures"),
        new("Numărul total de semnături rămase nu a putut fi obținut: ","error.fault.op.totalSignatures"),
        new("Numărul de telefon nu a putut fi obținut: ",               "error.fault.op.phoneNumber"),
        new("Emailul nu a putut fi obținut: ",                          "error.fault.op.email"),
        new("Metoda OTP nu a putut fi obținută: ",                      "error.fault.op.otpMethod"),
        new("Certificatul nu a putut fi obținut: ",                     "error.fault.op.getCertificate"),
        new("Certificatul nu a putut fi validat: ",                     "error.fault.op.validateCertificate"),
        new("Semnătura nu a putut fi realizată: ",                      "error.fault.op.signHash"),
    ];

    /// <summary>
    /// The one function callers use.
    /// </summary>
    public static string Localize(string raw)
    {
        // Trimming keeps leading whitespace from defeating the StartsWith checks below and keeps
        // padding out of the cause cut from this text.
        string text = raw.Trim();
        string norm = Normalize(text);

        // Anchors are tried before wrappers and rules, so "Autentificarea a esuat" yields
        // appTokenRejected even though the invalidCredentials rule for autentificare plus esuat
        // would also match it.
        foreach (SelfContained anchor in SelfContainedFaults)
            if (norm.StartsWith(anchor.Anchor, StringComparison.Ordinal))
                return Localizer.L(anchor.Key);

        // Longest prefix wins.
        foreach (WrapperPrefix wrapper in WrapperPrefixes.OrderByDescending(p => p.Prefix.Length))
        {
            // The stored prefix is normalized on each pass, so a fault written with or without
            // diacritics still selects its wrapper; for example "Codul OTP nu a putut fi validat:
            // null" selects the validateOtp prefix. Its trailing space is not required, since
            // trimming removes it from a fault whose cause is empty.
            if (!norm.StartsWith(Normalize(wrapper.Prefix).TrimEnd(), StringComparison.Ordinal))
                continue;

            // The cause is cut from the trimmed original rather than the normalized text, so the
            // detail keeps the server's accents; the length guard gives an empty cause when the
            // text is shorter than the prefix. In the example above the cause is "null".
            string cause = text.Length >= wrapper.Prefix.Length
                ? text[wrapper.Prefix.Length..].Trim()
                : "";

            // If the body itself names a known cause, report that cause.
            if (MatchRule(cause) is { } known)
                return Localizer.L(known);

            // Otherwise report the failed operation, with the server's cause (or the
            // whole text when there is none) as its detail.
            string tail = string.IsNullOrEmpty(cause) ? text : cause;
            // Continuing the example, "null" hits no rule, so the result is the validateOtp
            // message with "null" as detail; a body such as "Codul OTP a expirat" would instead
            // have returned the expiredOtp message above.
            return Localizer.L(wrapper.FallbackKey, tail);
        }

        // With no wrapper prefix matched, the keyword rules run over the whole trimmed text.
        if (MatchRule(text) is { } generic)
            return Localizer.L(generic);

        // Last resort: surface the server text verbatim.
        return Localizer.L("error.serverGeneric", text);
    }

    /// <summary>
    /// Returns the key of the first rule in array order whose keywords all occur in the text, or
    /// null when none does. Order matters because expiredOtp sits ahead of the invalidOtp rules,
    /// and because corect also occurs inside incorect, a text with otp and incorect matches
    /// invalidOtp through more than one rule.
    /// </summary>
    static string? MatchRule(string text)
    {
        string normalized = Normalize(text);
        foreach (Rule rule in Rules)
        {
            // Keywords are normalized as well, so they may be written with or without diacritics;
            // matching is by substring, not by whole word.
            if (rule.Keywords.All(k => normalized.Contains(Normalize(k), StringComparison.Ordinal)))
                return rule.Key;
        }
        return null;
    }

    /// <summary>
    /// Accent- and case-insensitive: combining marks are stripped, so a keyword matches
    /// text written with or without diacritics.
    /// </summary>
    static string Normalize(string s)
    {
        // FormD splits an accented letter into a base letter plus a combining mark, e.g. ă into a
        // and a breve; dropping NonSpacingMark characters leaves a, and recomposing to FormC then
        // lowercasing invariantly gives a culture-independent comparison key.
        string decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    sealed record Rule(string Key, string[] Keywords);

    /// <summary>Normalized, anchored from position 0 — see <see cref="SelfContainedFaults"/>.</summary>
    sealed record SelfContained(string Key, string Anchor);

    /// <summary>
    /// Prefix is kept in raw form, normalized only when compared; FallbackKey is used only when the
    /// cause names no known rule.
    /// </summary>
    sealed record WrapperPrefix(string Prefix, string FallbackKey);
}
