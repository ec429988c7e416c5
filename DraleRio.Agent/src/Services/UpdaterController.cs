/*
 * Sets up a NetSparkle updater for an architecture-specific appcast, with Ed25519 checking, Fluent
 * dialogs and a file log. If that setup is skipped, the updater stays null and every public method
 * does nothing. With an UpdateGate, each appcast reaches the gate two ways: NetSparkle's parsing
 * is wrapped to hand it the XML, and a timer downloads the appcast directly. When the gate changes
 * from not required to required, the forced prompt is queued on the UI thread. A flag and
 * BringOpenWindowToFront keep it to one open flow. StartBackgroundChecks must be called after
 * construction to begin both loops.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DraleRio.Core;
using DraleRio.Core.UI;
using DraleRio.Agent.Views;
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.Interfaces;

namespace DraleRio.Agent.Services
{
    /// <summary>
    /// Wraps NetSparkleUpdater. Notifications and errors show in our own Fluent dialogs
    /// rather than NetSparkle's WPF windows. If the feed URL is empty, the controller is inert.
    ///
    /// Forced updates: when <see cref="_gate"/> reports that an update is required, the
    /// forced-update window is raised. On top of NetSparkle's own daily loop, the appcast is
    /// pulled in the background every <see cref="PolicyCheckInterval"/> so a forced push
    /// lands promptly.
    ///
    /// Signature verification: with a non-empty <see cref="PublicKey"/> an
    /// <see cref="Ed25519Checker"/> in <see cref="SecurityMode.Strict"/> mode is used, so items
    /// without a valid Ed25519 signature are rejected. Without a key the controller stays
    /// inert unless <c>DRALERIO_UPDATE_ALLOW_UNSIGNED=1</c> is set, which uses an
    /// <see cref="Ed25519Checker"/> in <see cref="SecurityMode.Unsafe"/> mode instead.
    /// </summary>
    public sealed class UpdaterController : IDisposable
    {
        /// <summary>
        /// How often the forced-update gate refreshes the appcast independently of
        /// NetSparkle's own daily loop.
        /// </summary>
        private static readonly TimeSpan PolicyCheckInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Ed25519 public key in base64 used to verify update signatures.
        /// This value is public, not a secret.
        /// </summary>
        public const string PublicKey = "xJQuuaPgbMzrZTrPmEvt7GIhD3l4/WQhULa84YcNhJk=";

        /// <summary>
        /// When <see cref="PublicKey"/> is empty, setting this env var to "1" enables the
        /// updater with an unsafe checker that accepts unsigned items.
        /// </summary>
        private const string AllowUnsignedEnvVar = "DRALERIO_UPDATE_ALLOW_UNSIGNED";

        /// <summary>
        /// Null whenever the constructor returned early; Enabled and every public method check it
        /// before doing anything.
        /// </summary>
        private readonly SparkleUpdater? _sparkle;
        private readonly UpdateGate? _gate;
        private readonly FluentUpdateUiFactory? _ui;
        /// <summary>
        /// Created only by StartBackgroundChecks, and only when a gate exists; stopped in Dispose.
        /// </summary>
        private System.Threading.Timer? _policyTimer;
        /// <summary>
        /// Stays true for the whole await of a forced check, so an overlapping call returns at once
        /// instead of starting a second flow.
        /// </summary>
        private bool _promptingRequired;

        public bool Enabled => _sparkle != null;

        /// <param name="gate">
        /// When non-null, the gate is fed every appcast NetSparkle pulls and the forced-update
        /// window is raised when an update is required.
        /// </param>
        /// <param name="onQuit">
        /// Invoked on the UI thread when NetSparkle asks the application to close.
        /// </param>
        public UpdaterController(string feedUrl, UpdateGate? gate = null, Action? onQuit = null)
        {
            // Stored before the early returns, so the gate is kept even when the updater is
            // disabled; the methods that use it still return early because _sparkle is null.
            _gate = gate;
            // x64 and arm64 are separate binaries, so each build points at its own appcast.
            feedUrl = ArchSpecificFeedUrl(feedUrl);
            // An empty or blank URL, before or after the arm64 rewrite, leaves _sparkle and _ui
            // null.
            if (string.IsNullOrWhiteSpace(feedUrl))
                return;

            // With a public key, updates must carry a valid Ed25519 signature (Strict).
            // Without one, the updater stays off unless the env var explicitly allows
            // unsigned items (Unsafe).
            var publicKeyPresent = !string.IsNullOrWhiteSpace(PublicKey);
            var allowUnsigned = string.Equals(
                Environment.GetEnvironmentVariable(AllowUnsignedEnvVar), "1", StringComparison.Ordinal);

            // With neither a key nor the opt-in, the controller stays disabled.
            if (!publicKeyPresent && !allowUnsigned)
                return;
            // Strict mode gets the embedded key and rejects items without a valid signature;
            // Unsafe mode gets no key and is reached only through the opt-in variable.
            Ed25519Checker checker = publicKeyPresent
                ? new Ed25519Checker(
                    SecurityMode.Strict,
                    PublicKey,
                    "NetSparkle_Ed25519.pub",
                    false,
                    26214400)
                : new Ed25519Checker(
                    SecurityMode.Unsafe,
                    null,
                    "NetSparkle_Ed25519.pub",
                    false,
                    26214400);

            // Custom Fluent UI instead of NetSparkle's WPF windows.
            _ui = new FluentUpdateUiFactory(gate);

            // One logger instance serves both NetSparkle's LogWriter and the XML appcast generator
            // below, so both write to the same file.
            var logger = new FileLogger(UpdateLogPath);

            // The Fluent UI factory replaces NetSparkle's own windows; the installer arguments and
            // relaunch flag are passed through for NetSparkle to use when it runs the downloaded
            // setup.
            _sparkle = new SparkleUpdater(feedUrl, checker)
            {
                UIFactory = _ui,
                TmpDownloadFileNameWithExtension = "ElreTix-Setup.exe",
                // Installer runs with a progress window and never restarts the system.
                CustomInstallerArguments = "/passive /norestart",
                RelaunchAfterUpdate = true,
                // Persist NetSparkle's log to <LocalAppData>\DraleRio\update.log.
                LogWriter = logger,
            };

            // Observe every appcast NetSparkle pulls so the gate can raise the forced-update
            // window when required.
            if (gate is not null)
            {
                // Wrapping the stock XML generator lets the gate read the raw text of every
                // appcast NetSparkle parses, without changing how the items are parsed.
                _sparkle.AppCastGenerator = new PolicyReadingAppCastGenerator(
                    new XMLAppCastGenerator(logger), gate.ApplyAppcast);
            }

            if (onQuit is not null)
            {
                // Dispatcher.Invoke marshals onQuit to the UI thread and waits for it to return;
                // if Application.Current is null, nothing runs.
                _sparkle.CloseApplication += () =>
                {
                    Application.Current?.Dispatcher.Invoke(onQuit);
                };
            }
        }

        /// <summary>
        /// On ARM64 processes, inserts <c>-arm64</c> before the last <c>.xml</c> of the feed
        /// URL so the arm64 build reads its own appcast. Returns the input unchanged on other
        /// architectures or when the URL has no <c>.xml</c>.
        /// </summary>
        internal static string ArchSpecificFeedUrl(string feedUrl)
        {
            // Example on arm64: "appcast.xml" becomes "appcast-arm64.xml"; the match ignores case
            // and uses the last ".xml", so only the final occurrence changes.
            if (string.IsNullOrWhiteSpace(feedUrl)) return feedUrl;
            if (RuntimeInformation.ProcessArchitecture != Architecture.Arm64) return feedUrl;
            var idx = feedUrl.LastIndexOf(".xml", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return feedUrl;
            return feedUrl.Substring(0, idx) + "-arm64" + feedUrl.Substring(idx);
        }

        public void StartBackgroundChecks()
        {
            if (_sparkle == null) return;
            // Starts NetSparkle's own check loop with a one-day interval.
            _sparkle.StartLoop(true, true, TimeSpan.FromDays(1));

            // Independent cadence for the forced-update lock, so a forced push does not wait
            // out NetSparkle's daily schedule. First pull after one interval, then hourly.
            if (_gate != null)
                _policyTimer = new System.Threading.Timer(
                    _ => _ = RefreshPolicyAsync(), null, PolicyCheckInterval, PolicyCheckInterval);
        }

        public async Task CheckNowAsync()
        {
            if (_sparkle == null) return;
            // The gate's required flag is passed to NetSparkle, or false when there is no gate;
            // the forced flow below always passes true.
            await _sparkle.CheckForUpdatesAtUserRequest(_gate?.IsUpdateRequired ?? false);
        }

        /// <summary>
        /// Re-raises the forced-update flow when an update is required and no update window
        /// is already open.
        /// </summary>
        public async Task PromptRequiredUpdateAsync(bool explain = true)
        {
            if (_sparkle == null || _ui == null || _promptingRequired) return;
            // A null RequiredVersion means nothing is forced, so no prompt is shown.
            var required = _gate?.RequiredVersion;
            if (required == null) return;
            // A running forced flow owns its window; never stack a second one.
            if (_ui.BringOpenWindowToFront()) return;

            // Set only after every early return, so a call that exits early never leaves the flag
            // set.
            _promptingRequired = true;
            try
            {
                if (explain)
                {
                    // ToString(3) shows three components of the required version, for example
                    // 2.1.0.
                    MessageDialog.Show(null,
                        Localizer.L("update.required.heading"),
                        Localizer.L("update.required.blocked", required.ToString(3)),
                        MessageDialog.Kind.Warning);
                }
                await _sparkle.CheckForUpdatesAtUserRequest(true);
            }
            finally
            {
                // Runs even when the check throws, so a failed check does not block later prompts.
                _promptingRequired = false;
            }
        }

        private async Task RefreshPolicyAsync()
        {
            if (_sparkle == null || _gate == null) return;
            try
            {
                // Read before the download, so only a change from not required to required
                // triggers a prompt; staying required does not prompt again from here.
                var wasRequired = _gate.IsUpdateRequired;
                // The downloaded appcast text is handed straight to the gate, the same input the
                // wrapping generator passes on.
                var appcast = await _sparkle.AppCastHelper.DownloadAppCast().ConfigureAwait(false);
                _gate.ApplyAppcast(appcast);
                if (!wasRequired && _gate.IsUpdateRequired)
                {
                    // BeginInvoke queues the prompt on the UI thread without blocking the timer's
                    // thread-pool thread; explain is false, so no warning dialog appears first.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => _ = PromptRequiredUpdateAsync(false)));
                }
            }
            catch
            {
                // Offline / feed unreachable: the gate simply keeps its last verdict.
            }
        }

        /// <summary>
        /// Forwards to another <see cref="IAppCastGenerator"/> but observes each downloaded
        /// appcast on its way through, handing the XML to a callback.
        /// </summary>
        private sealed class PolicyReadingAppCastGenerator : IAppCastGenerator
        {
            private readonly IAppCastGenerator _inner;
            private readonly Action<string> _onAppcast;

            public PolicyReadingAppCastGenerator(IAppCastGenerator inner, Action<string> onAppcast)
            {
                _inner = inner;
                _onAppcast = onAppcast;
            }

            /// <summary>
            /// Observe runs first and swallows its own exceptions, so parsing goes ahead whatever
            /// the gate does.
            /// </summary>
            public AppCast DeserializeAppCast(string appCastString)
            {
                Observe(appCastString);
                return _inner.DeserializeAppCast(appCastString);
            }

            public Task<AppCast> DeserializeAppCastAsync(string appCastString)
            {
                Observe(appCastString);
                return _inner.DeserializeAppCastAsync(appCastString);
            }

            private void Observe(string appcast)
            {
                try { _onAppcast(appcast); } catch { /* never let observation break an update check */ }
            }

            /// <summary>
            /// These members do not handle downloaded appcast text, so they are forwarded without
            /// observation.
            /// </summary>
            public AppCast DeserializeAppCastFromFile(string filePath) => _inner.DeserializeAppCastFromFile(filePath);
            public Task<AppCast> DeserializeAppCastFromFileAsync(string filePath) => _inner.DeserializeAppCastFromFileAsync(filePath);
            public string SerializeAppCast(AppCast appCast) => _inner.SerializeAppCast(appCast);
            public Task<string> SerializeAppCastAsync(AppCast appCast) => _inner.SerializeAppCastAsync(appCast);
            public void SerializeAppCastToFile(AppCast appCast, string outputPath) => _inner.SerializeAppCastToFile(appCast, outputPath);
            public Task SerializeAppCastToFileAsync(AppCast appCast, string outputPath) => _inner.SerializeAppCastToFileAsync(appCast, outputPath);
        }

        /// <summary>
        /// Plain-text file logger used by NetSparkle, so update issues can be diagnosed
        /// from the file.
        /// </summary>
        private sealed class FileLogger : ILogger
        {
            private readonly string _path;
            /// <summary>
            /// Only a lock object, separate from the outer UpdateGate field; it serializes appends
            /// when NetSparkle logs from several threads.
            /// </summary>
            private readonly object _gate = new();

            public FileLogger(string path)
            {
                _path = path;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                }
                catch { /* best effort */ }
            }

            public void PrintMessage(string message, params object[] arguments)
            {
                try
                {
                    // string.Format runs only when there are arguments, so a message with literal
                    // braces and no arguments is written as it is instead of throwing.
                    var line = arguments is { Length: > 0 }
                        ? string.Format(message, arguments)
                        : message;
                    lock (_gate)
                    {
                        // Each line starts with local time to the millisecond, followed by two
                        // spaces and the message.
                        File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}{Environment.NewLine}");
                    }
                }
                catch { /* never let log writes throw into NetSparkle's caller */ }
            }
        }

        public void Dispose()
        {
            // The timer is disposed before the updater so no new refresh is scheduled against it.
            _policyTimer?.Dispose();
            _sparkle?.Dispose();
        }

        /// <summary>
        /// Same folder the FileLogger constructor creates, next to the fallback machine_id file
        /// used for telemetry.
        /// </summary>
        private static string UpdateLogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraleRio", "update.log");
    }
}
