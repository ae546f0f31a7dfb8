/*
 * Checks how ProxyClient.TranslateUri rewrites addresses onto the relay host and how the
 * certificate callback decides trust. API hosts gain an environment segment under /api, and file
 * storage hosts gain an account segment under /storage. Ports, paths and queries carry over
 * unchanged. Each translating test sets Mode before its calls.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Brironix.CloudFactory.Shared.ProxyClient.Tests
{
    // Mode is static: the tests that set it stay in this one class.
    public class ProxyClientTests
    {
        private const string ProductionUri = "https://primary-endpoint.example/v1/jobs?id=5";
        private const string RelayUri      = "https://relay-host.example/api/production/v1/jobs?id=5";

        [Fact]
        public void ApiAddressesGoThroughTheRelayUnderTheirEnvironment()
        {
            ProxyClient.Mode = ProxyClientMode.AlwaysUseProxy;
            Assert.Equal(RelayUri,                                          ProxyClient.TranslateUri(ProductionUri));
            Assert.Equal("https://relay-host.example:8443/api/staging/x?a", ProxyClient.TranslateUri("https://secondary-endpoint.example:8443/x?a"));
        }

        [Fact]
        public void FileStorageAddressesGoThroughTheRelayUnderTheirAccount()
        {
            ProxyClient.Mode = ProxyClientMode.AlwaysUseProxy;
            // The account name from the host's first label becomes the segment after /storage.
            Assert.Equal("https://relay-host.example/storage/acct/share/a.txt", ProxyClient.TranslateUri("https://acct.file.core.windows.net/share/a.txt"));
        }

        [Fact]
        public void EmptyStringsAndOtherHostsAreLeftAlone()
        {
            ProxyClient.Mode = ProxyClientMode.AlwaysUseProxy;
            // Null and empty input come back as given, and hosts outside the known set are not
            // rewritten.
            Assert.Null(ProxyClient.TranslateUri((string)null));
            Assert.Equal("",                       ProxyClient.TranslateUri(""));
            Assert.Equal("http://other.example/x", ProxyClient.TranslateUri("http://other.example/x"));
        }

        [Fact]
        public void ModeDecidesWhetherTheProxyIsUsed()
        {
            ProxyClient.Mode = ProxyClientMode.NeverUseProxy;
            Assert.Equal(ProductionUri, ProxyClient.TranslateUri(ProductionUri));
            ProxyClient.Mode = ProxyClientMode.AlwaysUseProxy;
            Assert.Equal(RelayUri,      ProxyClient.TranslateUri(ProductionUri));
            ProxyClient.Mode = ProxyClientMode.Default;
            // Default mode uses the relay only when the OS major version is below 6.
            Assert.Equal(Environment.OSVersion.Version.Major < 6 ? RelayUri : ProductionUri, ProxyClient.TranslateUri(ProductionUri));
        }

        [Fact]
        public void OnlyTheRelaysPinnedCertificateIsTrustedDespiteErrors()
        {
            // The callback is read only after a TranslateUri call, since the test expects
            // ProxyClient to have installed it by then.
            ProxyClient.TranslateUri((Uri)null);
            var pinned   = new CertificateWithHash("2016A3FDCB20A4C51F71A0118DF4B3F5CD3CD6A2");
            var other    = new CertificateWithHash("00");
            var callback = ServicePointManager.ServerCertificateValidationCallback;
            // With no SSL errors any certificate passes; with chain errors only the pinned hash
            // does.
            Assert.True (callback(null, other,  null, SslPolicyErrors.None));
            Assert.True (callback(null, pinned, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(callback(null, other,  null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        /// <summary>
        /// Certificate whose only behaviour is returning a given hash string, so the callback can
        /// be tested without real certificate data.
        /// </summary>
        private class CertificateWithHash : X509Certificate
        {
            private readonly string hash;

            public CertificateWithHash(string hash)
            {
                this.hash = hash;
            }

            public override string GetCertHashString() => hash;
        }
    }
}
