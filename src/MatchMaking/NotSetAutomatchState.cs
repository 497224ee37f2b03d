/*
 * Starts the machine with no lobby and moves to SearchingForAlliesState as soon as one is
 * supplied.
 */
using Carbon.Online.MatchMaking;

namespace Systems.Online.Steam.MatchMaking
{
    internal sealed class NotSetAutomatchState : AutomatchStateBase
    {
        public override AutomatchState AutomatchState => AutomatchState.NotSet;

        /// <summary>
        /// With a null lobby, the base OnEnter hooks no events.
        /// </summary>
        internal NotSetAutomatchState() : base(null)
        {
        }

        internal override void UpdateAutomatchLobby(SteamAutomatchLobby updatedLobby)
        {
            base.UpdateAutomatchLobby(updatedLobby);

            TransitionTo(new SearchingForAlliesState(updatedLobby));
        }
    }
}
