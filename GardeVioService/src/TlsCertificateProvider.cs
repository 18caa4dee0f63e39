using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509V3CertificateGenerator = Org.BouncyCastle.X509.X509V3CertificateGenerator;

namespace GardeVioService
{
    /// <summary>
    /// The admin's self-signed TLS certificate for the fleet port, kept as a PFX in fleet.db
    /// (AdminTlsCertPfx) with its fingerprint (AdminCertFingerprint) sent to clients in the policy,
    /// and the clients' check of the admin certificate against that pinned fingerprint.
    /// </summary>
    public static class TlsCertificateProvider
    {
        /// <summary>Loads the admin certificate from fleet.db, creating and storing one on first use.</summary>
        public static X509Certificate2 GetOrCreateAdminCertificate(FleetDatabase db)
        {
            string stored = db.GetPolicySetting("AdminTlsCertPfx");
            if (!string.IsNullOrEmpty(stored))
            {
                try
                {
                    return new X509Certificate2(Convert.FromBase64String(stored), "", X509KeyStorageFlags.Exportable);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[TlsCertificateProvider] Stored admin certificate unreadable, creating a new one: {ex.Message}");
                }
            }

            byte[] pfx = CreateSelfSignedPfx("CN=" + Environment.MachineName);
            var cert = new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
            db.SetPolicySetting("AdminTlsCertPfx", Convert.ToBase64String(pfx));
            db.SetPolicySetting("AdminCertFingerprint", GetFingerprint(cert));
            Logger.Log($"[TlsCertificateProvider] Created admin TLS certificate {GetFingerprint(cert)}.");
            return cert;
        }

        /// <summary>SHA-256 of the DER certificate as upper-case hex.</summary>
        public static string GetFingerprint(X509Certificate cert)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "");
        }

        /// <summary>
        /// True when the certificate's SHA-256 fingerprint equals the pinned one; case, colons and
        /// spaces in the pinned value are ignored.
        /// </summary>
        public static bool ValidateFingerprint(X509Certificate cert, string expectedFingerprint)
        {
            if (cert == null || string.IsNullOrEmpty(expectedFingerprint)) return false;
            string expected = expectedFingerprint.Replace(":", "").Replace(" ", "");
            bool match = string.Equals(GetFingerprint(cert), expected, StringComparison.OrdinalIgnoreCase);
            if (!match) Logger.Log("[TlsCertificateProvider] Admin certificate does not match the pinned fingerprint.");
            return match;
        }

        private static byte[] CreateSelfSignedPfx(string subject)
        {
            var random = new SecureRandom();
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();

            var name = new X509Name(subject);
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(10));
            gen.SetPublicKey(keys.Public);
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            var bcCert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            var entry = new X509CertificateEntry(bcCert);
            store.SetCertificateEntry("admin", entry);
            store.SetKeyEntry("admin", new AsymmetricKeyEntry(keys.Private), new[] { entry });
            using (var ms = new MemoryStream())
            {
                store.Save(ms, new char[0], random);
                return ms.ToArray();
            }
        }
    }
}
