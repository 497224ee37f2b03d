// Stand-in for Steam's lobby servers and P2P relay: the lobbies, each user's lobby-list request
// and the P2P packets of the stand-in's backend, used by SteamMatchmaking and SteamNetworking.
namespace Steamworks
{
	using System;
	using System.Collections.Generic;

	public static partial class SteamStandIn
	{
		/// <summary>
		/// A lobby as Steam's servers hold it.
		/// </summary>
		internal sealed class Lobby
		{
			internal CSteamID Id;
			internal CSteamID Owner;
			internal readonly List<CSteamID> Members = new List<CSteamID>();
			internal int MemberLimit;
			internal ELobbyType Type;
			internal bool Joinable = true;
			internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
			internal readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
			// Chat entries by chat id: sender and the exact bytes.
			internal readonly List<KeyValuePair<CSteamID, byte[]>> Chat = new List<KeyValuePair<CSteamID, byte[]>>();
			internal bool HasGameServer;
			internal uint ServerIP;
			internal ushort ServerPort;
			internal CSteamID Server;
		}

		/// <summary>
		/// The lobby-list request a user is building (filters added since the last list) and the
		/// result of that user's last list.
		/// </summary>
		internal sealed class LobbySearch
		{
			internal readonly List<Func<Lobby, bool>> Filters = new List<Func<Lobby, bool>>();
			// Near-value filters, first added first: how far a lobby is from the wanted value.
			internal readonly List<Func<Lobby, long>> Near = new List<Func<Lobby, long>>();
			internal int ResultCount = -1;
			internal List<CSteamID> Results = new List<CSteamID>();
		}

		// Lobby ids lie in Steam's lobby id range, apart from user ids.
		const ulong kFirstLobbyId = 0x0186000000000001UL;

		// Lobbies in creation order.
		internal static readonly List<Lobby> Lobbies = new List<Lobby>();
		static readonly Dictionary<ulong, LobbySearch> mSearches = new Dictionary<ulong, LobbySearch>();
		// Each user's incoming P2P packets (sender, bytes) in arrival order, so ordered per pair of users.
		static readonly Dictionary<ulong, List<KeyValuePair<CSteamID, byte[]>>> mPackets = new Dictionary<ulong, List<KeyValuePair<CSteamID, byte[]>>>();
		static ulong mNextLobbyId = kFirstLobbyId;
		// Users whose next JoinLobby Steam refuses, with its answer.
		internal static readonly Dictionary<ulong, EChatRoomEnterResponse> RefusedJoins = new Dictionary<ulong, EChatRoomEnterResponse>();

		internal static Lobby NewLobby(CSteamID owner, ELobbyType type, int memberLimit)
		{
			var lobby = new Lobby { Id = new CSteamID(mNextLobbyId++), Owner = owner, Type = type, MemberLimit = memberLimit };
			lobby.Members.Add(owner);
			Lobbies.Add(lobby);
			return lobby;
		}

		internal static Lobby FindLobby(CSteamID id)
		{
			return Lobbies.Find(l => l.Id == id);
		}

		/// <summary>
		/// The lobby if the calling user owns it, else null: only the owner may change a lobby.
		/// </summary>
		internal static Lobby OwnedLobby(CSteamID id)
		{
			var lobby = FindLobby(id);
			return lobby != null && lobby.Owner == CurrentUser ? lobby : null;
		}

		/// <summary>
		/// The lobby if the calling user is in it, else null.
		/// </summary>
		internal static Lobby JoinedLobby(CSteamID id)
		{
			var lobby = FindLobby(id);
			return lobby != null && lobby.Members.Contains(CurrentUser) ? lobby : null;
		}

		internal static void PostToMembers<T>(Lobby lobby, T data)
		{
			foreach (var member in lobby.Members)
				Post(member, data);
		}

		internal static LobbyDataUpdate_t DataUpdate(Lobby lobby, CSteamID member)
		{
			return new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.Id.m_SteamID, m_ulSteamIDMember = member.m_SteamID, m_bSuccess = 1 };
		}

		/// <summary>
		/// The calling user's lobby-list request.
		/// </summary>
		internal static LobbySearch Search()
		{
			LobbySearch search;
			if (!mSearches.TryGetValue(CurrentUser.m_SteamID, out search))
			{
				search = new LobbySearch();
				mSearches.Add(CurrentUser.m_SteamID, search);
			}

			return search;
		}

		/// <summary>
		/// A user's incoming P2P packets.
		/// </summary>
		internal static List<KeyValuePair<CSteamID, byte[]>> Inbox(CSteamID user)
		{
			List<KeyValuePair<CSteamID, byte[]>> inbox;
			if (!mPackets.TryGetValue(user.m_SteamID, out inbox))
			{
				inbox = new List<KeyValuePair<CSteamID, byte[]>>();
				mPackets.Add(user.m_SteamID, inbox);
			}

			return inbox;
		}

		/// <summary>
		/// Acts as the inviter in the invite dialog that the code opened last
		/// (ActivateGameOverlayInviteDialog): picks the friend, who gets GameLobbyJoinRequested_t.
		/// </summary>
		public static void PickInvitee(CSteamID inviter, CSteamID friend)
		{
			lock (Sync)
			{
				var overlay = FindUser(inviter).LastOverlay;
				if (overlay == null || overlay.Page != "invite")
					throw new InvalidOperationException("The invite dialog is not open for " + inviter + ".");

				Post(friend, new GameLobbyJoinRequested_t { m_steamIDLobby = overlay.Target, m_steamIDFriend = inviter });
			}
		}

		/// <summary>
		/// Makes Steam refuse the user's next lobby entry with the answer, as when the lobby filled
		/// up or went away meanwhile.
		/// </summary>
		public static void RefuseNextJoin(CSteamID user, EChatRoomEnterResponse response)
		{
			lock (Sync)
				RefusedJoins[user.m_SteamID] = response;
		}

		static partial void ResetLobbies()
		{
			Lobbies.Clear();
			RefusedJoins.Clear();
			mSearches.Clear();
			mPackets.Clear();
			mNextLobbyId = kFirstLobbyId;
		}
	}
}
