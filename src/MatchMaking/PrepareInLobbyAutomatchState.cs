/*
 * Runs the party phase before search, in which members gather in the automatch lobby and ready up.
 * OnEnter applies queued joins and leaves, clears the chosen game mode and the migration target,
 * sets the lobby to accepting players and builds team info from shared lobby data. OnTick rebuilds
 * that team info once, after shared data reports every player ready. When team member info is
 * ready, it announces the automatch start and hands over to PlayersTransitioningAutomatchState
 * with NotSet as the previous state.
 */
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.StateMachine;
using Carbon.Network;
using Game.Common.Legacy;
using Carbon.Attributes;
using Carbon.Online.MatchMaking;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class PrepareInLobbyAutomatchState : AutomatchStateBase
	{
		private long mTimeOfLastJoin;
		/// <summary>
		/// Returned by SetTeamInfoFromSharedData and passed to NotifyAutomatchStart.
		/// </summary>
		private string mGameModeSearchID = string.Empty;
		IEnumerable<KeyValuePair<Suid, int>> mLocalPlayerMMRStats;
		/// <summary>
		/// Becomes true after the all-ready rebuild; it limits the rebuild to one pass and gates
		/// the transition out.
		/// </summary>
		private bool mIsInitializeTeamInfo;

		public PrepareInLobbyAutomatchState(SteamAutomatchLobby automatchLobby, IEnumerable<KeyValuePair<Suid, int>> localPlayerMMRStats) : base(automatchLobby)
		{
			mLocalPlayerMMRStats = localPlayerMMRStats;
			mIsInitializeTeamInfo = false;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			mTimeOfLastJoin = HighPrecisionSplitTime.Now;

			AutomatchStateData data = CommonData;

			foreach (KeyValuePair<ulong, bool> change in data.PendingPlayerTransitions)
			{
				if (change.Value)
					ProcessJoiningPlayer(change.Key);
				else
					AutomatchLobby.RemovePlayer(change.Key);
			}

			data.PendingPlayerTransitions.Clear();

			// A null mode makes PlayersTransitioningAutomatchState derive the team size from the
			// playlist again.
			data.SatisfiedGameMode = null;
			AutomatchLobby.JoinState = LobbyJoinableState.AcceptingPlayers;
			// Nil means there is no migration target, which WaitingForSearchCompleteAutomatchState
			// checks before migrating.
			AutomatchLobby.MigrationLobbyId = CSteamID.Nil.m_SteamID;

			UpdateLobbyInfoFromShareData();
		}

		private void ProcessJoiningPlayer(ulong memberNo)
		{
			// Replayed joins are placed on any team, and shared data is told about the player.
			AutomatchLobby.AssignPlayerToTeam(memberNo, -1);
			(AutomatchLobby.SharedLobbyData as ISharedAutomatchData).OnLocalPlayerJoin(new NetworkPlayerID(memberNo));			
		}

		protected override void OnTick()
		{
			base.OnTick();

			if (!mIsInitializeTeamInfo && AutomatchLobby.SharedLobbyData != null && (AutomatchLobby.SharedLobbyData as ISharedAutomatchData).IsAllPlayerReady())
			{
				UpdateLobbyInfoFromShareData();
				mIsInitializeTeamInfo = true;
			}

			if (mIsInitializeTeamInfo && AutomatchLobby.IsTeamMemberInfoReady())
			{
				AutomatchLobby.NotifyAutomatchStart(mGameModeSearchID, AutomatchLobby.MatchType);
				TransitionTo(new PlayersTransitioningAutomatchState(AutomatchLobby, AutomatchState.NotSet));
			}
		}

		protected override void OnExit()
		{
			base.OnExit();

			if (AutomatchLobby != null)
			{
				// The lobby is reopened on exit, because OnEnter set it to accepting players only.
				AutomatchLobby.JoinState = LobbyJoinableState.Open;
			}
		}

		public override AutomatchState AutomatchState
		{
			get { return  AutomatchState.PrepareInLobby; }
		}

		protected override void OnLobbyMemberJoinedHandler(ulong lobbyId, ulong memberNo)
		{
			// Live joins in this lobby are forced onto the local team, and events for other
			// lobbies are ignored.
			if (lobbyId == AutomatchLobby.SteamId.m_SteamID)
			{
				AutomatchLobby.AssignPlayerToTeam(memberNo, AutomatchLobby.LocalTeamID);
			}
		}

		protected override void OnLobbyMemberLeftHandler(ulong lobbyId, ulong memberNo)
		{
			// A leave clears the local ready flag, so the all-ready check must pass again, and
			// then removes the member.
			if (lobbyId == AutomatchLobby.SteamId.m_SteamID)
			{
				(AutomatchLobby.SharedLobbyData as ISharedAutomatchData).SetLocalPlayerReady(false);
				AutomatchLobby.RemovePlayer(memberNo);
			}
		}

		protected override void OnLobbyHostMigratedHandler(ulong lobbId, ulong newHostId)
		{
			base.OnLobbyHostMigratedHandler(lobbId, newHostId);

			// After migration, a client that is no longer host moves to the allies prepare flow.
			if (!AutomatchLobby.IsHost)
				TransitionTo(new AlliesPrepareState(AutomatchLobby, AutomatchLobby.LocalPlayerMMRStats));
		}

		private void UpdateLobbyInfoFromShareData()
		{
			AutomatchStateData data = CommonData;
			mGameModeSearchID = AutomatchLobby.SetTeamInfoFromSharedData(data.GameModeSearchAttributes, mLocalPlayerMMRStats);
		}
	}
}
