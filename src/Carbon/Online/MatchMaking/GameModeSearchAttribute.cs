using Carbon.Attributes;
using Carbon.Simulation.Data;

namespace Carbon.Online.MatchMaking
{
    /// <summary>
    /// Game data for a mode players can search for: team size and count, and ranking rules.
    /// </summary>
    public class GameModeSearchAttribute
    {
        public Suid ID { get; set; }
        public string GameModeSearchID { get; set; }
        public int TeamSize { get; set; }
        public int TeamCount { get; set; }
        public MatchMakingRankingInfoAttribute RankingInfo { get; set; }
        public GameModeDefinitionAttribute GameModeDefinition { get; set; }
    }

    /// <summary>
    /// Game data for ranking a mode: the rating statistic and the search-widening rules.
    /// </summary>
    public class MatchMakingRankingInfoAttribute
    {
        public MatchMakingRulesAttributes ExpansionRules { get; set; }
        public AttributeRef RankingStat { get; set; }
    }

    /// <summary>
    /// A reference to another game data record by id.
    /// </summary>
    public class AttributeRef
    {
        public Suid ReferenceID { get; set; }
    }

    /// <summary>
    /// Game data for how a ranked search widens over time.
    /// </summary>
    public class MatchMakingRulesAttributes
    {
        public MatchmakingStageAttributes[] RankedMatchmakingStages { get; set; }
        public int MinMMR { get; set; }
        public int SingleOneWaitSearchTimeSec { get; set; }
    }

    /// <summary>
    /// One stage of a ranked search: the accepted rating window and how long the stage lasts.
    /// </summary>
    public class MatchmakingStageAttributes
    {
        public float MMRRangePercentBelow { get; set; }
        public int MinRangeBelow { get; set; }
        public float MMRRangePercentAbove { get; set; }
        public int MinRangeAbove { get; set; }
        public float TimeInStage { get; set; }
    }
}
