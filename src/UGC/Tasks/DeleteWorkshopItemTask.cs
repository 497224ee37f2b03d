/*
 * Deletes one Workshop item by its published file id through an asynchronous Steam call. Activate
 * starts the deletion and waits in PendingResult, and the callback sets the error or success
 * state. Complete disposes the callback holder, FinalizeState maps any error to a status, and the
 * task carries no result value.
 */
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.UGC.Tasks
{
	class DeleteWorkshopItemTask : SteamTask<EmptyResponse>
	{
		SteamRunner mRunner;
		CallResult<DeleteItemResult_t> mItemDeleteHandler;

		PublishedFileId_t mItemID;

		public DeleteWorkshopItemTask(SteamRunner runner, ulong itemID):base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			// The raw id is wrapped once here and reused both for the call and for the error
			// message.
			mItemID = new PublishedFileId_t(itemID);
		}

		protected void OnSteamStateChanged(SteamTask<EmptyResponse> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
					break;

				case eSteamState.Activate:
					mItemDeleteHandler = CallResult<DeleteItemResult_t>.Create(OnItemDeleteHandler);
					SteamAPICall_t hSteamAPICall = SteamUGC.DeleteItem(mItemID);
					mItemDeleteHandler.Set(hSteamAPICall);

					// PendingResult holds the task until the callback replaces it with a result
					// state.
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

		/// <summary>
		/// Runs only from the Complete step; the holder is still null if the task never reached
		/// Activate.
		/// </summary>
		void DisposeHandlers()
		{
			if(mItemDeleteHandler != null)
			{
				mItemDeleteHandler.Dispose();
			}
		}

		/// <summary>
		/// IO failure and a delete that Steam refused (e.g. not the owner, no such item) are errors.
		/// </summary>
		void OnItemDeleteHandler(DeleteItemResult_t pCallback, bool bIOFailure)
		{
			if(bIOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			if(pCallback.m_eResult != EResult.k_EResultOK)
			{
				mTaskError = new SteamError { Reason = ErrorReason.PlatformErr, Message = string.Format("Unable to delete item {0}: {1}", mItemID.m_PublishedFileId, pCallback.m_eResult) };
				SteamState = eSteamState.ResultError;
				return;
			}

			SteamState = eSteamState.ResultSuccess;
		}
	}
}
