/*
 * Pairs a RouteMatcher with the IRequestProcessor that answers matching requests, plus a secure
 * flag. The setters are private, so the fields are filled through Create or
 * CreateWithRequiredKeys.
 */
using System.Net.Http;

namespace App.Core {
  internal class Route
  {
    private bool isSecure;
    private RouteMatcher matcher;
    private IRequestProcessor handler;

    public bool IsSecure()
    {
      return isSecure;
    }
    private void SetIsSecure(bool value)
    {
      isSecure = value;
    }

    public RouteMatcher Matcher()
    {
      return matcher;
    }
    private void SetMatcher(RouteMatcher value)
    {
      matcher = value;
    }

    public IRequestProcessor Handler()
    {
      return handler;
    }
    private void SetHandler(IRequestProcessor value)
    {
      handler = value;
    }

    public static Route Create(string path, HttpMethod method, IRequestProcessor processor, bool secure = false)
    {
      // Null required keys become an empty array in RouteMatcher, so only the path and method
      // decide the match.
      return CreateWithRequiredKeys(path, method, null, processor, secure);
    }

    public static Route CreateWithRequiredKeys(string path, HttpMethod method, string[] requiredKeys, IRequestProcessor processor, bool secure = false)
    {
      var routeMatcher = new RouteMatcher(path, method, requiredKeys);

      var route = new Route();
      route.SetMatcher(routeMatcher);
      route.SetHandler(processor);
      route.SetIsSecure(secure);

      return route;
    }
  }
}
