/*
 * Parks this member in the automatch lobby until the search is settled elsewhere. A
 * LobbyGameCreated broadcast for this lobby records the game lobby, and after mEvaluatingTime the
 * state moves to match found, or migrates when the lobby reports MigrationFail with a target.
 * OnEnter registers the Steam callback and migration-fail events, and OnExit disposes them. Each
 * tick also returns to the prepare lobby if the host cancelled, and a party not invited by a
 * friend can give up after the single wait time.
 */
using System;
using Carbon.Core;
using Carbon.Core.StateMachine;
using Carbon.Network;
using Carbon.Online.MatchMaking;
using Game.Common.Legacy;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class WaitingForSearchCompleteAutomatchState : AutomatchStateBase
	{
		private System.TimeSpan mEvaluatingLeaveTime;

		/// <summary>
		/// A Callback receives every LobbyGameCreated broadcast, so OnGameLobbyCreated filters by
		/// lobby ID.
		/// </summary>
		Callback<LobbyGameCreated_t> mGameLobbyCreated;
		/// <summary>
		/// Stays Nil until the broadcast for this lobby arrives.
		/// </summary>
		CSteamID mGameLobbyID;

		private bool mIsFriendInvited;

		internal WaitingForSearchCompleteAutomatchState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
			mGameLobbyID = CSteamID.Nil;
		}

		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.WaitingForSearchComplete; }
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			mGameLobbyCreated = Callback<LobbyGameCreated_t>.Create(OnGameLobbyCreated);

			RegisterMigratingFailEvents();

			AutomatchStateData data = CommonData;

			mIsFriendInvited = data.IsFriendInvited;

			mEvaluatingLeaveTime = TimeSpan.FromSeconds(data.SingleOneWaitSearchTimeSec);
		}
		protected override void OnExit()
		{
			base.OnExit();

			mGameLobbyCreated.Dispose();

			UnRegisterMigratingFailEvents();
		}

		protected override void OnTick()
		{
			base.OnTick();

			// Decisions wait until mEvaluatingTime has passed, even if the game lobby is already
			// known.
			if (RunTime >= mEvaluatingTime)
			{
				if (mGameLobbyID != CSteamID.Nil)
				{
					TransitionTo(new MatchFoundAutomatchState(AutomatchLobby));
				}
				else if(AutomatchLobby.AutomatchState == AutomatchState.MigrationFail && AutomatchLobby.MigrationLobbyId != CSteamID.Nil.m_SteamID)
				{
					TransitionTo(new MigratingAutomatchState(AutomatchLobby, new CSteamID(AutomatchLobby.MigrationLobbyId)));
				}
			}

			// Parties invited by a friend never take the single wait timeout.
			if (!mIsFriendInvited && RunTime >= mEvaluatingLeaveTime)
				OnSingleOneWaitTimeOut();

            CheckHostTeamCancel();
		}

		private void OnGameLobbyCreated(LobbyGameCreated_t pCallback)
		{
			if (pCallback.m_ulSteamIDLobby == AutomatchLobby.SteamId.m_SteamID)
			{
				mGameLobbyID = new CSteamID(pCallback.m_ulSteamIDLobby);
			}
		}

        /// <summary>
        /// Acts only when the lobby reports PrepareInLobby. If the prepare lobby is this same
        /// lobby, it only polls IsAllPlayerReady and stays. Otherwise it leaves, rebuilds team info
        /// in the prepare lobby, and hosts a roster transition there or waits there as a member.
        /// </summary>
        private void CheckHostTeamCancel()
        {
            if(AutomatchLobby.AutomatchState == AutomatchState.PrepareInLobby)
            {
                AutomatchStateData data = CommonData;

                SteamAutomatchLobby stayInTeamLobby = data.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby;

                if (stayInTeamLobby.Id.Equals(AutomatchLobby.Id))
                {
                    stayInTeamLobby.SteamSharedData.IsAllPlayerReady();
                    return;
                }

                LeaveAutomatchLobby();
                stayInTeamLobby.SetTeamInfoFromSharedData(data.GameModeSearchAttributes, stayInTeamLobby.LocalPlayerMMRStats);
                
                if (stayInTeamLobby.IsHost)
                {
                    TransitionTo(new PlayersTransitioningAutomatchState(stayInTeamLobby, AutomatchState));
                }
                else
                {
                    TransitionTo(new WaitingForSearchCompleteAutomatchState(stayInTeamLobby));
                }
            }
        }

		/// <summary>
		/// Acts only when the prepare lobby differs from this lobby and this client hosts it. It
		/// then switches AutomatchLobby before the transition, so the next state runs on the
		/// prepare lobby.
		/// </summary>
		private void OnSingleOneWaitTimeOut()
		{
			SteamAutomatchLobby automatchRestartLobby = CommonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby;
			// if the automatch lobby was renegotiated, return to the main prepare state
			if (!automatchRestartLobby.Id.Equals(AutomatchLobby.Id) && automatchRestartLobby.IsHost)
			{
				LeaveAutomatchLobby();
				automatchRestartLobby.AutomatchState = AutomatchState.NotSet;
				AutomatchLobby = automatchRestartLobby;
				TransitionTo(new PlayersTransitioningAutomatchState(AutomatchLobby, AutomatchState));
			}
		}
	}
}
