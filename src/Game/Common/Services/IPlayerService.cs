using System.Collections.Generic;

using Carbon.Attributes;

namespace Game.Common.Services
{
    /// <summary>
    /// The local player's matchmaking ratings per game mode and chosen avatar.
    /// </summary>
    public interface IPlayerService
    {
        IEnumerable<KeyValuePair<Suid, int>> MMRValues { get; }
        int AvatarIndex { get; }
    }
}
