using System.Collections.Generic;

namespace Carbon.Online.Statistics
{
    /// <summary>
    /// How a statistic's value is stored.
    /// </summary>
    public enum StatisticValueType
    {
        Int
    }

    /// <summary>
    /// Who may write a statistic: the game itself (App) or only the platform's servers (Global).
    /// </summary>
    public enum StatisticUsageType
    {
        App,
        Global
    }

    /// <summary>
    /// A named player statistic.
    /// </summary>
    public interface IStatistic
    {
        string Id { get; }
        StatisticValueType ValueType { get; }
    }

    /// <summary>
    /// A statistic holding an integer.
    /// </summary>
    public interface IIntegerStatistic : IStatistic
    {
        StatisticUsageType Usage { get; }
        int Value { get; }
    }

    /// <summary>
    /// A player's statistics.
    /// </summary>
    public interface IPlayerStatistics
    {
        IEnumerable<IStatistic> Statistics { get; }
    }
}
