/*
 * Serves as the base for the matchmaking tasks. It keeps the SteamRunner each subclass enqueues
 * itself on and routes every SteamState change to the subclass's OnSteamStateChanged. It also
 * turns a failed lobby-entry response into a SteamError and the ResultError state.
 */
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal abstract class MatchMakingTask<TGameResp> : SteamTask<TGameResp>
    {
        public enum eMatchMakingErrors
        {
            Invalid = 0,
            CreateLobbyFailed,
            JoinLobbyFailed
        };

        protected SteamRunner mRunner;

        protected abstract void OnSteamStateChanged(SteamTask<TGameResp> task, eSteamState oldState, eSteamState newState);

        public MatchMakingTask(SteamRunner runner) : base(null)
        {
            mRunner = runner;
            mSteamStateHandler = OnSteamStateChanged;
        }

        public void OnMatchMakingError(EChatRoomEnterResponse errorCode)
        {
            // A zero response code records no error and leaves the state unchanged.
            if( errorCode == 0 )
            {
                return;
            }

            // The error keeps the numeric response code, and its message names the code.
            mTaskError = new SteamError()
            {
                ErrorCode = (int)errorCode,
                Message = string.Format("Matchmaking Error: {0}", errorCode, this.ToString())
            };

            // Moving to ResultError is what lets the subclass's FinalizeState case see mTaskError
            // and mark the task Failed.
            SteamState = eSteamState.ResultError;
        }
    }
}
