/*
 * Declares the statistics service and the two delegates its events use: one carries the player's
 * statistics, the other a leaderboard page. Leaderboard ids are built from a region plus either a
 * team format or a faction, and GetPlayerMatchRegion gives that region.
 */
using System.Collections.Generic;

namespace Carbon.Online.Statistics
{
    /// <summary>
    /// Raised with the player's statistics after they were retrieved or stored.
    /// </summary>
    public delegate void OnPlayerStatisticsUpdated(IEnumerable<IStatistic> statistics);

    /// <summary>
    /// Raised when a leaderboard page arrives.
    /// </summary>
    public delegate void OnPlayerLeaderboardReceived(IPlayerLeaderboard leaderboard);

    /// <summary>
    /// Player statistics, leaderboards and achievements.
    /// </summary>
    public interface IStatisticsService
    {
        event OnPlayerStatisticsUpdated OnPlayerStatisticsUpdated;
        event OnPlayerLeaderboardReceived OnPlayerLeaderboardReceived;

        IRequest<EmptyResponse> UpdatePlayerLeaderboard(string leaderboardId, int score, int[] details);
        /// <summary>
        /// Pages from startPosition, while GetPlayerLeaderboardAround takes a user id instead; both
        /// can be limited to friends.
        /// </summary>
        IRequest<IPlayerLeaderboard> GetPlayerLeaderboard(string leaderboardId, int startPosition, int entryCount, bool friendsOnly);
        IRequest<IPlayerLeaderboard> GetPlayerLeaderboardAround(string userId, string leaderboardId, int entryCount, bool friendsOnly);
        IRequest<IPlayerStatistics> RetrievePlayerStats();
        IRequest<EmptyResponse> UpdatePlayerStats(IEnumerable<IStatistic> statUpdates);
        /// <summary>
        /// The overloads pair the region with either the team format or the faction;
        /// RankMatchRegion values index region names, so reordering that enum changes the ids.
        /// </summary>
        string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchType matchType);
        string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchFaction matchFaction);
        RankMatchRegion GetPlayerMatchRegion();
        IRequest<EmptyResponse> SetAchievement(string achievementID);
        void ActivateGameOverlayToUser(string strPage, string userId);
        int[] GetPlayerLeaderboardDetails(IPlayerLeaderboard playerleaderboard);
        uint GetServerTime();
    }
}
