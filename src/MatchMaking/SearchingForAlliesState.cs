/*
 * Searches for lobbies to join as allies, using SearchingForLobbiesBaseState in its Ally
 * evaluation mode. When the base state moves to waiting, this state goes to
 * WaitingForAlliesAutomatchState, which later comes back here.
 */
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;
using Systems.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
	internal sealed class SearchingForAlliesState : SearchingForLobbiesBaseState
	{
        protected override LobbyEvaluationState EvaluationState { get { return LobbyEvaluationState.Ally;} }

        public override AutomatchState AutomatchState
		{
			get { return AutomatchState.SearchingForAllies; }
		}

		internal SearchingForAlliesState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();
		}

		protected override void TransitiontoWaitState()
		{
            TransitionTo(new WaitingForAlliesAutomatchState(AutomatchLobby));
		}
	}
}
