using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace NorneTec.MailRelay.Net
{
    public interface ICertificateStore
    {
        List<X509Certificate2> List();
        void Remove(X509Certificate2 cert);
        void Add(X509Certificate2 cert);
    }

    /// <summary>
    /// The personal store the relay takes its certificates from: LocalMachine\My on Windows. Elsewhere .NET
    /// offers only Root and CA in LocalMachine, so the service user's CurrentUser\My stands in for it.
    /// </summary>
    public sealed class CertificateStore : ICertificateStore
    {
        /// <summary>Opens the store. Off Windows a store that does not exist yet opens empty even with OpenExistingOnly.</summary>
        public static X509Store Open(OpenFlags flags)
        {
            var store = OperatingSystem.IsWindows()
                ? new X509Store(StoreName.My, StoreLocation.LocalMachine)
                : new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OperatingSystem.IsWindows() ? flags : flags & ~OpenFlags.OpenExistingOnly);
            return store;
        }

        public List<X509Certificate2> List()
        {
            using (var store = Open(OpenFlags.OpenExistingOnly))
                return store.Certificates.ToList();
        }

        public void Remove(X509Certificate2 cert)
        {
            using (var store = Open(OpenFlags.ReadWrite))
                store.Remove(cert);
        }

        public void Add(X509Certificate2 cert)
        {
            if (OperatingSystem.IsWindows())
            {
                // A key made in memory would not stay with the certificate in the machine store: it is
                // imported again as a persisted machine key.
                string friendlyName = cert.FriendlyName;
                cert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                cert.FriendlyName = friendlyName;
            }
            using (var store = Open(OpenFlags.ReadWrite))
                store.Add(cert);
        }
    }
}
