using Carbon.Online.MatchMaking;

namespace Systems.Online.MatchMaking
{
    /// <summary>
    /// A candidate automatch lobby under evaluation: whether the local team may migrate into it,
    /// the MMRs to match, and how it ranks against other candidates. A null lobby means "none yet".
    /// </summary>
    public class LobbyEvaluationInfo
    {
        /// <summary>
        /// Outcome of IsLobbyValid; every value but Success rejects the lobby.
        /// </summary>
        public enum EvaluationResult
        {
            Success,
            NoLobby,
            WrongState,
            PlaylistMismatch,
            NoRoom,
        }

        public IAutomatchLobby Lobby { get; }

        /// <summary>
        /// Players placed on the lobby's teams.
        /// </summary>
        public int PlayerCount
        {
            get
            {
                int count = 0;
                if (Lobby != null && Lobby.TeamInfo != null)
                {
                    foreach (AutomatchTeamInfo team in Lobby.TeamInfo)
                    {
                        count += team.PlayerCount;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Distance between the lobby's MMR and the local team's; until set, the lobby ranks as
        /// the farthest.
        /// </summary>
        public int MinMMRDiff { get; set; } = int.MaxValue;

        public LobbyEvaluationInfo(IAutomatchLobby lobby)
        {
            Lobby = lobby;
        }

        /// <summary>
        /// A lobby is valid when its host is waiting for the kind of players that the local team
        /// is (allies: WaitingForAllies/WaitingToFillAllies; opponents: WaitingForOpponents/
        /// WaitingToFillOpponents), its playlist shares a game mode with playlistBitmask, and the
        /// team that would take the local team (the host's team for allies, another team for
        /// opponents) has room for all of it within maxSlots players.
        /// </summary>
        public static EvaluationResult IsLobbyValid(LobbyEvaluationInfo info, LobbyEvaluationState state, uint playlistBitmask, IAutomatchLobby localLobby, int maxSlots)
        {
            IAutomatchLobby lobby = info.Lobby;
            if (lobby == null || lobby.TeamInfo == null || localLobby.TeamInfo == null || localLobby.LocalTeamID < 0)
            {
                return EvaluationResult.NoLobby;
            }

            bool waitingForLocalTeam = state == LobbyEvaluationState.Ally
                ? lobby.AutomatchState == AutomatchState.WaitingForAllies || lobby.AutomatchState == AutomatchState.WaitingToFillAllies
                : lobby.AutomatchState == AutomatchState.WaitingForOpponents || lobby.AutomatchState == AutomatchState.WaitingToFillOpponents;
            if (!waitingForLocalTeam)
            {
                return EvaluationResult.WrongState;
            }

            uint lobbyPlaylist;
            if (!uint.TryParse(lobby.Playlist, out lobbyPlaylist) || (lobbyPlaylist & playlistBitmask) == 0)
            {
                return EvaluationResult.PlaylistMismatch;
            }

            int localPlayers = localLobby.TeamInfo[localLobby.LocalTeamID].PlayerCount;
            int hostTeam = HostTeamIndex(lobby);
            for (int index = 0; index < lobby.TeamInfo.Length; index++)
            {
                bool takesLocalTeam = state == LobbyEvaluationState.Ally ? index == hostTeam : index != hostTeam;
                if (takesLocalTeam && lobby.TeamInfo[index].PlayerCount + localPlayers <= maxSlots)
                {
                    return EvaluationResult.Success;
                }
            }

            return EvaluationResult.NoRoom;
        }

        /// <summary>
        /// hostMMR is the MMR of the lobby host's team, clientMMR that of the local team. False
        /// when either is unknown (-1) or the lobby has no teams.
        /// </summary>
        public static bool GetMMRRatings(LobbyEvaluationInfo info, LobbyEvaluationState state, AutomatchTeamInfo localTeam, ref int hostMMR, ref int clientMMR)
        {
            if (info.Lobby == null || info.Lobby.TeamInfo == null)
            {
                return false;
            }

            int hostTeam = HostTeamIndex(info.Lobby);
            if (hostTeam < 0 || info.Lobby.TeamInfo[hostTeam].MMR < 0 || localTeam.MMR < 0)
            {
                return false;
            }

            hostMMR = info.Lobby.TeamInfo[hostTeam].MMR;
            clientMMR = localTeam.MMR;
            return true;
        }

        /// <summary>
        /// The closer MMR is better; at equal distance, the lobby with more players.
        /// </summary>
        public static LobbyCompareResult CompareRanked(LobbyEvaluationInfo candidate, LobbyEvaluationInfo best, LobbyEvaluationState state, uint playlistBitmask)
        {
            if (candidate.MinMMRDiff != best.MinMMRDiff)
            {
                return candidate.MinMMRDiff < best.MinMMRDiff ? LobbyCompareResult.Better : LobbyCompareResult.Worse;
            }

            return CompareUnranked(candidate, best, state, playlistBitmask);
        }

        /// <summary>
        /// The lobby with more players is better: it is closer to a full match.
        /// </summary>
        public static LobbyCompareResult CompareUnranked(LobbyEvaluationInfo candidate, LobbyEvaluationInfo best, LobbyEvaluationState state, uint playlistBitmask)
        {
            int difference = candidate.PlayerCount - best.PlayerCount;
            return difference > 0 ? LobbyCompareResult.Better : difference < 0 ? LobbyCompareResult.Worse : LobbyCompareResult.Equal;
        }

        /// <summary>
        /// Index of the team holding the lobby's host. Steam tells the owner only to members, so
        /// when the host is on no team the fullest team stands for it (a lobby waiting for allies
        /// or opponents has only its host's team filled). -1 when the lobby has no teams.
        /// </summary>
        private static int HostTeamIndex(IAutomatchLobby lobby)
        {
            string hostID = lobby.HostPlayerID.ID.ToString();
            int fullest = -1;
            for (int index = 0; index < lobby.TeamInfo.Length; index++)
            {
                AutomatchTeamInfo team = lobby.TeamInfo[index];
                if (team.Members != null && team.Members.ContainsKey(hostID))
                {
                    return index;
                }

                if (fullest < 0 || team.PlayerCount > lobby.TeamInfo[fullest].PlayerCount)
                {
                    fullest = index;
                }
            }

            return fullest;
        }
    }
}
