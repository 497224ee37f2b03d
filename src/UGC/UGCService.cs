/*
 * Adapts Steam Workshop to the game's UGC service. Request methods return a new task object per
 * operation, while three Steam callbacks track install, subscribe and unsubscribe events for this
 * app. Install and subscribe events queue a published file ID; Update then sends one detail query
 * at a time and turns each installed result into a status event. Unsubscribes are reported without
 * a query. Events reach OnItemStatusChange only from Update, with true for an installed item and
 * false for an unsubscribed one.
 */
using System;
using System.Collections.Generic;

using Carbon.Online;
using Carbon.Online.UGC;

using Steamworks;

using Systems.Online.Steam.UGC.Tasks;

namespace Systems.Online.Steam.UGC
{
    internal class UGCService : ServiceProxy, IUGCService
    {
        private const string kPlatformName = "Steam Workshop";
        private const string kPlatformAgreementText = "By publishing this map, you agree to the Steam Workshop terms of service.";
        private const string kPlatformTermsUrl = "http://steamcommunity.com/sharedfiles/workshoplegalagreement";
        private const string kPlatformItemUrlTemplate = "steam://url/CommunityFilePage/{0}";

        private Callback<ItemInstalled_t> mItemInstalledHandler;
        private Callback<RemoteStoragePublishedFileSubscribed_t> mItemSubscribedHandler;
        private Callback<RemoteStoragePublishedFileUnsubscribed_t> mItemUnsubscribedHandler;
        /// <summary>
        /// Non-null exactly while a detail query is in flight; Update treats it as a busy flag.
        /// </summary>
        private CallResult<SteamUGCQueryCompleted_t> mQueryCompleteHandler;
        /// <summary>
        /// Handle of the in-flight detail query; it is released and reset to Invalid when that
        /// query completes.
        /// </summary>
        private UGCQueryHandle_t mQueryRequestHandle;
        /// <summary>
        /// Published file IDs waiting for a detail query; every enqueue and dequeue locks the queue
        /// itself.
        /// </summary>
        private Queue<UInt64> mPendingInfoQueue;
        /// <summary>
        /// Item info paired with true (installed or updated) or false (unsubscribed); Update drains
        /// it into OnItemStatusChange.
        /// </summary>
        private Queue<KeyValuePair<UGCItemInfo, bool>> mChangedItemStatuses;

        public event OnItemStatusChange OnItemStatusChange;

        public bool IsConnected => Runner.IsAlive;
        public string PlatformName => kPlatformName;
        public string PlatformAgreementText => kPlatformAgreementText;

        public UGCService(SteamRunner runner)
            : base(runner, "ugc")
        {
            mItemInstalledHandler = Callback<ItemInstalled_t>.Create(OnItemInstalled);
            mItemSubscribedHandler = Callback<RemoteStoragePublishedFileSubscribed_t>.Create(OnItemSubscribed);
            mItemUnsubscribedHandler = Callback<RemoteStoragePublishedFileUnsubscribed_t>.Create(OnItemUnsubscribed);

            mChangedItemStatuses = new Queue<KeyValuePair<UGCItemInfo, bool>>();
            mPendingInfoQueue = new Queue<UInt64>();
            mQueryCompleteHandler = null;
        }

        /// <summary>
        /// Disposing the three callbacks stops further Steam item events from reaching this
        /// service, and any in-flight query loses its result handler.
        /// </summary>
        public void Stop()
        {
            mItemInstalledHandler.Dispose();
            mItemInstalledHandler = null;
            mItemSubscribedHandler.Dispose();
            mItemSubscribedHandler = null;
            mItemUnsubscribedHandler.Dispose();
            mItemUnsubscribedHandler = null;

            if (mQueryCompleteHandler != null)
            {
                mQueryCompleteHandler.Dispose();
                mQueryCompleteHandler = null;
                // The pending query's handle is released too, unless the API is already shut down.
                if (Runner.IsAlive)
                {
                    SteamUGC.ReleaseQueryUGCRequest(mQueryRequestHandle);
                }
            }
        }

        public void Update()
        {
            // Process queued status changes
            while (mPendingInfoQueue.Count > 0 && mQueryCompleteHandler == null)
            {
                UInt64 pendingItem;
                lock (mPendingInfoQueue)
                {
                    pendingItem = mPendingInfoQueue.Dequeue();
                }
                PublishedFileId_t publishedFileId = new PublishedFileId_t(pendingItem);
                RequestItemInfo(publishedFileId);
            }

            // Events are raised here rather than in the Steam callbacks, so listeners run on
            // whichever thread calls Update.
            while (mChangedItemStatuses.Count > 0)
            {
                KeyValuePair<UGCItemInfo, bool> changePair = mChangedItemStatuses.Dequeue();
                if (OnItemStatusChange != null)
                {
                    OnItemStatusChange(changePair.Key, changePair.Value);
                }
            }
        }

        public IRequest<UInt64> CreateItem()
        {
            // Each request method returns a new task per call; the service keeps no reference to
            // it.
            return new CreateWorkshopItemTask(Runner);
        }

        public IRequest<EmptyResponse> EditItem(UGCItemInfo itemInfo, string changeInfo)
        {
            return new EditWorkshopItemTask(Runner, itemInfo, changeInfo);
        }

        public IRequest<EmptyResponse> DeleteItem(UInt64 itemID)
        {
            return new DeleteWorkshopItemTask(Runner, itemID);
        }

        public IRequest<IEnumerable<UGCItemInfo>> RetrieveInstalledItems()
        {
            return new RetrieveInstalledItemsTask(Runner);
        }

        public IRequest<IEnumerable<UGCItemInfo>> QueryUserPublishedItemsByKeyValueTag(string key, string value)
        {
            return new QueryUserPublishedItemsByKeyValueTagTask(Runner, key, value);
        }

        public IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByKeyValueTag(string key, string value)
        {
            return new QueryAllItemsByKeyValueTagTask(Runner, key, value);
        }

        public IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByText(string text)
        {
            return new QueryAllItemsByTextTask(Runner, text);
        }

        public void ViewItem(UInt64 itemID)
        {
            // The item ID fills the template's single placeholder to form the overlay address.
            SteamFriends.ActivateGameOverlayToWebPage(string.Format(kPlatformItemUrlTemplate, itemID),
                EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
        }

        public void ViewPlatformTerms()
        {
            SteamFriends.ActivateGameOverlayToWebPage(kPlatformTermsUrl,
                EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
        }

        private void OnItemInstalled(ItemInstalled_t pCallback)
        {
            // Events for other apps are ignored, and an ID already waiting in the queue is not
            // added twice.
            if (Runner.Config.AppId == pCallback.m_unAppID)
            {
                lock (mPendingInfoQueue)
                {
                    // Queue a request for details on this new item
                    if (!mPendingInfoQueue.Contains(pCallback.m_nPublishedFileId.m_PublishedFileId))
                    {
                        mPendingInfoQueue.Enqueue(pCallback.m_nPublishedFileId.m_PublishedFileId);
                    }
                }
            }
        }

        /// <summary>
        /// The detail query asked about a single item, so only result index 0 is read.
        /// </summary>
        private void OnQueryCompleteHandler(SteamUGCQueryCompleted_t pCallback, bool bIOFailure)
        {
            SteamUGCDetails_t itemStats;
            SteamUGC.GetQueryUGCResult(mQueryRequestHandle, 0, out itemStats);

            UInt64 folderId;
            string folderPath;
            uint folderLength;
            // Only an item with install information produces an event; otherwise the result is
            // dropped, but the handle is still released below.
            if (SteamUGC.GetItemInstallInfo(itemStats.m_nPublishedFileId, out folderId, out folderPath, UGCUtils.kFolderPathSize, out folderLength))
            {

                string previewImagePath;
                AppId_t consumerId;
                Int32 previewImageSize;
                CSteamID ownerId;

                SteamRemoteStorage.GetUGCDetails(itemStats.m_hPreviewFile, out consumerId, out previewImagePath,
                    out previewImageSize, out ownerId);

                Dictionary<string, string> itemKeyValues = UGCUtils.GetQueryKeyValueTags(mQueryRequestHandle, 0);

                UGCItemInfo updatedInfo = new UGCItemInfo()
                {
                    ID = itemStats.m_nPublishedFileId.m_PublishedFileId,
                    Name = itemStats.m_rgchTitle,
                    Description = itemStats.m_rgchDescription,
                    Visibility = UGCUtils.GetUGCItemVisibility(itemStats.m_eVisibility),
                    ContentLocation = folderPath,
                    AuthorID = itemStats.m_ulSteamIDOwner,
                    KeyValueTags = itemKeyValues
                };

                mChangedItemStatuses.Enqueue(new KeyValuePair<UGCItemInfo, bool>(updatedInfo, true));
            }

            // Release the request handle
            SteamUGC.ReleaseQueryUGCRequest(mQueryRequestHandle);
            // Resetting the handle and nulling the handler lets the next Update send the next
            // queued ID.
            mQueryRequestHandle = UGCQueryHandle_t.Invalid;
            mQueryCompleteHandler.Dispose();
            mQueryCompleteHandler = null;
        }

        private void RequestItemInfo(PublishedFileId_t fileID)
        {
            // The details request takes an array, and a one-element array asks about this file
            // alone.
            PublishedFileId_t[] pageIDs = { fileID };

            // Create a request to retrieve the details of the given item
            mQueryRequestHandle = SteamUGC.CreateQueryUGCDetailsRequest(pageIDs, (uint)pageIDs.Length);
            // Return key-value tags with the responses
            SteamUGC.SetReturnKeyValueTags(mQueryRequestHandle, true);

            // Submit the request to Steam
            mQueryCompleteHandler = CallResult<SteamUGCQueryCompleted_t>.Create(OnQueryCompleteHandler);
            // The CallResult is created before the send and bound to the returned API call handle,
            // so OnQueryCompleteHandler runs for this query only.
            SteamAPICall_t handle = SteamUGC.SendQueryUGCRequest(mQueryRequestHandle);
            mQueryCompleteHandler.Set(handle);
        }

        private void OnItemSubscribed(RemoteStoragePublishedFileSubscribed_t pCallback)
        {
            // Subscriptions for this app are queued without the duplicate check used for installs.
            if (Runner.Config.AppId == pCallback.m_nAppID)
            {
                lock (mPendingInfoQueue)
                {
                    // Queue a request for details on this new item
                    mPendingInfoQueue.Enqueue(pCallback.m_nPublishedFileId.m_PublishedFileId);
                }
            }
        }

        /// <summary>
        /// No detail query is made: the event carries only the ID, and false marks the item as no
        /// longer subscribed.
        /// </summary>
        private void OnItemUnsubscribed(RemoteStoragePublishedFileUnsubscribed_t pCallback)
        {
            if (Runner.Config.AppId == pCallback.m_nAppID)
            {
                UGCItemInfo updatedInfo = new UGCItemInfo()
                {
                    ID = pCallback.m_nPublishedFileId.m_PublishedFileId
                };

                mChangedItemStatuses.Enqueue(new KeyValuePair<UGCItemInfo, bool>(updatedInfo, false));
            }
        }
    }
}
