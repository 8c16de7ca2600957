/*
 * Describes an HTTP reply as a status code, a kind (AccessLevel) that later selects the content
 * type, and the body text, all fixed at construction. The static factories choose the kind from
 * how the body is supplied. WithContent keeps the status and kind but swaps in new text, which is
 * how EncryptBody replaces a body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net;

namespace App.Core {
  internal class ApiResponse2
  {
    private readonly HttpStatusCode statusCode;
    private readonly AccessLevel kind;
    private readonly string content;

    private ApiResponse2(
      HttpStatusCode statusCode,
      AccessLevel kind,
      string content)
    {
      this.statusCode = statusCode;
      this.kind = kind;
      this.content = content;
    }

    public HttpStatusCode StatusCode()
    {
      return statusCode;
    }

    public AccessLevel Kind()
    {
      return kind;
    }

    public string Content()
    {
      return content;
    }

    public static ApiResponse2 Ok()
    {
      // A kind of None with null content means nothing is written, so no content type is looked up.
      return new ApiResponse2(HttpStatusCode.OK, AccessLevel.None, null);
    }

    public static ApiResponse2 WithStatus(HttpStatusCode status, string content = null)
    {
      // A body given here is tagged Text; without one the kind is None, as in Ok, so only the
      // status goes out.
      return new ApiResponse2(status, content == null ? AccessLevel.None : AccessLevel.Text, content);
    }

    public static ApiResponse2 FromText(string content, AccessLevel kind = AccessLevel.Json)
    {
      return new ApiResponse2(HttpStatusCode.OK, kind, content);
    }

    /// <summary>
    /// The camel-case resolver writes a property named ServerName as "serverName".
    /// </summary>
    private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
    {
      ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static ApiResponse2 FromObject(object value)
    {
      // The kind is Object, which maps to the same JSON content type as Json.
      return new ApiResponse2(HttpStatusCode.OK, AccessLevel.Object, JsonConvert.SerializeObject(value, serializerSettings));
    }

    public ApiResponse2 WithContent(string content)
    {
      return new ApiResponse2(StatusCode(), Kind(), content);
    }
  }
}
