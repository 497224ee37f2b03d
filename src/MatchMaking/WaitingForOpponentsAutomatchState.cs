/*
 * Keeps the lobby open for opponents to join for the random period set by WaitingForTeamBaseState,
 * then returns to SearchingForOpponentsState.
 */
using System;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class WaitingForOpponentsAutomatchState : WaitingForTeamBaseState
	{
		private static readonly Random sRandom = new Random(DateTime.UtcNow.Second);

		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.WaitingForOpponents; }
		}

		internal WaitingForOpponentsAutomatchState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();
		}

		protected override void TransitionToSearchState()
		{
			// Each timeout restarts the opponent search with a new state instance.
			TransitionTo(new SearchingForOpponentsState(AutomatchLobby));
		}
	}
}
