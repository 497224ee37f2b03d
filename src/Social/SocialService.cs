/*
 * Exposes the social calls as request tasks, building a new task on the runner held by the base
 * proxy for each call.
 */
using System.Collections.Generic;
using Carbon.Online;
using Carbon.Online.Profile;
using Carbon.Online.Social;
using Systems.Online.Steam.Social.Tasks;

namespace Systems.Online.Steam.Social
{
	class SocialService : ServiceProxy, ISocialService
	{
		public SocialService(SteamRunner runner) : base(runner, "social") { }

		public IRequest<EmptyResponse> AddFriend(string friendId)
		{
			// Adding and removing a friend use the same task type and differ only in its last
			// argument, which is false here and true in RemoveFriend.
			return new FriendActionTask(Runner, friendId, false);
		}

		public IRequest<IEnumerable<IPlayerProfile>> GetFriendList()
		{
			return new FriendListTask(Runner);
		}

		public IRequest<EmptyResponse> RemoveFriend(string friendId)
		{
			return new FriendActionTask(Runner, friendId, true);
		}
	}
}
