/*
 * TLS certificate callback that rejects name mismatches and missing certificates, then rebuilds
 * the chain. If the rebuild fails, the chain passes only when every element problem is an
 * untrusted root and each element that has a problem is listed by thumbprint in the
 * TrustedRootCertificates table.
 */
using BiPortal.Models;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace BiPortal.Classes.Utils
{
    public class CertificateValidator
    {
        /// <summary>
        /// Its signature matches RemoteCertificateValidationCallback; returning true accepts the
        /// connection.
        /// </summary>
        public bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                return false;
            }

            var cert = new X509Certificate2(certificate);
            // A chain that builds returns true without looking at any remaining sslPolicyErrors
            // bits.
            if (!chain.Build(cert))
            {
                var enumerator = chain.ChainElements.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var chainElement = enumerator.Current;
                    // A status passes when it is NoError or includes the UntrustedRoot flag; any
                    // other problem, such as an expired element, rejects at once.
                    if (chainElement.ChainElementStatus.Any(ces => ces.Status != X509ChainStatusFlags.NoError && !ces.Status.HasFlag(X509ChainStatusFlags.UntrustedRoot)))
                    {
                        return false;
                    }

                    // Elements that still carry a status must be listed. Stored thumbprints must
                    // be upper-case, because only the certificate's side is upper-cased. Each such
                    // element queries the database again.
                    if (chainElement.ChainElementStatus.Length > 0 && !GetTrustedThumbprints().Any(tp => tp == chainElement.Certificate.Thumbprint.ToUpperInvariant()))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private List<string> GetTrustedThumbprints()
        {
            using (var context = new BiPortalDbContext())
            {
                return context.TrustedRootCertificates.Select(trc => trc.Thumbprint).ToList();
            }
        }
    }
}
