namespace Carbon.Online.MatchMaking
{
    /// <summary>
    /// Step of the automatch search, stored in lobby data as an int. Names that the callers use
    /// for the same step are aliases of one value.
    /// </summary>
    public enum AutomatchState
    {
        NotSet,
        PrepareInLobby,
        AlliesPrepare,
        Transition,
        SearchingForAllies,
        SearchingForOpponents,
        WaitingForAllies,
        WaitingForOpponents,
        WaitingToFillAllies,
        WaitingToFillOpponents,
        MigratingState,
        WaitingForSearchComplete,
        MatchFound,
        Canceling,
        Automatched,
        Game_Lobby_Created,

        None = NotSet,
        Idle = NotSet,
        NotSearching = NotSet,
        PrepareLobby = PrepareInLobby,
        MigratingToLobby = MigratingState,
        MigrationFail = MigratingState,
        WaitHostAutomatchComplete = WaitingForSearchComplete,
        Starting_Game = MatchFound,
        AllInLobby = MatchFound,
        SearchComplete = MatchFound,
        // The game lobby carries MatchFound from the automatch lobby; members end on it.
        Cancel = MatchFound
    }

    /// <summary>
    /// Whether a lobby takes new players, stored in lobby data as an int. Close and JoinClosed
    /// are aliases of Closed.
    /// </summary>
    public enum LobbyJoinableState
    {
        Open,
        AcceptingPlayers,
        WaitingForPlayers,
        CloseInProgress,
        Closed,

        Close = Closed,
        JoinClosed = Closed
    }

    /// <summary>
    /// Kind of match a lobby is for, stored in lobby data as an int.
    /// </summary>
    public enum MatchType
    {
        Casual,
        Ranked
    }
}
