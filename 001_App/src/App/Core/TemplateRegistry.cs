/*
 * Stores named values under HKEY_CURRENT_USER, one subkey per name, with the name in the path and
 * the stored value both AES-encrypted through AesCipher. IsAvailable checks once whether a write
 * followed by a read round-trips, and keeps that answer for the whole process.
 */
using System;
using Microsoft.Win32;
using Serilog;

namespace App.Core
{
    internal class TemplateRegistry : IConfigurationSource
    {
        private const string RegistryPathFormat = "SOFTWARE\\System\\Data\\{0}";
        private const string ValueName = "TemplateInformation";
        private static bool? isAvailable;

        /// <summary>
        /// The lookup re-encrypts the name to rebuild its path, so AesCipher.Aes() must yield the
        /// same key and IV on every call. A missing key or value returns null.
        /// </summary>
        public string ResolveValue(string name)
        {
            var root = Registry.CurrentUser;
            var key = root.OpenSubKey(string.Format(RegistryPathFormat, Encode(name)));

            return Decode(key?.GetValue(ValueName)?.ToString());
        }

        public bool IsAvailable()
        {
            // The cached result is static, shared by every instance, and computed only on the
            // first call.
            if (!isAvailable.HasValue)
            {
                try
                {
                    // Random GUIDs keep the probe from touching any real entry.
                    var name = Guid.NewGuid().ToString();
                    var value = Guid.NewGuid().ToString();

                    StoreValue(name, value);
                    isAvailable = ResolveValue(name) == value;

                    var root = Registry.CurrentUser;

                    // The probe key is deleted after the read. If deletion throws, the catch sets
                    // the cached result to false even after a good round trip.
                    root.DeleteSubKey(string.Format(RegistryPathFormat, Encode(name)));
                }
                catch (Exception ex)
                {
                    isAvailable = false;
                    Log.Fatal(ex, "Unable to access the Registry.");
                }
            }

            return isAvailable.Value;
        }

        private void StoreValue(string name, string value)
        {
            var root = Registry.CurrentUser;
            var key = root.CreateSubKey(string.Format(RegistryPathFormat, Encode(name)));

            key?.SetValue(ValueName, Encode(value));
        }

        private static string Encode(string value)
        {
            return value != null ? AesCipher.Aes().EncryptToBase64(value) : null;
        }

        private static string Decode(string value)
        {
            return value != null ? AesCipher.Aes().DecryptFromBase64(value) : null;
        }
    }
}
