/*
 * Lists the workshop items the signed-in user has published for this app, of any matching type.
 * Results are filtered by one required key-value tag and ordered by subscription date, newest
 * first.
 */
using Carbon.Online;

using Steamworks;

using Systems.Online.Steam;

namespace Systems.Online.Steam.UGC.Tasks
{
    internal class QueryUserPublishedItemsByKeyValueTagTask : QueryWorkshopItemsTaskBase
    {
        private readonly string mKey;
        private readonly string mValue;

        public QueryUserPublishedItemsByKeyValueTagTask(SteamRunner runner, string key, string value)
            : base(runner)
        {
            mKey = key;
            mValue = value;
        }

        protected override UGCQueryHandle_t CreateQuery()
        {
            // The account ID is read when the query is created, not when the task is constructed,
            // so it reflects the user signed in at that moment.
            UGCQueryHandle_t handle = SteamUGC.CreateQueryUserUGCRequest(SteamUser.GetSteamID().GetAccountID(), EUserUGCList.k_EUserUGCList_Published,
                EUGCMatchingUGCType.k_EUGCMatchingUGCType_All, EUserUGCListSortOrder.k_EUserUGCListSortOrder_SubscriptionDateDesc,
                mAppId, mAppId, mPageNo);

            SteamUGC.AddRequiredKeyValueTag(handle, mKey, mValue);

            // We don't want to get cached results
            SteamUGC.SetAllowCachedResponse(handle, 0);

            return handle;
        }

    }
}
