/*
 * Searches for opponent lobbies with SearchingForLobbiesBaseState in its Opponent evaluation mode,
 * and goes to WaitingForOpponentsAutomatchState when the base state moves to waiting.
 */
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;
using Systems.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
	sealed class SearchingForOpponentsState : SearchingForLobbiesBaseState
	{
		protected override LobbyEvaluationState EvaluationState { get { return LobbyEvaluationState.Opponent; } }
		public override AutomatchState AutomatchState
		{
			get { return AutomatchState.SearchingForOpponents; }
		}

		internal SearchingForOpponentsState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			var data = CommonData;

			// Team size is the override when positive, else the chosen game mode's size, so a mode
			// must already be set. Slots cover every team, so size 3 with two teams gives 6.
			AutomatchLobby.MaxTeamSize = sMaxAutomatchTeamSizeOverride.Value > 0 ? sMaxAutomatchTeamSizeOverride.Value : data.SatisfiedGameMode.TeamSize;

			AutomatchLobby.SetMaxSearchSlots(AutomatchLobby.MaxTeamSize * AutomatchLobby.TeamCount);
		}

		protected override void TransitiontoWaitState()
		{
			TransitionTo(new WaitingForOpponentsAutomatchState(AutomatchLobby));
		}
	}
}
