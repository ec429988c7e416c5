/*
 * Resolves UI text keys to English or Romanian strings through one process-wide language setting,
 * and keeps both translation tables in memory as static dictionaries. Callers assign Language,
 * possibly from the result of DetectSystemLanguage, and every later call to L reads that setting
 * to pick a table. A real change raises LanguageChanged so that subscribers can read their text
 * again. A lookup falls through from the chosen table to the English table and then to the raw
 * key. The formatting overload then runs that result through string.Format with the invariant
 * culture. Nullable reference annotations are switched off for this file, so the compiler does not
 * track null flow here.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraleRio.Core;

/// <summary>
/// Simple in-code localizer for English and Romanian (interfata in romana / in limba engleza).
/// </summary>
public static class Localizer
{
    /// <summary>
    /// This is the single backing value shared by every caller in the process, so all windows
    /// always see the same language and there is no per-window setting. It starts as English and
    /// stays English until something assigns Language, because DetectSystemLanguage only reports a
    /// value and never stores it. Writes should go through the Language setter so that the change
    /// event fires. Assigning this field directly would switch the table L reads without telling
    /// any subscriber. Open windows would then keep showing the old text until they happen to call
    /// L again.
    /// </summary>
    private static AppLanguage _language = AppLanguage.English;

    /// <summary>The current display language. Changing it notifies open windows.</summary>
    public static AppLanguage Language
    {
        // L reads this getter on every lookup, so the table it picks always reflects the latest
        // assignment rather than a value captured when a window was built. The getter returns the
        // field as it is, with no detection or caching. Code that needs the starting language
        // should read this property, because the event below only reports later changes.
        get => _language;
        // Assignment follows a fixed order: leave if the value is unchanged, store the new value,
        // then notify. For example, switching from English to Romanian stores Romanian and raises
        // LanguageChanged exactly once. Assigning Romanian again right afterwards returns at the
        // first check and raises nothing. Switching back to English stores English and raises the
        // event once more. No other state changes here, so the two dictionaries stay as they are
        // and only the choice between them moves.
        set
        {
            // Equal values return early, so assigning the current language again does nothing and
            // raises no event. Subscribers therefore refresh only on a real switch. One
            // consequence is that assigning English while the field still holds its starting
            // English value is silent too. A window that opens later cannot rely on the event to
            // learn the current language. It has to call L for its initial text itself.
            if (_language == value) return;
            // The value is stored before the event is raised, because a handler that calls L sees
            // the new table only if the field already holds it. If the order were reversed,
            // handlers would run while the old value was still in place. They would redraw the
            // previous language and then get no further event to correct it.
            _language = value;
            // The null-conditional call makes a change with no subscribers a plain assignment with
            // nothing else done. Handlers run synchronously on the thread that assigned Language,
            // in the order they subscribed, and the setter returns only after all of them have
            // finished. If one handler throws, the exception reaches the code that assigned
            // Language and the remaining handlers are skipped. The new value stays stored because
            // it was written above. The event is static, so it keeps a reference to each
            // subscriber until that subscriber unsubscribes.
            LanguageChanged?.Invoke();
        }
    }

    /// <summary>Raised after <see cref="Language"/> changes, so open windows can refresh their text.</summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// The language matching the current Windows language (Romanian for ro-*, English otherwise).
    /// </summary>
    public static AppLanguage DetectSystemLanguage()
    {
        // The whole culture check sits inside a try block. Any exception raised while reading the
        // current UI culture therefore becomes an English result instead of reaching the caller.
        // Callers can use the return value directly without their own exception handling.
        try
        {
            // Only the two-letter language part of CurrentUICulture is compared, so the region
            // does not matter: ro-RO and ro-MD both give "ro" and map to Romanian. By contrast,
            // en-US gives "en" and fr-FR gives "fr", and both map to English, as does the
            // invariant culture. The comparison is ordinal and ignores case, so "RO" would also
            // match. The result is only returned. The caller must assign it to Language before the
            // tables switch or any event fires.
            return string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ro", StringComparison.OrdinalIgnoreCase)
                ? AppLanguage.Romanian
                : AppLanguage.English;
        }
        catch
        {
            // Any failure falls back to English, the same language the backing field starts with.
            // A failed detection and no detection at all therefore leave the app in the same
            // state.
            return AppLanguage.English;
        }
    }

    /// <summary>Looks up a translated string. Falls back to English, then to the key itself.</summary>
    public static string L(string key)
    {
        // Any Language value other than Romanian selects the English table. Language is read once
        // here, so both lookups below use the English table as the second step whatever the
        // setting becomes during the call. Trace: with Language set to Romanian, the key
        // "button.cancel" finds "Anulează" in the Romanian table and returns at the next line.
        var table = Language == AppLanguage.Romanian ? Romanian : English;
        // The chosen table is tried first. Both dictionaries use the default string comparer, so
        // keys match ordinally and case-sensitively: "button.cancel" is found, but "Button.Cancel"
        // is missing from every table and ends up returned as written. A null key makes
        // TryGetValue throw ArgumentNullException, so no fallback step is reached for null.
        if (table.TryGetValue(key, out var value)) return value;
        // A key missing from the Romanian table still shows the English text instead of the key,
        // so a partly translated entry stays readable. In English mode this repeats the lookup
        // that just failed and misses again. The call then drops through to returning the key.
        if (English.TryGetValue(key, out var fallback)) return fallback;
        // As a last resort the key string itself is returned. An unknown key such as "foo.bar"
        // appears on screen as "foo.bar" rather than causing an exception or a null result. A
        // missing entry is visible to the user but never breaks the caller, and this method
        // therefore never returns null.
        return key;
    }

    /// <summary>Looks up a translated string and substitutes {0}, {1}… placeholders.</summary>
    public static string L(string key, params object?[] args)
    {
        // The text is resolved through the single-argument overload, so the same table choice and
        // the English-then-key fallback apply before any formatting. A call with only a key binds
        // to L(string), because overload resolution prefers the normal form over the expanded
        // params form. This overload therefore runs only when arguments are written or an array is
        // passed. If a null array is passed explicitly, reading args.Length below throws
        // NullReferenceException.
        var format = L(key);
        // An empty array returns the text untouched, so any braces in it are not parsed. Otherwise
        // placeholders are filled using the invariant culture, so numbers ignore the UI language.
        // For example, "otp.cooldown" with 30 gives "You can request another code in 30 s" or
        // "Puteți cere un alt cod în 30 s", and 1.5 prints as "1.5" in both languages. Extra
        // arguments are ignored. A placeholder index with no matching argument throws
        // FormatException, for instance passing one value for "update.available.info", which uses
        // {0} and {1}. After a fallback to the key, the key itself is the format string.
        return args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// This table holds English text for every key and is also the fallback L uses whenever the
    /// Romanian table lacks a key. A key added here alone therefore already shows in English under
    /// either language. Static field initializers run in declaration order when the class is first
    /// used, so this table is filled before any L call can read it. The entries use index
    /// initializers, which go through the indexer setter, so a repeated key keeps its last value
    /// instead of throwing. Placeholders such as {0} and {1} are positional for the formatting
    /// overload, and the \n escapes produce line breaks between paragraphs.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        // Common buttons
        ["button.cancel"] = "Cancel",
        ["button.ok"] = "OK",
        ["button.close"] = "Close",
        ["button.back"] = "Back",
        // Title bar
        ["titlebar.authorize"] = "Authorize signature",
        ["titlebar.import"] = "Import certificate",
        ["titlebar.certDetails"] = "Certificate details",
        ["titlebar.update"] = "Software update",
        // Form fields
        ["field.username.label"] = "User (CNP):",
        ["field.pin.label"] = "Certificate password (PIN):",
        ["field.pin.placeholder"] = "Enter your certificate password",
        ["field.otp.label"] = "Verification code:",
        ["field.otp.placeholder"] = "6-digit code",
        // OTP window
        ["otp.heading"] = "Authorize the operation with your digital certificate",
        ["otp.signingAs"] = "Signing as: {0}",
        ["otp.requestor"] = "Requested by {0}",
        ["otp.requestor.unknown"] = "Requested by an unidentified application",
        ["otp.digest"] = "{0}: {1}",
        ["otp.unlockHello"] = "Unlock saved password with Windows Hello",
        ["otp.sendSms"] = "Send verification code",
        ["otp.cooldown"] = "You can request another code in {0} s",
        ["otp.skipSms"] = "Skip the verification code for the next hour",
        ["otp.skipSms.tooltip"] = "After this signature succeeds, ElreTix will register the verification code with the server and reuse it for the next hour. You'll still need to enter your certificate password on each signature.",
        ["otp.requestNewCode"] = "Request a new verification code",
        ["otp.authorize"] = "Authorize",
        ["otp.status.quickSigning"] = "Quick signing active — enter only your password (about {0} min left).",
        ["otp.error.helloFailed"] = "Windows Hello didn't unlock your saved password. Enter it manually below.",
        ["otp.status.pinUnlocked"] = "Password unlocked. Request the verification code to continue.",
        ["otp.status.smsSent"] = "Verification code sent. Enter the 6-digit code below.",
        ["otp.error.wrongPinOrExpired"] = "Incorrect password, or the quick-signing session has expired.",
        ["otp.error.quickExpired"] = "The quick-signing session has expired. Request a new verification code. ({0})",
        // Import certificate window
        ["import.heading"] = "Authentication and certificate import",
        ["import.subtitle"] = "Enter the credentials used when the certificate was issued, then confirm the verification code. ElreTix will download the certificate from the server and save it as a signing identity.",
        ["import.rememberMe"] = "Remember my password (Windows Hello)",
        ["import.rememberMe.tooltip"] = "Stores your certificate password securely behind Windows Hello so signing doesn't ask for it each time. Requires Windows Hello to be set up on this PC.",
        ["import.submit"] = "Authenticate and import",
        ["import.status.verifyingOtp"] = "Verifying the code…",
        ["import.status.authenticating"] = "Authenticating and downloading certificate…",
        ["import.error.emptyCert"] = "Server returned an empty certificate.",
        ["import.status.imported"] = "Certificate imported as '{0}'.",
        ["import.warning.rememberFailed"] = "The certificate was imported, but your password couldn't be saved to Windows Hello: {0}",
        // Certificate details window
        ["certinfo.heading"] = "Certificate details",
        ["certinfo.commonName"] = "Common name",
        ["certinfo.subject"] = "Subject",
        ["certinfo.issuer"] = "Issuer",
        ["certinfo.serial"] = "Serial number",
        ["certinfo.validity"] = "Validity",
        ["certinfo.keySize"] = "Key size",
        ["certinfo.sigAlg"] = "Signature algorithm",
        ["certinfo.fingerprint"] = "SHA-256 fingerprint",
        ["certinfo.keySizeBits"] = "{0} bit",
        ["certinfo.expiredSuffix"] = "  (expired)",
        ["certinfo.windowsDetails"] = "Windows certificate details…",
        // Main window
        ["main.cert.heading"] = "Certificate",
        ["main.cert.import"] = "Log in…",
        ["main.cert.reimport"] = "Choose another certificate…",
        ["main.cert.choose"] = "Choose a certificate…",
        ["main.cert.details"] = "Certificate details…",
        ["main.cert.remove"] = "Log out",
        ["main.settings.tooltip"] = "Settings",
        ["main.footer"] = "ElreTix runs in the background so Adobe Acrobat, Word, Edge and other apps can sign with your cloud certificate. Find its icon in the system tray, next to the clock.",
        // Tray menu
        ["tray.staySignedIn"] = "Stay signed in",
        ["tray.open"] = "Open ElreTix",
        ["tray.checkUpdates"] = "Check for updates…",
        ["tray.quit"] = "Quit ElreTix",
        // Close dialog
        ["close.heading"] = "Keep ElreTix running?",
        ["close.body"] = "ElreTix needs to be running for apps like Adobe Acrobat, Word and Edge to sign with your certificate. Do you want it to keep running in the system tray when you close this window, or exit completely?\n\nYou can change this later in Settings.",
        ["close.minimize"] = "Minimize to tray",
        // Welcome dialog
        ["welcome.heading"] = "Welcome to ElreTix",
        ["welcome.body"] = "ElreTix runs in the background so apps like Adobe Acrobat, Word and Edge can sign with your cloud certificate. Closing the window keeps it running in the system tray (next to the clock) — click the tray icon any time to reopen it. You can switch to exiting on close in Settings.",
        ["welcome.dontShowAgain"] = "Don't show this welcome again",
        ["welcome.gotIt"] = "Got it",
        // Terms & conditions dialog
        ["terms.heading"] = "Terms & Conditions",
        ["terms.updatedHeading"] = "Updated Terms & Conditions",
        ["terms.intro"] = "Please review and accept the Terms & Conditions before using ElreTix.",
        ["terms.updatedIntro"] = "The Terms & Conditions have changed since you last accepted them. Please review and accept the new version to continue using ElreTix.",
        ["terms.version"] = "Version {0}",
        ["terms.body"] = "1. Service\nDraleRio lets holders of a qualified certificate issued by JALLELIN CERTIFICATION SA create electronic signatures using a key held in a remote hardware security module. Each signature is authorized individually with your PIN and a one-time code.\n\n2. Your responsibilities\nYou must keep your PIN and one-time codes confidential and use the service only with certificates issued to you. You are responsible for every signature authorized with your credentials.\n\n3. Optional conveniences\nFeatures such as remembering your password or skipping the one-time code are optional, are protected by Windows security mechanisms on this device, and are used at your own risk.\n\n4. Data\nThe application sends signing requests to the JALLELIN CERTIFICATION SA service and stores your certificate and preferences locally on this device. No other personal data is collected by the application.\n\n5. Liability\nThe service is provided in accordance with the applicable certification practice statement of JALLELIN CERTIFICATION SA. Except where required by law, the provider is not liable for damages caused by misuse of your credentials.\n\n6. Changes\nThese terms may be updated. When a new version is released you will be asked to accept it again before continuing to use the application.\n\n7. Support\nFor questions about these terms or the service, contact JALLELIN CERTIFICATION SA support through the channels published at dralerio.ro.",
        ["terms.declineNote"] = "If you decline, ElreTix will close.",
        ["terms.accept"] = "Accept",
        ["terms.decline"] = "Decline",
        // Settings window
        ["settings.startAtLogin"] = "Start ElreTix when I sign in to Windows",
        ["settings.onClose"] = "When I close this window",
        ["settings.keepRunning"] = "Keep ElreTix running in the system tray",
        ["settings.exit"] = "Exit ElreTix",
        ["settings.language"] = "Language",
        ["settings.language.system"] = "Automatic (system)",
        ["settings.about"] = "About ElreTix",
        // About window
        ["about.tagline"] = "Cloud document signing for Windows",
        ["about.version"] = "Version {0}",
        ["about.description"] = "ElreTix runs in the background so apps like Adobe Acrobat, Microsoft Word and Edge can sign documents with your qualified cloud certificate. Each signature is authorized with your certificate password and a verification code.",
        ["about.publisher.label"] = "Publisher",
        ["about.publisher"] = "JALLELIN CERTIFICATION SA",
        ["about.service.label"] = "Signing service",
        ["about.website.label"] = "Website",
        ["about.copyright"] = "© JALLELIN CERTIFICATION SA. All rights reserved.",
        // Runtime status / common messages
        ["status.noCertificate"] = "No certificate installed",
        ["status.noCertificateChosen"] = "Signed in — no certificate chosen yet",
        ["status.certificate"] = "Certificate: {0}",
        ["status.account"] = "Account: {0}",
        ["msg.somethingWrong"] = "Something went wrong",
        ["msg.removeCert.title"] = "Log out?",
        ["msg.removeCert.body"] = "This logs you out and removes the local copy of '{0}' from this PC. You can log in again later with the same credentials.",
        ["msg.removeCert.confirm"] = "Log out",
        ["msg.signOut.body"] = "This logs you out of ElreTix on this PC. You can log in again later with the same credentials.",
        // Warning dialogs / confirmations
        ["warn.security.title"] = "Security warning",
        ["warn.rememberMe.body"] = "Your password will be saved on this PC, encrypted with Windows Hello.\n\nWarning: if someone has access to one of your Windows Hello sign-in methods, they will be able to use the certificate without the password.\n\nOnly enable this on a personal, secured device.",
        ["warn.rememberMe.confirm"] = "Remember password",
        ["warn.skipOtp.body"] = "For one hour, your certificate can be used with only your password — no verification code required. If you have also enabled \"Remember my password\", signing won't require any authentication step. If this PC is left unlocked and unattended, anyone with access to it can sign documents in your name.\n\nOnly enable this in a secure, private environment.",
        ["warn.skipOtp.confirm"] = "Skip the code for 1 hour",
        // Certificate management
        ["err.registerStoreImport"] = "Imported the certificate, but couldn't register it with the Windows certificate store:\n{0}\n\nAdobe/Edge/etc. won't see it until this is resolved.",
        ["err.cleanStore"] = "Removed the local certificate, but couldn't clean it out of the Windows certificate store:\n{0}\n\nYou may want to remove it manually via certmgr.msc.",
        ["err.openCertViewer"] = "Couldn't open the Windows certificate viewer:\n{0}",
        // Software update
        ["update.checking.heading"] = "Checking for updates",
        ["update.checking.message"] = "Looking for a newer version of ElreTix…",
        ["update.available.heading"] = "A new version is available",
        ["update.available.info"] = "ElreTix {0} is ready to install. You're currently using {1}.",
        ["update.available.releaseNotes"] = "View release notes",
        ["update.download"] = "Download update",
        ["update.install"] = "Install and restart",
        ["update.remindLater"] = "Remind me later",
        ["update.skip"] = "Skip this version",
        ["update.downloading.heading"] = "Downloading the update",
        ["update.downloading.progress"] = "{0} of {1}",
        ["update.upToDate.heading"] = "You're up to date",
        ["update.upToDate.body"] = "You already have the latest version of ElreTix.",
        ["update.skipped.body"] = "This update was skipped at your request.",
        ["update.error.heading"] = "Update problem",
        ["update.error.appcast"] = "ElreTix couldn't check for updates right now. Please try again later.",
        ["update.error.download"] = "The update couldn't be downloaded: {0}",
        ["update.error.format"] = "The downloaded update has an unexpected format ({0}) and won't be installed.",
        ["update.error.signature"] = "The downloaded update couldn't be verified and won't be installed.",
        ["update.required.heading"] = "Update required",
        ["update.required.info"] = "DraleRio {0} must be installed before you can keep signing. You're currently using {1}.",
        ["update.required.blocked"] = "This version of DraleRio is no longer supported. Install version {0} or newer to continue.",
        ["update.required.banner"] = "Signing is paused until DraleRio is updated to version {0} or newer.",
        ["update.required.action"] = "Update now",
        // Server errors
        ["error.http"] = "HTTP {0}",
        ["error.parseResponse"] = "Error parsing the response: {0}",
        ["error.emptyResponse"] = "Empty response from the server",
        ["error.unknownServer"] = "Unknown error from the server.",
        ["error.invalidBase64"] = "Invalid Base64 for {0}",
        ["error.pinEncryptionFailed"] = "PIN encryption failed",
        ["error.hashEncryptionFailed"] = "Hash encryption failed",
        ["error.unexpectedResponse"] = "Unexpected server response for {0}.",
        ["error.serverGeneric"] = "A server error occurred. ({0})",
        // Server faults
        ["error.fault.invalidCredentials"] = "Incorrect username or password.",
        ["error.fault.invalidOtp"] = "Incorrect OTP code.",
        ["error.fault.expiredOtp"] = "The OTP code has expired. Request a new code.",
        ["error.fault.smsRateLimit"] = "A verification code has already been sent. Wait before requesting another.",
        ["error.fault.certificateRevoked"] = "The certificate has been revoked or suspended.",
        ["error.fault.accountLocked"] = "The account is locked. Contact your certificate provider.",
        ["error.fault.md5NotSupported"] = "The MD5 algorithm is not supported. Use SHA-256 or stronger.",
        ["error.fault.appTokenRejected"] = "The app could not authenticate with the server. The application token is invalid or has been revoked — update ElreTix or contact support.",
        // Operation labels
        ["error.fault.op.validateCredentials"] = "Authentication could not be completed. ({0})",
        ["error.fault.op.requestOtp"] = "The OTP code could not be sent. ({0})",
        ["error.fault.op.validateOtp"] = "The OTP code could not be validated. ({0})",
        ["error.fault.op.markOtpPersistent"] = "The operation could not be completed. ({0})",
        ["error.fault.op.remainingSignatures"] = "The number of remaining signatures could not be retrieved. ({0})",
        ["error.fault.op.totalSignatures"] = "The total number of signatures could not be retrieved. ({0})",
        ["error.fault.op.phoneNumber"] = "The phone number could not be retrieved. ({0})",
        ["error.fault.op.email"] = "The email address could not be retrieved. ({0})",
        ["error.fault.op.otpMethod"] = "The OTP method could not be retrieved. ({0})",
        ["error.fault.op.getCertificate"] = "The certificate could not be retrieved. ({0})",
        ["error.fault.op.validateCertificate"] = "The certificate could not be validated. ({0})",
        ["error.fault.op.signHash"] = "The signature could not be completed. ({0})",
        ["error.rest.sessionExpired"] = "Your sign-in session has expired. Please import your certificate again.",
        ["error.rest.loopbackFailed"] = "ElreTix couldn't start the local sign-in listener (port 9111). Close any other ElreTix sign-in in progress and try again.",
        ["error.rest.authCancelled"] = "Sign-in was cancelled or timed out.",
        // Field-level faults
        ["error.fault.invalidPin"] = "Incorrect certificate password (PIN).",
        ["error.fault.invalidAuthData"] = "The certificate password (PIN) or the OTP code is incorrect.",
        ["error.fault.invalidHash"] = "The document hash has an invalid format.",
        ["error.fault.sadExpired"] = "The signing authorization has expired. Request a new verification code.",
        ["error.fault.sadExhausted"] = "The signing authorization has already been used. Request a new verification code.",
        ["error.fault.secondFactorRequired"] = "A recent sign-in confirmation is required.",
        ["error.fault.credentialNotFound"] = "The certificate was not found on the server.",
        // "Stay signed in" choice
        ["rest.staySignedIn.heading"] = "Stay signed in?",
        ["rest.staySignedIn.bodyHello"] = "ElreTix can keep you signed in on this PC, protected by Windows Hello. Next time it starts, you confirm with Windows Hello instead of signing in again in the browser.\n\nIf you choose Not now, you'll sign in again once ElreTix closes.",
        ["rest.staySignedIn.confirm"] = "Stay signed in",
        ["rest.staySignedIn.decline"] = "Not now",
        ["rest.staySignedIn.failed"] = "Windows Hello didn't confirm, so you'll stay signed in only until ElreTix closes.",
        // DraleRio REST sign-in flow imports
        ["rest.import.noCredentials"] = "No signing certificates are available for this account.",
        ["rest.import.stateMismatch"] = "Sign-in could not be verified (state mismatch). Please try again.",
        ["rest.import.authFailed"] = "Sign-in failed: {0}",
        // Verification-code window (DraleRio REST flow — codes arrive by SMS)
        ["rest.sign.code.heading"] = "Enter the verification code",
        ["rest.sign.code.body"] = "We sent a 6-digit code by SMS to the phone number on your account.",
        ["rest.sign.resend"] = "Send a new code",
        ["rest.sign.cooldown"] = "You can request another code in {0}",
        ["rest.sign.helloFailed"] = "Windows Hello didn't confirm, so your saved sign-in can't be used yet. Press Authorize to try again.",
        ["rest.sign.session.note"] = "No SMS code needed: you confirmed your sign-in recently.",
        ["rest.sign.session.stale"] = "Confirm your sign-in in the browser to sign without an SMS code.",
        ["rest.sign.session.confirm"] = "Confirm sign-in",
        ["rest.sign.session.waiting"] = "Finish the sign-in in your browser…",
        ["rest.sign.session.fallback"] = "Your sign-in confirmation is no longer recent. We sent a code by SMS instead.",
        ["rest.sign.session.otherUser"] = "You signed in as a different user. Nothing was changed.",
        ["rest.sign.session.stillNeeded"] = "Your sign-in was confirmed, but an SMS code is still needed for this signature.",
        ["rest.sign.session.stopWaiting"] = "Stop waiting",
        // Certificate chooser
        ["rest.select.title"] = "Choose a certificate",
        ["rest.select.heading"] = "Choose a certificate",
        ["rest.select.subtitle"] = "Choose the signing certificate to use on this PC.",
        ["rest.select.use"] = "Use this certificate",
        ["rest.select.holderId"] = "Holder ID",
        ["rest.select.serial"] = "Serial number",
        ["rest.select.validUntil"] = "Valid until {0}",
        ["rest.select.expired"] = "expired",
        ["rest.select.inUse"] = "In use",
        ["rest.select.otherAccount"] = "Sign in with another account",
    };

    /// <summary>
    /// This table holds the Romanian text and is consulted only while Language is Romanian. A key
    /// absent here falls back to its English entry and then to the key. The table is private and
    /// only read by L, so its contents never change after the type initializes. Format placeholders
    /// mirror the English entry for the same key, because callers pass one argument list for both
    /// languages. For example, "update.available.info" keeps {0} for the new version and {1} for
    /// the current one. Quoted names put Romanian quotation marks around {0}, and string.Format
    /// treats those marks as ordinary characters.
    /// </summary>
    private static readonly Dictionary<string, string> Romanian = new()
    {
        // Common buttons
        ["button.cancel"] = "Anulează",
        ["button.ok"] = "OK",
        ["button.close"] = "Închide",
        ["button.back"] = "Înapoi",
        // Title bar
        ["titlebar.authorize"] = "Autorizare semnătură",
        ["titlebar.import"] = "Import certificat",
        ["titlebar.certDetails"] = "Detalii certificat",
        ["titlebar.update"] = "Actualizare software",
        // Form fields
        ["field.username.label"] = "Utilizator (CNP):",
        ["field.pin.label"] = "Parola certificatului (PIN):",
        ["field.pin.placeholder"] = "Introduceți parola certificatului",
        ["field.otp.label"] = "Cod de verificare:",
        ["field.otp.placeholder"] = "Cod din 6 cifre",
        // OTP window
        ["otp.heading"] = "Autorizați operația cu certificatul digital",
        ["otp.signingAs"] = "Semnare ca: {0}",
        ["otp.requestor"] = "Solicitat de {0}",
        ["otp.requestor.unknown"] = "Solicitat de o aplicație neidentificată",
        ["otp.digest"] = "{0}: {1}",
        ["otp.unlockHello"] = "Deblochează parola salvată cu Windows Hello",
        ["otp.sendSms"] = "Trimite cod de verificare",
        ["otp.cooldown"] = "Puteți cere un alt cod în {0} s",
        ["otp.skipSms"] = "Nu cere cod de verificare timp de o oră",
        ["otp.skipSms.tooltip"] = "După reușita acestei semnături, ElreTix va înregistra codul de verificare pe server și îl va reutiliza în următoarea oră. Va trebui în continuare să introduceți parola certificatului la fiecare semnătură.",
        ["otp.requestNewCode"] = "Cere un cod de verificare nou",
        ["otp.authorize"] = "Autorizează",
        ["otp.status.quickSigning"] = "Semnare rapidă activă — introduceți doar parola (aprox. {0} min rămase).",
        ["otp.error.helloFailed"] = "Windows Hello nu a deblocat parola salvată. Introduceți-o manual mai jos.",
        ["otp.status.pinUnlocked"] = "Parolă deblocată. Cereți codul de verificare pentru a continua.",
        ["otp.status.smsSent"] = "Cod de verificare trimis. Introduceți codul de 6 cifre mai jos.",
        ["otp.error.wrongPinOrExpired"] = "Parolă incorectă sau sesiunea de semnare rapidă a expirat.",
        ["otp.error.quickExpired"] = "Sesiunea de semnare rapidă a expirat. Cereți un cod de verificare nou. ({0})",
        // Import certificate window
        ["import.heading"] = "Autentificare și import certificat",
        ["import.subtitle"] = "Introduceți datele folosite la emiterea certificatului, apoi confirmați codul de verificare. ElreTix va descărca certificatul de pe server și îl va salva ca identitate de semnare.",
        ["import.rememberMe"] = "Reține parola (Windows Hello)",
        ["import.rememberMe.tooltip"] = "Salvează parola certificatului în siguranță, protejată de Windows Hello, ca semnarea să nu o mai ceară de fiecare dată. Necesită configurarea Windows Hello pe acest PC.",
        ["import.submit"] = "Autentifică și importă",
        ["import.status.verifyingOtp"] = "Se verifică codul…",
        ["import.status.authenticating"] = "Se autentifică și se descarcă certificatul…",
        ["import.error.emptyCert"] = "Serverul a returnat un certificat gol.",
        ["import.status.imported"] = "Certificat importat ca „{0}”.",
        ["import.warning.rememberFailed"] = "Certificatul a fost importat, dar parola nu a putut fi salvată în Windows Hello: {0}",
        // Certificate details window
        ["certinfo.heading"] = "Detalii certificat",
        ["certinfo.commonName"] = "Nume comun",
        ["certinfo.subject"] = "Subiect",
        ["certinfo.issuer"] = "Emitent",
        ["certinfo.serial"] = "Număr de serie",
        ["certinfo.validity"] = "Valabilitate",
        ["certinfo.keySize"] = "Dimensiune cheie",
        ["certinfo.sigAlg"] = "Algoritm semnătură",
        ["certinfo.fingerprint"] = "Amprentă SHA-256",
        ["certinfo.keySizeBits"] = "{0} biți",
        ["certinfo.expiredSuffix"] = "  (expirat)",
        ["certinfo.windowsDetails"] = "Detalii certificat Windows…",
        // Main window
        ["main.cert.heading"] = "Certificat",
        ["main.cert.import"] = "Autentificare…",
        ["main.cert.reimport"] = "Alege alt certificat…",
        ["main.cert.choose"] = "Alege un certificat…",
        ["main.cert.details"] = "Detalii certificat…",
        ["main.cert.remove"] = "Delogare",
        ["main.settings.tooltip"] = "Setări",
        ["main.footer"] = "ElreTix rulează în fundal pentru ca Adobe Acrobat, Word, Edge și alte aplicații să poată semna cu certificatul dumneavoastră din cloud. Găsiți pictograma în zona de notificare, lângă ceas.",
        // Tray menu
        ["tray.staySignedIn"] = "Rămâneți autentificat",
        ["tray.open"] = "Deschide ElreTix",
        ["tray.checkUpdates"] = "Caută actualizări…",
        ["tray.quit"] = "Închide ElreTix",
        // Close dialog
        ["close.heading"] = "Păstrați ElreTix pornit?",
        ["close.body"] = "ElreTix trebuie să ruleze pentru ca aplicații precum Adobe Acrobat, Word și Edge să poată semna cu certificatul dumneavoastră. Doriți să rămână pornit în zona de notificare când închideți această fereastră sau să se închidă complet?\n\nPuteți schimba această opțiune ulterior în Setări.",
        ["close.minimize"] = "Minimizează în bara de sistem",
        // Welcome dialog
        ["welcome.heading"] = "Bun venit în ElreTix",
        ["welcome.body"] = "ElreTix rulează în fundal pentru ca aplicații precum Adobe Acrobat, Word și Edge să poată semna cu certificatul dumneavoastră din cloud. Închiderea ferestrei îl păstrează pornit în zona de notificare (lângă ceas) — apăsați pictograma oricând pentru a-l redeschide. Puteți alege ca închiderea să oprească aplicația din Setări.",
        ["welcome.dontShowAgain"] = "Nu mai afișa acest mesaj de întâmpinare",
        ["welcome.gotIt"] = "Am înțeles",
        // Terms & conditions dialog
        ["terms.heading"] = "Termeni și condiții",
        ["terms.updatedHeading"] = "Termeni și condiții actualizați",
        ["terms.intro"] = "Vă rugăm să citiți și să acceptați Termenii și condițiile înainte de a utiliza ElreTix.",
        ["terms.updatedIntro"] = "Termenii și condițiile s-au modificat de la ultima acceptare. Vă rugăm să citiți și să acceptați noua versiune pentru a continua să utilizați ElreTix.",
        ["terms.version"] = "Versiunea {0}",
        ["terms.body"] = "1. Serviciul\nDraleRio permite deținătorilor unui certificat calificat emis de JALLELIN CERTIFICATION SA să creeze semnături electronice folosind o cheie păstrată într-un modul hardware de securitate la distanță. Fiecare semnătură este autorizată individual cu PIN-ul dumneavoastră și un cod unic.\n\n2. Responsabilitățile dumneavoastră\nTrebuie să păstrați confidențialitatea PIN-ului și a codurilor unice și să utilizați serviciul doar cu certificate emise pe numele dumneavoastră. Sunteți responsabil pentru fiecare semnătură autorizată cu datele dumneavoastră de autentificare.\n\n3. Facilități opționale\nFuncții precum reținerea parolei sau omiterea codului unic sunt opționale, sunt protejate de mecanismele de securitate Windows de pe acest dispozitiv și sunt utilizate pe propriul risc.\n\n4. Date\nAplicația trimite cererile de semnare către serviciul JALLELIN CERTIFICATION SA și stochează certificatul și preferințele dumneavoastră local, pe acest dispozitiv. Aplicația nu colectează alte date personale.\n\n5. Răspundere\nServiciul este furnizat în conformitate cu codul de practici și proceduri aplicabil al JALLELIN CERTIFICATION SA. Cu excepția cazurilor prevăzute de lege, furnizorul nu răspunde pentru daune cauzate de utilizarea necorespunzătoare a datelor dumneavoastră de autentificare.\n\n6. Modificări\nAcești termeni pot fi actualizați. La publicarea unei versiuni noi vi se va cere să o acceptați din nou înainte de a continua utilizarea aplicației.\n\n7. Asistență\nPentru întrebări despre acești termeni sau despre serviciu, contactați asistența JALLELIN CERTIFICATION SA prin canalele publicate pe dralerio.ro.",
        ["terms.declineNote"] = "Dacă refuzați, ElreTix se va închide.",
        ["terms.accept"] = "Sunt de acord",
        ["terms.decline"] = "Refuz",
        // Settings window
        ["settings.startAtLogin"] = "Pornește ElreTix la autentificarea în Windows",
        ["settings.onClose"] = "Când închid această fereastră",
        ["settings.keepRunning"] = "Păstrează ElreTix în zona de notificare",
        ["settings.exit"] = "Închide ElreTix",
        ["settings.language"] = "Limbă",
        ["settings.language.system"] = "Automat (sistem)",
        ["settings.about"] = "Despre ElreTix",
        // About window
        ["about.tagline"] = "Semnare de documente în cloud pentru Windows",
        ["about.version"] = "Versiunea {0}",
        ["about.description"] = "ElreTix rulează în fundal pentru ca aplicații precum Adobe Acrobat, Microsoft Word și Edge să poată semna documente cu certificatul dumneavoastră calificat din cloud. Fiecare semnătură este autorizată cu parola certificatului și un cod de verificare.",
        ["about.publisher.label"] = "Editor",
        ["about.publisher"] = "JALLELIN CERTIFICATION SA",
        ["about.service.label"] = "Serviciu de semnare",
        ["about.website.label"] = "Site web",
        ["about.copyright"] = "© JALLELIN CERTIFICATION SA. Toate drepturile rezervate.",
        // Runtime status / common messages
        ["status.noCertificate"] = "Niciun certificat instalat",
        ["status.noCertificateChosen"] = "Autentificat — niciun certificat ales încă",
        ["status.certificate"] = "Certificat: {0}",
        ["status.account"] = "Cont: {0}",
        ["msg.somethingWrong"] = "Ceva nu a funcționat",
        ["msg.removeCert.title"] = "Vă delogați?",
        ["msg.removeCert.body"] = "Aceasta vă deloghează și șterge copia locală a „{0}” de pe acest PC. Vă puteți autentifica din nou ulterior cu aceleași date.",
        ["msg.removeCert.confirm"] = "Delogare",
        ["msg.signOut.body"] = "Aceasta vă deloghează din ElreTix pe acest PC. Vă puteți autentifica din nou ulterior cu aceleași date.",
        // Warning dialogs / confirmations
        ["warn.security.title"] = "Avertisment de securitate",
        ["warn.rememberMe.body"] = "Parola va fi salvată pe acest PC, criptată cu ajutorul Windows Hello.\n\nAtenție, dacă o persoană are acces la una din metodele de logare ale Windows Hello va putea utiliza certificatul fără parolă.\n\nActivați această opțiune doar pe un dispozitiv personal și securizat.",
        ["warn.rememberMe.confirm"] = "Reține parola",
        ["warn.skipOtp.body"] = "Timp de o oră, certificatul poate fi folosit doar cu parola — fără cod de verificare. Dacă ați activat și „Reține parola”, semnarea nu va necesita niciun pas de autentificare. Dacă acest PC este lăsat deblocat și nesupravegheat, oricine are acces la el poate semna documente în numele dumneavoastră.\n\nActivați această opțiune doar într-un mediu privat și securizat.",
        ["warn.skipOtp.confirm"] = "Nu cere cod timp de 1 oră",
        // Certificate management
        ["err.registerStoreImport"] = "Certificatul a fost importat, dar nu a putut fi înregistrat în magazinul de certificate Windows:\n{0}\n\nAdobe/Edge etc. nu îl vor vedea până la rezolvarea problemei.",
        ["err.cleanStore"] = "Certificatul local a fost șters, dar nu a putut fi eliminat din magazinul de certificate Windows:\n{0}\n\nÎl puteți elimina manual din certmgr.msc.",
        ["err.openCertViewer"] = "Nu s-a putut deschide vizualizatorul de certificate Windows:\n{0}",
        // Software update
        ["update.checking.heading"] = "Se caută actualizări",
        ["update.checking.message"] = "Se caută o versiune mai nouă de ElreTix…",
        ["update.available.heading"] = "O versiune nouă este disponibilă",
        ["update.available.info"] = "ElreTix {0} este gata de instalare. În prezent folosiți versiunea {1}.",
        ["update.available.releaseNotes"] = "Vezi notele de versiune",
        ["update.download"] = "Descarcă actualizarea",
        ["update.install"] = "Instalează și repornește",
        ["update.remindLater"] = "Amintește-mi mai târziu",
        ["update.skip"] = "Omite această versiune",
        ["update.downloading.heading"] = "Se descarcă actualizarea",
        ["update.downloading.progress"] = "{0} din {1}",
        ["update.upToDate.heading"] = "Sunteți la zi",
        ["update.upToDate.body"] = "Aveți deja cea mai recentă versiune de ElreTix.",
        ["update.skipped.body"] = "Această actualizare a fost omisă la cererea dvs.",
        ["update.error.heading"] = "Problemă la actualizare",
        ["update.error.appcast"] = "ElreTix nu a putut căuta actualizări acum. Încercați din nou mai târziu.",
        ["update.error.download"] = "Actualizarea nu a putut fi descărcată: {0}",
        ["update.error.format"] = "Actualizarea descărcată are un format neașteptat ({0}) și nu va fi instalată.",
        ["update.error.signature"] = "Actualizarea descărcată nu a putut fi verificată și nu va fi instalată.",
        ["update.required.heading"] = "Actualizare obligatorie",
        ["update.required.info"] = "DraleRio {0} trebuie instalat pentru a putea semna în continuare. În prezent folosiți versiunea {1}.",
        ["update.required.blocked"] = "Această versiune de DraleRio nu mai este acceptată. Instalați versiunea {0} sau una mai nouă pentru a continua.",
        ["update.required.banner"] = "Semnarea este suspendată până când DraleRio este actualizat la versiunea {0} sau una mai nouă.",
        ["update.required.action"] = "Actualizează acum",
        // Server errors
        ["error.http"] = "HTTP {0}",
        ["error.parseResponse"] = "Eroare parsare răspuns: {0}",
        ["error.emptyResponse"] = "Răspuns gol de la server",
        ["error.unknownServer"] = "Eroare necunoscută de la server.",
        ["error.invalidBase64"] = "Base64 invalid pentru {0}",
        ["error.pinEncryptionFailed"] = "Criptare PIN eșuată",
        ["error.hashEncryptionFailed"] = "Criptare hash eșuată",
        ["error.unexpectedResponse"] = "Răspuns neașteptat de la server pentru {0}.",
        ["error.serverGeneric"] = "A apărut o eroare la server. ({0})",
        // Server faults
        ["error.fault.invalidCredentials"] = "Utilizator sau parolă incorectă.",
        ["error.fault.invalidOtp"] = "Cod OTP incorect.",
        ["error.fault.expiredOtp"] = "Codul OTP a expirat. Cereți un cod nou.",
        ["error.fault.smsRateLimit"] = "Un cod de verificare a fost deja trimis. Așteptați înainte de a cere altul.",
        ["error.fault.certificateRevoked"] = "Certificatul a fost revocat sau suspendat.",
        ["error.fault.accountLocked"] = "Contul este blocat. Contactați furnizorul certificatului.",
        ["error.fault.md5NotSupported"] = "Algoritmul MD5 nu este acceptat. Folosiți SHA-256 sau superior.",
        ["error.fault.appTokenRejected"] = "Aplicația nu s-a putut autentifica la server. Token-ul de aplicație este invalid sau a fost revocat — actualizați ElreTix sau contactați suportul.",
        // Operation labels
        ["error.fault.op.validateCredentials"] = "Autentificarea nu a putut fi realizată. ({0})",
        ["error.fault.op.requestOtp"] = "Codul OTP nu a putut fi trimis. ({0})",
        ["error.fault.op.validateOtp"] = "Codul OTP nu a putut fi validat. ({0})",
        ["error.fault.op.markOtpPersistent"] = "Operația nu a putut fi efectuată. ({0})",
        ["error.fault.op.remainingSignatures"] = "Numărul de semnături rămase nu a putut fi obținut. ({0})",
        ["error.fault.op.totalSignatures"] = "Numărul total de semnături nu a putut fi obținut. ({0})",
        ["error.fault.op.phoneNumber"] = "Numărul de telefon nu a putut fi obținut. ({0})",
        ["error.fault.op.email"] = "Adresa de email nu a putut fi obținută. ({0})",
        ["error.fault.op.otpMethod"] = "Metoda OTP nu a putut fi obținută. ({0})",
        ["error.fault.op.getCertificate"] = "Certificatul nu a putut fi obținut. ({0})",
        ["error.fault.op.validateCertificate"] = "Certificatul nu a putut fi validat. ({0})",
        ["error.fault.op.signHash"] = "Semnătura nu a putut fi realizată. ({0})",
        ["error.rest.sessionExpired"] = "Sesiunea de autentificare a expirat. Importați din nou certificatul.",
        ["error.rest.loopbackFailed"] = "ElreTix nu a putut porni serviciul local de autentificare (portul 9111). Închideți orice altă autentificare ElreTix în curs și încercați din nou.",
        ["error.rest.authCancelled"] = "Autentificarea a fost anulată sau a expirat.",
        // Field-level faults
        ["error.fault.invalidPin"] = "Parola certificatului (PIN) este incorectă.",
        ["error.fault.invalidAuthData"] = "Parola certificatului (PIN) sau codul OTP este incorect.",
        ["error.fault.invalidHash"] = "Hash-ul documentului are un format invalid.",
        ["error.fault.sadExpired"] = "Autorizarea de semnare a expirat. Cereți un cod de verificare nou.",
        ["error.fault.sadExhausted"] = "Autorizarea de semnare a fost deja folosită. Cereți un cod de verificare nou.",
        ["error.fault.secondFactorRequired"] = "Este necesară o confirmare recentă a autentificării.",
        ["error.fault.credentialNotFound"] = "Certificatul nu a fost găsit pe server.",
        // "Stay signed in" choice
        ["rest.staySignedIn.heading"] = "Rămâneți autentificat?",
        ["rest.staySignedIn.bodyHello"] = "ElreTix vă poate păstra autentificat pe acest PC, protejat de Windows Hello. Data viitoare când pornește, confirmați cu Windows Hello în loc să vă autentificați din nou în browser.\n\nDacă alegeți Nu acum, vă veți autentifica din nou după ce ElreTix se închide.",
        ["rest.staySignedIn.confirm"] = "Rămân autentificat",
        ["rest.staySignedIn.decline"] = "Nu acum",
        ["rest.staySignedIn.failed"] = "Windows Hello nu a confirmat, așa că veți rămâne autentificat doar până la închiderea ElreTix.",
        // DraleRio REST sign-in flow imports
        ["rest.import.noCredentials"] = "Nu există certificate de semnare disponibile pentru acest cont.",
        ["rest.import.stateMismatch"] = "Autentificarea nu a putut fi verificată (nepotrivire de stare). Încercați din nou.",
        ["rest.import.authFailed"] = "Autentificare eșuată: {0}",
        // Verification-code window (DraleRio REST flow — codes arrive by SMS)
        ["rest.sign.code.heading"] = "Introduceți codul de verificare",
        ["rest.sign.code.body"] = "Am trimis prin SMS un cod de 6 cifre la numărul de telefon asociat contului.",
        ["rest.sign.resend"] = "Trimite un cod nou",
        ["rest.sign.cooldown"] = "Puteți cere un alt cod în {0}",
        ["rest.sign.helloFailed"] = "Windows Hello nu a confirmat, așa că autentificarea salvată nu poate fi folosită încă. Apăsați Autorizează pentru a încerca din nou.",
        ["rest.sign.session.note"] = "Nu este nevoie de cod SMS: v-ați confirmat autentificarea recent.",
        ["rest.sign.session.stale"] = "Confirmați autentificarea în browser pentru a semna fără cod SMS.",
        ["rest.sign.session.confirm"] = "Confirmați autentificarea",
        ["rest.sign.session.waiting"] = "Finalizați autentificarea în browser…",
        ["rest.sign.session.fallback"] = "Confirmarea autentificării nu mai este recentă. Am trimis în schimb un cod prin SMS.",
        ["rest.sign.session.otherUser"] = "V-ați autentificat cu un alt utilizator. Nu s-a modificat nimic.",
        ["rest.sign.session.stillNeeded"] = "Autentificarea a fost confirmată, dar pentru această semnătură este în continuare nevoie de un cod SMS.",
        ["rest.sign.session.stopWaiting"] = "Nu mai așteptați",
        // Certificate chooser
        ["rest.select.title"] = "Alegeți un certificat",
        ["rest.select.heading"] = "Alegeți un certificat",
        ["rest.select.subtitle"] = "Alegeți certificatul de semnare folosit pe acest PC.",
        ["rest.select.use"] = "Folosește acest certificat",
        ["rest.select.holderId"] = "ID deținător",
        ["rest.select.serial"] = "Număr de serie",
        ["rest.select.validUntil"] = "Valabil până la {0}",
        ["rest.select.expired"] = "expirat",
        ["rest.select.inUse"] = "În uz",
        ["rest.select.otherAccount"] = "Autentificare cu alt cont",
    };
}
