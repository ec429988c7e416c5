/*
 * Reads, writes and deletes one string value under the current user's Run key; the value holds the
 * quoted path of the running executable. RepairPathIfRegistered rewrites the value only when it
 * already exists and differs, so it never turns on auto-start by itself.
 */
using System;
using System.Diagnostics;
using DraleRio.Core.UI;
using Microsoft.Win32;

namespace DraleRio.Agent.Services
{
    /// <summary>
    /// Manages the HKCU Run key used to register DorvaRo for auto-start at Windows login.
    /// Per-user, no UAC required.
    /// </summary>
    public sealed class StartAtLoginRegistry : IStartupRegistry
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName  = "DorvaRo";

        /// <summary>
        /// An absent key, a value that is not a string, or an empty string all count as not
        /// registered.
        /// </summary>
        public bool IsRegistered
        {
            get
            {
                using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
                var value = runKey?.GetValue(ValueName) as string;
                return value is not null && value.Length > 0;
            }
        }

        public void Register()
        {
            // MainModule can be null; registration then throws instead of writing an empty
            // command.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName
                          ?? throw new InvalidOperationException("Cannot determine current executable path.");

            // Quote so a path with spaces is treated as a single argv[0] by Windows.
            var command = $"\"{exePath}\"";

            // CreateSubKey opens the key or creates it when missing, and SetValue overwrites any
            // existing entry.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
                ?? throw new InvalidOperationException("Cannot open HKCU Run key.");
            runKey.SetValue(ValueName, command, RegistryValueKind.String);
        }

        /// <summary>
        /// If a Run entry already exists under our value name, make sure it points at the
        /// currently-running exe. This heals the registration after an install upgrade or
        /// after the user moves the exe somewhere new. No-ops when the entry is missing.
        /// </summary>
        public void RepairPathIfRegistered()
        {
            try
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath)) return;

                using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
                var existing = runKey?.GetValue(ValueName) as string;
                // A missing or empty value means auto-start is off, so nothing is written.
                if (existing is null || existing.Length == 0) return;

                var expected = $"\"{exePath}\"";
                // Compared case-insensitively, so an entry that differs from the current path only
                // in letter case is left as it is.
                if (!string.Equals(existing, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // runKey is not null here, because existing was read from it.
                    runKey!.SetValue(ValueName, expected, RegistryValueKind.String);
                }
            }
            catch
            {
                // Best-effort maintenance; never block startup over a registry hiccup.
            }
        }

        public void Unregister()
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // throwOnMissingValue false lets Unregister run twice without error; a missing Run key
            // is skipped by the null check.
            runKey?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
