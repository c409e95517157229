using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>
    /// Self-signed certificates from openssl: the client's goes into Mono's CurrentUser My store
    /// with its key (certmgr), the host's into the trusted roots Mono's TLS reads
    /// (~/.config/.mono/new-certs/Trust); the host stand-in speaks TLS with it.
    /// </summary>
    public class TlsFixture : IDisposable
    {
        /// <summary>
        /// The same password protects each .pfx export and is passed to certmgr and
        /// X509Certificate2 to open them.
        /// </summary>
        const string Password = "pw";
        /// <summary>
        /// A random folder under the temp path holds keys and certificates and is deleted with its
        /// contents in Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string trustDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
        public readonly X509Certificate2 clientCert;
        public readonly TerminalFixture terminals;
        /// <summary>
        /// A host whose trusted certificate is issued to another name than the address it is reached by.
        /// </summary>
        public readonly TerminalFixture otherName;

        string MakeCertificate(string name, string commonName)
        {
            string key = Path.Combine(dir, name + ".key"), crt = Path.Combine(dir, name + ".crt"), pfx = Path.Combine(dir, name + ".pfx");
            // The key is written unencrypted (-nodes) and the certificate is valid for two days,
            // long enough for a test run.
            TerminalFixture.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=" + commonName + " -keyout " + key + " -out " + crt);
            // The certificate and its key are bundled into one password-protected .pfx, which is
            // what X509Certificate2 and certmgr load.
            TerminalFixture.Run("openssl", "pkcs12 -export -in " + crt + " -inkey " + key + " -out " + pfx + " -passout pass:" + Password
                + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return pfx;
        }

        // Looked up by the hash of the subject, as OpenSSL's hashed certificate folders are.
        string TrustFile(string name)
        {
            return Path.Combine(trustDir, TerminalFixture.Run("openssl", "x509 -hash -noout -in " + Path.Combine(dir, name + ".crt")) + ".0");
        }

        public TlsFixture()
        {
            Directory.CreateDirectory(dir);
            // The host's common name is the address the terminals connect to; the client's equals
            // retailer 7654321 used in the passing test.
            string hostPfx = MakeCertificate("host", "127.0.0.1");
            string clientPfx = MakeCertificate("client", "7654321");
            clientCert = new X509Certificate2(clientPfx, Password);
            // The certificate is added first and its key imported next, so the store entry found
            // by thumbprint carries its private key.
            TerminalFixture.Run("certmgr", "-add -c -p " + Password + " My " + clientPfx);
            TerminalFixture.Run("certmgr", "-importKey -p " + Password + " My " + clientPfx);
            string otherPfx = MakeCertificate("other", "host.example");
            Directory.CreateDirectory(trustDir);
            // Overwriting replaces any trust file left behind under the same subject hash.
            File.Copy(Path.Combine(dir, "host.crt"), TrustFile("host"), true);
            File.Copy(Path.Combine(dir, "other.crt"), TrustFile("other"), true);
            terminals = new TerminalFixture(null, new X509Certificate2(hostPfx, Password));
            otherName = new TerminalFixture(null, new X509Certificate2(otherPfx, Password));
        }

        public void Dispose()
        {
            terminals.Dispose();
            otherName.Dispose();
            File.Delete(TrustFile("host"));
            File.Delete(TrustFile("other"));
            X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            my.Remove(clientCert);
            my.Close();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// START's CERT_SSL.
    /// </summary>
    public class TlsTests : IClassFixture<TlsFixture>
    {
        readonly TlsFixture tls;

        public TlsTests(TlsFixture fixture)
        {
            tls = fixture;
        }

        /// <summary>
        /// Sets up a new terminal on the given host, or the matching one by default, with CERT_SSL
        /// and the given thumbprint. It then sends one request ending in the retailer number. The
        /// new DLL is handed back so that tests can read its InfoText.
        /// </summary>
        int AuthReq(long retailer, string thumbPrint, out TransEMVDLL dll, out byte[] outData, TerminalFixture host = null)
        {
            host = host ?? tls.terminals;
            dll = new TransEMVDLL(host.NewTerminal("T" + retailer, retailer, s =>
            {
                s.ConnectByType = ConnectType.CERT_SSL;
                s.ThumbPrint = thumbPrint;
            }));
            int reason, field;
            return dll.AuthReq(Encoding.ASCII.GetBytes("20261214110000000000001|0100|4580111122223337|000000|9900||376|1|" + retailer),
                               out outData, out reason, out field);
        }

        [Fact]
        public void AuthReqOverTlsWithTheClientCertificate()
        {
            TransEMVDLL dll;
            byte[] outData;

            int ret = AuthReq(7654321, tls.clientCert.Thumbprint, out dll, out outData);

            Assert.Equal((int)TransReturnCode.Success, ret);
            Assert.Matches("^[0-9]{7}$", Encoding.ASCII.GetString(outData));
        }

        [Fact]
        public void NoMatchingCertificateIsAConnectionFailure()
        {
            TransEMVDLL dll;
            byte[] outData;

            // No certificate in the store has this thumbprint.
            int ret = AuthReq(1112223, "00AA", out dll, out outData);

            Assert.Equal((int)TransReturnCode.ConnectionFailed, ret);
            Assert.Contains("Certificate", dll.InfoText);
        }

        [Fact]
        public void HostCertificateIssuedToAnotherNameIsRefused()
        {
            TransEMVDLL dll;
            byte[] outData;

            // The other host's certificate is trusted but issued to a name other than 127.0.0.1.
            int ret = AuthReq(7654321, tls.clientCert.Thumbprint, out dll, out outData, tls.otherName);

            Assert.Equal((int)TransReturnCode.ConnectionFailed, ret);
            // An empty host log shows the request never reached the host.
            Assert.Empty(tls.otherName.Log());
        }
    }
}
