/*
 * Holds the server's listen address and ports, an optional alias, and the proxy and certificate
 * settings, and keeps them in step with a TOML file. Generate starts from defaults and then
 * overlays whatever the file's Server, Proxy and SSL tables contain. Each Update method replaces
 * one group of settings in memory and then calls SaveSettings. SaveSettings rewrites only the
 * Proxy table and, when certificate settings exist, the SSL table, so the Server table stays as it
 * was read. Passwords pass through SettingsEncoder on the way into and out of the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Nett;

namespace DistributedLicense.Configuration
{
    public class ServerConfiguration
    {
        /// <summary>
        /// A relative path, so it is resolved against the current working directory; the
        /// four-argument constructor replaces it.
        /// </summary>
        private readonly string CONFIGURATION_FILE_PATH = "configuration.toml";

        public ServerConfiguration(uint port, uint alternativePort, IPAddress ipAddress)
        {
            Port = port;
            AlternativePort = alternativePort;
            IPAddress = ipAddress;
        }

        public ServerConfiguration(uint port, uint alternativePort, IPAddress ipAddress, string configFilePath)
            : this(port, alternativePort, ipAddress) => CONFIGURATION_FILE_PATH = configFilePath;

        public void UpdateProxySettings(IProxySettings proxySettings)
        {
            UseProxy = proxySettings.UseProxy;
            ProxyUsername = proxySettings.Username;
            ProxyPassword = proxySettings.Password;
            ProxyUrl = proxySettings.Url;
            // Saving writes the whole current proxy state, not just the fields that changed.
            SaveSettings();
        }

        public void UpdateCertificateSettings(IServerCertifiateSettings? certifiateSettings)
        {
            // Copying into the concrete type makes the settings saveable and exposes Url and
            // FileNameShort. Passing null clears them only in memory: SaveSettings writes SSL only
            // when settings exist, so an SSL table already in the file is left as it is.
            ServerCertifiateSettings = certifiateSettings != null ? new ServerCertifiateSettings(certifiateSettings) : null;
            SaveSettings();
        }

        public IPAddress IPAddress { get; private set; }
        public uint Port { get; private set; }
        public uint AlternativePort { get; private set; }
        public string? Alias { get; private set; }
        public string? AliasUrl
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Alias)
                    ? $"http://{Alias}:{Port}/"
                    : string.Empty;
            }
        }

        public string? AlternativeAliasUrl
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Alias)
                    ? $"http://{Alias}:{AlternativePort}/"
                    : string.Empty;
            }
        }

        public string Url => $"http://{IPAddress}:{Port}/";
        public string AlternativeUrl => $"http://{IPAddress}:{AlternativePort}/";
        public bool UseProxy { get; private set; }
        public string? ProxyUsername { get; private set; }
        public string? ProxyPassword { get; private set; }
        public string? ProxyUrl { get; private set; }
        public ServerCertifiateSettings? ServerCertifiateSettings { get; private set; }

        public static ServerConfiguration Generate()
        {
            // The default ports are 8090 and 8098. The address falls back to loopback when no
            // network is available or no IPv4 address is found.
            var conf = new ServerConfiguration(8090, 8098, AddressManager.GetServerAddress() ?? IPAddress.Loopback);
            conf.ReloadSettingsFromFile();
            return conf;
        }

        public void ReloadSettingsFromFile()
        {
            // With no file, the current values are kept and no file is created here.
            if (File.Exists(CONFIGURATION_FILE_PATH) == false)
                return;

            // ToDictionary turns TOML tables into nested dictionaries, which is why each section
            // is cast to IDictionary below.
            var confTable = Toml.ReadFile(CONFIGURATION_FILE_PATH).ToDictionary();
            if (confTable.ContainsKey("Server"))
            {
                var serverSettings = (IDictionary<string, object>)confTable["Server"];

                if (serverSettings.ContainsKey("Port"))
                    Port = (uint)(long)serverSettings["Port"];
                if (serverSettings.ContainsKey("AlternativePort"))
                    AlternativePort = (uint)(long)serverSettings["AlternativePort"];
                if (serverSettings.ContainsKey("IP"))
                    IPAddress = IPAddress.Parse(serverSettings["IP"].ToString());
                if (serverSettings.ContainsKey("IPAlias"))
                    Alias = (string)serverSettings["IPAlias"];
            }
            if (confTable.ContainsKey("Proxy"))
            {
                var proxySettings = (IDictionary<string, object>)confTable["Proxy"];

                if (proxySettings.ContainsKey("UseProxy"))
                    UseProxy = bool.Parse(proxySettings["UseProxy"].ToString());
                if (proxySettings.ContainsKey("Username"))
                    ProxyUsername = proxySettings["Username"].ToString();
                // The file stores the password as encrypted Base64 text, and Decode turns it back
                // into plain text.
                if (proxySettings.ContainsKey("Password"))
                    ProxyPassword = SettingsEncoder.Decode(proxySettings["Password"].ToString());
                if (proxySettings.ContainsKey("Url"))
                    ProxyUrl = proxySettings["Url"].ToString();
            }
            if (confTable.ContainsKey("SSL"))
            {
                var certificateSettings = (IDictionary<string, object>)confTable["SSL"];

                // An empty SSL table leaves any certificate settings already in memory unchanged.
                if (certificateSettings.Any()) {
                    ServerCertifiateSettings = BuildCertificateConfiguration(certificateSettings);
                }
            }
        }

        private ServerCertifiateSettings BuildCertificateConfiguration(IDictionary<string, object> config)
        {
            // A missing key leaves its out value null, which passes through as a null file name,
            // password or address.
            config.TryGetValue("PfxFileName", out object pfxFileNameConfigValue);
            if (config.TryGetValue("PfxPassword", out object pfxPasswordConfigValue)) {
                // need to cast to string? here to avoid cahnging of type inside of the Decode method
                pfxPasswordConfigValue = SettingsEncoder.Decode(pfxPasswordConfigValue?.ToString());
            }
            config.TryGetValue("Address", out object addressConfigValue);
            config.TryGetValue("Port", out object portConfigValue);
            // UseCertificate defaults to false when the key is absent.
            if (!config.TryGetValue("UseCertificate", out object useCertificateConfigValue)) {
                useCertificateConfigValue = false;
            }

            return new ServerCertifiateSettings(
                addressConfigValue?.ToString(),
                (uint)(long)portConfigValue,
                pfxFileNameConfigValue?.ToString(),
                pfxPasswordConfigValue?.ToString(),
                useCertificate: (bool)useCertificateConfigValue);
        }

        private void SaveSettings()
        {
            if (!File.Exists(CONFIGURATION_FILE_PATH))
            {
                // The stream is disposed at once so the handle is closed before Toml.ReadFile
                // opens the empty file.
                File.Create(CONFIGURATION_FILE_PATH).Dispose();
            }

            var proxyTable = Toml.Create();
            proxyTable.Add("UseProxy", UseProxy);
            proxyTable.Add("Username", ProxyUsername);
            // The password is encrypted before it is written; a null or empty password is passed
            // through unchanged by Encode.
            proxyTable.Add("Password", SettingsEncoder.Encode(ProxyPassword));
            proxyTable.Add("Url", ProxyUrl);

            // Reading the existing file and replacing only the Proxy and SSL tables keeps the
            // Server table and any other keys intact.
            var confTable = Toml.ReadFile(CONFIGURATION_FILE_PATH);
            confTable.Remove("Proxy");
            confTable.Add("Proxy", proxyTable);

            if (this.ServerCertifiateSettings != null) {
                var certificateTable = Toml.Create();
                certificateTable.Add("Address", this.ServerCertifiateSettings.Address);
                // The port is widened to long to match how TOML integers are read back in
                // ReloadSettingsFromFile.
                certificateTable.Add("Port", (long)this.ServerCertifiateSettings.Port);
                certificateTable.Add("PfxPassword", SettingsEncoder.Encode(this.ServerCertifiateSettings.Password));
                certificateTable.Add("PfxFileName", this.ServerCertifiateSettings.FileName);
                certificateTable.Add("UseCertificate", this.ServerCertifiateSettings.UseCertificate);

                confTable.Remove("SSL");
                confTable.Add("SSL", certificateTable);
            }

            Toml.WriteFile(confTable, CONFIGURATION_FILE_PATH);
        }
    }
}
