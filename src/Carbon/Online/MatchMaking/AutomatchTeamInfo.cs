using System.Collections.Generic;

using Carbon.Simulation.Data;

namespace Carbon.Online.MatchMaking
{
    /// <summary>
    /// A player of an automatch team: rating (-1 while unknown), playlist bitmask and roster.
    /// Published as JSON inside the team info.
    /// </summary>
    public struct AutomatchLobbyMember
    {
        public string ID { get; set; }
        public int MMR { get; set; }
        public string Playlist { get; set; }
        public PlayerLoadoutRoster playerLoadoutRoster;

        public AutomatchLobbyMember(string id)
        {
            ID = id;
            MMR = -1;
            Playlist = string.Empty;
            playerLoadoutRoster = PlayerLoadoutRoster.kEmptyRoster;
        }
    }

    /// <summary>
    /// One team of an automatch lobby: its members by player id and their average rating.
    /// Published as JSON in lobby data.
    /// </summary>
    public struct AutomatchTeamInfo
    {
        public int TeamID { get; set; }
        public int MMR { get; set; }
        public Dictionary<string, AutomatchLobbyMember> Members { get; set; }

        public int PlayerCount
        {
            get { return Members.Count; }
        }

        public AutomatchTeamInfo(int teamID)
        {
            TeamID = teamID;
            MMR = 0;
            Members = new Dictionary<string, AutomatchLobbyMember>();
        }
    }
}
