/*
 * These tests build an in-memory PKI: two self-signed CAs, plus a server certificate and a client
 * certificate both issued by the first CA. ServeOnce is a one-shot TLS server on a raw socket that
 * demands a client certificate and returns its thumbprint. Call starts ServeOnce, sends one GET
 * through a TLSJsonRestClient that trusts the given CA, and returns the response together with the
 * serving task. Trusting the wrong CA must fail without an exception, and a second live client
 * must not change the first one's trust.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Docker.CSharp.Client;
using Xunit;

namespace Docker.CSharp.Client.Tests
{
    public class TlsTests
    {
        private static readonly X509Certificate2 ca = MakeCa("test ca");
        private static readonly X509Certificate2 otherCa = MakeCa("other ca");
        /// <summary>
        /// The OIDs 1.3.6.1.5.5.7.3.1 and .3.2 are the serverAuth and clientAuth extended key
        /// usages.
        /// </summary>
        private static readonly X509Certificate2 server = Issue(ca, "server", "1.3.6.1.5.5.7.3.1");
        private static readonly X509Certificate2 client = Issue(ca, "client", "1.3.6.1.5.5.7.3.2");

        private static X509Certificate2 MakeCa(string name)
        {
            var request = new CertificateRequest("CN=" + name, ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            // The arguments mark the certificate as a CA with no path-length limit, and the
            // extension as critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        private static X509Certificate2 Issue(X509Certificate2 issuer, string name, string usage)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            byte[] serial = new byte[8];
            RandomNumberGenerator.Fill(serial);
            // Create returns a certificate without its private key. The key is attached here
            // because both the server and the client must prove possession during the TLS
            // handshake.
            return request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), serial).CopyWithPrivateKey(key);
        }

        // Serves one HTTPS request that must come with a client certificate; returns its thumbprint.
        private static async Task<string> ServeOnce(TcpListener listener)
        {
            using (TcpClient connection = await listener.AcceptTcpClientAsync())
            using (var tls = new SslStream(connection.GetStream()))
            {
                string seen = null;
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = server,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => (seen = certificate?.GetCertHashString()) != null,
                });
                byte[] buffer = new byte[4096];
                string head = "";
                // The server reads until the blank line that ends the request headers. A GET
                // carries no body, so nothing more is read.
                while (!head.Contains("\r\n\r\n"))
                    head += Encoding.ASCII.GetString(buffer, 0, await tls.ReadAsync(buffer, 0, buffer.Length));
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n[]");
                await tls.WriteAsync(reply, 0, reply.Length);
                return seen;
            }
        }

        private static async Task<(JsonRestClient.Response, Task<string>)> Call(X509Certificate trusted, bool withAnotherClient = false)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // ServeOnce is started before the client connects, so the accept is already
                // pending.
                Task<string> serving = ServeOnce(listener);
                using (var tlsClient = new TLSJsonRestClient($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", client, trusted))
                using (withAnotherClient ? new TLSJsonRestClient($"https://127.0.0.1:{JsonRestClientTests.FreePort()}", client, ca) : null)
                {
                    return (await tlsClient.GetAsync("/containers/json"), serving);
                }
            }
            finally
            {
                // The listener is stopped even when the call fails, so a ServeOnce left waiting
                // does not hold the port.
                listener.Stop();
            }
        }

        [Fact]
        public async Task ClientWithTheRightCaGetsTheReplyAndShowsItsCertificate()
        {
            var (response, serving) = await Call(ca);

            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("[]", await response.Content.ReadAsStringAsync());
            Assert.Equal(client.Thumbprint, await serving);
        }

        [Fact]
        public async Task ClientKeepsItsCaWhileAnotherClientIsAlive()
        {
            var (response, _) = await Call(ca, withAnotherClient: true);

            Assert.True(response.IsSuccessStatusCode);
        }

        [Fact]
        public async Task ClientWithAnotherCaDoesNotSucceed()
        {
            // A server certificate signed by the other CA is rejected by the client. This shows up
            // as a non-success Response, not an exception.
            var (response, _) = await Call(otherCa);

            Assert.False(response.IsSuccessStatusCode);
        }

        [Fact]
        public void ValidateCertificateByCAAcceptsOnlyItsOwnCa()
        {
            // The server certificate chains to ca and does not chain to otherCa.
            Assert.True(server.ValidateCertificateByCA(ca));
            Assert.False(server.ValidateCertificateByCA(otherCa));
        }
    }
}
