/*
 * Creates a self-signed RSA certificate authority valid from one day before to one day after
 * creation. It serves an empty revocation list signed by that CA from a loopback ASP.NET Core app,
 * and adds the CA to the current user's Root store while the object lives. Issue signs leaf
 * certificates whose distribution point names that list's URL, so chain building with revocation
 * checking can reach it. DisposeAsync removes the CA from the store and shuts the server down.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Norrelio.Tests;

/// <summary>
/// A throwaway certificate authority, trusted for this user while it lives, whose revocation list
/// is served on 127.0.0.1 (the parts check the server's chain, revocation included).
/// </summary>
public sealed class TestCa : IAsyncDisposable
{
    private readonly WebApplication _crlServer;
    private readonly X509Certificate2 _ca;
    private readonly X509Store _root = new(StoreName.Root, StoreLocation.CurrentUser);

    private TestCa(WebApplication crlServer, X509Certificate2 ca)
    {
        (_crlServer, _ca) = (crlServer, ca);
        _root.Open(OpenFlags.ReadWrite);
        // The store receives a copy loaded from RawData, which holds only the public certificate,
        // without the CA's private key.
        _root.Add(X509CertificateLoader.LoadCertificate(ca.RawData));
    }

    public static async Task<TestCa> StartAsync()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with no path length limit, as a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // CRL number 1, next update one day ahead, with no entries, so no issued certificate is
        // revoked.
        var crl = new CertificateRevocationListBuilder().Build(ca, 1, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 binds a free port. After StartAsync, Urls.Single() yields the actual address used
        // in Issue.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var server = builder.Build();
        server.MapGet("/ca.crl", () => Results.Bytes(crl));
        await server.StartAsync();
        return new TestCa(server, ca);
    }

    /// <summary>A certificate with its private key, for the subject and (for a server) its DNS names.</summary>
    public X509Certificate2 Issue(string subject, params string[] dnsNames)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Every issued certificate points at the running server's /ca.crl, which is why the server
        // must stay up while the certificates are used.
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"{_crlServer.Urls.Single()}/ca.crl"]));
        if (dnsNames.Length > 0)
        {
            var san = new SubjectAlternativeNameBuilder();
            foreach (var name in dnsNames) san.AddDnsName(name);
            request.CertificateExtensions.Add(san.Build());
        }
        // Validity is one hour either side of now, inside the CA's one-day window. The serial
        // number is 8 random bytes.
        using var cert = request.Create(_ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), RandomNumberGenerator.GetBytes(8));
        // The key and intermediate certificate are disposed on return. Round-tripping through a
        // PFX gives the caller a certificate that carries its own private key.
        return X509CertificateLoader.LoadPkcs12(cert.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        // Remove matches the stored copy by certificate, not by object identity.
        _root.Remove(_ca);
        _root.Dispose();
        _ca.Dispose();
        await _crlServer.DisposeAsync();
    }
}
