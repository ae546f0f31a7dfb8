/*
 * Rewrites request URIs so that calls to two API hosts and to file-storage hosts go through a
 * single relay host, adding a path prefix that keeps the original target. A URI is rewritten only
 * when the mode or the operating-system check says to use the relay. Static initialization reads
 * the OS version, sets the relay host and registers a certificate check process-wide through
 * ServicePointManager, so every HTTPS connection is affected once any member is first used.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Brironix.CloudFactory.Shared.ProxyClient
{
    public static class ProxyClient
    {
        private const string ProxyCertificateHash = "2016A3FDCB20A4C51F71A0118DF4B3F5CD3CD6A2";

        /// <summary>
        /// Runs once, before the first use of any member, including setting Mode.
        /// </summary>
        static ProxyClient()
        {
            OperatingSystemIsServer2003OrEarlier = (Environment.OSVersion.Version.Major < 6);
            ProxyHost                            =  "relay-host.example";

            TrustProxyCertificate();
        }

        public static ProxyClientMode Mode { get; set; } = ProxyClientMode.Default;

        private static bool   OperatingSystemIsServer2003OrEarlier { get; }
        /// <summary>
        /// NeverUseProxy gives false and AlwaysUseProxy gives true; Default falls back to the OS
        /// check set in the constructor.
        /// </summary>
        private static bool   ShouldUseProxy                       => Mode == ProxyClientMode.NeverUseProxy ? false : Mode == ProxyClientMode.AlwaysUseProxy ? true : OperatingSystemIsServer2003OrEarlier;
        private static string ProxyHost                            { get; }

        private static void TrustProxyCertificate()
        {
            // A certificate with policy errors is still accepted when its hash string exactly
            // matches the constant, compared case-sensitively.
            ServicePointManager.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None || certificate.GetCertHashString() == ProxyCertificateHash;
        }

        public static string TranslateUri(string uri)
        {
            // Null or empty input is returned unchanged; other strings must parse as an absolute
            // Uri, or the constructor throws.
            return string.IsNullOrEmpty(uri) ? uri : TranslateUri(new Uri(uri)).ToString();
        }

        public static Uri TranslateUri(Uri uri)
        {
            // Null passes through unchanged, and API hosts are checked before storage hosts.
            if (ShouldUseProxy && uri != null)
            {
                if (IsForApi(uri))         return TranslateForApi(uri);
                if (IsForFileStorage(uri)) return TranslateForFileStorage(uri);
            }
            return uri;
        }

        private static bool IsForApi(Uri uri)
        {
            return IsForProductionApi(uri) || IsForStagingApi(uri);
        }

        private static bool IsForProductionApi(Uri uri)
        {
            return uri.Host.CaseInsensitiveEquals("primary-endpoint.example");
        }

        private static bool IsForStagingApi(Uri uri)
        {
            return uri.Host.CaseInsensitiveEquals("secondary-endpoint.example");
        }

        private static Uri TranslateForApi(Uri uri)
        {
            string environment = IsForProductionApi(uri) ? "production" : "staging";
            var    builder     = new UriBuilder(uri);
            builder.Host = ProxyHost;
            builder.Path = $"/api/{environment}" + builder.Path;
            return builder.Uri;
        }

        private static bool IsForFileStorage(Uri uri)
        {
            return uri.Host.CaseInsensitiveEndsWith(".file.core.windows.net");
        }

        private static Uri TranslateForFileStorage(Uri uri)
        {
            // "acct.file.core.windows.net" splits into five labels; reversed and skipping four
            // leaves "acct". The suffix check guarantees at least five labels, so First finds one.
            string account = uri.Host.Split('.').Reverse().Skip(4).First();
            var    builder = new UriBuilder(uri);
            builder.Host = ProxyHost;
            builder.Path = $"/storage/{account}" + builder.Path;
            return builder.Uri;
        }
    }

    static class StringExtensions
    {
        public static bool CaseInsensitiveEquals   (this string @this, string value) => @this.Equals   (value, StringComparison.InvariantCultureIgnoreCase);
        public static bool CaseInsensitiveEndsWith (this string @this, string value) => @this.EndsWith (value, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// The default value of this enum is NeverUseProxy, but Mode is initialized to Default.
    /// </summary>
    public enum ProxyClientMode
    {
        NeverUseProxy,
        Default,
        AlwaysUseProxy,
    }
}
