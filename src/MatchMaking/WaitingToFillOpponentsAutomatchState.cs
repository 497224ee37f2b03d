/*
 * Waits for opponents to fill the other teams. On entry it opens the lobby to any joiner, and it
 * defines no tick or transition of its own.
 */
using Carbon.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class WaitingToFillOpponentsAutomatchState : AutomatchStateBase
	{
		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.WaitingToFillOpponents; }
		}

		internal WaitingToFillOpponentsAutomatchState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			// Let all users join
			AutomatchLobby.JoinState = LobbyJoinableState.Open;
		}
	}
}
