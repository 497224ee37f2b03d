using Carbon.Core.Collections;
using Carbon.Network;

namespace Game.Common.Legacy
{
    /// <summary>
    /// A game lobby: countdown, level loading and session start.
    /// </summary>
    public interface ILobby
    {
        void StartCountdown();
        void FinishCountdown();
        void CancelCountdown();
        void StartLevelLoading();
        void FinishLevelLoading();
        void StartSession(ISession session, Collection<NetworkPlayerID> gameIds);
    }

    /// <summary>
    /// Lobby data shared by the members: player loadouts.
    /// </summary>
    public interface ISharedLobbyData
    {
        void ResetPlayerLoadout(NetworkPlayerID playerID);
    }

    /// <summary>
    /// Data shared by the members of an automatch lobby: who is ready.
    /// </summary>
    public interface ISharedAutomatchData
    {
        /// <summary>
        /// The GameModeSearchID the party searches; only the host sets it, before it is ready.
        /// </summary>
        string SearchMode { get; set; }
        bool IsAllPlayerReady();
        void SetLocalPlayerReady(bool isReady);
        void OnLocalPlayerJoin(NetworkPlayerID playerID);
    }
}
