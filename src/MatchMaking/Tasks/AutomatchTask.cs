using System;
using System.Collections;
using System.Collections.Generic;

using Carbon.Attributes;
using Carbon.Core.StateMachine;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Game.Common;
using Game.Online;
using Systems.Online.Steam.MatchMaking;
using Systems.Online.Steam.Network;
using Systems.Online.Steam.Profile;

using UnityEngine;

using Steamworks;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
	internal partial class AutomatchTask : MatchMakingTask<ILobbySession>
	{
		/// <summary>
		/// Overrides the base task timeout for the whole matchmaking search.
		/// </summary>
		private const float kAutomatchTaskTimeout = 3000.0f;

		private IFeatureServiceFacade mFeatureServiceFacade;
		
		private ILobbyBeacon mAutoMatchConfig;
		
		private AutomatchStateMachine mAutomatchStateMachine;
		
		private SteamNetworkService mNetworkService;

		private SteamProfileService mProfileService;

		private Action<AutomatchState, SteamAutomatchLobby> mOnAutomatchStateChanged;

		private AutomatchStateData mAutomatchData;
		
		private Action<SteamGameLobby> mOnLobbyJoined;

		private IEnumerable<KeyValuePair<Suid, int>> mLocalPlayerMMRStats;

		private IDictionary<GameModeSearchAttribute,Suid[]> mGameModeSearchAttributes;
		
		private uint mPlaylistBitmask;
		private int mTeamCount;
		private int mMaxTeamSizeForPlaylist;
		private int mPlayerMMR;
		
		////////////////////////////////////////////////////////////////////////////////

		// Callbacks
		private CallResult<LobbyCreated_t> mLobbyCreatedHandler;
		
		private IAttributeDatabase mAttributeDatabase;

		public AutomatchTask(INetworkService netService, SteamRunner runner, SteamProfileService profileService, ILobbyBeacon automatchConfig, Action<SteamGameLobby> lobbyJoined, Action<AutomatchState, SteamAutomatchLobby> onAutomatchStateChanged, IDictionary<GameModeSearchAttribute,Suid[]> gameModeSearchAttributes, IEnumerable<KeyValuePair<Suid, int>> localPlayerMMRStats, IAttributeDatabase attributeDatabase, IFeatureServiceFacade featureServiceFacade) : base(runner)
		{
			mAttributeDatabase = attributeDatabase;
			mTaskTimeout = kAutomatchTaskTimeout;
			
			mFeatureServiceFacade = featureServiceFacade;
			mOnAutomatchStateChanged = onAutomatchStateChanged;
			mAutoMatchConfig = automatchConfig;
			mOnLobbyJoined = lobbyJoined;
			mNetworkService = netService as SteamNetworkService;
			mProfileService = profileService;
			mLocalPlayerMMRStats = localPlayerMMRStats;
			
			// Cache some data from automatch config
			MatchMakingRulesAttributes rankedRulesExpansionRules = null;
			// Playlist is a comma-separated list of game mode search IDs.
			string[] playlistStrings = mAutoMatchConfig.Playlist.Split(',');
            
			mPlaylistBitmask = 0;	///< 32bits bitmask recording what game modes are in the playlist for current search
			mTeamCount = 0;			///< Number of teams each match in the playlist will have
			mMaxTeamSizeForPlaylist = 0; ///< Max team size for team rosters that are in the playlist
			mPlayerMMR = -1;
			
			mGameModeSearchAttributes = gameModeSearchAttributes;

			int playlistCount = 0; 

			foreach(GameModeSearchAttribute gmsAttribute in gameModeSearchAttributes.Keys)
			{
				// Build Bitmask with playlist gamemode row numbers
				foreach(string playlistString in playlistStrings)
				{
					if(gmsAttribute.GameModeSearchID.Equals(playlistString))
					{
						// The bit index is the attribute's position among all dictionary keys, not
						// among matched entries, e.g. third key matched sets 0x4. Only 32
						// positions fit the mask.
						mPlaylistBitmask |= (uint)(0x1 << playlistCount);
						// Team count comes from the last matched mode, so modes in one playlist
						// are expected to share it.
						mTeamCount = gmsAttribute.TeamCount;
						if (gmsAttribute.TeamSize > mMaxTeamSizeForPlaylist)
						{
							mMaxTeamSizeForPlaylist = gmsAttribute.TeamSize;
						}

						// Every mode's rules set how long a player waits in another lobby.
						rankedRulesExpansionRules = gmsAttribute.RankingInfo?.ExpansionRules;
						if (mAutoMatchConfig.MatchType == MatchType.Ranked)
						{
							MatchMakingRankingInfoAttribute rankingInfo = gmsAttribute.RankingInfo;
							rankedRulesExpansionRules = rankingInfo.ExpansionRules;
							// For ranked, MMR and expansion rules also come from the last matched
							// mode; -1 means no stat was found.
							mPlayerMMR = GetMMRForGameMode(rankingInfo.RankingStat.ReferenceID, localPlayerMMRStats);
						}

						break;
					}
				}
				playlistCount++;
			}

			mAutomatchData = new AutomatchStateData(InternalMatchFound, InternalMatchmakingError, mPlaylistBitmask, mPlayerMMR, gameModeSearchAttributes, rankedRulesExpansionRules, mNetworkService.NetworkMessageFactory, featureServiceFacade );
										
			mAutomatchStateMachine = null;			
		}

		private int GetMMRForGameMode(Suid gameModeID, IEnumerable<KeyValuePair<Suid, int>> playerMMRStats)
		{
			foreach ( KeyValuePair<Suid, int> mmrStat in playerMMRStats )
			{
				if( gameModeID == mmrStat.Key )
				{
					return mmrStat.Value;
				}
			}

			return -1;
		}
		
		protected override void OnSteamStateChanged(SteamTask<ILobbySession> task, eSteamState oldState,	eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
				break;
				case eSteamState.Activate:
					RegisterCallbacks();
					// The search lobby is invisible so it is not listed in public searches.
					SteamAPICall_t call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, mAutoMatchConfig.SlotsMaximum);
					mLobbyCreatedHandler.Set(call);
					SteamState = eSteamState.PendingResult;
				break;
				case eSteamState.PendingResult:
					// Allow cancel mid-matchmake
					if(mAutomatchStateMachine != null && (mTaskError == SteamError.CancelledErr))
					{
						SteamState = eSteamState.ResultError;
					}
				break;
				case eSteamState.Complete:
					ShutdownAutomatchStateMachine(); // All calls come through with valid result so there is no potential leak here
				break;
				case eSteamState.ResultTimeout:
					// Timeout tells listeners matching stopped without going through
					// FinalizeState's error path.
					CleanupAfterError();
				break;
				case eSteamState.FinalizeState:
					if (mTaskError != null)
					{
						CleanupAfterError();
						Status = RequestStatus.Failure;
					}
					else
					{
						Status = RequestStatus.Success;
					}
				break;	
			}
		}

		// On Lobby Matched: Shutdown state machine but keep lobby callbacks for joining to provide an interface for the lobby through start-session (and avoid further matchmaking input from Steam)
		// On Cancel: Shutdown entire state machine if instance still exists (state change may inevitably shutdown the instance, nulling it out)
		// All lobby callbacks (and subscriptions) should stay alive AFTER successful return: The client needs access to state changes (Steam API) and a reference to the containing delegate (GameLobby) after
		// returning a successfull result (though when the lobby is stored in a delegate, we don't expect that reference to be used anymore because the cached lobby object is persisted in MatchmakingServiceCloud
		private void ShutdownAutomatchStateMachine()
		{
			if(mAutomatchStateMachine != null)
			{
				UnregisterCallbacks();
				mAutomatchStateMachine.OnPostStateTransition -= OnStateTransition;
				mAutomatchStateMachine.Shutdown();
				mFeatureServiceFacade.LobbyService.AutomatchPrepareLobby.Leave();
				mFeatureServiceFacade.LobbyService.AutomatchPrepareLobby = null;
				mAutomatchStateMachine = null;
			}
		}
		
		// Cleanup after steam or connection error returned before result
		private void CleanupAfterError()
		{
			mOnAutomatchStateChanged(AutomatchState.NotSearching, null);
		}

		private void InternalMatchFound(SteamGameLobby foundLobby, int localTeamID)
		{
			// Initialize lobby instance, network service, etc, and complete callback
			foundLobby.Initialize(mRunner, mNetworkService, mProfileService, localTeamID);
			// Must follow Initialize so the local member entry exists for SetAutomatchInfo.
			foundLobby.InitializeFromAutomatch(mGameModeSearchAttributes, mAutomatchStateMachine.CurrentAutomatchState.AutomatchLobby);

			mTaskResult = foundLobby;

			// Return result to delegate
			mOnLobbyJoined(foundLobby);
		}
		
		private void InternalMatchmakingError()
		{
			mTaskError = SteamError.FeatureUnvailableErr;
			SteamState = eSteamState.ResultError;
		}
		
		public override bool Tick()
		{
			// When the base reports the task finished, the state machine is not ticked again.
			if(base.Tick())
			{
				return true;
			}
			
			if(mAutomatchStateMachine != null)
			{
				mAutomatchStateMachine.Tick();
			}
			
			return false;
		}

		private void RegisterCallbacks()
		{
			mLobbyCreatedHandler = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
		}

		private void UnregisterCallbacks()
		{
			mLobbyCreatedHandler.Dispose();
		}

		// Turns the new lobby into the party's prepare lobby with the local player as host on a
		// team, then starts the state machine in PrepareInLobby.
		private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
		{
			// Until the state machine exists, a cancel is only seen here; a lobby created meanwhile
			// is left.
			if (mTaskError == SteamError.CancelledErr)
			{
				if (!ioFailure && result.m_eResult == EResult.k_EResultOK)
				{
					SteamMatchmaking.LeaveLobby(new CSteamID(result.m_ulSteamIDLobby));
				}
				SteamState = eSteamState.ResultError;
				return;
			}
			else if (ioFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			if (result.m_eResult != EResult.k_EResultOK)
			{
				OnError(result.m_eResult);
				return;
			}

			// The playlist, MMR and rules of the lobby are set again from the search mode when
			// PrepareInLobby enters.
			SteamAutomatchLobby lobby = new SteamAutomatchLobby(result.m_ulSteamIDLobby);
			lobby.Initialize(mNetworkService, mNetworkService.NetworkMessageFactory, mAutoMatchConfig, mPlaylistBitmask, mPlayerMMR, mLocalPlayerMMRStats);
			lobby.InitializeSharedData(mFeatureServiceFacade);
			// The team size must be set before the host is assigned, or no team has room.
			lobby.SetTeamCount(mTeamCount);
			lobby.MaxTeamSize = mMaxTeamSizeForPlaylist;
			lobby.SteamSharedData.OnLocalPlayerJoin(lobby.LocalPlayerID);
			lobby.AssignPlayerToTeam(lobby.LocalPlayerID.ID);
			mFeatureServiceFacade.LobbyService.AutomatchPrepareLobby = lobby;

			mAutomatchStateMachine = new AutomatchStateMachine(mAutomatchData);
			mAutomatchStateMachine.OnPostStateTransition += OnStateTransition;
			mAutomatchStateMachine.StartFSM(new PrepareInLobbyAutomatchState(lobby, mLocalPlayerMMRStats));
		}

		private void OnStateTransition(IState<AutomatchStateData> from, IState<AutomatchStateData> to)
		{
			AutomatchStateBase fromState = from as AutomatchStateBase;
			AutomatchStateBase toState = to as AutomatchStateBase;
			
			// Don't repeat Automatch state machine: We've joined, advertised, and have a lobby to keep us in matchmaking persisted
			// NOTE: I am leaving this here as a reminder: we have a Starting state->Searching state so that clients could re-enter the GUI's waiting-for-match screen,
			//       if there were a failure downstream. THIS IS IMPORTANT WHEN WE TIME OUT LOCAL MATCH STEAM STATES AFTER SUCCESSFUL MATCH!
			
			if(mTaskResult != null && fromState.AutomatchState == AutomatchState.Starting_Game && toState.AutomatchState == AutomatchState.NotSearching)
			{
				SteamState = eSteamState.ResultSuccess;
			}
			
			mOnAutomatchStateChanged(toState.AutomatchState, toState.AutomatchLobby);
		}
	}
}
