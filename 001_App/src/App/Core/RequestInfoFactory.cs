/*
 * Converts an EmbedIO context into a RequestInfo whose path is normalized for RouteMatcher's exact
 * comparison.
 */
using EmbedIO;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace App.Core {
  internal static class RequestInfoFactory
  {
    public static RequestInfo BuildRequestInfo(this IHttpContext context)
    {
      // The path is lowercased and trimmed of outer slashes, so "/Api/Info/" becomes "api/info".
      // The body is read by blocking on a task.
      return new RequestInfo(
        new System.Net.Http.HttpMethod(context.Request.HttpMethod),
        context.Request.Url.LocalPath.Trim('/').ToLower(),
        context.Request.QueryString.AllKeys.ToDictionary(n => n, n => context.Request.QueryString[n]),
        context.RemoteEndPoint.Address,
        Task.Run(async () => await context.GetRequestBodyAsMemoryStreamAsync()).Result);
    }
  }
}
