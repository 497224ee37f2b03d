using System.Collections.Generic;

using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online.MatchMaking;

namespace Tests
{
    /// <summary>
    /// The lobby settings a game hands to CreateLobby, AdvertiseLobby and UpdateLobby, or the id
    /// of a lobby to join.
    /// </summary>
    public sealed class Beacon : ILobbyBeacon
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Build { get; set; } = 7;
        public string Playlist { get; set; } = "duel";
        public LobbyJoinableState JoinState { get; set; }
        public AutomatchState AutomatchState { get; set; }
        public int SlotsActive { get; set; }
        public int SlotsMaximum { get; set; } = 4;
        public MatchType MatchType { get; set; }
        public string RankingStat { get; set; }
        public IEnumerable<KeyValuePair<string, string>> KeyValues { get; set; }
        public Suid SelectedMapID { get; set; }
        public NetworkPlayerID HostPlayerID { get; set; }
        public string HostPlayerName { get; set; }
        public bool IsHost { get; set; }
    }
}
