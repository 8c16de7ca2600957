/*
 * Removes every blockade for the ipaddress query parameter whatever the HTTP method, logs the
 * address and answers Ok, even if the address was not blocked.
 */
namespace Handlers
{
    using App.Core;
    using App.Resources;

    internal class UnblockHandler : IRequestProcessor
    {
        private readonly BlockadeManager _blocker;

        public UnblockHandler(BlockadeManager blocker)
        {
            this._blocker = blocker;
        }

        public ApiResponse2 Handle(RequestInfo ctx)
        {
            var ipAddress = ctx.QueryParameters()["ipaddress"];

            this._blocker.Remove(ipAddress);
            Log2.LogInfo(StringTable.GetString214() + ipAddress + StringTable.GetString216());
            return ApiResponse2.Ok();
        }
    }
}
