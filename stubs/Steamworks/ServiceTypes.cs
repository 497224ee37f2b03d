// Stand-in for the Steamworks handles, enums, data structs and callback structs of the stats,
// leaderboard, inventory, remote storage and workshop (UGC) APIs: the members the code reads.
namespace Steamworks
{
	/// <summary>A workshop item's ID.</summary>
	public record struct PublishedFileId_t
	{
		public ulong m_PublishedFileId;

		public PublishedFileId_t(ulong value)
		{
			m_PublishedFileId = value;
		}
	}

	/// <summary>A file of the workshop: here a workshop item's preview (the item's ID, 0 for none).</summary>
	public struct UGCHandle_t
	{
		public ulong m_UGCHandle;
	}

	/// <summary>A workshop query made with one of the SteamUGC.CreateQuery* calls.</summary>
	public record struct UGCQueryHandle_t
	{
		public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t { m_UGCQueryHandle = ulong.MaxValue };

		public ulong m_UGCQueryHandle;
	}

	/// <summary>A workshop item update started by SteamUGC.StartItemUpdate.</summary>
	public struct UGCUpdateHandle_t
	{
		public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t { m_UGCUpdateHandle = ulong.MaxValue };

		public ulong m_UGCUpdateHandle;
	}

	/// <summary>A leaderboard found by SteamUserStats.FindLeaderboard.</summary>
	public struct SteamLeaderboard_t
	{
		public ulong m_SteamLeaderboard;
	}

	/// <summary>A downloaded set of leaderboard entries.</summary>
	public struct SteamLeaderboardEntries_t
	{
		public ulong m_SteamLeaderboardEntries;
	}

	/// <summary>An inventory result, polled with SteamInventory.GetResultStatus.</summary>
	public struct SteamInventoryResult_t
	{
		public int m_SteamInventoryResult;
	}

	/// <summary>An item definition's ID.</summary>
	public struct SteamItemDef_t
	{
		public int m_SteamItemDef;

		public SteamItemDef_t(int value)
		{
			m_SteamItemDef = value;
		}
	}

	/// <summary>An item instance (a stack) in a user's inventory.</summary>
	public struct SteamItemInstanceID_t
	{
		public ulong m_SteamItemInstanceID;
	}

	/// <summary>An item of an inventory result.</summary>
	public struct SteamItemDetails_t
	{
		public SteamItemInstanceID_t m_itemId;
		public SteamItemDef_t m_iDefinition;
		public ushort m_unQuantity;
	}

	/// <summary>A downloaded leaderboard entry.</summary>
	public struct LeaderboardEntry_t
	{
		public CSteamID m_steamIDUser;
		public int m_nGlobalRank;
		public int m_nScore;
		public int m_cDetails;
	}

	/// <summary>A workshop item of a query's results.</summary>
	public struct SteamUGCDetails_t
	{
		public PublishedFileId_t m_nPublishedFileId;
		public string m_rgchTitle;
		public string m_rgchDescription;
		public ERemoteStoragePublishedFileVisibility m_eVisibility;
		public ulong m_ulSteamIDOwner;
		public UGCHandle_t m_hPreviewFile;
	}

	/// <summary>Callback: a user's stats arrived (SteamUserStats.RequestCurrentStats).</summary>
	public struct UserStatsReceived_t
	{
		public EResult m_eResult;
		public CSteamID m_steamIDUser;
	}

	/// <summary>Callback: the user's stats were stored (SteamUserStats.StoreStats).</summary>
	public struct UserStatsStored_t
	{
	}

	/// <summary>Call result of SteamUserStats.FindLeaderboard.</summary>
	public struct LeaderboardFindResult_t
	{
		public SteamLeaderboard_t m_hSteamLeaderboard;
		public byte m_bLeaderboardFound;
	}

	/// <summary>Call result of SteamUserStats.DownloadLeaderboardEntries.</summary>
	public struct LeaderboardScoresDownloaded_t
	{
		public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
		public int m_cEntryCount;
	}

	/// <summary>Call result of SteamUserStats.UploadLeaderboardScore.</summary>
	public struct LeaderboardScoreUploaded_t
	{
		public byte m_bSuccess;
	}

	/// <summary>Call result of SteamRemoteStorage.FileWriteAsync.</summary>
	public struct RemoteStorageFileWriteAsyncComplete_t
	{
		public EResult m_eResult;
	}

	/// <summary>Callback: an inventory result is ready (here: a paid checkout order).</summary>
	public struct SteamInventoryResultReady_t
	{
		public EResult m_result;
	}

	/// <summary>Call result of SteamInventory.StartPurchase: the checkout order.</summary>
	public struct SteamInventoryStartPurchaseResult_t
	{
		public EResult m_result;
		public ulong m_ulOrderID;
	}

	/// <summary>Call result of SteamInventory.RequestPrices.</summary>
	public struct SteamInventoryRequestPricesResult_t
	{
		public EResult m_result;
		public string m_rgchCurrency;
	}

	/// <summary>Call result of SteamUGC.SendQueryUGCRequest.</summary>
	public struct SteamUGCQueryCompleted_t
	{
		public uint m_unNumResultsReturned;
		public uint m_unTotalMatchingResults;
	}

	/// <summary>Call result of SteamUGC.CreateItem.</summary>
	public struct CreateItemResult_t
	{
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
	}

	/// <summary>Call result of SteamUGC.DeleteItem.</summary>
	public struct DeleteItemResult_t
	{
		public EResult m_eResult;
	}

	/// <summary>Call result of SteamUGC.SubmitItemUpdate.</summary>
	public struct SubmitItemUpdateResult_t
	{
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
	}

	/// <summary>Callback: a workshop item was installed for the user.</summary>
	public struct ItemInstalled_t
	{
		public AppId_t m_unAppID;
		public PublishedFileId_t m_nPublishedFileId;
	}

	/// <summary>Callback: the user subscribed to a workshop item.</summary>
	public struct RemoteStoragePublishedFileSubscribed_t
	{
		public PublishedFileId_t m_nPublishedFileId;
		public AppId_t m_nAppID;
	}

	/// <summary>Callback: the user unsubscribed from a workshop item.</summary>
	public struct RemoteStoragePublishedFileUnsubscribed_t
	{
		public PublishedFileId_t m_nPublishedFileId;
		public AppId_t m_nAppID;
	}

	/// <summary>Which entries DownloadLeaderboardEntries returns.</summary>
	public enum ELeaderboardDataRequest
	{
		k_ELeaderboardDataRequestGlobal = 0,
		k_ELeaderboardDataRequestGlobalAroundUser = 1,
		k_ELeaderboardDataRequestFriends = 2,
	}

	/// <summary>How an uploaded score meets the user's score already on the board.</summary>
	public enum ELeaderboardUploadScoreMethod
	{
		k_ELeaderboardUploadScoreMethodNone = 0,
		k_ELeaderboardUploadScoreMethodKeepBest = 1,
		k_ELeaderboardUploadScoreMethodForceUpdate = 2,
	}

	/// <summary>Who may see a workshop item.</summary>
	public enum ERemoteStoragePublishedFileVisibility
	{
		k_ERemoteStoragePublishedFileVisibilityPublic = 0,
		k_ERemoteStoragePublishedFileVisibilityFriendsOnly = 1,
		k_ERemoteStoragePublishedFileVisibilityPrivate = 2,
	}

	/// <summary>The kind of a new workshop item.</summary>
	public enum EWorkshopFileType
	{
		k_EWorkshopFileTypeCommunity = 0,
	}

	/// <summary>The order of an all-items workshop query.</summary>
	public enum EUGCQuery
	{
		k_EUGCQuery_RankedByPublicationDate = 1,
	}

	/// <summary>Which workshop items a query matches.</summary>
	public enum EUGCMatchingUGCType
	{
		k_EUGCMatchingUGCType_Items_ReadyToUse = 2,
		k_EUGCMatchingUGCType_All = -1,
	}

	/// <summary>Which list of a user's workshop items a user query reads.</summary>
	public enum EUserUGCList
	{
		k_EUserUGCList_Published = 0,
		k_EUserUGCList_Subscribed = 6,
	}

	/// <summary>The order of a user's workshop item list.</summary>
	public enum EUserUGCListSortOrder
	{
		k_EUserUGCListSortOrder_SubscriptionDateDesc = 4,
	}
}
