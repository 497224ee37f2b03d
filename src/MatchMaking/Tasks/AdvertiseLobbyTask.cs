/*
 * Advertises the local lobby on Steam as a queued task whose steps are driven by
 * OnSteamStateChanged. On activation it either asks Steam to create a public lobby and waits in
 * PendingResult for OnLobbyCreated, or, given an existing lobby, finishes at once by leaving it
 * (null beacon) or copying the beacon's join state onto it. OnLobbyCreated wraps the new lobby id
 * in a beacon seeded from the caller's beacon, builds and initializes a SteamGameLobby, and sets
 * it as the result. Finalization reports a joined lobby through mOnJoined or a left lobby through
 * mOnLeft.
 */
using System;

using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Game.Online;
using Systems.Online.Steam;
using Systems.Online.Steam.MatchMaking;
using Systems.Online.Steam.Profile;

using Steamworks;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
	internal class AdvertiseLobbyTask : MatchMakingTask<ILobbySession>
	{
		private INetworkService mNetworkService;
		
		private SteamProfileService mProfileService;
		
		private ILobbyBeacon mLobbyBeacon;
		
		
		private Action<SteamGameLobby> mOnJoined;

		private Action<SteamGameLobby> mOnLeft;
		
		private SteamGameLobby mExistingLobby;
		
		private CallResult<LobbyCreated_t> mLobbyCreatedHandler;
		
		private int mMaxLobbyMembers;
		
		public AdvertiseLobbyTask(INetworkService netService, SteamRunner runner, SteamProfileService profileService, ILobbyBeacon beacon, SteamGameLobby existingSession, Action<SteamGameLobby> lobbyJoined, Action<SteamGameLobby> lobbyLeft) : base(runner)
		{
			mNetworkService = netService;
			mProfileService = profileService;
			mExistingLobby = existingSession;
			mOnJoined = lobbyJoined;
			mOnLeft = lobbyLeft;
			mMaxLobbyMembers = beacon != null ? beacon.SlotsMaximum : 12; // NOTE: This can just be set to maximum acceptable number despite whether or not current menu settings say to use full lobby: OnLobbyEntered will update the data to be correct
			mLobbyBeacon = beacon;	
		}

		protected override void OnSteamStateChanged(SteamTask<ILobbySession> task, eSteamState oldState, eSteamState newState)
		{
			switch (newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
				break;
				case eSteamState.Activate:
					// Create lobby on Steam
					if (mExistingLobby == null)
					{
						// Held in a field so the Complete step can dispose it once the task ends.
						mLobbyCreatedHandler = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
						
						SteamAPICall_t call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, mMaxLobbyMembers);
						mLobbyCreatedHandler.Set(call);

						SteamState = eSteamState.PendingResult;
					}
					else
					{
						// Update existing lobby
						if (mLobbyBeacon == null)
						{
							// NOTE: If we decide to allow lobby leader to leave on start session, we need to confirm the removal of the lobby is for training mode
							//		 and not for other modes still using the lobby
							SteamMatchmaking.LeaveLobby(mExistingLobby.SteamId);

							// A null result is what later tells FinalizeState that the lobby was
							// left, so mOnLeft runs instead of mOnJoined.
							mTaskResult = null; 
							SteamState = eSteamState.ResultSuccess;
						}
						else
						{	
							mExistingLobby.JoinState = mLobbyBeacon.JoinState;
							mTaskResult = mExistingLobby;					
							SteamState = eSteamState.ResultSuccess;
						}
					}
				break;
				case eSteamState.Complete:
                    // Only the new-lobby path creates the handler; the existing-lobby paths reach
                    // Complete with it still null.
                    if(mLobbyCreatedHandler == null)
                    {
                        break;
                    }

					mLobbyCreatedHandler.Dispose();
					mLobbyCreatedHandler = null;
				break;
				case eSteamState.FinalizeState:
                    if (mTaskError != null)
					{
						Status = RequestStatus.Failure;
					}
					else
				    {
                        if(mTaskResult != null)
                        {
				            // The cast holds because both paths that set a result store a
				            // SteamGameLobby.
				            mOnJoined((SteamGameLobby)mTaskResult);
                        }
                        else if (mExistingLobby != null)
                        {
                            mOnLeft(mExistingLobby);
                        }
					    Status = RequestStatus.Success;
				    }
				break;	
			}
		}

		private void OnLobbyCreated(LobbyCreated_t pCallback, bool IOFailure)
		{
			// An I/O failure means no usable reply arrived, so it becomes a generic unavailable
			// error rather than a Steam result code.
			if (IOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			if (pCallback.m_eResult != EResult.k_EResultOK)
			{
				OnError(pCallback.m_eResult);
				return;
			}
			
			SteamLobbyBeacon beacon = new SteamLobbyBeacon(pCallback.m_ulSteamIDLobby);
			// The new beacon takes the caller's settings but keeps the lobby id Steam assigned.
			beacon.InitializeFromBeacon(mLobbyBeacon);

			SteamGameLobby gameLobby = new SteamGameLobby(beacon);
			
			gameLobby.Initialize(mRunner, mNetworkService, mProfileService);
			mTaskResult = gameLobby;
			SteamState = eSteamState.ResultSuccess;
		}
	}
}
