/*
 * Waits for allies to join for the random period set by WaitingForTeamBaseState before searching
 * again. On entry it checks whether the local playlist now satisfies the game mode already chosen.
 */
using System;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
	sealed class WaitingForAlliesAutomatchState : WaitingForTeamBaseState
	{
		private static readonly Random sRandom = new Random(DateTime.UtcNow.Second);

		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.WaitingForAllies; }
		}

		internal WaitingForAlliesAutomatchState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			// Determine if tried out with opposite game mode (ALLY , OPPONENT switching)
			uint localPlaylist;
			GameModeSearchAttribute localMode = SatisfiedGameMode(out localPlaylist);

			AutomatchStateData data = CommonData;

			// If the local playlist satisfies the stored mode, the playlist is rewritten and
			// opponent search starts at once; otherwise the local result, which may be null, is
			// stored.
			if (data.SatisfiedGameMode != null && localMode != null && localMode.ID == data.SatisfiedGameMode.ID)
			{
				AutomatchLobby.Playlist = string.Format("{0}", localPlaylist);
				TransitionTo(new SearchingForOpponentsState(AutomatchLobby));
			}
			else
			{
				data.SatisfiedGameMode = localMode;
			}
		}

		protected override void TransitionToSearchState()
		{
			TransitionTo(new SearchingForAlliesState(AutomatchLobby));
		}
	}
}
