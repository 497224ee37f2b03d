namespace Carbon.Online.Statistics
{
    /// <summary>
    /// Ranked-match region; the values index the region names of the leaderboard ids, in this
    /// order.
    /// </summary>
    public enum RankMatchRegion
    {
        America,
        Europe,
        Asia,
        China,
        Africa,
        Oceania
    }

    /// <summary>
    /// Ranked-match team format (1v1, 2v2, 3v3).
    /// </summary>
    public enum RankMatchType
    {
        OneVsOne,
        TwoVsTwo,
        ThreeVsThree
    }

    /// <summary>
    /// Ranked-match faction.
    /// </summary>
    public enum RankMatchFaction
    {
        GlobalRisk,
        BlackList,
        NewHorizon
    }
}
