/*
 * Reads and writes generic credentials in Windows Credential Manager through advapi32, for the
 * current user. A credential is a target name and a blob of up to 2,560 bytes; text values are
 * stored as UTF-16. A missing credential reads as false and deletes without error.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace DraleRio.Agent.Services;

/// <summary>Generic credentials in Windows Credential Manager.</summary>
internal static class WindowsCredential
{
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>Reads a text credential (UTF-16), as the API token is written.</summary>
    public static bool TryRead(string target, [NotNullWhen(true)] out string? value)
    {
        value = TryReadBytes(target, out var bytes) ? Encoding.Unicode.GetString(bytes) : null;
        return value is not null;
    }

    /// <summary>Reads a credential's blob; false when there is none.</summary>
    public static bool TryReadBytes(string target, [NotNullWhen(true)] out byte[]? bytes)
    {
        bytes = null;
        if (!CredRead(target, CredTypeGeneric, 0, out var handle))
            return false;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            bytes = new byte[credential.CredentialBlobSize];
            if (bytes.Length > 0) Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return true;
        }
        finally
        {
            CredFree(handle);
        }
    }

    /// <summary>Writes (or replaces) a credential; throws when Windows refuses it.</summary>
    public static void Write(string target, byte[] blob)
    {
        var buffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = buffer,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The blob may be a secret: clear the unmanaged copy before it is freed.
            Marshal.Copy(new byte[blob.Length], 0, buffer, blob.Length);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Deletes a credential; a missing one is not an error.</summary>
    public static void Delete(string target)
    {
        if (!CredDelete(target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() is var error && error != ErrorNotFound)
            throw new Win32Exception(error);
    }

    /// <summary>The targets of the credentials whose name starts with <paramref name="prefix"/>.</summary>
    public static IReadOnlyList<string> Enumerate(string prefix)
    {
        if (!CredEnumerate(prefix + "*", 0, out var count, out var list))
            return [];
        try
        {
            var targets = new List<string>((int)count);
            for (int i = 0; i < count; i++)
            {
                var credential = Marshal.PtrToStructure<Credential>(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                if (credential.TargetName.StartsWith(prefix, StringComparison.Ordinal))
                    targets.Add(credential.TargetName);
            }
            return targets;
        }
        finally
        {
            CredFree(list);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, uint flags, out uint count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
