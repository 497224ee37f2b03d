using Carbon.Attributes;

namespace Carbon.Online.Statistics
{
    /// <summary>
    /// Game data describing one statistic; OnlineStatName is its name on the platform.
    /// </summary>
    public class StatisticAttribute
    {
        public Suid ID { get; set; }
        public StatisticValueType ValueType { get; set; }
        public string OnlineStatName { get; set; }
    }

    /// <summary>
    /// Game data record that indexes the statistics; the game data holds exactly one.
    /// </summary>
    public class StatisticAttributesLookup
    {
    }
}
