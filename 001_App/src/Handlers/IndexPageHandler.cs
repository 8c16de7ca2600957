/*
 * Serves the cached index page from an embedded resource after replacing a placeholder with "true"
 * or "false", checked on every request, telling the page whether a dashboard password is stored.
 * The cached template itself stays unchanged.
 */
using System;
using App.Core;
using App.Resources;

namespace Handlers
{
    internal class IndexPageHandler : IRequestProcessor
    {
        private readonly Lazy<string> response;

        public IndexPageHandler()
        {
            response = new Lazy<string>(() => EmbeddedResourceReader.ReadEmbeddedResource(StringTable.GetString298()));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            Log2.LogDebug(StringTable.GetString269());
            return ApiResponse2.FromText(
                response.Value.Replace(StringTable.GetString270(), IsPasswordProtected().ToString().ToLower()),
                AccessLevel.Public);
        }

        private static bool IsPasswordProtected()
        {
            return PasswordFile.Exists();
        }
    }
}
