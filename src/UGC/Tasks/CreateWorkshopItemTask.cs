/*
 * Creates a new community Workshop item for the configured app and returns its published file id.
 * Activate starts the asynchronous creation and waits in PendingResult. The callback records
 * either an error or the id and sets the result state. Complete disposes the callback holder, and
 * FinalizeState maps any recorded error to a status.
 */
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.UGC.Tasks
{
	class CreateWorkshopItemTask : SteamTask<ulong>
	{
		SteamRunner mRunner;
		CallResult<CreateItemResult_t> mItemCreateHandler;
		AppId_t mAppId;

		public CreateWorkshopItemTask(SteamRunner runner):base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;
			// The app id is read from the runner's config once, here at construction, and is not
			// read again when the task activates.
			mAppId = mRunner.Config.AppId;
		}

		protected void OnSteamStateChanged(SteamTask<ulong> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
					break;

				case eSteamState.Activate:
					mItemCreateHandler = CallResult<CreateItemResult_t>.Create(OnItemCreateHandler);
					SteamAPICall_t hSteamAPICall = SteamUGC.CreateItem(mAppId, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
					mItemCreateHandler.Set(hSteamAPICall);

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
			if(mItemCreateHandler != null)
			{
				mItemCreateHandler.Dispose();
			}
		}

		void OnItemCreateHandler(CreateItemResult_t pCallback, bool bIOFailure)
		{
			if(bIOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			// A creation that Steam refused (e.g. not logged on, or an invalid app id) is an error, with no item id.
			if(pCallback.m_eResult != EResult.k_EResultOK)
			{
				mTaskError = new SteamError { Reason = ErrorReason.PlatformErr, Message = string.Format("Unable to create item: {0}", pCallback.m_eResult) };
				SteamState = eSteamState.ResultError;
				return;
			}

			// The result is the raw ulong held inside the returned published file id.
			mTaskResult = pCallback.m_nPublishedFileId.m_PublishedFileId;
			SteamState = eSteamState.ResultSuccess;
		}
	}
}
