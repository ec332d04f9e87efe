using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SPICryptoLib
{
    /// <summary>
    /// Finds the certificates that hold the keys for stored credentials.
    /// </summary>
    public static class CertificateCreator
    {
        /// <summary>
        /// The first certificate in the location's personal (My) store that matches, or null
        /// when none does or the store does not exist.
        /// </summary>
        public static X509Certificate2 FindCert(StoreLocation Location, string FindValue, X509FindType FindType)
        {
            using (var Store = new X509Store(StoreName.My, Location))
            {
                try
                {
                    Store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                }
                catch (CryptographicException)
                {
                    return null;
                }
                X509Certificate2Collection Found = Store.Certificates.Find(FindType, FindValue, false);
                return Found.Count > 0 ? Found[0] : null;
            }
        }
    }
}
