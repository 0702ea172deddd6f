/*
 * Lists and looks up certificates that have a private key in the current user's personal store,
 * identified by their simple name.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace AssinadorDigital.Utils
{
    public static class CertificateUtils
    {
        public static List<string> GetCertificates()
        {
            var nomes = new List<string>();
            foreach (var certificado in CertificadosPessoais())
            {
                nomes.Add(certificado.GetNameInfo(X509NameType.SimpleName, false));
            }
            return nomes;
        }

        public static X509Certificate2 GetCertificate(string nome)
        {
            foreach (var certificado in CertificadosPessoais())
            {
                // The first certificate with a matching simple name is returned; others with the
                // same name cannot be reached by name.
                if (certificado.GetNameInfo(X509NameType.SimpleName, false) == nome)
                    return certificado;
            }
            // Throws instead of returning null when no certificate with a key has that name.
            throw new KeyNotFoundException("Certificado não encontrado: " + nome);
        }

        /// <summary>
        /// An iterator, so the store opens only when enumeration starts. The finally block closes
        /// it when enumeration ends or is abandoned, including the early return in GetCertificate.
        /// </summary>
        private static IEnumerable<X509Certificate2> CertificadosPessoais()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (var certificado in store.Certificates)
                {
                    if (certificado.HasPrivateKey)
                        yield return certificado;
                }
            }
            finally
            {
                store.Close();
            }
        }
    }
}
