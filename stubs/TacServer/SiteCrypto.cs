// Part of the TAC site stand-in (stubs/TacServer): keys, certificates, signatures, CMS decryption,
// PKCS#12, Ascii85, and the codes and tokens the app checks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace StandIn.TacServer
{
    public static class SiteCrypto
    {
        public const string SignatureAlgorithm = "SHA256WithRSA";

        private static readonly SecureRandom Random = new SecureRandom();

        public static BcCertificate LoadTacCaCertificate()
        {
            return new X509CertificateParser().ReadCertificate(ReadResource("StandIn.TacServer.PS-TAC-CA-cert.pem"));
        }

        public static AsymmetricKeyParameter LoadTacCaKey()
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(ReadResource("StandIn.TacServer.PS-TAC-CA-key.pem"))))
            {
                return (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
            }
        }

        public static AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Makes a certificate with subject CN=commonName for the public key, signed by the TAC CA,
        /// valid from yesterday for a year.
        /// </summary>
        public static BcCertificate IssueCertificate(string commonName, AsymmetricKeyParameter publicKey, BcCertificate caCert, AsymmetricKeyParameter caKey)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, RandomNumberGenerator.GetBytes(8)).Add(BigInteger.One));
            generator.SetIssuerDN(caCert.SubjectDN);
            generator.SetSubjectDN(new X509Name(new List<DerObjectIdentifier> { X509Name.CN }, new List<string> { commonName }));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            return generator.Generate(new Asn1SignatureFactory(SignatureAlgorithm, caKey, Random));
        }

        public static byte[] Sign(AsymmetricKeyParameter privateKey, byte[] data)
        {
            ISigner signer = SignerUtilities.GetSigner(SignatureAlgorithm);
            signer.Init(true, privateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>SHA-1 of the DER, upper-case hex, as X509Certificate2.Thumbprint gives it.</summary>
        public static string Thumbprint(BcCertificate cert)
        {
            return Convert.ToHexString(SHA1.HashData(cert.GetEncoded()));
        }

        /// <summary>
        /// Opens CMS EnvelopedData whose key transport recipient is the given certificate.
        /// </summary>
        public static byte[] Decrypt(byte[] envelopedData, BcCertificate recipientCert, AsymmetricKeyParameter recipientKey)
        {
            CmsEnvelopedData enveloped = new CmsEnvelopedData(envelopedData);
            foreach (RecipientInformation recipient in enveloped.GetRecipientInfos().GetRecipients())
            {
                RecipientID id = recipient.RecipientID;
                if (id.SerialNumber != null && id.SerialNumber.Equals(recipientCert.SerialNumber)
                    && id.Issuer != null && id.Issuer.Equivalent(recipientCert.IssuerDN))
                {
                    return recipient.GetContent(recipientKey);
                }
            }
            throw new InvalidOperationException("not encrypted for this site's certificate");
        }

        /// <summary>
        /// A PKCS#12 with the key and its certificate, the TAC CA certificate in the chain. The
        /// password is empty: the phone's certificate installer prompt is simply left blank.
        /// </summary>
        public static byte[] MakePkcs12(string alias, AsymmetricKeyParameter privateKey, BcCertificate cert, BcCertificate caCert)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(privateKey),
                new X509CertificateEntry[] { new X509CertificateEntry(cert), new X509CertificateEntry(caCert) });
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, new char[0], Random);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Standard Ascii85 ('!'..'u', 'z' for a whole group of four zero bytes), no delimiters; a
        /// final group of n bytes is zero-padded and written as n + 1 characters.
        /// </summary>
        public static string Ascii85Encode(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < data.Length; i += 4)
            {
                int count = Math.Min(4, data.Length - i);
                uint value = 0;
                for (int j = 0; j < 4; j++)
                {
                    value <<= 8;
                    if (j < count)
                    {
                        value |= data[i + j];
                    }
                }
                if (count == 4 && value == 0)
                {
                    text.Append('z');
                    continue;
                }
                char[] group = new char[5];
                for (int j = 4; j >= 0; j--)
                {
                    group[j] = (char)('!' + (value % 85));
                    value /= 85;
                }
                text.Append(group, 0, count + 1);
            }
            return text.ToString();
        }

        /// <summary>The 30-second interval the app's SecurityCode uses: Unix seconds / 30.</summary>
        public static long CodeInterval(DateTime utcNow)
        {
            return (long)(utcNow.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds / 30;
        }

        /// <summary>
        /// The 6-digit code the app shows for a device in an interval: HMAC-SHA256 keyed with
        /// ASCII((deviceId + "TACMOB").ToUpper()) over the big-endian interval, then dynamic
        /// truncation at hash[19] &amp; 0xf, mod 1000000.
        /// </summary>
        public static string SecurityCode(string deviceId, long interval)
        {
            byte[] counter = BitConverter.GetBytes(interval);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes((deviceId + "TACMOB").ToUpperInvariant())))
            {
                byte[] hash = hmac.ComputeHash(counter);
                int offset = hash[19] & 0xf;
                int result = hash[offset] & 0x7f;
                for (int i = 1; i < 4; i++)
                {
                    result = (result << 8) | hash[offset + i];
                }
                return (result % 1000000).ToString("D6");
            }
        }

        /// <summary>
        /// A password reset token the app's TokenValidator accepts for the device: two random bytes,
        /// then bytes 0, 7 and 15 of HMAC-MD5 keyed with ASCII(deviceId) over those two, in hex.
        /// </summary>
        public static string ResetToken(string deviceId)
        {
            byte[] prefix = RandomNumberGenerator.GetBytes(2);
            using (HMACMD5 hmac = new HMACMD5(Encoding.ASCII.GetBytes(deviceId)))
            {
                byte[] hash = hmac.ComputeHash(prefix);
                return Convert.ToHexString(new byte[] { prefix[0], prefix[1], hash[0], hash[7], hash[15] });
            }
        }

        public static string RandomHex(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }

        private static byte[] ReadResource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
