// The stand-in's self-signed certificate for the .example names, kept in the state folder as PEM so that clients
// can trust it (SSL_CERT_FILE) and it survives restarts.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIn.Backend;

public static class Certificates
{
    public static readonly string[] HostNames = ["launcher-api.example", "site.example", "lorrino.example", "localhost"];

    public static string PemPath(string stateFolder) => Path.Combine(stateFolder, "standin-cert.pem");

    public static X509Certificate2 LoadOrCreate(string stateFolder)
    {
        var certificatePath = PemPath(stateFolder);
        var keyPath = Path.Combine(stateFolder, "standin-key.pem");
        if (!File.Exists(certificatePath) || !File.Exists(keyPath))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=LorriNo stand-in", key, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var name in HostNames) names.AddDnsName(name);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            Directory.CreateDirectory(stateFolder);
            File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        }

        using var loaded = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
        return X509CertificateLoader.LoadPkcs12(loaded.Export(X509ContentType.Pkcs12), null);
    }
}
