/*
 * Queries the configured app's ready-to-use workshop items that carry one required key-value tag,
 * newest publications first. The class supplies only CreateQuery; the app ID and page number come
 * from the base task.
 */
using Carbon.Online;

using Steamworks;

using Systems.Online.Steam;

namespace Systems.Online.Steam.UGC.Tasks
{
    internal class QueryAllItemsByKeyValueTagTask : QueryWorkshopItemsTaskBase
    {
        private readonly string mKey;
        private readonly string mValue;

        public QueryAllItemsByKeyValueTagTask(SteamRunner runner, string key, string value)
            : base(runner)
        {
            mKey = key;
            mValue = value;
        }

        protected override UGCQueryHandle_t CreateQuery()
        {
            // The app ID is passed as both the creator app and the consumer app, and mPageNo
            // selects the result page.
            UGCQueryHandle_t handle = SteamUGC.CreateQueryAllUGCRequest(EUGCQuery.k_EUGCQuery_RankedByPublicationDate,
                EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items_ReadyToUse, mAppId, mAppId, mPageNo);

            SteamUGC.AddRequiredKeyValueTag(handle, mKey, mValue);

            // We don't want to get cached results
            SteamUGC.SetAllowCachedResponse(handle, 0);

            return handle;
        }
    }
}
