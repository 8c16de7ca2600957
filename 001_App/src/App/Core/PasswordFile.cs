/*
 * Keeps one password encrypted with AesCipher as Base64 text in a single file, whose path every
 * method reads from StringTable. An empty file counts as no password. Clear empties the file
 * rather than deleting it, so Exists turns false, and Matches then accepts any input.
 */
using System.IO;
using App.Resources;

namespace App.Core
{
    internal class PasswordFile
    {
        /// <summary>
        /// Returns true only when stored text exists but Load throws. In that case the raw text is
        /// encrypted and written back, so later Load calls return it as the password.
        /// </summary>
        public static bool TryRecover()
        {
            if (!Exists())
                return false;

            try
            {
                Load();
                return false;
            }
            catch
            {
                Save(ReadContent());
                return true;
            }
        }

        public static string Load()
        {
            var content = ReadContent();

            if (!string.IsNullOrEmpty(content))
                return AesCipher.Aes().DecryptFromBase64(content);

            return null;
        }

        public static bool Exists()
        {
            return File.Exists(StringTable.GetString177()) && !string.IsNullOrEmpty(ReadContent());
        }

        public static bool Save(string password)
        {
            if (string.IsNullOrEmpty(password))
                return false;

            var encrypted = AesCipher.Aes().EncryptToBase64(password);
            File.WriteAllText(StringTable.GetString177(), encrypted);
            return true;
        }

        public static bool Clear()
        {
            if (!File.Exists(StringTable.GetString177()))
                return false;

            File.WriteAllText(StringTable.GetString177(), string.Empty);
            return true;
        }

        /// <summary>
        /// With no stored password every input matches, even null.
        /// </summary>
        public static bool Matches(string password)
        {
            if (!Exists())
                return true;

            if (string.IsNullOrEmpty(password))
                return false;

            return Load() == password;
        }

        private static string ReadContent()
        {
            if (!File.Exists(StringTable.GetString177()))
                return null;

            return File.ReadAllText(StringTable.GetString177());
        }
    }
}
