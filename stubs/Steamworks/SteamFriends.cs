// Stand-in for Steamworks' SteamFriends: personas, avatars, friends and the overlay of the
// calling thread's user.
namespace Steamworks
{
	/// <summary>
	/// Persona data, avatars and friends as the calling thread's user sees them, and overlay requests.
	/// </summary>
	public static class SteamFriends
	{
		public static string GetFriendPersonaName(CSteamID id)
		{
			var user = SteamStandIn.FindUser(id);
			return user == null ? "[unknown]" : user.Name;
		}

		public static int GetSmallFriendAvatar(CSteamID id)
		{
			return GetAvatar(id);
		}

		public static int GetLargeFriendAvatar(CSteamID id)
		{
			return GetAvatar(id);
		}

		/// <summary>
		/// True while the calling user's client has not cached the persona yet: it arrives in a
		/// later RunCallbacks with one PersonaStateChange_t, however often it was requested.
		/// </summary>
		public static bool RequestUserInformation(CSteamID id, bool requireNameOnly)
		{
			lock (SteamStandIn.Sync)
			{
				var viewer = SteamStandIn.FindUser(SteamStandIn.CurrentUser);
				if (SteamStandIn.FindUser(id) == null || viewer.CachedPersonas.Contains(id.m_SteamID))
					return false;

				SteamStandIn.AtNextRunCallbacks(viewer.Id, () =>
				{
					if (viewer.CachedPersonas.Add(id.m_SteamID))
						SteamStandIn.Post(viewer.Id, new PersonaStateChange_t { m_ulSteamID = id.m_SteamID });
				});
				return true;
			}
		}

		public static void ActivateGameOverlayToUser(string dialog, CSteamID id)
		{
			RecordOverlay(new SteamStandIn.Overlay { Page = dialog, Target = id });
		}

		public static void ActivateGameOverlayInviteDialog(CSteamID lobby)
		{
			RecordOverlay(new SteamStandIn.Overlay { Page = "invite", Target = lobby });
		}

		public static void ActivateGameOverlayToWebPage(string url, EActivateGameOverlayToWebPageMode mode)
		{
			RecordOverlay(new SteamStandIn.Overlay { Page = "url", Url = url });
		}

		public static int GetFriendCount(EFriendFlags flags)
		{
			return Listed(flags).Count;
		}

		public static CSteamID GetFriendByIndex(int index, EFriendFlags flags)
		{
			var friends = Listed(flags);
			return index >= 0 && index < friends.Count ? friends[index] : CSteamID.Nil;
		}

		/// <summary>The calling user's immediate friends and blocked users that the flags ask for, in that order.</summary>
		static System.Collections.Generic.List<CSteamID> Listed(EFriendFlags flags)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.FindUser(SteamStandIn.CurrentUser);
				var listed = new System.Collections.Generic.List<CSteamID>();
				if ((flags & EFriendFlags.k_EFriendFlagImmediate) != 0)
					listed.AddRange(user.Friends);
				if ((flags & EFriendFlags.k_EFriendFlagBlocked) != 0)
					listed.AddRange(user.Blocked);
				return listed;
			}
		}

		/// <summary>
		/// The image handle of a user's avatar; -1 while it is still loading for the calling user,
		/// who then gets AvatarImageLoaded_t. 0 for an unknown user.
		/// </summary>
		static int GetAvatar(CSteamID id)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.FindUser(id);
				if (user == null)
					return 0;

				var viewer = SteamStandIn.FindUser(SteamStandIn.CurrentUser);
				if (viewer.LoadedAvatars.Add(id.m_SteamID))
				{
					SteamStandIn.Post(viewer.Id, new AvatarImageLoaded_t
					{
						m_steamID = id, m_iImage = user.Image, m_iWide = user.AvatarWidth, m_iTall = user.AvatarHeight
					});
					return -1;
				}

				return user.Image;
			}
		}

		static void RecordOverlay(SteamStandIn.Overlay request)
		{
			lock (SteamStandIn.Sync)
				SteamStandIn.FindUser(SteamStandIn.CurrentUser).LastOverlay = request;
		}
	}
}
