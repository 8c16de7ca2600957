/*
 * Reads and changes proxy settings for the dashboard. A GET reloads the server configuration from
 * file and returns its proxy fields. Any other method builds ProxySettings from the query
 * parameters and hands them to the configuration.
 */
using System.Collections.Generic;
using System.Net.Http;
using App.Core;
using App.Resources;
using DistributedLicense.Configuration;
using DistributedLicense.Dashboard;

namespace DistributedLicense.Dashboard
{
    public class ProxySettings : IProxySettings
    {
        public bool UseProxy { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }

        public static ProxySettings FromConfiguration(ServerConfiguration configuration)
        {
            return new ProxySettings
            {
                UseProxy = configuration.UseProxy,
                Username = configuration.ProxyUsername,
                Password = configuration.ProxyPassword,
                Url = configuration.ProxyUrl
            };
        }

        /// <summary>
        /// The use-proxy key is required: a missing key throws KeyNotFoundException, and a value
        /// other than true or false (case ignored) throws FormatException. The POST route declares
        /// this key as required. The other three keys are optional, trimmed, and null when absent.
        /// </summary>
        public static ProxySettings FromParams(IDictionary<string, string> queryParams)
        {
            return new ProxySettings
            {
                UseProxy = bool.Parse(queryParams[StringTable.GetString170()]),
                Username = !queryParams.ContainsKey(StringTable.GetString178()) ? null : queryParams[StringTable.GetString178()]?.Trim(),
                Password = !queryParams.ContainsKey(StringTable.GetString179()) ? null : queryParams[StringTable.GetString179()]?.Trim(),
                Url = !queryParams.ContainsKey(StringTable.GetString180()) ? null : queryParams[StringTable.GetString180()]?.Trim()
            };
        }
    }
}

namespace Handlers
{
    internal class ProxySettingsHandler : IRequestProcessor
    {
        private readonly ServerConfiguration configuration;

        public ProxySettingsHandler(ServerConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            if (request.HttpMethod() == HttpMethod.Get)
            {
                // Reloading first means changes written to the settings file since the last read
                // show up in the reply.
                configuration.ReloadSettingsFromFile();
                return ApiResponse2.FromObject(ProxySettings.FromConfiguration(configuration));
            }

            Log2.LogDebug(StringTable.GetString271());

            configuration.UpdateProxySettings(ProxySettings.FromParams(request.QueryParameters()));
            return ApiResponse2.Ok();
        }
    }
}
