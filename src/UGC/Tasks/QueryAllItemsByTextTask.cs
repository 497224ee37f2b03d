/*
 * Free-text search over the app's ready-to-use workshop items, ranked by publication date, with
 * the app ID and page number taken from the base task.
 */
using Carbon.Online;

using Steamworks;

using Systems.Online.Steam;

namespace Systems.Online.Steam.UGC.Tasks
{
    internal class QueryAllItemsByTextTask : QueryWorkshopItemsTaskBase
    {
        private readonly string mText;

        public QueryAllItemsByTextTask(SteamRunner runner, string text)
            : base(runner)
        {
            mText = text;
        }

        protected override UGCQueryHandle_t CreateQuery()
        {
            UGCQueryHandle_t handle = SteamUGC.CreateQueryAllUGCRequest(EUGCQuery.k_EUGCQuery_RankedByPublicationDate,
                EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items_ReadyToUse, mAppId, mAppId, mPageNo);

            // Matching against the text is done by Steam's search; no filtering happens here.
            SteamUGC.SetSearchText(handle, mText);

            // We don't want to get cached results
            SteamUGC.SetAllowCachedResponse(handle, 0);

            return handle;
        }
    }
}
