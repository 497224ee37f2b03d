/*
 * Runs the match-found step of automatch. The host of the automatch lobby creates an invisible
 * game lobby and publishes its ID on the automatch lobby, and every other member reads that ID and
 * joins it. OnEnter starts one of two asynchronous Steam calls, whose results arrive in
 * OnLobbyCreated or OnLobbyJoin; each sets mGameLobby and fires the shared OnMatchFound event with
 * the local team ID. OnTick does nothing until mGameLobby is set. After that the host waits until
 * every team member is in the game lobby with a team, and a joiner waits for the game lobby to
 * report Cancel; either way the state leaves the automatch lobby and resets to NotSet.
 */
using System;
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.StateMachine;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Game.Common.Legacy;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class MatchFoundAutomatchState : AutomatchStateBase
	{
		/// <summary>
		/// Shared generator for the map pick, seeded from the current UTC second, so the seed is
		/// between 0 and 59.
		/// </summary>
		private static readonly Random sRandom = new Random(DateTime.UtcNow.Second);

		private SteamGameLobby mGameLobby;
		private CallResult<LobbyCreated_t> mLobbyCreatedHandler;
		private CallResult<LobbyEnter_t> mLobbyEnterHandler;
		private CSteamID mGameLobbyID;
		/// <summary>
		/// Compared with RunTime in OnTick; it is set to kMatchFoundTimeOutSeconds (30 s) on each
		/// entry.
		/// </summary>
		private TimeSpan mMatchFoundWaitingTime;
		private const int kMatchFoundTimeOutSeconds = 30;

		internal MatchFoundAutomatchState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}


		protected override void OnEnter()
		{
			base.OnEnter();

			// Search slots become three per team, so two teams give 6.
			AutomatchLobby.SetMaxSearchSlots(AutomatchLobby.TeamCount * 3);

			mGameLobby = null;
			mMatchFoundWaitingTime = TimeSpan.FromSeconds(kMatchFoundTimeOutSeconds);

			if (AutomatchLobby.IsHost)
			{
				// The host closes the automatch lobby before creating the game lobby, which is
				// sized to the automatch lobby's maximum slots.
				AutomatchLobby.JoinState = LobbyJoinableState.Close;
				mLobbyCreatedHandler = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);

				var apiCall = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, AutomatchLobby.SlotsMaximum);

				// The CallResult is kept in a field so it stays alive until Steam delivers the
				// result to OnLobbyCreated.
				mLobbyCreatedHandler.Set(apiCall);
			}
			else
			{
				uint gameserverIP;
				ushort gameserverPort;

				// This succeeds only after the host has published the game lobby ID; otherwise no
				// join starts and mGameLobby stays null.
				if (SteamMatchmaking.GetLobbyGameServer(AutomatchLobby.SteamId, out gameserverIP, out gameserverPort, out mGameLobbyID))
				{
					mLobbyEnterHandler = CallResult<LobbyEnter_t>.Create(OnLobbyJoin);

					var apiCall = SteamMatchmaking.JoinLobby(mGameLobbyID);

					mLobbyEnterHandler.Set(apiCall);
				}
			}
		}

		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.MatchFound; }
		}

		protected override void OnTick()
		{
			base.OnTick();

			// mGameLobby is null until OnLobbyCreated or OnLobbyJoin succeeds, so until then ticks
			// only run the base logic.
			if (mGameLobby != null)
			{
				bool bCanTransition = false;

				if (RunTime >= mMatchFoundWaitingTime)
				{
					OnMatchmakingError();
				}

				if (mGameLobby.IsHost)
				{
					// The host moves on only once AreMembersValid passes, that is, once every team
					// member has reached the game lobby with a team.
					if (AreMembersValid())
					{
						mGameLobby.JoinState = LobbyJoinableState.Close;
						mLobbyCreatedHandler.Dispose();
						bCanTransition = true;
					}
				}
                else if (mGameLobby.AutomatchState == AutomatchState.Cancel)
				{
					mLobbyEnterHandler.Dispose();
					bCanTransition = true;
				}

				if (bCanTransition)
				{
					LeaveAutomatchLobby();

					TransitionTo(new NotSetAutomatchState());
				}
			}
		}

		/// <summary>
		/// Team member keys are Steam IDs written as decimal strings. The first key that does not
		/// parse, is missing from the game lobby, or has TeamID -1 makes the result false. Empty
		/// teams give true.
		/// </summary>
		private bool AreMembersValid()
		{
			// make sure all the members in the game lobby and in the defined teams
			foreach(AutomatchTeamInfo teamInfo in AutomatchLobby.TeamInfo)
			{
				foreach(KeyValuePair<string,AutomatchLobbyMember> member in teamInfo.Members)
				{
					var memberId = CSteamID.Nil.m_SteamID;
					ILobbyMember memberInLobby = null;
					if(ulong.TryParse(member.Key, out memberId))
					{
						if(mGameLobby.TryGetMember(memberId, out memberInLobby))
						{
							if(memberInLobby.TeamID != -1)
							{
								// member is good
								continue;
							}
							else
							{
								return false;
							}
						}
						else
						{
							return false;
						}
					}
					else
					{
						return false;
					}
				}
			}
			return true;
		}

		private Suid GetLevelForSelectedGameMode()
		{
			AutomatchStateData data = CommonData;

			// The game mode chosen earlier indexes its list of map IDs. Next(Length) gives an
			// index from 0 to Length-1, so 3 maps give 0, 1 or 2.
			Suid[] mapSuids = data.GameModeSearchAttributes[data.SatisfiedGameMode];
			int randomIndex = MatchFoundAutomatchState.sRandom.Next(mapSuids.Length);

			return mapSuids[randomIndex];
		}

		private void OnLobbyCreated(LobbyCreated_t pCallback, bool IOFailure)
		{
			// An IO failure or a non-OK result reports an error and leaves mGameLobby null, so
			// OnTick keeps waiting.
			if (IOFailure)
			{
				OnMatchmakingError();
				return;
			}

			if (pCallback.m_eResult != EResult.k_EResultOK)
			{
				OnMatchmakingError();
				return;
			}

			AutomatchStateData data = CommonData;

			mGameLobby = new SteamGameLobby(pCallback.m_ulSteamIDLobby);
			// Only the host copies the automatch lobby's settings onto the new game lobby, then
			// opens it and sets the map and playlist.
			mGameLobby.InitializeFromBeacon(AutomatchLobby);

			int localTeamId;
			AutomatchLobby.TryGetPlayerTeamID(SteamUser.GetSteamID().m_SteamID, out localTeamId);

			mGameLobby.JoinState = LobbyJoinableState.Open;
			mGameLobby.SetMapID(GetLevelForSelectedGameMode());
            mGameLobby.Playlist = data.SatisfiedGameMode.GameModeSearchID;

            // Listeners hear about the match before the game lobby ID is published for the other
            // members.
            data.OnMatchFound.Invoke(mGameLobby, localTeamId);

			// Indicate we have a game lobby
			SteamMatchmaking.SetLobbyGameServer(AutomatchLobby.SteamId, 0, 0, mGameLobby.SteamId);
		}

		private void OnLobbyJoin(LobbyEnter_t pCallback, bool IOFailure)
		{
			if (IOFailure)
			{
				OnMatchmakingError();
				return;
			}

			// A refused entry, such as a full or missing lobby, is an error like a failed creation.
			if ((EChatRoomEnterResponse)pCallback.m_EChatRoomEnterResponse != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
			{
				OnMatchmakingError();
				return;
			}

			// A joiner wraps the lobby it entered as it is, because the host already configured
			// it.
			mGameLobby = new SteamGameLobby(pCallback.m_ulSteamIDLobby);
			AutomatchStateData data = CommonData;
			int localTeamId;
			AutomatchLobby.TryGetPlayerTeamID(SteamUser.GetSteamID().m_SteamID, out localTeamId);

			data.OnMatchFound.Invoke(mGameLobby, localTeamId);
		}
	}
}
