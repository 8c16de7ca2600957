/*
 * Chooses the web proxy for license traffic from a ServerConfiguration, either the system default
 * or an explicit proxy with optional credentials.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using DistributedLicense.Configuration;
using App.Resources;

namespace App.Core
{
    internal class ProxyResolver
    {
        public static IWebProxy CreateProxy(ServerConfiguration configuration)
        {
            // Used when proxying is off or the URL fails the pattern check. This assigns
            // credentials on the process-wide default proxy object.
            if (!configuration.UseProxy || !IsValidProxyUrl(configuration.ProxyUrl))
            {
                var proxy = WebRequest.DefaultWebProxy;

                proxy.Credentials = CredentialCache.DefaultCredentials;

                return proxy;
            }

            // The StringTable prefix is added only when the URL does not already start with the
            // checked text.
            var uri = configuration.ProxyUrl.StartsWith(StringTable.GetString45()) ?
                configuration.ProxyUrl : StringTable.GetString44() + configuration.ProxyUrl;

            var finalProxy = new WebProxy
            {
                Address = new Uri(uri),
            };

            // Explicit credentials are used only when both the username and the password are
            // non-blank. Otherwise the current user's default credentials apply.
            if (!string.IsNullOrWhiteSpace(configuration.ProxyUsername) &&
                !string.IsNullOrWhiteSpace(configuration.ProxyPassword))
            {
                finalProxy.UseDefaultCredentials = false;

                finalProxy.Credentials = new NetworkCredential(configuration.ProxyUsername, configuration.ProxyPassword);
            }
            else
            {
                finalProxy.UseDefaultCredentials = true;
            }

            return finalProxy;
        }

        private static bool IsValidProxyUrl(string proxyUrl)
        {
            var validator = new Regex(StringTable.GetString78(), RegexOptions.Compiled | RegexOptions.IgnoreCase);

            // A null URL is tested as an empty string.
            return validator.IsMatch(proxyUrl ?? string.Empty);
        }
    }
}
