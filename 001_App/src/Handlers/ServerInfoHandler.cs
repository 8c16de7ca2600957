/*
 * Replies with status 200 and Log2's rows serialized as camel-case JSON.
 */
using App.Core;

namespace Handlers {
  internal class ServerInfoHandler : IRequestProcessor
  {
    public ApiResponse2 Handle(RequestInfo request)
    {
      return ApiResponse2.FromObject(Log2.GetRows());
    }
  }
}
