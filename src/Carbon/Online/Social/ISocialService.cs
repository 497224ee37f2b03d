/*
 * Declares the local player's friend operations; add and remove give EmptyResponse requests, and
 * the list comes as player profiles.
 */
using System.Collections.Generic;

using Carbon.Online.Profile;

namespace Carbon.Online.Social
{
    /// <summary>
    /// The local player's friends.
    /// </summary>
    public interface ISocialService
    {
        IRequest<EmptyResponse> AddFriend(string friendId);
        IRequest<IEnumerable<IPlayerProfile>> GetFriendList();
        IRequest<EmptyResponse> RemoveFriend(string friendId);
    }
}
