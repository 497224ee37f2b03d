using System.Collections.Generic;

using Carbon.Attributes;

namespace Carbon.Core.Pipeline
{
    /// <summary>
    /// Describes one level (map).
    /// </summary>
    public interface ILevelMetadata
    {
        Suid ID { get; }
    }

    /// <summary>
    /// Lists the game's levels, handed in by the game.
    /// </summary>
    public interface ILevelMetadataService
    {
        /// <summary>
        /// The levels that can be played in the given game-mode search.
        /// </summary>
        IEnumerable<ILevelMetadata> ListLevelsByGameModeSearch(Suid gameModeSearchID);
    }
}
