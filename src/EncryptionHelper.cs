/*
 * Encrypts bytes for one site as a CMS enveloped-data message addressed to that site's
 * certificate, so only the holder of the matching private key can read them.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>Helper for encrypting/decrypting data.</summary>
    static class EncryptionHelper
    {
        /// <summary>
        /// The certificate bytes are converted to a BouncyCastle certificate for the key-transport
        /// recipient. The content is encrypted with AES-256-CBC, and the DER-encoded message is
        /// returned.
        /// </summary>
        public static byte[] EncryptDataForSite(
                byte[] data,
                SiteEntry site)
        {
            X509Certificate2 x2  = new X509Certificate2(site.CertificateBytes);
            Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(x2);
            CmsEnvelopedDataGenerator gen = new CmsEnvelopedDataGenerator();
            gen.AddKeyTransRecipient(cert);

            CmsEnvelopedData enveloped = gen.Generate(new CmsProcessableByteArray(data), CmsEnvelopedDataGenerator.Aes256Cbc);
            return enveloped.GetEncoded();
        }
    }
}
