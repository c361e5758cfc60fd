// Stand-in for the project's web service: the self-signed TLS certificate it makes at start, and the trust files it writes.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServiceStandIn
{
    public static class SelfSignedCert
    {
        public const string SystemBundle = "/etc/ssl/certs/ca-certificates.crt";

        public static X509Certificate2 Create(IEnumerable<string> names)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A subject of its own per certificate: a client trusting two stand-ins (the service and the test host) finds
            // each one's issuer by its subject name.
            var req = new CertificateRequest("CN=web service stand-in " + Guid.NewGuid().ToString("N").Substring(0, 8), key,
                HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            foreach (var n in names.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (IPAddress.TryParse(n, out var ip)) san.AddIpAddress(ip);
                else san.AddDnsName(n);
            }
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // serverAuth
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            var now = DateTimeOffset.UtcNow;
            return req.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
        }

        // The PEM alone, and the system bundle followed by the PEM (for SSL_CERT_FILE).
        public static void Write(X509Certificate2 cert, string pemPath, string bundlePath)
        {
            string pem = cert.ExportCertificatePem() + "\n";
            if (!string.IsNullOrEmpty(pemPath)) WriteFile(pemPath, pem);
            if (!string.IsNullOrEmpty(bundlePath))
            {
                string system = File.Exists(SystemBundle) ? File.ReadAllText(SystemBundle) : "";
                if (system.Length > 0 && !system.EndsWith("\n")) system += "\n";
                WriteFile(bundlePath, system + pem);
            }
        }

        private static void WriteFile(string path, string text)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, text);
        }
    }
}
