using Carbon.Online.MatchMaking;

using Game.Common.Services;

namespace Game.Common
{
    /// <summary>
    /// The game's lobby state that matchmaking shares: the automatch party lobby.
    /// </summary>
    public interface ILobbyService
    {
        IAutomatchLobby AutomatchPrepareLobby { get; set; }
    }

    /// <summary>
    /// The game's feature services, handed in by the game.
    /// </summary>
    public interface IFeatureServiceFacade
    {
        ILobbyService LobbyService { get; }
        IPlayerService PlayerService { get; }
    }
}
