/*
 * Keeps connection details, a fingerprint and JSON values mirrored across a set of configuration
 * writers. Writes go to every writer whose IsAvailable returns true, but reads consult only the
 * first available one, so the stores are expected to hold the same values. HasConsistentPairs
 * checks that agreement for the time and alias, and SyncConnectionInfo seeds the writers from a
 * separate source.
 */
using System;
using System.Linq;
using App.Resources;
using Handlers;
using Licensing.Rules;
using Newtonsoft.Json;

namespace App.Core
{
    internal static class ConnectionHelpers
    {
        private const string LastConnectionKey = "LastConnection";
        private const string AliasKey = "Alias";
        private const string FingerPrintKey = "FingerPrint";

        /// <summary>
        /// The time is stored as text through ToString, which drops fractions of a second, and is
        /// read back later with DateTime.TryParse.
        /// </summary>
        public static void WriteConnectionInfo(IConfigurationWriter[] writers, string alias, DateTime connectedAt)
        {
            writers.Where(writer => writer.IsAvailable()).ToList().ForEach(writer =>
            {
                writer.Store(StringTable.GetString181(), connectedAt.ToString());
                writer.Store(StringTable.GetString182(), alias);
            });
        }

        public static void WriteFingerPrint(IConfigurationWriter[] writers, string fingerPrint)
        {
            writers.Where(writer => writer.IsAvailable()).ToList().ForEach(writer => writer.Store(StringTable.GetString183(), fingerPrint));
        }

        /// <summary>
        /// With no available writers there is nothing to disagree, so the result is true; otherwise
        /// each pair must equal the first, e.g. equal times but aliases "a" and null give false.
        /// </summary>
        public static bool HasConsistentPairs(IConfigurationWriter[] writers)
        {
            var pairs = writers.Where(writer => writer.IsAvailable()).Select(writer => (connection: writer.ResolveValue(StringTable.GetString181()), alias: writer.ResolveValue(StringTable.GetString182()))).ToList();
            if (!pairs.Any())
            {
                return true;
            }

            return pairs.All(pair => pair.connection == pairs[0].connection && pair.alias == pairs[0].alias);
        }

        /// <summary>
        /// If no container is available, or its value is missing or unparsable, null is returned
        /// without trying the next container.
        /// </summary>
        public static DateTime? ReadLastConnection(params IConfigurationSource[] containers)
        {
            return DateTime.TryParse(containers.FirstOrDefault(container => container.IsAvailable())?.ResolveValue(StringTable.GetString181()),
                    out var value)
                ? (DateTime?) value
                : default(DateTime?);
        }

        public static string ReadAlias(params IConfigurationSource[] containers)
        {
            return containers.FirstOrDefault(container => container.IsAvailable())?.ResolveValue(StringTable.GetString182());
        }

        public static string ReadFingerPrint(IConfigurationWriter[] writers) =>
            writers.FirstOrDefault(writer => writer.IsAvailable())?.ResolveValue(StringTable.GetString183());

        /// <summary>
        /// The value is kept as JSON under the file name in every available store and read back
        /// from the first; a missing value gives default.
        /// </summary>
        public static T Load<T>(IConfigurationWriter[] writers, string fileName)
        {
            var json = writers.FirstOrDefault(writer => writer.IsAvailable())?.ResolveValue(fileName);
            return json == null ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }

        public static void Save<T>(IConfigurationWriter[] writers, string fileName, T value)
        {
            writers.Where(writer => writer.IsAvailable()).ToList().ForEach(writer => writer.Store(fileName, JsonConvert.SerializeObject(value)));
        }

        /// <summary>
        /// Copying happens only when the writers lack a parsable time, so existing writer data is
        /// never overwritten, and it needs both a time and a non-null alias.
        /// </summary>
        public static void SyncConnectionInfo(IConfigurationSource source, IConfigurationWriter[] writers)
        {
            if (source.IsAvailable() && !ReadLastConnection(writers).HasValue)
            {
                var connectedAt = ReadLastConnection(source);
                var alias = ReadAlias(source);
                if (connectedAt.HasValue && alias != null)
                {
                    WriteConnectionInfo(writers, alias, connectedAt.Value);
                }
            }
        }
    }
}
