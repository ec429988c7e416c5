/*
 * Reads the API token that the installer leaves for this machine in the registry
 * (HKLM\SOFTWARE\DraleRio, value ApiToken). A missing key or value reads as false.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32;

namespace DraleRio.Agent.Services;

/// <summary>The machine-wide API token written by the installer.</summary>
internal static class WindowsMachineToken
{
    private const string KeyPath = @"SOFTWARE\DraleRio";
    private const string ValueName = "ApiToken";

    public static bool TryRead([NotNullWhen(true)] out string? token)
    {
        token = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: false);
            token = key?.GetValue(ValueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
        return token is not null;
    }
}
