/*
 * Updates an existing Workshop item from a UGCItemInfo as one submitted change. Activate calls
 * EditItem, which opens an update handle, sets the title, description, visibility, content folder,
 * preview and key-value tags, and then submits with the change note. The task then waits in
 * PendingResult until the submit callback sets an error or success state. Complete disposes the
 * callback holder, and FinalizeState maps any recorded error to a status.
 */
using System.Collections.Generic;
using Carbon.Online;
using Carbon.Online.UGC;
using Steamworks;
using SteamKeyValuePair = System.Collections.Generic.KeyValuePair<string, string>;

namespace Systems.Online.Steam.UGC.Tasks
{
	class EditWorkshopItemTask : SteamTask<EmptyResponse>
	{
		SteamRunner mRunner;
		CallResult<SubmitItemUpdateResult_t> mItemSubmittedHandler;

		UGCUpdateHandle_t mUpdateHandle;
		AppId_t mAppId;
		PublishedFileId_t mItemID;
		UGCItemInfo mItemInfo;
		string mChangeNote;

		public EditWorkshopItemTask(SteamRunner runner, UGCItemInfo itemInfo, string changeNote):base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			// The update handle stays invalid until Activate, while the item id and app id are
			// fixed here from the info and the runner's config.
			mUpdateHandle = UGCUpdateHandle_t.Invalid;
			mAppId = mRunner.Config.AppId;
			mItemID = new PublishedFileId_t(itemInfo.ID);
			mItemInfo = itemInfo;
			mChangeNote = changeNote;
		}

		protected void OnSteamStateChanged(SteamTask<EmptyResponse> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
				break;

				case eSteamState.Activate:
					EditItem();

					SteamState = eSteamState.PendingResult;
				break;

				case eSteamState.Complete:
					DisposeHandlers();
				break;

				case eSteamState.FinalizeState:
					if(mTaskError != null)
					{
						Status = RequestStatus.Error;
					}
					else
					{
						Status = RequestStatus.Success;
					}
				break;
			}
		}

		void DisposeHandlers()
		{
			if(mItemSubmittedHandler != null)
			{
				mItemSubmittedHandler.Dispose();
			}
		}

		void EditItem()
		{
			// Start to edit the item
			mUpdateHandle = SteamUGC.StartItemUpdate(mAppId, mItemID);

			// Setup the item attibutes
			SteamUGC.SetItemTitle(mUpdateHandle, mItemInfo.Name);
			SteamUGC.SetItemDescription(mUpdateHandle, mItemInfo.Description);
			// Visibility is converted from the info's own value to the Steam enum by UGCUtils.
			SteamUGC.SetItemVisibility(mUpdateHandle, UGCUtils.GetSteamUGCItemVisibility(mItemInfo.Visibility));
			SteamUGC.SetItemContent(mUpdateHandle, mItemInfo.ContentLocation);
			SteamUGC.SetItemPreview(mUpdateHandle, mItemInfo.PreviewImageLocation);

			foreach(SteamKeyValuePair kvp in mItemInfo.KeyValueTags)
			{
				// Each key's existing values are removed before the new value is added, so the
				// update replaces that key's values rather than adding to them; keys absent from
				// the info are not touched.
				SteamUGC.RemoveItemKeyValueTags(mUpdateHandle, kvp.Key);
				SteamUGC.AddItemKeyValueTag(mUpdateHandle, kvp.Key, kvp.Value);
			}

			// Setup the callback
			mItemSubmittedHandler = CallResult<SubmitItemUpdateResult_t>.Create(OnItemSubmitHandler);
			// The change note travels with the submit, and the handler is bound to the returned
			// call so that its result reaches OnItemSubmitHandler.
			SteamAPICall_t hSteamAPICall = SteamUGC.SubmitItemUpdate(mUpdateHandle, mChangeNote);
			mItemSubmittedHandler.Set(hSteamAPICall);
		}

		void OnItemSubmitHandler(SubmitItemUpdateResult_t pCallback, bool bIOFailure)
		{
			if(bIOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			// A submit that Steam refused (e.g. not the owner) is an error, whatever item its
			// result names. A success for a different item leaves the task pending, so it never
			// completes on that callback.
			if(pCallback.m_eResult != EResult.k_EResultOK)
			{
				mTaskError = new SteamError { Reason = ErrorReason.PlatformErr, Message = string.Format("Unable to update item {0}: {1}", mItemID.m_PublishedFileId, pCallback.m_eResult) };
				SteamState = eSteamState.ResultError;
				return;
			}
			if(pCallback.m_nPublishedFileId == mItemID)
			{
				SteamState = eSteamState.ResultSuccess;
			}
		}
	}
}
