/*
 * Sends activation, check and deactivation requests to the licensing service. Each call reads the
 * last connection and alias from the configuration writers, builds the matching request type
 * through RequestFactory, and sets its one specific field. It then posts the request with a new
 * LicenseRequestClient that uses a proxy built from the server configuration. An
 * HttpRequestException is logged and returned as null, so callers must handle a null result; any
 * other exception reaches the caller.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using App.Core;
using App.Resources;
using DistributedLicense.Configuration;
using DistributedLicense.License;
using DistributedLicense.LicensingAPI;

namespace Handlers
{
    internal class LicenseApiClient : ILicensingApiClient
    {
        private readonly LicenseInfo license;
        private readonly IConfigurationWriter[] configuration;
        private readonly string baseAddress;
        private readonly ServerConfiguration serverConfiguration;

        /// <summary>
        /// The license may be null. The other three arguments throw ArgumentNullException when
        /// null, so a constructed client always has configuration, a base address and server
        /// settings.
        /// </summary>
        public LicenseApiClient(LicenseInfo license, IConfigurationWriter[] configuration, string baseAddress, ServerConfiguration serverConfiguration)
        {
            this.license = license;
            this.configuration = configuration ?? throw new ArgumentNullException(StringTable.GetString112());
            this.baseAddress = baseAddress ?? throw new ArgumentNullException(StringTable.GetString226());
            this.serverConfiguration = serverConfiguration ?? throw new ArgumentNullException(StringTable.GetString0());
        }

        public async Task<ApiResponse> RequestLicense(string activationCode)
        {
            try
            {
                // Read on every call, not cached, so values written to configuration between calls
                // are used.
                var lastConnection = ConnectionHelpers.ReadLastConnection(configuration);
                var alias = ConnectionHelpers.ReadAlias(configuration);
                var request = RequestFactory.CreateRequest<ActivationRequest>(license, lastConnection, alias);
                request.ActivationCode = activationCode;
                // The proxy and the request client are created for this one call and not kept.
                return await new LicenseRequestClient<ActivationRequest>(baseAddress, StringTable.GetString161(), ProxyResolver.CreateProxy(serverConfiguration), StringTable.GetString279(), request).SendRequestAsync();
            }
            catch (HttpRequestException ex)
            {
                // The activation code is masked before logging, so at most its last four
                // characters appear.
                Log2.LogError(ex, StringTable.GetString280() + MaskCode(activationCode));
                return null;
            }
        }

        /// <summary>
        /// Same flow as activation, but builds a CheckRequest keyed by the license number.
        /// </summary>
        public async Task<ApiResponse> RequestLicense(int licenseNumber)
        {
            try
            {
                var lastConnection = ConnectionHelpers.ReadLastConnection(configuration);
                var alias = ConnectionHelpers.ReadAlias(configuration);
                var request = RequestFactory.CreateRequest<CheckRequest>(license, lastConnection, alias);
                request.LicenseNumber = licenseNumber;
                return await new LicenseRequestClient<CheckRequest>(baseAddress, StringTable.GetString264(), ProxyResolver.CreateProxy(serverConfiguration), StringTable.GetString281(), request).SendRequestAsync();
            }
            catch (HttpRequestException ex)
            {
                // Uses the same message format as the deactivation log, with only the inserted
                // operation text differing.
                Log2.LogError(ex, string.Format(StringTable.GetString282(), StringTable.GetString283(), licenseNumber));
                return null;
            }
        }

        /// <summary>
        /// Same flow again, building a DeactivateRequest for the given license number.
        /// </summary>
        public async Task<ApiResponse> RevokeLicense(int licenseNumber)
        {
            try
            {
                var lastConnection = ConnectionHelpers.ReadLastConnection(configuration);
                var alias = ConnectionHelpers.ReadAlias(configuration);
                var request = RequestFactory.CreateRequest<DeactivateRequest>(license, lastConnection, alias);
                request.LicenseNumber = licenseNumber;
                return await new LicenseRequestClient<DeactivateRequest>(baseAddress, StringTable.GetString163(), ProxyResolver.CreateProxy(serverConfiguration), StringTable.GetString284(), request).SendRequestAsync();
            }
            catch (HttpRequestException ex)
            {
                Log2.LogError(ex, string.Format(StringTable.GetString282(), StringTable.GetString285(), licenseNumber));
                return null;
            }
        }

        /// <summary>
        /// Null, empty, or codes of four characters or fewer become a fixed "****", so short codes
        /// are hidden entirely. Longer codes keep only their last four characters: "ABCD-1234" has
        /// 9 characters and becomes "*****1234".
        /// </summary>
        private static string MaskCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length <= 4)
                return "****";
            return new string('*', code.Length - 4) + code.Substring(code.Length - 4);
        }
    }
}
