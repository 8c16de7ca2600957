/*
 * Replaces a response body with four semicolon-separated parts and keeps its status and kind.
 */
using System.IO;

namespace App.Core {
  internal static class ResponseEncryption
  {
    /// <summary>
    /// Шифрование ответа
    /// </summary>
    public static ApiResponse2 EncryptBody(this ApiResponse2 response)
    {
      // Null or empty content is returned unchanged, with nothing encrypted.
      if (string.IsNullOrEmpty(response.Content())) return response;

      using var algorithm = System.Security.Cryptography.Aes.Create();

      // The parts are the RSA-encrypted UTC timestamp, AES IV and AES key (IV and key base64
      // first), then the AES-encrypted content; each call gets a fresh key and IV from Aes.Create.
      var encrypted = new System.Text.StringBuilder()
        .Append(RsaExtensions.RsaEncrypt(RsaKeys.CreateRsaFromSecondKey(), System.DateTime.UtcNow.ToString())).Append(";")
        .Append(RsaExtensions.RsaEncrypt(RsaKeys.CreateRsaFromSecondKey(), System.Convert.ToBase64String(algorithm.IV))).Append(";")
        .Append(RsaExtensions.RsaEncrypt(RsaKeys.CreateRsaFromSecondKey(), System.Convert.ToBase64String(algorithm.Key))).Append(";")
        .Append(AesExtensions.EncryptToBase64(algorithm, response.Content())).ToString();

      return response.WithContent(encrypted);
    }
  }
}
