/*
 * Persists each key's value in its own file in a folder under the shared documents directory,
 * acting as both writer and source. The file name and the content are both AES-encrypted and
 * Base64-encoded, with the separator appended to the key and prepended to the value before
 * encryption.
 */
using System;
using System.IO;
using App.Core;
using App.Resources;
using Handlers;

namespace Licensing.Rules
{
    internal class FileSettingsStore : IConfigurationWriter, IConfigurationSource
    {
        private readonly string directory;
        private readonly string separator;

        public FileSettingsStore(string folder, string name, string separator)
        {
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), folder,
                name ?? throw new ArgumentNullException(StringTable.GetString300()));
            this.separator = separator ?? throw new ArgumentNullException(StringTable.GetString301());
        }

        /// <summary>
        /// Creating the folder serves as the availability check and ensures later writes have a
        /// directory; any failure is logged and reported as false.
        /// </summary>
        public bool IsAvailable()
        {
            try
            {
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception exception)
            {
                Log2.LogError(exception, StringTable.GetString302());
                return false;
            }
        }

        public string ResolveValue(string key)
        {
            var path = GetFilePath(key);
            if (File.Exists(path))
            {
                try
                {
                    var content = Decrypt(File.ReadAllText(path));
                    if (!string.IsNullOrEmpty(content))
                    {
                        // Store prefixes the separator, so dropping empty entries leaves the value
                        // first; an empty value reads back as null, and a value containing the
                        // separator is cut at its first occurrence.
                        var parts = content.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        return parts.Length != 0 ? parts[0] : null;
                    }
                }
                catch (Exception exception)
                {
                    Log2.LogError(exception, StringTable.GetString303());
                    return null;
                }
            }

            return null;
        }

        public void Store(string key, string value)
        {
            File.WriteAllText(GetFilePath(key), Encrypt(separator + value));
        }

        /// <summary>
        /// Base64 text can contain characters such as '/' that file names forbid, so they are split
        /// out and rejoined.
        /// </summary>
        private string GetFilePath(string key)
        {
            return Path.Combine(directory,
                string.Join(StringTable.GetString304(), Encrypt(key + separator).Split(Path.GetInvalidFileNameChars())));
        }

        private static string Encrypt(string value) => value == null ? null : AesExtensions.EncryptToBase64(AesCipher.Aes(), value);
        private static string Decrypt(string value) => value == null ? null : AesExtensions.DecryptFromBase64(AesCipher.Aes(), value);
    }
}
