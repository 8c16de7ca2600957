using App.Core;
using App.Resources;
using System;
using System.Net;
using DistributedLicense.LicensingAPI;

namespace Handlers
{
    /// <summary>
    /// Handles licence release: revokes a licence on the server, then drops it locally.
    /// </summary>
    internal class ActivationHandler : IRequestProcessor
    {
        private readonly string _licenseFilePath;
        private readonly RouteRegistry _routeRegistry;
        private readonly ILicensingApiClient _licenseActivationService;

        public ActivationHandler(string checkLicenseFilePath, RouteRegistry routeRegistry, ILicensingApiClient licenseActivationService, IConfigurationWriter[] syncLicenseFiles)
        {
            this._licenseFilePath = checkLicenseFilePath;
            this._routeRegistry = routeRegistry ?? throw new NotImplementedException(StringTable.GetString232());
            this._licenseActivationService = licenseActivationService ?? throw new NotImplementedException(StringTable.GetString233());
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            // A missing or non-numeric query value throws here, before the try block, so it is not
            // logged by the catch below.
            int number = int.Parse(request.QueryParameters()[StringTable.GetString164()]);
            Log2.LogDebug(string.Format(StringTable.GetString234(), number));
            try
            {
                // Blocks on the async call because Handle is synchronous.
                ApiResponse response = _licenseActivationService.RevokeLicense(number).GetAwaiter().GetResult();

                // Local state changes only after the server confirms; a null or error response
                // leaves the file and tracker untouched.
                if (response?.Status == ResponseStatus.OK)
                {
                    var trackers = _routeRegistry.GetTrackers();
                    for (int i = 0; i < trackers.Count; i++)
                    {
                        if (trackers[i].License()?.Number == number)
                        {
                            // The file index is the tracker's position, so the file is deleted
                            // before the tracker is removed, while i still matches the stored
                            // licence.
                            LicenseStorage.DeleteLicense(_licenseFilePath, i);
                            _routeRegistry.RemoveTracker(trackers[i]);

                            Log2.LogDebug(StringTable.GetString235());
                            // Stops at the first match, so at most one local licence is removed
                            // per request.
                            break;
                        }
                    }

                    // Success is returned even when no local tracker matched the number.
                    return ApiResponse2.FromText(response.ActivationCode, AccessLevel.status_ok);
                }
                // A null response means no answer at all and gets its own message; otherwise the
                // server's error reason is reported.
                return ApiResponse2.WithStatus(HttpStatusCode.BadRequest, StringTable.GetString236() + (response == null ? StringTable.GetString237() : response.ErrorReason.ToString()) + StringTable.GetString6());
            }
            catch (Exception exception)
            {
                Log2.LogError(exception, string.Format(StringTable.GetString238(), number));
                // Rethrows after logging so the caller still sees the failure.
                throw;
            }
        }
    }
}
