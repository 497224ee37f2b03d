using System.Collections.Generic;

using Carbon.Attributes;
using Carbon.Network;

namespace Carbon.Online.MatchMaking
{
    /// <summary>
    /// A lobby as advertised to searching players: its settings and public data.
    /// </summary>
    public interface ILobbyBeacon
    {
        string Id { get; }
        string Name { get; }
        int Build { get; }
        string Playlist { get; }
        LobbyJoinableState JoinState { get; }
        AutomatchState AutomatchState { get; }
        int SlotsActive { get; }
        int SlotsMaximum { get; }
        MatchType MatchType { get; }
        string RankingStat { get; }
        IEnumerable<KeyValuePair<string, string>> KeyValues { get; }
        Suid SelectedMapID { get; }
        NetworkPlayerID HostPlayerID { get; }
        string HostPlayerName { get; }
        bool IsHost { get; }
    }

    /// <summary>
    /// The lobby a party gathers in to search for a match together.
    /// </summary>
    public interface IAutomatchLobby : ILobbyBeacon
    {
        AutomatchTeamInfo[] TeamInfo { get; }
        int LocalTeamID { get; }

        /// <summary>
        /// The party's shared data (an ISharedAutomatchData): search mode, loadouts, ready flags.
        /// </summary>
        object SharedLobbyData { get; }

        void Leave();
    }

    /// <summary>
    /// A member of a joined lobby.
    /// </summary>
    public interface ILobbyMember
    {
        string Id { get; }
        string DisplayName { get; }
        int TeamID { get; }
        IEnumerable<KeyValuePair<string, string>> MetaData { get; }

        /// <summary>
        /// Takes over the member's roster and team from the automatch lobby.
        /// </summary>
        void SetAutomatchInfo(AutomatchLobbyMember automatchLobbyMember, int teamID);
    }

    /// <summary>
    /// A lobby the local player has joined.
    /// </summary>
    public interface ILobbySession
    {
        string Id { get; }
        string Name { get; }
        string HostPlayerName { get; }
        IEnumerable<ILobbyMember> Members { get; }
    }
}
