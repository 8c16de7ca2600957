/*
 * Serves blockades over HTTP. A POST blocks the address in the ipaddress query parameter, records
 * the alias parameter and logs the address. Any other method returns the current blockade list.
 */
namespace Handlers
{
    using System.Net.Http;
    using App.Core;
    using App.Resources;

    internal class BlockadeHandler : IRequestProcessor
    {
        private readonly BlockadeManager _blocker;

        public BlockadeHandler(BlockadeManager blocker)
        {
            this._blocker = blocker;
        }

        public ApiResponse2 Handle(RequestInfo ctx)
        {
            if (ctx.HttpMethod() == HttpMethod.Post)
            {
                var ipAddress = ctx.QueryParameters()["ipaddress"];
                var lastAlias = ctx.QueryParameters()["alias"];
                // Posting an address that is already blocked keeps the first entry and its alias.
                this._blocker.Add(ipAddress, lastAlias);
                Log2.LogInfo(StringTable.GetString214() + ipAddress + StringTable.GetString215());
                return ApiResponse2.Ok();
            }
            else
            {
                return ApiResponse2.FromObject(this._blocker.Blockades);
            }
        }
    }
}
