/*
 * Gathers the fields of a TelemetryContext: a salted SHA-256 machine id, the assembly version, the
 * backend name, the OS version and architecture, an edition name and the UI culture. Every
 * registry or file read is wrapped, so a failure falls back to a default value instead of
 * throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Reflection;
using DraleRio.Core.Telemetry;
using Microsoft.Win32;

namespace DraleRio.Agent.Services
{
    /// <summary>
    /// Builds the <see cref="TelemetryContext"/> stamped onto every event.
    ///
    /// machine_id is a one-way SHA256 of the OS-assigned MachineGuid — the raw value is
    /// never persisted or transmitted.
    /// </summary>
    internal static class TelemetryEnvironment
    {
        private const string MachineIdSalt = "DraleRioWindowsTelemetry.v1|";

        /// <param name="backend">Signing backend at app start.</param>
        public static TelemetryContext Build(string backend)
        {
            var osv = Environment.OSVersion.Version;
            // Only Major.Minor.Build of the OS version is sent; the OS architecture enum name is
            // lowercased.
            return new TelemetryContext(
                MachineId(),
                AppVersion(),
                backend,
                $"{osv.Major}.{osv.Minor}.{osv.Build}",
                RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                OsEdition(osv),
                CultureInfo.CurrentUICulture.Name);
        }

        public static string AppVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
        }

        /// <summary>hex SHA256("DraleRioWindowsTelemetry.v1|" + MachineGuid).</summary>
        private static string MachineId()
        {
            var guid = "";
            try
            {
                // Any exception here leaves guid empty and falls through to the file-based id.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = key?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            if (guid.Length == 0)
            {
                // Without a MachineGuid, keep a stable per-machine random id in
                // LocalApplicationData so repeated runs look the same.
                guid = FallbackGuid();
            }
            // The salt prefix is part of the hashed input, so the result never equals a plain hash
            // of the same GUID; the output is 64 lowercase hex characters.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(MachineIdSalt + guid));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string FallbackGuid()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRio", "machine_id");
            try
            {
                // Trim removes stray whitespace or a trailing newline, so the hashed input stays
                // the same across runs.
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
                var id = Guid.NewGuid().ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, id);
                return id;
            }
            catch { return "unknown"; }
        }

        private static string OsEdition(Version osv)
        {
            var product = "Windows";
            try
            {
                // product stays "Windows" if the key or the ProductName value is missing.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                product = key?.GetValue("ProductName") as string ?? product;
            }
            catch { }
            // Windows 10/11 share the 10.0 kernel; the ProductName still reads "Windows 10".
            if (osv.Build >= 22000 && product.StartsWith("Windows 10", StringComparison.Ordinal))
                product = "Windows 11" + product.Substring("Windows 10".Length);
            // Example: build 22631 with ProductName "Windows 10 Pro" gives "Windows 11 Pro"; build
            // 19045 keeps its name unchanged.
            return product;
        }
    }
}
