/*
 * Encrypts a string to Base64 text and decrypts it back, using whatever Key and IV are already set
 * on the given Aes instance, so a value only round-trips when the same key and IV are in place for
 * both calls.
 */
using System.IO;
using System.Security.Cryptography;

namespace App.Core
{
    internal static class AesExtensions
    {
        public static string EncryptToBase64(this Aes aes, string text)
        {
            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(text);
                    }

                    // The StreamWriter is disposed before ms.ToArray runs, which flushes the
                    // CryptoStream and writes the final padded block; reading the buffer any
                    // earlier would lose the tail of the ciphertext.
                    return System.Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string DecryptFromBase64(this Aes aes, string input)
        {
            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

            using (var ms = new MemoryStream(System.Convert.FromBase64String(input)))
            {
                using(var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                {
                    using(var sw = new StreamReader(cs))
                    {
                        return sw.ReadToEnd();
                    }
                }
            }
        }
    }
}
