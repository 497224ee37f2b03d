/*
 * Declares two matchmaking interfaces: one for a player who automatches, searches, joins and
 * leaves lobbies and handles invites, and one for a lobby host who creates, updates and advertises
 * lobbies and manages their players. Asynchronous operations return an IRequest, which
 * RequestExtensions.IsComplete treats as finished once its Status is Success, Failed or Cancelled.
 * The events report automatch state changes, friend invites and changes to the host's lobby data.
 */
using System.Collections.Generic;

using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online.Profile;

namespace Carbon.Online.MatchMaking
{
    /// <summary>
    /// Matchmaking as a player: automatch, lobby search, joining, leaving and invites.
    /// </summary>
    public interface IMatchMakingClientService
    {
        /// <summary>
        /// Several AutomatchState names alias one value (Idle, None and NotSearching are all
        /// NotSet), so compare values, not names.
        /// </summary>
        AutomatchState LocalAutomatchState { get; }
        IAutomatchLobby AutomatchLobby { get; }

        /// <summary>
        /// Handlers get both the previous and the new state, so they can react to a transition.
        /// </summary>
        event AutmatchStateMachineUpdateHandler OnAutmatchStateMachineUpdated;
        event ReceiveFriendInviteHandler OnReceiveFriendInvited;
        event OnLobbyDataChanged OnHostLobbyDataChanged;

        IRequest<ILobbySession> Automatch(ILobbyBeacon automatchConfig, IEnumerable<KeyValuePair<Suid, int>> localMMRStats);
        IRequest<ILobbySession> JoinAutomatch(ulong lobbyID, IEnumerable<KeyValuePair<Suid, int>> localMMRStats);
        IRequest<ILobbySession> FindLobby(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters);
        /// <summary>
        /// pagedOffset and pagedSize pick one page of the matching lobbies.
        /// </summary>
        IRequest<IEnumerable<ILobbyBeacon>> ListLobbies(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters, int pagedOffset, int pagedSize);
        IRequest<ILobbySession> JoinLobby(ILobbyBeacon lobby);
        IRequest<EmptyResponse> LeaveLobby(string lobbyId);
        IRequest<ILobbyBeacon> GetLobbyDetails(string steamLobbyID);
        IRequest<ILobbySession> InvitePlayer(string steamIDLobby);
        void SetInGameplay(bool inGameplay);
        bool IsInGamePlay();
        void RegisterInvitedEvent();
        void UnRegisterInvitedEvent();
        void NotifyReceiveFriendInvited();
    }

    /// <summary>
    /// Matchmaking as a lobby host: creating, updating and advertising lobbies and managing
    /// their players.
    /// </summary>
    public interface IMatchMakingHostService
    {
        /// <summary>
        /// Create, update and advertise each take a beacon that carries the lobby's settings and
        /// public data.
        /// </summary>
        IRequest<ILobbySession> CreateLobby(ILobbyBeacon beacon);
        IRequest<ILobbySession> UpdateLobby(string lobbyId, ILobbyBeacon sessionBeacon);
        IRequest<ILobbySession> AdvertiseLobby(string lobbyId, ILobbyBeacon sessionBeacon);
        IRequest<IPlayerProfile> AuthenticatePlayer(string lobbyId, string token);
        IRequest<EmptyResponse> RemovePlayer(string lobbyId, string playerId);
        IRequest<EmptyResponse> ChangeLobbyHost(string lobbyId, NetworkPlayerID newHostId, bool leaveLobby = false);
    }
}
