/*
 * Handles all three password routes and picks its action from the request path. On the guarded
 * path the submitted password must match the stored one, or 401 is returned. On the existence path
 * it reports whether a password is stored. Otherwise a non-blank password is saved and a blank one
 * clears the file.
 */
using System.IO;
using System.Net;
using App.Core;
using App.Resources;
using DistributedLicense.Dashboard;
using Newtonsoft.Json;

namespace Handlers
{
    internal class PasswordRequestHandler : IRequestProcessor
    {
        public ApiResponse2 Handle(RequestInfo request)
        {
            var dashboardPasswordRequest = ReadDashboardPasswordRequest(request);

            if (request.Path().Contains(StringTable.GetString264()) && !PasswordFile.Matches(dashboardPasswordRequest))
            {
                Log2.LogWarning(StringTable.GetString265());

                return ApiResponse2.WithStatus(HttpStatusCode.Unauthorized, null);
            }

            if (request.Path().Contains(StringTable.GetString266()))
            {
                var exist = PasswordFile.Exists();
                return ApiResponse2.FromObject(new DashboardPassowrdExistsResponse
                {
                    Exists = exist
                });
            }

            // Whitespace-only input clears the password instead of saving it.
            if (!string.IsNullOrWhiteSpace(dashboardPasswordRequest))
            {
                PasswordFile.Save(dashboardPasswordRequest);
                Log2.LogDebug(StringTable.GetString267());
            }
            else
            {
                PasswordFile.Clear();
                Log2.LogDebug(StringTable.GetString268());
            }

            return ApiResponse2.Ok();
        }

        /// <summary>
        /// Yields an empty string for a missing or empty body, and null when the JSON lacks a
        /// password or is the literal null.
        /// </summary>
        private static string ReadDashboardPasswordRequest(RequestInfo request)
        {
            var input = string.Empty;

            if (request.Body()?.Length > 0L)
            {
                using (var reader = new StreamReader(request.Body()))
                {
                    var serialization = JsonConvert.DeserializeObject<DashboardPasswordRequest>(reader.ReadToEnd());
                    input = serialization?.Password;
                }
            }

            return input;
        }
    }
}
