/*
 * Matches a request when its path is identical, its method is equal and every required key is
 * present in the query.
 */
using System.IO;
using System.Linq;
using System.Net.Http;

namespace App.Core {
  internal class RouteMatcher
  {
    private string path;
    private HttpMethod method;
    private string[] requiredKeys;

    public RouteMatcher(string path, HttpMethod method, string[] requiredKeys)
    {
      this.path = path;
      this.method = method;
      this.requiredKeys = requiredKeys ?? new string[0];
    }

    public bool Matches(RequestInfo request)
    {
      // The comparison is ordinal and case-sensitive, so a route path must be lowercase with no
      // outer slashes to match paths built by BuildRequestInfo.
      if (request.Path() != path || !request.HttpMethod().Equals(method))
        return false;
      // With no required keys, All returns true.
      return requiredKeys.All(request.QueryParameters().ContainsKey);
    }
  }
}
