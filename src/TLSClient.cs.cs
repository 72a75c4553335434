/*
 * Adds mutual TLS to the JSON REST client: each outgoing request carries a client certificate and
 * has its server checked against a given CA instead of the machine's trust store.
 * ValidateRemoteCertificateByCa hands server certificates for this client's base address to
 * ValidateCertificateByCA, which builds a chain with the CA as an extra store and accepts it only
 * if it ends at that CA.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Linq;

namespace Docker.CSharp.Client
{
	public class TLSJsonRestClient : JsonRestClient, IDisposable
	{
		private X509Certificate2 key;
		private X509Certificate ca;
		public TLSJsonRestClient(string baseAddress, X509Certificate2 key, X509Certificate ca)
			: base(baseAddress)
		{
			this.key = key;
			this.ca = ca;
		}

		public override void FillRequestByContext (HttpWebRequest request)
		{
			base.FillRequestByContext (request);
			// Base setup runs first, then the client certificate is attached so the server can
			// authenticate this client.
			request.ClientCertificates.Add (key);
			// Set on each request, so that clients alive at once each check their own server.
			request.ServerCertificateValidationCallback = ValidateRemoteCertificateByCa;
		}

		private bool ValidateRemoteCertificateByCa(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			var request = sender as HttpWebRequest;
			// Both sides are lowercased so the prefix match ignores case; requests to other
			// addresses fall through to the default rule below.
			if(request != null && request.RequestUri.ToString().ToLower().StartsWith(baseAddress.ToLower())) {
				// Chain errors are not tested here, since the chain is rebuilt against the CA
				// below; a missing certificate or a name mismatch still fails.
				if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != SslPolicyErrors.None) {
					return false;
				}
				return certificate.ValidateCertificateByCA (ca);
			}

			// Any other request passes only with no TLS errors at all.
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}

	public static class MonoCertificateExtensions
	{
		public static bool ValidateCertificateByCA(this X509Certificate certificateToValidate, X509Certificate ca)
		{
			var certificate = new X509Certificate2(certificateToValidate);
			var certCa = new X509Certificate2(ca);
			var x509Chain = new X509Chain();
			x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
			x509Chain.ChainPolicy.ExtraStore.Add(certCa);
			// The Build result is not used; the chain status and root below decide.
			x509Chain.Build(certificate);

			var root = x509Chain.ChainElements[x509Chain.ChainElements.Count - 1].Certificate;
			// UntrustedRoot is accepted because the CA is not in the system store; the thumbprint
			// test then requires the chain's last element to be that CA, so a certificate from any
			// other root fails.
			return x509Chain.ChainStatus.All(chainResult => chainResult.Status == X509ChainStatusFlags.NoError ||
                chainResult.Status == X509ChainStatusFlags.UntrustedRoot) &&
                root.Thumbprint == certCa.Thumbprint;
		}
	}
}
