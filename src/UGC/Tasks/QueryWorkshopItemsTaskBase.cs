/*
 * Runs a paged Workshop query built by a subclass, collects the matching items keyed by published
 * file id, and fills in each author's name before finishing. Steam callbacks only queue data under
 * locks. Tick drains those queues while the task is PendingResult, processes each page, requests
 * the next page, and refreshes missing author names. The task succeeds once no page is outstanding
 * and no author waits for a name. A subclass supplies CreateQuery and may narrow results with
 * IncludeQueryResult.
 */
using System.Collections.Generic;
using Carbon.Online.UGC;
using Steamworks;
using System.Linq;

namespace Systems.Online.Steam.UGC.Tasks
{
	abstract class QueryWorkshopItemsTaskBase : SteamTask<IEnumerable<UGCItemInfo>>
	{
		readonly SteamRunner mRunner;
		CallResult<SteamUGCQueryCompleted_t> mQueryCompleteHandler;
		Callback<PersonaStateChange_t> mUserInfoHandler;
		UGCQueryHandle_t mQueryRequestHandle;
		readonly Dictionary<ulong, UGCItemInfo> mQueryResultItems;
		/// <summary>
		/// Holds author ids whose persona name Steam is still fetching, with one entry per item, so
		/// an author may appear more than once.
		/// </summary>
		readonly List<ulong> mPendingUserInfo;
		readonly Queue<ulong> mReceivedUserInfo;
		readonly Queue<SteamUGCQueryCompleted_t> mReceivedQueryInfo;

		// State tracking
		bool mWaitingOnResults;

		protected AppId_t mAppId;
		/// <summary>
		/// The last page number requested; it starts at 0 and is raised before each request, so the
		/// first query asks for page 1.
		/// </summary>
		protected uint mPageNo;

		protected QueryWorkshopItemsTaskBase(SteamRunner runner):base(null)
		{
			mRunner = runner;
			mAppId = runner.Config.AppId;
			mSteamStateHandler = OnSteamStateChanged;
			mQueryRequestHandle = UGCQueryHandle_t.Invalid;

			mQueryResultItems = new Dictionary<ulong, UGCItemInfo>();
			mPendingUserInfo = new List<ulong>();
			mReceivedUserInfo = new Queue<ulong>();
			mReceivedQueryInfo = new Queue<SteamUGCQueryCompleted_t>(1);
			mPageNo = 0;

			mWaitingOnResults = false;
		}

		protected void OnSteamStateChanged(SteamTask<IEnumerable<UGCItemInfo>> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
					break;

				case eSteamState.Activate:
					// The persona callback is registered before the first page is requested, so
					// name changes for authors on that page are not missed.
					mUserInfoHandler = Callback<PersonaStateChange_t>.Create(OnUserInfoRetrieved);
					RequestNextSubscribedPage();

					SteamState = eSteamState.PendingResult;
					break;

				case eSteamState.Complete:
					DisposeHandlers();
					break;

				case eSteamState.FinalizeState:
					if(mTaskError != null)
					{
						Status = Carbon.Online.RequestStatus.Error;
					}
					else
					{
						Status = Carbon.Online.RequestStatus.Success;
					}
					break;
			}
		}

		public override bool Tick()
		{
			if(SteamState == eSteamState.PendingResult)
			{
				lock(mReceivedQueryInfo)
				{
					while(mReceivedQueryInfo.Count > 0)
					{
						ProcessQueryResults(mReceivedQueryInfo.Dequeue());
					}
				}

				// Process all the user data
				bool bChanged = false;
				lock(mReceivedUserInfo)
				{
					while(mReceivedUserInfo.Count > 0)
					{
						bChanged = true;
						ulong steamId = mReceivedUserInfo.Dequeue();
						// Removing an id that was never pending does nothing; any persona change
						// clears every item's entry for that author.
						mPendingUserInfo.RemoveAll(id => id == steamId);
					}
				}

				// Only update if changed
				if(bChanged)
				{
					// Update all the entries with unresolved steam user info
					foreach(var kvp in mQueryResultItems.ToList())
					{
						// Every item still lacking a name is refreshed whenever any persona change
						// arrived, not only the items by the author that changed.
						if(string.IsNullOrEmpty(kvp.Value.AuthorName))
						{
							// Update persona name
							UGCItemInfo info = kvp.Value;
							info.AuthorName = SteamFriends.GetFriendPersonaName(new CSteamID(kvp.Value.AuthorID));
							mQueryResultItems[kvp.Key] = info;
						}
					}
				}
			}

			// If we are done retrieving results, notify
			if(!mWaitingOnResults && mPendingUserInfo.Count == 0)
			{
				// Values is a live view of the dictionary, not a copy.
				mTaskResult = mQueryResultItems.Values;
				SteamState = eSteamState.ResultSuccess;
			}

			return base.Tick();
		}

		void DisposeHandlers()
		{
			if(mQueryCompleteHandler != null)
			{
				mQueryCompleteHandler.Dispose();
				mQueryCompleteHandler = null;
			}
			
			if(mQueryRequestHandle != UGCQueryHandle_t.Invalid)
			{
				SteamUGC.ReleaseQueryUGCRequest(mQueryRequestHandle);
				mQueryRequestHandle = UGCQueryHandle_t.Invalid;
			}

			if(mUserInfoHandler != null)
			{
				mUserInfoHandler.Dispose();
				mUserInfoHandler = null;
			}
		}

		/// <summary>
		/// By default every item is kept; a subclass may filter on the details or on whether the
		/// item is installed locally.
		/// </summary>
		protected virtual bool IncludeQueryResult(SteamUGCDetails_t itemDetails, bool isInstalled)
		{
			return true;
		}

		protected abstract UGCQueryHandle_t CreateQuery();

		void RequestNextSubscribedPage()
		{
			// Set before the request so Tick does not treat the query as finished while a page is
			// in flight.
			mWaitingOnResults = true;
			mPageNo++;

			// Create the query
			mQueryRequestHandle = CreateQuery();
			SteamUGC.SetReturnKeyValueTags(mQueryRequestHandle, true);

			// Setup the handler
			mQueryCompleteHandler = CallResult<SteamUGCQueryCompleted_t>.Create(OnQueryCompleteHandler);
			SteamAPICall_t hCall = SteamUGC.SendQueryUGCRequest(mQueryRequestHandle);
			mQueryCompleteHandler.Set(hCall);
		}

		void ProcessQueryResults(SteamUGCQueryCompleted_t result)
		{
			for(uint i = 0; i < result.m_unNumResultsReturned; i++)
			{
				SteamUGCDetails_t itemDetails;

				// Retrieve the information about an installed item
				SteamUGC.GetQueryUGCResult(mQueryRequestHandle, i, out itemDetails);

				string installedContentLocation;
				ulong timestamp;
				uint installedFlags;

				// Determine if this item is installed.
				bool itemInstalled = SteamUGC.GetItemInstallInfo(itemDetails.m_nPublishedFileId, out timestamp, out installedContentLocation, 256, out installedFlags);
				CSteamID authorId = new CSteamID(itemDetails.m_ulSteamIDOwner);

				if(IncludeQueryResult(itemDetails, itemInstalled))
				{
					var keyValues = UGCUtils.GetQueryKeyValueTags(mQueryRequestHandle, i);

					// Add the item to the collection.
					UGCItemInfo newItem = new UGCItemInfo()
					{
						ID = itemDetails.m_nPublishedFileId.m_PublishedFileId,
						Name = itemDetails.m_rgchTitle,
						Description = itemDetails.m_rgchDescription,
						Visibility = UGCUtils.GetUGCItemVisibility(itemDetails.m_eVisibility),
						ContentLocation = installedContentLocation,
						AuthorID = itemDetails.m_ulSteamIDOwner,
						KeyValueTags = keyValues,
					};

					// Retrieve the user information
					if(SteamFriends.RequestUserInformation(authorId, true))
					{
						mPendingUserInfo.Add(newItem.AuthorID);
					}
					else
					{
						newItem.AuthorName = SteamFriends.GetFriendPersonaName(authorId);
					}

					mQueryResultItems[itemDetails.m_nPublishedFileId.m_PublishedFileId] = newItem;
				}
			}

			// Cleanup
			SteamUGC.ReleaseQueryUGCRequest(mQueryRequestHandle);
			mQueryRequestHandle = UGCQueryHandle_t.Invalid;

			// Request next page.
			if(result.m_unNumResultsReturned > 0 && result.m_unTotalMatchingResults > result.m_unNumResultsReturned)
			{
				RequestNextSubscribedPage();
			}
			else
			{
				mWaitingOnResults = false;
			}
		}

		void OnQueryCompleteHandler(SteamUGCQueryCompleted_t callback, bool IOErrorOccurred)
		{
			if(IOErrorOccurred)
			{
				// An IO failure ends the task at once; the page is not queued, and its handle is
				// released later by DisposeHandlers.
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			lock(mReceivedQueryInfo)
			{
				mReceivedQueryInfo.Enqueue(callback);
			}

			mQueryCompleteHandler.Dispose();
			mQueryCompleteHandler = null;
		}

		void OnUserInfoRetrieved(PersonaStateChange_t callback)
		{
			lock(mReceivedUserInfo)
			{
				mReceivedUserInfo.Enqueue(callback.m_ulSteamID);
			}
		}
	}
}
