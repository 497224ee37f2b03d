/*
 * Lists the current user's subscribed Workshop items for the configured app, newest subscription
 * first, and keeps only those installed locally.
 */
using Steamworks;

namespace Systems.Online.Steam.UGC.Tasks
{
	class RetrieveInstalledItemsTask : QueryWorkshopItemsTaskBase
	{
		public RetrieveInstalledItemsTask(SteamRunner runner) : base(runner) { }

		protected override UGCQueryHandle_t CreateQuery()
		{
			// The app id fills both the creator and consumer slots, and the base class's page
			// number picks the page.
			return SteamUGC.CreateQueryUserUGCRequest(
				SteamUser.GetSteamID().GetAccountID(),
				EUserUGCList.k_EUserUGCList_Subscribed,
				EUGCMatchingUGCType.k_EUGCMatchingUGCType_All,
				EUserUGCListSortOrder.k_EUserUGCListSortOrder_SubscriptionDateDesc,
				mAppId,
				mAppId,
				mPageNo);
		}

		protected override bool IncludeQueryResult(SteamUGCDetails_t itemDetails, bool isInstalled)
		{
			return isInstalled;
		}
	}
}
