/*
 * Sends one licensing request and returns the server's parsed reply. SendRequestAsync serializes
 * the request to JSON, wraps it with EncryptBody and posts it through a SignedRequestHandler. A
 * successful reply is unwrapped by DecryptBody and deserialized into an ApiResponse. Each instance
 * holds one fixed request, so calling SendRequestAsync again resends the same RequestId.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DistributedLicense.LicensingAPI;
using App.Resources;
using Newtonsoft.Json;

namespace App.Core
{
    internal class LicenseRequestClient<T> where T : BaseRequest
    {
        /// <summary>
        /// Read once per closed generic type. The handler decodes SecretKey as Base64, so it must
        /// hold Base64 text.
        /// </summary>
        private static readonly string AppId = StringTable.GetString80();

        private static readonly string SecretKey = StringTable.GetString81();

        private readonly string baseAddress;

        private readonly string requestUri;

        private readonly IWebProxy proxy;

        private readonly string mediaType;

        private readonly T request;

        /// <inheritdoc />
        public LicenseRequestClient(string baseAddress, string requestUri, IWebProxy proxy,
            string mediaType, T request)
        {
            this.baseAddress = baseAddress;

            this.requestUri = requestUri;

            this.proxy = proxy;

            this.mediaType = mediaType;

            this.request = request;
        }

        public async Task<ApiResponse> SendRequestAsync()
        {
            // A new client and handler chain is built on every call and disposed when the using
            // block ends.
            using (var client = new HttpClient(new SignedRequestHandler(this.proxy, LicenseRequestClient<T>.AppId, LicenseRequestClient<T>.SecretKey)))
            {
                var requestBodyBeforeEnc = JsonConvert.SerializeObject(this.request);

                var requestBodyAfterEnc = this.EncryptBody(requestBodyBeforeEnc);

                client.BaseAddress = new System.Uri(this.baseAddress);

                // The handler hashes and signs this encrypted string, not the JSON.
                var response = await client.PostAsync(this.requestUri, new StringContent(requestBodyAfterEnc, Encoding.UTF8, this.mediaType));

                // A non-success status returns null instead of throwing, so callers must handle
                // null; exceptions from PostAsync still propagate.
                if (response.IsSuccessStatusCode)
                {
                    var responseBodyBeforeDec = await response.Content.ReadAsStringAsync();

                    var responseBodyAfterDec = LicenseRequestClient<T>.DecryptBody(responseBodyBeforeDec);

                    var result = JsonConvert.DeserializeObject<ApiResponse>(responseBodyAfterDec);

                    // Ties the reply to this request by rejecting any ApiResponse whose RequestId
                    // differs from the one sent.
                    if (result.RequestId != this.request.RequestId)
                    {
                        throw new System.Exception(StringTable.GetString227());
                    }

                    return result;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Aes.Create supplies a fresh random key and IV. Each is Base64-encoded and RSA-encrypted,
        /// and the output is IV, separator, key, separator, Base64 ciphertext, which is the order
        /// DecryptBody expects.
        /// </summary>
        private string EncryptBody(string row)
        {
            using (var transform = Aes.Create())
            {
                var key = RsaExtensions.RsaEncrypt(RsaKeys.CreateRsaFromThirdKey(), System.Convert.ToBase64String(transform.Key));
                var iv = RsaExtensions.RsaEncrypt(RsaKeys.CreateRsaFromThirdKey(), System.Convert.ToBase64String(transform.IV));

                return iv + StringTable.GetString79() + key + StringTable.GetString79() + AesExtensions.EncryptToBase64(transform, row);
            }
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it splits on the separator with empty
        /// parts dropped and reads part 0 as the IV and part 1 as the key, so fewer than two parts
        /// throws. All parts after those are joined with no separator before AES decryption.
        /// </summary>
        private static string DecryptBody(string row)
        {
            if (string.IsNullOrEmpty(row))
            {
                return null;
            }

            using (var transform = Aes.Create())
            {
                var rowParts = row.Split(new[] { StringTable.GetString79() }, System.StringSplitOptions.RemoveEmptyEntries);

                transform.IV = System.Convert.FromBase64String(RsaExtensions.RsaDecrypt(RsaKeys.CreateRsaFromFourthKey(), rowParts[0]));
                transform.Key = System.Convert.FromBase64String(RsaExtensions.RsaDecrypt(RsaKeys.CreateRsaFromFourthKey(), rowParts[1]));

                return AesExtensions.DecryptFromBase64(transform, string.Join(string.Empty, System.Linq.Enumerable.Skip(rowParts, 2)));
            }
        }
    }
}
