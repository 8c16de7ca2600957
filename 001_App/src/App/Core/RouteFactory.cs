/*
 * Builds the fixed table of HTTP routes the server dispatches on, pairing each path and method
 * with a handler. Paths and required parameter keys all come from StringTable. The whole table
 * shares one tracker list, one lookup and one set of validation sources. One BlockadeManager is
 * shared by the booking, blockade and unblock handlers, so a blockade set through one is seen by
 * the others. CreateRoutes should run after the registry's tracker list is set, since the lookup
 * and the list are captured here.
 */
using System.Net.Http;
using App.Resources;
using DistributedLicense.Configuration;
using DistributedLicense.Dashboard;
using Handlers;

namespace App.Core
{
    internal static class RouteFactory
    {
        public static Route[] CreateRoutes(RouteRegistry routeRegistry, ApplicationConfiguration applicationConfiguration,
            ServerConfiguration serverConfiguration, ScheduledJobFactory jobFactory)
        {
            // Returns the registry's own list, not a copy, so trackers added or removed later
            // through the registry are visible to every handler built here.
            var trackers = routeRegistry.GetTrackers();
            // The lookup wraps the same tracker list, so an empty id resolves to whichever tracker
            // is first at call time.
            var lookup = routeRegistry.CreateLookup();
            // These sources are built from the application title and go to the session status
            // endpoint, the blockade manager, and both license API clients and their handlers.
            var configurationWriters = ValidationFactory.CreateValidationSources(applicationConfiguration.AppTitle);
            // This one instance is passed to all three blockade-related handlers below, so their
            // state stays in step.
            var blockadeManager = new BlockadeManager(configurationWriters);

            // Paths registered twice (proxy, certificate and blockade settings) get separate
            // handler instances for GET and POST, and each handler tells the methods apart itself.
            // The last argument is true only for the session-booking route.
            return new[]
            {
                Route.Create(string.Empty, HttpMethod.Get, new IndexPageHandler(), false),
                Route.Create(StringTable.GetString150(), HttpMethod.Get, new InfoHandler(), false),
                Route.Create(StringTable.GetString151(), HttpMethod.Get, new ServerInfoHandler(), false),
                Route.Create(StringTable.GetString152(), HttpMethod.Get, new SessionStatusEndpoint(serverConfiguration, trackers, configurationWriters), false),
                Route.CreateWithRequiredKeys(StringTable.GetString109(), HttpMethod.Get, new[] { StringTable.GetString153() }, new GetFeaturesHandler(lookup), false),
                Route.Create(StringTable.GetString154(), HttpMethod.Get, new GetSessionsHandler(trackers), false),
                Route.CreateWithRequiredKeys(StringTable.GetString155(), HttpMethod.Post, new[] { StringTable.GetString153() }, new BookSessionHandler(lookup, blockadeManager), true),
                Route.CreateWithRequiredKeys(StringTable.GetString156(), HttpMethod.Post, new[] { StringTable.GetString157() }, new UpdateSessionHandler(lookup), false),
                Route.CreateWithRequiredKeys(StringTable.GetString158(), HttpMethod.Post, new[] { StringTable.GetString157() }, new CloseSessionHandler(lookup), false),
                Route.Create(StringTable.GetString159(), HttpMethod.Get, new TriggerJobHandler(jobFactory), false),
                Route.Create(StringTable.GetString160(), HttpMethod.Get, new SessionStateHandler(trackers), false),
                Route.CreateWithRequiredKeys(StringTable.GetString161(), HttpMethod.Post, new[] { StringTable.GetString162(), StringTable.GetString153() },
                    new LicenseRequestHandler(applicationConfiguration.AppTitle, routeRegistry, new LicenseApiClient(null, configurationWriters, applicationConfiguration.LicenseServerUrl, serverConfiguration), configurationWriters), false),
                Route.CreateWithRequiredKeys(StringTable.GetString163(), HttpMethod.Post, new[] { StringTable.GetString164() },
                    new ActivationHandler(applicationConfiguration.AppTitle, routeRegistry, new LicenseApiClient(null, configurationWriters, applicationConfiguration.LicenseServerUrl, serverConfiguration), configurationWriters), false),
                Route.Create(StringTable.GetString165(), HttpMethod.Post, new PasswordRequestHandler(), false),
                Route.Create(StringTable.GetString166(), HttpMethod.Get, new PasswordRequestHandler(), false),
                Route.Create(StringTable.GetString167(), HttpMethod.Post, new PasswordRequestHandler(), false),
                Route.Create(StringTable.GetString168(), HttpMethod.Get, new AboutPageHandler(), false),
                Route.Create(StringTable.GetString169(), HttpMethod.Get, new ProxySettingsHandler(serverConfiguration), false),
                Route.CreateWithRequiredKeys(StringTable.GetString169(), HttpMethod.Post, new[] { StringTable.GetString170() }, new ProxySettingsHandler(serverConfiguration), false),
                Route.Create(StringTable.GetString171(), HttpMethod.Post, new ServerCertificateSettingsRequestHandler(serverConfiguration, applicationConfiguration), false),
                Route.Create(StringTable.GetString171(), HttpMethod.Get, new ServerCertificateSettingsRequestHandler(serverConfiguration, applicationConfiguration), false),
                Route.Create(StringTable.GetString172(), HttpMethod.Get, new BlockadeHandler(blockadeManager), false),
                Route.CreateWithRequiredKeys(StringTable.GetString172(), HttpMethod.Post, new[] { StringTable.GetString173(), StringTable.GetString153() }, new BlockadeHandler(blockadeManager), false),
                Route.CreateWithRequiredKeys(StringTable.GetString174(), HttpMethod.Post, new[] { StringTable.GetString173() }, new UnblockHandler(blockadeManager), false)
            };
        }
    }
}
