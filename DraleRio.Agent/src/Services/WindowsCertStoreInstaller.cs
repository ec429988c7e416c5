/*
 * Puts the imported certificate into the current user's personal store (CurrentUser\My), where
 * PDF readers and office apps look for signing certificates. Each one is marked by its friendly
 * name, made from the name the agent's store lists the container under (CertificateStore keeps the
 * last path segment, dots included), so the installer finds again the ones it put there, also from
 * a name the store lists. Its key provider info names the container for the key-storage provider
 * that forwards signing to this agent's pipe.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Agent.Services;

/// <summary>Installs and removes the agent's certificates in CurrentUser\My.</summary>
public sealed class WindowsCertStoreInstaller
{
    /// <summary>The key-storage provider that forwards signing to the agent's pipe.</summary>
    public const string KeyStorageProvider = "DraleRio Key Storage Provider";

    private const string Marker = "DraleRio: ";
    private const uint CertKeyProvInfoPropId = 2;

    /// <summary>
    /// Installs the certificate for <paramref name="container"/>, replacing an earlier one. It is
    /// marked with the name the agent's store lists the container under, the name that
    /// <see cref="Uninstall"/> is given.
    /// </summary>
    public void Install(string container, byte[] der)
    {
        using var cert = X509CertificateLoader.LoadCertificate(der);
        var marker = Marker + Path.GetFileName(container);
        cert.FriendlyName = marker;
        SetKeyProviderInfo(cert, container);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        RemoveWhere(store, c => c.FriendlyName == marker);
        store.Add(cert);
    }

    /// <summary>Removes the certificate installed for <paramref name="container"/>, as the agent's store lists it.</summary>
    public void Uninstall(string container) => Remove(c => c.FriendlyName == Marker + container);

    /// <summary>Removes every certificate this agent installed.</summary>
    public void UninstallAll() => Remove(c => c.FriendlyName.StartsWith(Marker, StringComparison.Ordinal));

    private static void Remove(Func<X509Certificate2, bool> match)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        RemoveWhere(store, match);
    }

    private static void RemoveWhere(X509Store store, Func<X509Certificate2, bool> match)
    {
        foreach (var cert in store.Certificates)
        {
            using (cert)
            {
                if (match(cert)) store.Remove(cert);
            }
        }
    }

    /// <summary>Points the certificate's private key at the container in the agent's key-storage provider.</summary>
    private static void SetKeyProviderInfo(X509Certificate2 cert, string container)
    {
        var containerName = Marshal.StringToHGlobalUni(container);
        var providerName = Marshal.StringToHGlobalUni(KeyStorageProvider);
        try
        {
            var info = new CryptKeyProvInfo
            {
                ContainerName = containerName,
                ProvName = providerName,
                ProvType = 0, // a CNG key-storage provider
            };
            if (!CertSetCertificateContextProperty(cert.Handle, CertKeyProvInfoPropId, 0, ref info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(containerName);
            Marshal.FreeHGlobal(providerName);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CryptKeyProvInfo
    {
        public IntPtr ContainerName;
        public IntPtr ProvName;
        public uint ProvType;
        public uint Flags;
        public uint ProvParamCount;
        public IntPtr ProvParams;
        public uint KeySpec;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CertSetCertificateContextProperty(IntPtr certContext, uint propId, uint flags, ref CryptKeyProvInfo data);
}
