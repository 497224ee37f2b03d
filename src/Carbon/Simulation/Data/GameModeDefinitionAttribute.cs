namespace Carbon.Simulation.Data
{
    /// <summary>
    /// Game data describing a game mode.
    /// </summary>
    public class GameModeDefinitionAttribute
    {
        public string GameModeID { get; set; }
    }
}
