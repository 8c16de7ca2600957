/*
 * Encrypts UTF-8 text with RSA under OAEP SHA-1 padding to Base64, and reverses that. OAEP SHA-1
 * limits the input to the key size in bytes minus 42, so a 2048-bit key takes at most 214 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace App.Core
{
    internal static class RsaExtensions
    {
        public static string RsaEncrypt(this RSA rsaClass, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);

            return System.Convert.ToBase64String(rsaClass.Encrypt(data, RSAEncryptionPadding.OaepSHA1));
        }

        public static string RsaDecrypt(this RSA rsaClass, string text)
        {
            var input = System.Convert.FromBase64String(text);
            byte[] data = rsaClass.Decrypt(input, RSAEncryptionPadding.OaepSHA1);

            return Encoding.UTF8.GetString(data);
        }
    }
}
