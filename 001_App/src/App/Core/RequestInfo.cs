/*
 * Holds a read-only snapshot of one request: method, path, query values, client address and an
 * optional buffered body. RouteMatcher reads it to pick a route, and handlers receive it as input.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;

namespace App.Core {
  internal class RequestInfo
  {
    private readonly HttpMethod method;
    private readonly string path;
    /// <summary>
    /// RouteMatcher tests required keys with ContainsKey, so key case handling follows whatever
    /// dictionary is passed in.
    /// </summary>
    private readonly IDictionary<string, string> query;
    private readonly IPAddress remoteAddress;
    /// <summary>
    /// Null when no body was supplied.
    /// </summary>
    private readonly MemoryStream body;

    public RequestInfo(HttpMethod method, string path, IDictionary<string, string> query, IPAddress ipAddress,
      MemoryStream body = null)
    {
      this.method = method;
      this.path = path;
      this.query = query;
      remoteAddress = ipAddress;
      this.body = body;
    }

    public HttpMethod HttpMethod()
    {
      return method;
    }

    public string Path()
    {
      return path;
    }

    public IDictionary<string, string> QueryParameters()
    {
      return query;
    }

    public IPAddress RemoteAddress()
    {
      return remoteAddress;
    }

    public MemoryStream Body()
    {
      return body;
    }
  }
}
