/*
 * Reversibly encrypts configuration secrets with AES, using a key and IV built into the class,
 * turning text into Base64 and back again. ServerConfiguration uses it for the proxy and PFX
 * passwords. Because the key and IV never change, the same input always gives the same output, and
 * any value produced by Encode can be read back by Decode. Null and empty strings pass through
 * unchanged in both directions.
 */
using System.IO;
using System.Security.Cryptography;

namespace DistributedLicense.Configuration
{
    internal class SettingsEncoder
    {
        private const string AES_IV = "H2CQkLaH/j+LckqfdZLDdQ==";
        private const string AES_KEY = "a59TJN2JJ9Al9S+KfI+61Th4eo9Zu6L/TaPmB54YNno=";

        public static string? Decode(string? str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            // Aes.Create defaults to CBC mode with PKCS7 padding, and both methods rely on those
            // same defaults.
            using (Aes aes = Aes.Create())
            {
                aes.IV = System.Convert.FromBase64String(AES_IV);
                aes.Key = System.Convert.FromBase64String(AES_KEY);

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                // The input must be Base64 text produced by Encode. Otherwise FromBase64String
                // throws FormatException, or decryption throws CryptographicException when the
                // padding does not match.
                using (MemoryStream msDecrypt = new MemoryStream(System.Convert.FromBase64String(str)))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    return srDecrypt.ReadToEnd();
            }
        }

        public static string? Encode(string? str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            using (Aes aes = Aes.Create())
            {
                aes.IV = System.Convert.FromBase64String(AES_IV);
                aes.Key = System.Convert.FromBase64String(AES_KEY);

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // Disposing the writer also disposes the CryptoStream, which flushes the
                    // buffered text and writes the final padded block; reading msEncrypt before
                    // that would lose the last block.
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        // StreamWriter writes UTF-8 without a byte order mark by default, which
                        // matches the default StreamReader used in Decode.
                        swEncrypt.Write(str);
                    }
                    return System.Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }
    }
}
