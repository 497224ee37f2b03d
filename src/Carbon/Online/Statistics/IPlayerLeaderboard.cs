using System.Collections.Generic;

using Carbon.Online.Profile;

namespace Carbon.Online.Statistics
{
    /// <summary>
    /// Which entries a leaderboard holds: everyone, the entries around the player, or friends.
    /// </summary>
    public enum LeaderboardType
    {
        Global,
        Local,
        Friends
    }

    /// <summary>
    /// One player's line on a leaderboard.
    /// </summary>
    public interface IPlayerEntry
    {
        IPlayerProfile Player { get; }
        int Rank { get; }
        IStatistic Stat { get; }
    }

    /// <summary>
    /// A page of a leaderboard.
    /// </summary>
    public interface IPlayerLeaderboard
    {
        string Id { get; }
        LeaderboardType DataType { get; }
        int Offset { get; }
        IEnumerable<IPlayerEntry> Players { get; }
    }
}
