/*
 * Serves a static page from an embedded resource. The page is read on the first request and cached
 * in this instance for every later call, served at public access.
 */
using System;
using App.Core;
using App.Resources;

namespace Handlers
{
    internal class AboutPageHandler : IRequestProcessor
    {
        private readonly Lazy<string> response;

        public AboutPageHandler()
        {
            response = new Lazy<string>(() => EmbeddedResourceReader.ReadEmbeddedResource(StringTable.GetString299()));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            Log2.LogDebug(StringTable.GetString273());
            return ApiResponse2.FromText(response.Value, AccessLevel.Public);
        }
    }
}
