/*
 * Routes incoming HTTP requests for a license server. HandleRequest wraps the request in a
 * RequestContext, takes the first route in the configured array whose matcher accepts it, and
 * passes that to TryInvoke with callbacks to run the route, answer 404 or answer 500. A matched
 * route's handler builds the response, which is encrypted for secure routes before SendResponse
 * writes it.
 */
using System;
using System.Collections.Generic;
using App.Core;
using App.Resources;
using Handlers;
using DistributedLicense.Configuration;
using EmbedIO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Swan;

namespace App.Core
{
    internal interface IRequestProcessor
    {
        ApiResponse2 Handle(RequestInfo request);
    }
    
    /// <summary>
    /// HttpResponse and status_ok are aliases, not extra members: both equal Text, so with None at
    /// 0 all three have the value 1 and compare equal to Text.
    /// </summary>
    internal enum AccessLevel
    {
        None,
        Text,
        Json,
        Object,
        Public,
        HttpResponse = Text,
        status_ok = Text
    }
    
    internal interface ILicensingApiClient
    {
        Task<DistributedLicense.LicensingAPI.ApiResponse> RequestLicense(string code);
        Task<DistributedLicense.LicensingAPI.ApiResponse> RequestLicense(int licenseId);
        Task<DistributedLicense.LicensingAPI.ApiResponse> RevokeLicense(int licenseId);
    }
    
    internal interface ILicenseValidator
    {
        string ProductName { get; }

        bool Validate(SystemInfoRecord systemInfo);
        bool Validate(ComputerSystemRecord computerSystem);
        bool Validate(IEnumerable<DeviceRecord> devices);
        bool Validate(IEnumerable<NetworkRecord> networks);
        bool Validate(IEnumerable<string> values);
        bool Validate(IEnumerable<ServiceInfo> services);

        /// <summary>
        /// Combined overload that takes in one call every kind of record the single-argument
        /// overloads accept.
        /// </summary>
        bool Validate(SystemInfoRecord systemInfo, ComputerSystemRecord computerSystem, IEnumerable<DeviceRecord> devices, IEnumerable<NetworkRecord> networks,
            IEnumerable<string> values, IEnumerable<ServiceInfo> services);
    }
    
    internal interface IConfigurationSource
    {
        bool IsAvailable();

        string ResolveValue(string key);
    }
}

namespace Handlers
{
    /// <summary>
    /// Adds writing to IConfigurationSource, so a writer can also be read back through
    /// ResolveValue.
    /// </summary>
    internal interface IConfigurationWriter : IConfigurationSource
    {
        void Store(string key, string value);
    }
    
    internal class LicenseRouteHandler : LicenseServerBase
    {
        private readonly Route[] _routes;

        public LicenseRouteHandler(ServerConfiguration configuration, Route[] routes) : base(configuration)
        {
            // A null route table is rejected at construction, but an empty array is accepted.
            _routes = routes ?? throw new ArgumentNullException(StringTable.GetString217());
        }
        
        protected override Task HandleRequest(IHttpContext context)
        {
            var requestContext = new RequestContext
            {
                Request = context.BuildRequestInfo()
            };
            // Route order matters: FirstOrDefault stops at the first matching route, so an
            // earlier, broader matcher shadows later ones.
            ApiResponse2 result = _routes.FirstOrDefault(requestContext.Matches).TryInvoke(requestContext.ExecuteRoute, requestContext.BuildNotFound, requestContext.BuildError);
            return context.SendResponse(result);
        }

        private static ApiResponse2 InvokeRoute(Route route, RequestInfo request)
        {
            ApiResponse2 result = route.Handler().Handle(request);
            // Encryption covers the handler's whole result only on secure routes; other routes
            // return it unchanged.
            if (!route.IsSecure())
            {
                return result;
            }
            return ResponseEncryption.EncryptBody(result);
        }

        /// <summary>
        /// Carries the request so its methods can be passed as method-group delegates; Request must
        /// be set before Matches or any callback runs.
        /// </summary>
        private sealed class RequestContext
        {
            internal RequestInfo Request;

            internal bool Matches(Route route)
            {
                return route.Matcher().Matches(Request);
            }
            
            internal ApiResponse2 ExecuteRoute(Route route)
            {
                return InvokeRoute(route, Request);
            }
            
            internal ApiResponse2 BuildNotFound()
            {
                Log2.LogWarning(string.Format(StringTable.GetString274(), Request.HttpMethod(), Request.Path()));
                return ApiResponse2.WithStatus(HttpStatusCode.NotFound, null);
            }
            
            internal ApiResponse2 BuildError(Exception exception)
            {
                Log2.LogError(exception, string.Format(StringTable.GetString275(), Request.HttpMethod(), Request.Path()));
                return ApiResponse2.WithStatus(HttpStatusCode.InternalServerError, null);
            }
        }
    }
}
