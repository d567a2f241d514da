/*
 * Creates RSA self-signed certificates with BouncyCastle and makes sure each https binding's port
 * has a certificate. GenerateNewCertificate writes a PKCS#12 file. CreateBindingCertificate runs
 * it on a temp file and loads the result back as an X509Certificate2. EnsureSslBinding ignores
 * non-https bindings, then takes one of two paths. Under Mono it writes the .cer and .pvk files
 * that Mono's HttpListener reads. Otherwise it adds the certificate to LocalMachine\My and binds
 * it to the port with netsh. Both paths first check for an existing binding and return without
 * changes when they find one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelvoVik.Tac.ClientServices.HostCore.Utils;
using BelvoVik.Tac.ClientServices.Shared;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace BelvoVik.Tac.ClientServices.HostCore.Http
{
    /// <summary>
    /// Makes the certificates of the host and binds them to its https ports.
    /// </summary>
    internal static class SslHelper
    {
        /// <summary>
        /// The appid that the netsh sslcert binding is registered under.
        /// </summary>
        private const string HttpSysAppId = "{6f2b3c1e-5a7d-4e8b-9c0f-1d2e3a4b5c6d}";

        /// <summary>
        /// Magic value written at the start of the .pvk header.
        /// </summary>
        private const uint PvkMagic = 0xb0b5f11e;

        private const uint PvkKeyExchange = 1;

        /// <summary>
        /// RSA modulus size in bits, which also sets the retry thresholds for generated keys.
        /// </summary>
        private const int KeySize = 2048;

        /// <summary>
        /// Detects the Mono runtime by the presence of its Mono.Runtime type.
        /// </summary>
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Writes a new self-signed certificate with its private key to path, as PKCS#12 protected by the password.
        /// </summary>
        public static void GenerateNewCertificate(string subject, string path, SecureString password)
        {
            SecureRandom random = new SecureRandom();

            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(random, KeySize));

            // Mono pads the key's private values to full length for its TLS, which then refuses a value that begins with a zero byte: make another key
            AsymmetricCipherKeyPair keyPair;
            RsaPrivateCrtKeyParameters privateKey;
            // With KeySize 2048, the private exponent must exceed 2040 bits and DP, DQ and QInv
            // must exceed 1016 bits. That keeps the first byte of each 256- or 128-byte value
            // non-zero.
            do
            {
                keyPair = keyPairGenerator.GenerateKeyPair();
                privateKey = (RsaPrivateCrtKeyParameters)keyPair.Private;
            }
            while (privateKey.Exponent.BitLength <= KeySize - 8 || privateKey.DP.BitLength <= KeySize / 2 - 8 || privateKey.DQ.BitLength <= KeySize / 2 - 8 || privateKey.QInv.BitLength <= KeySize / 2 - 8);

            X509Name name = new X509Name(subject);
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            // A random, positive serial number that fits in a signed 64-bit value.
            certificateGenerator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            // Issuer and subject are the same name, so the certificate is self-signed with its own
            // key.
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            // Valid from one day before creation until ten years after it.
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            certificateGenerator.SetPublicKey(keyPair.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // The key entry is stored under the subject string as its alias, with the certificate
            // as its one-element chain.
            store.SetKeyEntry(subject, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });

            IntPtr passwordPtr = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                using (FileStream stream = File.Create(path))
                {
                    store.Save(stream, Marshal.PtrToStringUni(passwordPtr).ToCharArray(), random);
                }
            }
            finally
            {
                // Zeroes and frees the unmanaged copy of the password even when writing the file
                // throws.
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
            }
        }

        /// <summary>
        /// Binds a new self-signed certificate to an https binding's port, unless one is bound already.
        /// </summary>
        public static void EnsureSslBinding(ILogOutput log, string binding)
        {
            try
            {
                Uri uri = new Uri(binding);
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    return;
                }

                if (IsMono)
                {
                    EnsureMonoSslBinding(uri);
                }
                else
                {
                    EnsureHttpSysSslBinding(uri);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and not rethrown, so the caller continues
                // even when the port has no certificate.
                log.Warning("SslHelper.EnsureSslBinding(). Unable to bind a certificate to " + binding + ". Error: " + ex + ".");
            }
        }

        /// <summary>
        /// Mono's HttpListener takes an https port's certificate and key from &lt;ApplicationData&gt;/.mono/httplistener/&lt;port&gt;.cer and .pvk.
        /// </summary>
        private static void EnsureMonoSslBinding(Uri uri)
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            string cerPath = Path.Combine(directory, uri.Port + ".cer");
            string pvkPath = Path.Combine(directory, uri.Port + ".pvk");
            // Only the .cer is checked. It is written last, so a run that failed earlier leaves no
            // .cer and the next call tries again.
            if (File.Exists(cerPath))
            {
                return;
            }

            Directory.CreateDirectory(directory);
            // Exportable is needed so that ExportParameters(true) can read the private key below.
            X509Certificate2 certificate = CreateBindingCertificate(uri.Host, X509KeyStorageFlags.Exportable);

            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            // The key is copied into an RSACryptoServiceProvider because ExportCspBlob produces
            // the PRIVATEKEYBLOB that the .pvk file carries.
            key.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
            byte[] keyBlob = key.ExportCspBlob(true);

            // PVK: its header, then the key's PRIVATEKEYBLOB, unencrypted
            using (BinaryWriter writer = new BinaryWriter(File.Create(pvkPath)))
            {
                // Header fields in order: magic, reserved zero, key type, not encrypted, salt
                // length zero, then the blob's length.
                writer.Write(PvkMagic);
                writer.Write(0u);
                writer.Write(PvkKeyExchange);
                writer.Write(0u);
                writer.Write(0u);
                writer.Write((uint)keyBlob.Length);
                writer.Write(keyBlob);
            }

            // Access to the key file is restricted before the .cer is written.
            FileUtils.ConfigureSecureAccess(pvkPath);
            File.WriteAllBytes(cerPath, certificate.RawData);
        }

        /// <summary>
        /// http.sys takes an https port's certificate from LocalMachine\My, bound with netsh.
        /// </summary>
        private static void EnsureHttpSysSslBinding(Uri uri)
        {
            string ipPort = "ipport=0.0.0.0:" + uri.Port;
            // Any zero exit code from the show command is taken to mean the port already has a
            // certificate.
            if (Netsh("http show sslcert " + ipPort) == 0)
            {
                return;
            }

            // MachineKeySet and PersistKeySet keep the private key in the machine key store after
            // the temp file is deleted, so http.sys can use it.
            X509Certificate2 certificate = CreateBindingCertificate(uri.Host, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }

            // The binding refers to the certificate by thumbprint, so it must already be in the
            // store.
            int exitCode = Netsh("http add sslcert " + ipPort + " certhash=" + certificate.Thumbprint + " appid=" + HttpSysAppId);
            if (exitCode != 0)
            {
                throw new InvalidOperationException("netsh http add sslcert failed with exit code " + exitCode + ".");
            }
        }

        private static X509Certificate2 CreateBindingCertificate(string host, X509KeyStorageFlags flags)
        {
            // The temp file is only a carrier. The finally deletes it on every path, after the
            // certificate has been loaded into memory.
            string path = Path.GetTempFileName();
            try
            {
                // A fresh 32-hex-digit password, used only to write and then read back the temp
                // file.
                string password = Guid.NewGuid().ToString("N");
                using (SecureString securePassword = new SecureString())
                {
                    foreach (char c in password)
                    {
                        securePassword.AppendChar(c);
                    }

                    GenerateNewCertificate("CN=" + host, path, securePassword);
                }

                return new X509Certificate2(path, password, flags);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static int Netsh(string arguments)
        {
            // Runs netsh directly with no window so that its exit code can be read.
            using (Process netsh = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Waits with no timeout for netsh to finish.
                netsh.WaitForExit();
                return netsh.ExitCode;
            }
        }
    }
}
