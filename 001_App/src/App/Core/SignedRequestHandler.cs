/*
 * Message handler that adds an HMAC-SHA256 Authorization header to each outgoing request, then
 * passes it to an HttpClientHandler set up with the given proxy. The signed text joins a Unix
 * timestamp, an MD5 hash of the body and a fresh nonce through a StringTable format. The header
 * carries the app id, the Base64 signature and those same three values.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace App.Core
{
    internal class SignedRequestHandler : DelegatingHandler
    {
        private readonly string appId;

        private readonly byte[] secretKey;

        /// <inheritdoc />
        public SignedRequestHandler(IWebProxy proxy, string appId, string secretKeyBase64)
        {
            this.appId = appId;

            // FormatException is thrown here if the secret is not valid Base64, so construction
            // fails before any request is sent.
            secretKey = Convert.FromBase64String(secretKeyBase64);

            // Disposing the HttpClient disposes this handler and, through it, the inner handler.
            InnerHandler = new HttpClientHandler
            {
                Proxy = proxy
            };
        }

        /// <inheritdoc />
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request = SignRequest(request, appId, secretKey);

            return await base.SendAsync(request, cancellationToken);
        }

        private static HttpRequestMessage SignRequest(HttpRequestMessage request, string appId, byte[] secretKey)
        {
            using (var hmacsha256 = new HMACSHA256(secretKey))
            {
                var nonce = Guid.NewGuid();

                // Reads the content already set on the request by blocking on the task. When there
                // is no content or it is empty, the StringTable fallback text is hashed instead.
                var requestBody = request.Content?.ReadAsStringAsync()?.Result;

                var contentStringHash =
                    ComputeContentHash(
                       string.IsNullOrEmpty(requestBody) ? StringTable.GetString73() : requestBody);

                // Whole seconds since 1970 UTC, written as decimal text.
                var unixTimestampSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

                var stringToSign = Encoding.UTF8.GetBytes(string.Format(StringTable.GetString74(), unixTimestampSeconds, contentStringHash, nonce));

                var requestSignatureBytes = hmacsha256.ComputeHash(stringToSign);

                var requestSignatureBase64String = Convert.ToBase64String(requestSignatureBytes);

                request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetString75(),
                    string.Format(StringTable.GetString76(), appId, requestSignatureBase64String, unixTimestampSeconds, contentStringHash, nonce));
            }

            return request;
        }

        private static string ComputeContentHash(string data)
        {
            using (var md5 = MD5.Create())
            {
                // BitConverter.ToString turns the 16-byte digest into uppercase hex pairs joined
                // by hyphens, and the Replace then reformats that text.
                return
                    BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace(StringTable.GetString77(), StringTable.GetString65());
            }
        }
    }
}
