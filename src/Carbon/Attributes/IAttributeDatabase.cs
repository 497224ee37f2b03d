using System.Collections.Generic;

namespace Carbon.Attributes
{
    /// <summary>
    /// The game data records, handed in by the game.
    /// </summary>
    public interface IAttributeDatabase
    {
        /// <summary>
        /// Every record of type T; with includeDerivedTypes, records of types derived from T too.
        /// </summary>
        IEnumerable<T> GetAll<T>(bool includeDerivedTypes);
    }
}
