/*
 * Applies roster changes to the automatch lobby, then routes to the next search step once the
 * roster has been quiet for mEvaluatingTime. OnEnter replays the queued PendingPlayerTransitions,
 * where true means join and false means leave, and empties the queue. On the host, each later join
 * or leave restarts the quiet timer. Where a joiner is placed depends on the state that led here.
 * When the timer expires and all players are initialised, OnTick picks match found, opponent
 * search, a fill wait or an ally search from how full the teams are.
 */
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class PlayersTransitioningAutomatchState : AutomatchStateBase
	{
		/// <summary>
		/// Timestamp of the last roster change; OnTick measures the quiet window from it.
		/// </summary>
		private long mTimeOfLastJoin;
		private uint mPlaylistBitmask;
		AutomatchState mPreviousState;

		internal PlayersTransitioningAutomatchState(SteamAutomatchLobby automatchLobby , AutomatchState previousState) : base(automatchLobby)
		{
			mPreviousState = previousState;
		}

		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.Transition; }
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			mTimeOfLastJoin = HighPrecisionSplitTime.Now;
			// If Playlist is not a valid unsigned number, TryParse leaves the bitmask at 0.
			uint.TryParse(AutomatchLobby.Playlist, out mPlaylistBitmask);

			AutomatchStateData data = CommonData;

			foreach (KeyValuePair<ulong, bool> change in data.PendingPlayerTransitions)
			{
				if (change.Value)
					ProcessJoiningPlayer(change.Key);
				else
					AutomatchLobby.RemovePlayer(change.Key);
			}
			// The queue is cleared so that a later state cannot replay the same changes.
			data.PendingPlayerTransitions.Clear();
		}

		protected override void OnTick()
		{
			base.OnTick();

			if (AutomatchLobby == null) return;

			if (HighPrecisionSplitTime.CalculateDelta(mTimeOfLastJoin, HighPrecisionSplitTime.Now) >= mEvaluatingTime)
			{
				if (AutomatchLobby.AllPlayersIntialized)
				{
					int roomAvailableTeam;

					// Until a game mode is chosen, the team size is the override when it is
					// positive; otherwise it is the largest team size among the playlist's modes.
					if (CommonData.SatisfiedGameMode == null)
					{
						int overrideTeamSize = sMaxAutomatchTeamSizeOverride.Value > 0 ? sMaxAutomatchTeamSizeOverride.Value : GetMaxTeamSizeForPlaylist();
						AutomatchLobby.MaxTeamSize = overrideTeamSize;
						AutomatchLobby.SetMaxSearchSlots(overrideTeamSize);
					}

					// Check to see if entire game team is full
					if (AutomatchLobby.AllTeamsFull())
					{
						if (CommonData.SatisfiedGameMode == null)
						{
							uint outputPlaylist;
							CommonData.SatisfiedGameMode = SatisfiedGameMode(out outputPlaylist);
						}

						// Every team is full, so a mode is chosen if needed and the match
						// proceeds.
						TransitionTo(new MatchFoundAutomatchState(AutomatchLobby));
					}
					else if (AutomatchLobby.IsTeamFull(AutomatchLobby.LocalTeamID) && !AutomatchLobby.TeamNeedFilling(out roomAvailableTeam))
					{
						// The local team is full and no team has room, so a mode is chosen, its
						// playlist is written back as a decimal string, and opponent search
						// begins.
						uint outputPlaylist;
						CommonData.SatisfiedGameMode = SatisfiedGameMode(out outputPlaylist);
						AutomatchLobby.Playlist = string.Format("{0}", outputPlaylist);

						TransitionTo(new SearchingForOpponentsState(AutomatchLobby));
					}
					else if (AutomatchLobby.TeamNeedFilling(out roomAvailableTeam))
					{
						// The room is on the local team, so the state waits for allies; if the
						// room is on another team, it waits for opponents.
						if (roomAvailableTeam == AutomatchLobby.LocalTeamID)
							TransitionTo(new WaitingToFillAlliesAutomatchState(AutomatchLobby));
						else
							TransitionTo(new WaitingToFillOpponentsAutomatchState(AutomatchLobby));
					}
					else
						TransitionTo(new SearchingForAlliesState(AutomatchLobby));
				}
			}
		}

		protected override void OnLobbyMemberJoinedHandler(ulong lobbyId, ulong memberNo)
		{
			// Only the host changes the roster; these events are ignored on other members.
			if (AutomatchLobby.IsHost)
			{
				mTimeOfLastJoin = HighPrecisionSplitTime.Now;
				ProcessJoiningPlayer(memberNo);
			}
		}

		protected override void OnLobbyMemberLeftHandler(ulong lobbyId, ulong memberNo)
		{
			if (AutomatchLobby.IsHost)
			{
				mTimeOfLastJoin = HighPrecisionSplitTime.Now;
				AutomatchLobby.RemovePlayer(memberNo);
			}
		}

		/// <summary>
		/// Team -1 lets AssignPlayerToTeam pick a team. After NotSet the member is placed freely.
		/// After an ally state the member is forced onto the local team and kicked if placed
		/// elsewhere. After an opponent state the member is kicked when no team has room. After any
		/// other previous state nothing is done.
		/// </summary>
		private void ProcessJoiningPlayer(ulong memberNo)
		{
			// HOST STATE TRANSITION
			if (mPreviousState == AutomatchState.NotSet) // HOST JOIN
			{
				AutomatchLobby.AssignPlayerToTeam(memberNo, -1);
			}
			// ALLY STATE TRANSITION
			else if (mPreviousState == AutomatchState.WaitingForAllies || mPreviousState == AutomatchState.WaitingToFillAllies || mPreviousState == AutomatchState.PrepareInLobby) // ALLY JOIN
			{
				// you shouldn't be joining the wrong team
				int assignedTeam = AutomatchLobby.AssignPlayerToTeam(memberNo, AutomatchLobby.LocalTeamID);

				if (assignedTeam != AutomatchLobby.LocalTeamID)
				{
					// if you're in the wrong team, kick the dude
					AutomatchLobby.KickPlayer(memberNo);
				}
			}
			// OPPONENT STATE TRANSITION
			else if (mPreviousState == AutomatchState.WaitingForOpponents || mPreviousState == AutomatchState.WaitingToFillOpponents) // OPPONENT JOIN
			{
				int assignedTeam = AutomatchLobby.AssignPlayerToTeam(memberNo, -1);

				if (assignedTeam == -1)
				{
					// the team is full, kick the dude
					AutomatchLobby.KickPlayer(memberNo);
				}
			}
		}

		/// <summary>
		/// Bit i of the lobby's PlaylistBitmask selects the i-th mode key, and the largest TeamSize
		/// among the selected modes is returned; 0 is returned if none is selected. For example,
		/// bitmask 5 selects keys 0 and 2, and sizes 2, 4 and 3 give 3.
		/// </summary>
		private int GetMaxTeamSizeForPlaylist()
		{
			int playlistIndex = 0;
			int maxTeamsize = 0;

			foreach (GameModeSearchAttribute gms in CommonData.GameModeSearchAttributes.Keys)
			{
				if (((1 << playlistIndex) & AutomatchLobby.PlaylistBitmask) != 0)
				{
					if (gms.TeamSize > maxTeamsize)
					{
						maxTeamsize = gms.TeamSize;
					}
				}

				playlistIndex++;
			}

			return maxTeamsize;
		}
	}
}
