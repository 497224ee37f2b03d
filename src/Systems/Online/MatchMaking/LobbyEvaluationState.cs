namespace Systems.Online.MatchMaking
{
    /// <summary>
    /// What a lobby search looks for: allies to complete the local team, or opponents for a full
    /// local team.
    /// </summary>
    public enum LobbyEvaluationState
    {
        Ally,
        Opponent,
    }

    /// <summary>
    /// How a candidate lobby ranks against the best one so far.
    /// </summary>
    public enum LobbyCompareResult
    {
        Worse,
        Equal,
        Better,
    }
}
