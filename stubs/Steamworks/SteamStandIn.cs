// Stand-in for the Steam client and Steam's servers: the core of the one backend of the process
// (users, threads as players, callback queues). Services and lobbies add their parts in the
// other SteamStandIn.*.cs files.
namespace Steamworks
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using LitJson;

	/// <summary>
	/// The Steam stand-in's backend, shared by every player thread, and the calls that feed and drive it.
	/// </summary>
	public static partial class SteamStandIn
	{
		/// <summary>
		/// A user as Steam's servers and that user's Steam client know it.
		/// </summary>
		internal sealed class User
		{
			internal CSteamID Id;
			internal string Name;
			internal string Country;
			internal readonly List<CSteamID> Friends = new List<CSteamID>();
			internal readonly List<CSteamID> Blocked = new List<CSteamID>();
			internal bool LoggedOn = true;
			internal int AvatarWidth;
			internal int AvatarHeight;
			internal byte[] Avatar;
			internal int Image;
			// What this user's client has cached of other users: persona data and loaded avatars.
			internal readonly HashSet<ulong> CachedPersonas = new HashSet<ulong>();
			internal readonly HashSet<ulong> LoadedAvatars = new HashSet<ulong>();
			internal Overlay LastOverlay;
		}

		/// <summary>
		/// An overlay request: Page is the dialog ("friendadd", a page name, "invite" for the
		/// invite dialog, "url" for a web page), Target the user or lobby, Url the web page.
		/// </summary>
		public sealed class Overlay
		{
			public string Page;
			public CSteamID Target;
			public string Url;
		}

		const uint kDefaultAppId = 1072190;

		internal static readonly object Sync = new object();
		internal static uint AppId = kDefaultAppId;

		// Registered Callback<T> and armed CallResult<T> instances, in registration order.
		internal static readonly List<object> Registrations = new List<object>();

		static readonly List<User> mUsers = new List<User>();
		static readonly Dictionary<ulong, List<Action>> mQueues = new Dictionary<ulong, List<Action>>();
		static ulong mLastCall;
		static int mLastImage;

		[ThreadStatic] static CSteamID mThreadUser;
		[ThreadStatic] static CSteamID mThreadPick;

		/// <summary>The calling thread's logged-in user.</summary>
		internal static CSteamID CurrentUser
		{
			get { return mThreadUser; }
		}

		/// <summary>Every user; callers hold Sync while they enumerate.</summary>
		internal static IEnumerable<User> Users
		{
			get { return mUsers; }
		}

		internal static User FindUser(CSteamID id)
		{
			lock (Sync)
			{
				return mUsers.Find(u => u.Id == id);
			}
		}

		internal static SteamAPICall_t NewCall()
		{
			lock (Sync)
			{
				return new SteamAPICall_t(++mLastCall);
			}
		}

		internal static void Post<T>(CSteamID user, T data)
		{
			Enqueue(user, () => Callback<T>.Dispatch(user, data));
		}

		internal static void PostResult<T>(CSteamID user, SteamAPICall_t call, T data, bool ioFailure = false)
		{
			Enqueue(user, () => CallResult<T>.Dispatch(call, data, ioFailure));
		}

		static void Enqueue(CSteamID user, Action delivery)
		{
			lock (Sync)
			{
				List<Action> queue;
				if (!mQueues.TryGetValue(user.m_SteamID, out queue))
				{
					queue = new List<Action>();
					mQueues.Add(user.m_SteamID, queue);
				}

				queue.Add(delivery);
			}
		}

		/// <summary>
		/// Runs what was queued for the calling thread's user so far (SteamAPI.RunCallbacks).
		/// </summary>
		internal static void Deliver()
		{
			List<Action> queue;
			lock (Sync)
			{
				if (!mQueues.TryGetValue(CurrentUser.m_SteamID, out queue))
					return;

				mQueues.Remove(CurrentUser.m_SteamID);
			}

			foreach (var delivery in queue)
				delivery();
		}

		/// <summary>
		/// Runs one handler; an exception is logged so the other handlers still run.
		/// </summary>
		internal static void RunHandler(Action handler)
		{
			try
			{
				handler();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Steam stand-in: a callback handler threw: " + e);
			}
		}

		/// <summary>
		/// Logs the calling thread in (SteamAPI.Init): its picked user, else the first user.
		/// </summary>
		internal static bool LogIn()
		{
			lock (Sync)
			{
				if (mUsers.Count == 0)
				{
					var path = Environment.GetEnvironmentVariable("STEAM_STANDIN");
					if (!string.IsNullOrEmpty(path))
						Load(path);
				}

				var user = mThreadPick == CSteamID.Nil ? (mUsers.Count > 0 ? mUsers[0] : null) : FindUser(mThreadPick);
				if (user == null)
					return false;

				mThreadUser = user.Id;
				return true;
			}
		}

		/// <summary>
		/// Logs the calling thread out (SteamAPI.Shutdown); what was still queued for it is dropped.
		/// </summary>
		internal static void LogOut()
		{
			lock (Sync)
			{
				mQueues.Remove(mThreadUser.m_SteamID);
				mThreadUser = CSteamID.Nil;
			}
		}

		/// <summary>
		/// The user whose avatar has this image handle, or null for an unknown handle.
		/// </summary>
		internal static User FindImage(int image)
		{
			lock (Sync)
			{
				return mUsers.Find(u => u.Image == image);
			}
		}

		/// <summary>
		/// Adds a user (logged on, with a plain 4x4 avatar) and returns its Steam ID.
		/// </summary>
		public static CSteamID AddUser(ulong id, string name, string country = "US")
		{
			lock (Sync)
			{
				var user = new User { Id = new CSteamID(id), Name = name, Country = country, Image = ++mLastImage };
				user.CachedPersonas.Add(id);
				user.LoadedAvatars.Add(id);
				mUsers.Add(user);

				var rgba = new byte[4 * 4 * 4];
				for (var i = 0; i < rgba.Length; i += 4)
				{
					rgba[i] = (byte)id;
					rgba[i + 1] = (byte)(id >> 8);
					rgba[i + 2] = (byte)(id >> 16);
					rgba[i + 3] = 255;
				}

				SetAvatar(user.Id, 4, 4, rgba);
				return user.Id;
			}
		}

		/// <summary>
		/// Sets a user's avatar (RGBA, 4 bytes a pixel, rows top first).
		/// </summary>
		public static void SetAvatar(CSteamID user, int width, int height, byte[] rgba)
		{
			lock (Sync)
			{
				var found = FindUser(user);
				found.AvatarWidth = width;
				found.AvatarHeight = height;
				found.Avatar = rgba;
			}
		}

		/// <summary>
		/// Makes two users friends; each one's client then has the other's persona and avatar.
		/// </summary>
		public static void MakeFriends(CSteamID a, CSteamID b)
		{
			lock (Sync)
			{
				var userA = FindUser(a);
				var userB = FindUser(b);
				if (!userA.Friends.Contains(b))
					userA.Friends.Add(b);
				if (!userB.Friends.Contains(a))
					userB.Friends.Add(a);

				userA.CachedPersonas.Add(b.m_SteamID);
				userA.LoadedAvatars.Add(b.m_SteamID);
				userB.CachedPersonas.Add(a.m_SteamID);
				userB.LoadedAvatars.Add(a.m_SteamID);
			}
		}

		/// <summary>
		/// Makes a user block another, who is then on the user's friends list as blocked only.
		/// </summary>
		public static void Block(CSteamID user, CSteamID other)
		{
			lock (Sync)
				FindUser(user).Blocked.Add(other);
		}

		/// <summary>
		/// Picks the user that SteamAPI.Init logs the calling thread in as.
		/// </summary>
		public static void LogInAs(CSteamID user)
		{
			mThreadPick = user;
		}

		/// <summary>
		/// Connects or disconnects a user from Steam's servers; a disconnect posts SteamServersDisconnected_t.
		/// </summary>
		public static void SetLoggedOn(CSteamID user, bool on)
		{
			lock (Sync)
			{
				var found = FindUser(user);
				if (found.LoggedOn && !on)
					Post(user, new SteamServersDisconnected_t());

				found.LoggedOn = on;
			}
		}

		/// <summary>
		/// The last overlay request of a user, or null if there was none.
		/// </summary>
		public static Overlay LastOverlay(CSteamID user)
		{
			lock (Sync)
			{
				return FindUser(user).LastOverlay;
			}
		}

		/// <summary>
		/// Empties a user's client caches: other users' persona data is "not yet cached" and their
		/// avatars "still loading" again, the user's own included.
		/// </summary>
		public static void ForgetPersona(CSteamID viewer)
		{
			lock (Sync)
			{
				var found = FindUser(viewer);
				found.CachedPersonas.Clear();
				found.LoadedAvatars.Clear();
			}
		}

		/// <summary>
		/// Adds the starting content of a JSON file: appId, users (id, name, country, friends,
		/// avatar {width, height, rgba in base64}) and the services' and lobbies' own keys.
		/// </summary>
		public static void Load(string jsonPath)
		{
			var root = JsonMapper.ToObject(File.ReadAllText(jsonPath));
			lock (Sync)
			{
				if (root.ContainsKey("appId"))
					AppId = uint.Parse(root["appId"].ToString());

				if (root.ContainsKey("users"))
				{
					var users = root["users"];
					for (var i = 0; i < users.Count; i++)
					{
						var entry = users[i];
						var id = AddUser(ulong.Parse(entry["id"].ToString()), (string)entry["name"],
							entry.ContainsKey("country") ? (string)entry["country"] : "US");
						if (entry.ContainsKey("avatar"))
						{
							var avatar = entry["avatar"];
							SetAvatar(id, (int)avatar["width"], (int)avatar["height"],
								Convert.FromBase64String((string)avatar["rgba"]));
						}
					}

					for (var i = 0; i < users.Count; i++)
					{
						var entry = users[i];
						if (!entry.ContainsKey("friends"))
							continue;

						var id = new CSteamID(ulong.Parse(entry["id"].ToString()));
						for (var f = 0; f < entry["friends"].Count; f++)
							MakeFriends(id, new CSteamID(ulong.Parse(entry["friends"][f].ToString())));
					}
				}

				LoadServices(root);
				LoadLobbies(root);
			}
		}

		/// <summary>
		/// Empties the backend: users, queues, registrations, the services' and lobbies' state.
		/// </summary>
		public static void Reset()
		{
			lock (Sync)
			{
				mUsers.Clear();
				mQueues.Clear();
				Registrations.Clear();
				AppId = kDefaultAppId;
				mThreadUser = CSteamID.Nil;
				mThreadPick = CSteamID.Nil;
				ResetServices();
				ResetLobbies();
			}
		}

		static partial void LoadServices(JsonData root);
		static partial void LoadLobbies(JsonData root);
		static partial void ResetServices();
		static partial void ResetLobbies();
	}
}
