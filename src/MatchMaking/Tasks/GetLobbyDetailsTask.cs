/*
 * Fetches one Steam lobby's data and returns it as a SteamLobbyBeacon. On activation it registers
 * a lobby-data callback and asks Steam for the lobby's data, then waits; the callback either fails
 * the task or builds the beacon and succeeds. Complete disposes the callback, and FinalizeState
 * maps any error to Failure.
 */
using System.IO;

using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;

using UnityEngine;

using Steamworks;
using Systems.Online.Steam;


namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class GetLobbyDetailsTask : MatchMakingTask<ILobbyBeacon>
    {
		private CSteamID mLobbyID;
		private Callback<LobbyDataUpdate_t> mLobbyUpdateHandler;
		
		public GetLobbyDetailsTask(SteamRunner runner, CSteamID lobbyID) : base(runner)
		{
			mLobbyID = lobbyID;
		}
		
		protected override void OnSteamStateChanged(SteamTask<ILobbyBeacon> task, SteamTask.eSteamState oldState, SteamTask.eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
				break;
				case eSteamState.Activate:
					// This callback receives data updates for every lobby, not only the requested
					// one.
					mLobbyUpdateHandler = Callback<LobbyDataUpdate_t>.Create(LobbyDataUpdate);
					SteamMatchmaking.RequestLobbyData(mLobbyID);
                    SteamState = eSteamState.PendingResult;
				break;
				case eSteamState.Complete:
					mLobbyUpdateHandler.Dispose();
				break;
                case eSteamState.FinalizeState:
                    if (mTaskError != null)
                    {
                        Status = RequestStatus.Failure;
                    }
                    else
                    {
                        Status = RequestStatus.Success;
                    }
                break;
                
			}
		}

		private void LobbyDataUpdate(LobbyDataUpdate_t pCallback)
		{
			// Updates for other lobbies are ignored and the task keeps waiting.
			if (pCallback.m_ulSteamIDLobby == mLobbyID.m_SteamID)
			{
				// A cleared success flag means the lobby does not exist (any more).
				if (pCallback.m_bSuccess == 0)
				{
					OnMatchMakingError(EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist);
					return;
				}

				SteamLobbyBeacon details = new SteamLobbyBeacon(mLobbyID.m_SteamID);
				// Details are read only after Steam has reported this lobby's data as loaded.
				details.LoadDetails();
				
				Result = details;
                SteamState = eSteamState.ResultSuccess;
			}
		}
    }
}
