/*
 * Looks up a certificate by thumbprint in the local machine's personal store, opened read-only;
 * the comparison ignores case, and null is returned when nothing matches.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Welrotec.SVM.Patch.Daemon {
    class DaemonConfigUtility {
        public static X509Certificate2 FindCertificate(string thumbprint) {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var certificate = store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x => String.Equals(x.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            store.Close();
            return certificate;
        }
    }
}
