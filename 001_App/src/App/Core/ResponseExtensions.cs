using EmbedIO;
using System;
using System.Text;
using System.Threading.Tasks;

namespace App.Core {
  internal static class ResponseExtensions
  {
    public static Task SendResponse(this IHttpContext context, ApiResponse2 response)
    {
      context.Response.StatusCode = (int) response.StatusCode();
      context.Response.ContentEncoding = Encoding.UTF8;
      // Empty or null content sends only the status, skipping the content-type lookup that would
      // throw for kind None.
      if (response.Content()?.Length > 0)
      {
        context.Response.ContentType = response.Kind().ToContentType();
        return context.SendDataAsync(WriteContent, response.Content());
      }

      return Task.CompletedTask;
    }

    private static string ToContentType(this AccessLevel kind)
    {
      switch (kind)
      {
        case AccessLevel.Text:
          return "text/plain";
        case AccessLevel.Json:
          return "application/json";
        case AccessLevel.Object:
          return "application/json";
        case AccessLevel.Public:
          return "text/html";
        default:
          // Any kind without a mapping, including None, throws here, so it must only be reached with
          // content present.
          throw new NotImplementedException("Content type isn't implemented");
      }
    }

    private static Task WriteContent(IHttpContext context, object data)
    {
      var bytes = Encoding.UTF8.GetBytes(data as string);
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);

      return Task.CompletedTask;
    }
  }
}
