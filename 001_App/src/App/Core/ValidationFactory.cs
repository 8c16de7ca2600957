using Handlers;
using Licensing.Rules;

namespace App.Core
{
    /// <summary>
    /// Builds the settings stores that keep the last connection, the alias, the fingerprint and the
    /// blockade list, and the registry source they are synchronised from.
    /// </summary>
    internal static class ValidationFactory
    {
        private const string Separator = "|";

        public static IConfigurationWriter[] CreateValidationSources(string appTitle)
        {
            // Two stores kept apart, so a value changed in one of them shows up as an inconsistent pair.
            return new IConfigurationWriter[]
            {
                new FileSettingsStore(appTitle, "Settings", Separator),
                new FileSettingsStore(appTitle, "Backup", Separator)
            };
        }

        public static IConfigurationSource CreateConfigProvider()
        {
            return new TemplateRegistry();
        }
    }
}
