/*
 * Gives the partial LicenseHost a field holding a LicenseRouteHandler.
 */
using Handlers;

namespace App.Core
{
    internal partial class LicenseHost
    {
        private LicenseRouteHandler licenseServer;
    }
}
