/*
 * Stores license documents as AES-encrypted files in a per-product folder under the common
 * Documents folder, and reads them back as LicenseInfo objects. GetLicenseFileName names files by
 * index, and GetFilePaths finds them by two StringTable patterns sorted ordinally, so list
 * position and file index line up. EncryptData and DecryptData share one fixed key and IV, and
 * ParseLicense hands the decrypted XML to LicenseXmlParser. MigrateLicenseFiles,
 * RenumberLicenseFiles and LoadLicenses log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using DistributedLicense.License;
using App.Resources;

namespace App.Core
{
    internal static class LicenseStorage
    {
        public static void SaveLicense(string productName, string row, int index)
        {
            // Overwrites any file already at that index. The product folder must exist, and in
            // this code only MigrateLicenseFiles creates it.
            File.WriteAllText(Path.Combine(GetBaseDirectory(productName), GetLicenseFileName(index)), EncryptData(row));
        }

        public static void DeleteLicense(string productName, int index)
        {
            // Deleting a middle index leaves a gap in the numbering, which RenumberLicenseFiles
            // can close.
            File.Delete(Path.Combine(GetBaseDirectory(productName), GetLicenseFileName(index)));
        }

        public static LicenseInfo ParseLicense(string row)
        {
            var document = new XmlDocument();
            // LoadXml throws on malformed text, and LoadLicenses catches that.
            document.LoadXml(row);

            return document.ToLicenseInfo().WithXml(row);
        }

        public static void MigrateLicenseFiles(string productName)
        {
            try
            {
                var directory = GetBaseDirectory(productName);

                // CreateDirectory also succeeds when the folder already exists.
                Directory.CreateDirectory(directory);

                // The list is built in full before any move. File.Move throws if a file with the
                // same name is already in the product folder, and the catch then skips all
                // remaining files.
                foreach (var filePath in Directory.GetFiles(StringTable.GetString71(), StringTable.GetString84())
                    .Concat(Directory.GetFiles(StringTable.GetString71(), StringTable.GetString85())).ToList())
                {
                    File.Move(filePath, Path.Combine(directory, Path.GetFileName(filePath)));
                }
            }
            catch (Exception ex)
            {
                Log2.LogError(ex, StringTable.GetString86());
            }
        }

        /// <summary>
        /// Uses two passes so no target name collides with a file not yet moved. First every file
        /// gets the StringTable suffix, then each moves to the name for its position in the sorted
        /// list. For example, files at indexes 0, 2 and 5 end up at 0, 1 and 2.
        /// </summary>
        public static void RenumberLicenseFiles(string productName)
        {
            try
            {
                var filePaths = GetFilePaths(productName);

                foreach (var filePath in filePaths)
                {
                    File.Move(filePath, filePath + StringTable.GetString87());
                }

                for (var i = 0; i < filePaths.Count; i++)
                {
                    File.Move(filePaths[i] + StringTable.GetString87(), Path.Combine(GetBaseDirectory(productName), GetLicenseFileName(i)));
                }
            }
            catch (Exception ex)
            {
                Log2.LogError(ex, StringTable.GetString88());
            }
        }

        public static IReadOnlyList<LicenseInfo> LoadLicenses(string productName)
        {
            try
            {
                var filePaths = GetFilePaths(productName);

                // An empty folder returns null, and so does any exception below, including one
                // from a single unreadable or malformed file.
                if (!filePaths.Any())
                {
                    return null;
                }

                return filePaths.Select(
                    filePath => ParseLicense(DecryptData(File.ReadAllText(filePath)))).ToList();
            }
            catch (Exception ex)
            {
                Log2.LogError(ex, StringTable.GetString89());

                return null;
            }
        }

        /// <summary>
        /// Directory.GetFiles throws when the product folder is missing, and the callers catch
        /// that.
        /// </summary>
        private static IReadOnlyList<string> GetFilePaths(string productName)
        {
            var directory = GetBaseDirectory(productName);

            return Directory.GetFiles(directory, StringTable.GetString84())
                .Concat(Directory.GetFiles(directory, StringTable.GetString85()))
                .OrderBy(filePath => filePath, StringComparer.Ordinal).ToList();
        }

        private static string GetBaseDirectory(string productName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), productName);
        }

        private static string GetLicenseFileName(int index)
        {
            // Index 0 uses the base pattern name itself, while any other index is formatted into
            // the StringTable template.
            return index == 0 ? StringTable.GetString84() : string.Format(StringTable.GetString90(), index);
        }

        private static string DecryptData(string str)
        {
            // Uses the same fixed IV and key as EncryptData, so text written by SaveLicense
            // decrypts here.
            using (var deCryptoProvider = Aes.Create())
            {
                deCryptoProvider.IV = Convert.FromBase64String(StringTable.GetString91());
                deCryptoProvider.Key = Convert.FromBase64String(StringTable.GetString92());

                return AesExtensions.DecryptFromBase64(deCryptoProvider, str);
            }
        }

        private static string EncryptData(string str)
        {
            using (var enCryptoProvider = Aes.Create())
            {
                enCryptoProvider.IV = Convert.FromBase64String(StringTable.GetString91());
                enCryptoProvider.Key = Convert.FromBase64String(StringTable.GetString92());

                return AesExtensions.EncryptToBase64(enCryptoProvider, str);
            }
        }
    }
}
