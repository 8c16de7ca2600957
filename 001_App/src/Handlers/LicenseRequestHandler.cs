using App.Core;
using App.Resources;
using System;
using System.Net;
using DistributedLicense.LicensingAPI;
using DistributedLicense.Session;

namespace Handlers
{
    /// <summary>
    /// Handles licence activation: asks the server for the licence of a code, then stores it at the
    /// next index, tracks it and records the connection.
    /// </summary>
    internal class LicenseRequestHandler : IRequestProcessor
    {
        private readonly string _licenseFilePath;
        private readonly RouteRegistry _routeRegistry;
        private readonly ILicensingApiClient _licenseActivationService;
        private readonly IConfigurationWriter[] _syncLicenseFiles;

        public LicenseRequestHandler(string checkLicenseFilePath, RouteRegistry routeRegistry, ILicensingApiClient licenseActivationService, IConfigurationWriter[] syncLicenseFiles)
        {
            this._licenseFilePath = checkLicenseFilePath;
            this._routeRegistry = routeRegistry ?? throw new ArgumentNullException(nameof(routeRegistry));
            this._licenseActivationService = licenseActivationService ?? throw new ArgumentNullException(nameof(licenseActivationService));
            this._syncLicenseFiles = syncLicenseFiles ?? throw new ArgumentNullException(nameof(syncLicenseFiles));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            var alias = request.QueryParameters()[StringTable.GetString153()];
            ApiResponse response = _licenseActivationService.RequestLicense(request.QueryParameters()[StringTable.GetString162()]).GetAwaiter().GetResult();

            if (response?.Status == ResponseStatus.OK)
            {
                var license = LicenseStorage.ParseLicense(response.LicenseXML);
                var index = _routeRegistry.GetTrackers().Count;

                LicenseStorage.SaveLicense(_licenseFilePath, response.LicenseXML, index);
                _routeRegistry.AddTracker(new LicenseTracker(license));
                // As the check job records it: the machine's fingerprint beside the connection time; the
                // alias goes where the status route reads it (ReadFingerPrint).
                ConnectionHelpers.WriteConnectionInfo(_syncLicenseFiles, MachineFingerprint.GetMachineFingerprint(), DateTime.UtcNow);
                ConnectionHelpers.WriteFingerPrint(_syncLicenseFiles, alias);

                Log2.LogInfo(string.Format("License {0} was activated.", index + 1));
                return ApiResponse2.FromObject(new GetSessionsResponse(license));
            }

            // As on deactivation: no answer and the server's error reason each get their message.
            Log2.LogWarning("Activation failed.");
            return ApiResponse2.WithStatus(HttpStatusCode.BadRequest, "Activation failed: " + (response == null ? "the licensing server did not answer" : response.ErrorReason.ToString()) + ".");
        }
    }
}
