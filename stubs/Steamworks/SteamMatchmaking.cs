// Stand-in for Steamworks' SteamMatchmaking: lobbies on the stand-in's backend
// (SteamStandIn.Lobbies.cs), every call acting as the calling thread's user.
namespace Steamworks
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Steam lobbies: create, join, leave, search, lobby and member data, chat and game server.
	/// </summary>
	public static class SteamMatchmaking
	{
		public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.NewLobby(SteamStandIn.CurrentUser, type, maxMembers);
				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(SteamStandIn.CurrentUser, call, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.Id.m_SteamID });
				return call;
			}
		}

		/// <summary>
		/// Refused when the lobby is missing, not joinable or full, or once as a test asked
		/// (RefuseNextJoin); on entering, the members get LobbyChatUpdate_t (Entered) and the joiner
		/// the lobby's LobbyDataUpdate_t after LobbyEnter_t.
		/// </summary>
		public static SteamAPICall_t JoinLobby(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var lobby = SteamStandIn.FindLobby(lobbyId);
				var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
				EChatRoomEnterResponse refused;
				if (SteamStandIn.RefusedJoins.Remove(user.m_SteamID, out refused))
				{
					response = refused;
				}
				else if (lobby == null)
				{
					response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
				}
				else if (!lobby.Members.Contains(user))
				{
					if (!lobby.Joinable)
					{
						response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
					}
					else if (lobby.Members.Count >= lobby.MemberLimit)
					{
						response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
					}
					else
					{
						SteamStandIn.PostToMembers(lobby, new LobbyChatUpdate_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDUserChanged = user.m_SteamID, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered });
						lobby.Members.Add(user);
					}
				}

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new LobbyEnter_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
				if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
					SteamStandIn.Post(user, SteamStandIn.DataUpdate(lobby, lobby.Id));
				// The joiner also gets the data the members already hold, one update per member.
				if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
					foreach (var member in lobby.Members)
						if (member != user && lobby.MemberData.ContainsKey(member.m_SteamID))
							SteamStandIn.Post(user, SteamStandIn.DataUpdate(lobby, member));

				return call;
			}
		}

		/// <summary>
		/// The others get LobbyChatUpdate_t (Left); if the owner left, the first remaining member
		/// owns the lobby and the others get its LobbyDataUpdate_t. An empty lobby is deleted.
		/// </summary>
		public static void LeaveLobby(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var lobby = SteamStandIn.JoinedLobby(lobbyId);
				if (lobby == null)
					return;

				lobby.Members.Remove(user);
				lobby.MemberData.Remove(user.m_SteamID);
				if (lobby.Members.Count == 0)
				{
					SteamStandIn.Lobbies.Remove(lobby);
					return;
				}

				SteamStandIn.PostToMembers(lobby, new LobbyChatUpdate_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDUserChanged = user.m_SteamID, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft });
				if (lobby.Owner == user)
				{
					lobby.Owner = lobby.Members[0];
					SteamStandIn.PostToMembers(lobby, SteamStandIn.DataUpdate(lobby, lobby.Id));
				}
			}
		}

		/// <summary>
		/// Lists the public, joinable lobbies with a free slot that pass the filters added since
		/// the last list, ordered by the near-value filters (first added first), capped by the
		/// result count.
		/// </summary>
		public static SteamAPICall_t RequestLobbyList()
		{
			lock (SteamStandIn.Sync)
			{
				var search = SteamStandIn.Search();
				var found = SteamStandIn.Lobbies.Where(l => l.Type == ELobbyType.k_ELobbyTypePublic && l.Joinable && l.Members.Count < l.MemberLimit && search.Filters.All(f => f(l))).ToList();
				// Stable sorts from the last near filter to the first, so the first decides most.
				for (var i = search.Near.Count - 1; i >= 0; i--)
					found = found.OrderBy(search.Near[i]).ToList();

				if (search.ResultCount >= 0 && found.Count > search.ResultCount)
					found.RemoveRange(search.ResultCount, found.Count - search.ResultCount);

				search.Results = found.Select(l => l.Id).ToList();
				search.Filters.Clear();
				search.Near.Clear();
				search.ResultCount = -1;

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(SteamStandIn.CurrentUser, call, new LobbyMatchList_t { m_nLobbiesMatching = (uint)search.Results.Count });
				return call;
			}
		}

		public static void AddRequestLobbyListResultCountFilter(int maxResults)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.Search().ResultCount = maxResults;
			}
		}

		/// <summary>
		/// Keeps the lobbies whose value of the key (a number) equals the value; Equal is the only comparison.
		/// </summary>
		public static void AddRequestLobbyListNumericalFilter(string key, int value, ELobbyComparison comparison)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.Search().Filters.Add(l =>
				{
					int number;
					return int.TryParse(GetLobbyData(l.Id, key), out number) && number == value;
				});
			}
		}

		/// <summary>
		/// Keeps the lobbies whose value of the key ("" when unset) equals the value, or for NotEqual differs from it.
		/// </summary>
		public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison comparison)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.Search().Filters.Add(l => (GetLobbyData(l.Id, key) == value) != (comparison == ELobbyComparison.k_ELobbyComparisonNotEqual));
			}
		}

		/// <summary>
		/// Orders the lobbies by how close their value of the key is to the value; those without a number come last.
		/// </summary>
		public static void AddRequestLobbyListNearValueFilter(string key, int value)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.Search().Near.Add(l =>
				{
					int number;
					return int.TryParse(GetLobbyData(l.Id, key), out number) ? Math.Abs((long)number - value) : long.MaxValue;
				});
			}
		}

		/// <summary>
		/// Every lobby of the stand-in is in the one place, so any distance takes them all.
		/// </summary>
		public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter filter)
		{
		}

		/// <summary>
		/// A lobby of the calling user's last list, or Nil.
		/// </summary>
		public static CSteamID GetLobbyByIndex(int index)
		{
			lock (SteamStandIn.Sync)
			{
				var results = SteamStandIn.Search().Results;
				return index >= 0 && index < results.Count ? results[index] : CSteamID.Nil;
			}
		}

		/// <summary>
		/// Posts the lobby's LobbyDataUpdate_t to the caller and returns true; for a lobby that does
		/// not exist the update has m_bSuccess 0.
		/// </summary>
		public static bool RequestLobbyData(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				if (lobby == null)
				{
					SteamStandIn.Post(SteamStandIn.CurrentUser, new LobbyDataUpdate_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDMember = lobbyId.m_SteamID });
					return true;
				}

				SteamStandIn.Post(SteamStandIn.CurrentUser, SteamStandIn.DataUpdate(lobby, lobby.Id));
				return true;
			}
		}

		/// <summary>
		/// The value of a key, "" when unset.
		/// </summary>
		public static string GetLobbyData(CSteamID lobbyId, string key)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				string value;
				return lobby != null && lobby.Data.TryGetValue(key, out value) ? value : "";
			}
		}

		/// <summary>
		/// Owner only; a changed value posts the lobby's LobbyDataUpdate_t to the members.
		/// </summary>
		public static bool SetLobbyData(CSteamID lobbyId, string key, string value)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.OwnedLobby(lobbyId);
				if (lobby == null)
					return false;

				string old;
				if (!lobby.Data.TryGetValue(key, out old) || old != value)
				{
					lobby.Data[key] = value;
					SteamStandIn.PostToMembers(lobby, SteamStandIn.DataUpdate(lobby, lobby.Id));
				}

				return true;
			}
		}

		public static int GetLobbyDataCount(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				return lobby == null ? 0 : lobby.Data.Count;
			}
		}

		/// <summary>
		/// A key and its value, each cut to its buffer size less the terminating zero.
		/// </summary>
		public static bool GetLobbyDataByIndex(CSteamID lobbyId, int index, out string key, int keySize, out string value, int valueSize)
		{
			lock (SteamStandIn.Sync)
			{
				key = "";
				value = "";
				var lobby = SteamStandIn.FindLobby(lobbyId);
				if (lobby == null || index < 0 || index >= lobby.Data.Count)
					return false;

				var entry = lobby.Data.ElementAt(index);
				key = entry.Key.Length < keySize ? entry.Key : entry.Key.Substring(0, keySize - 1);
				value = entry.Value.Length < valueSize ? entry.Value : entry.Value.Substring(0, valueSize - 1);
				return true;
			}
		}

		/// <summary>
		/// A member's value of a key, "" when unset.
		/// </summary>
		public static string GetLobbyMemberData(CSteamID lobbyId, CSteamID member, string key)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				Dictionary<string, string> data;
				string value;
				return lobby != null && lobby.MemberData.TryGetValue(member.m_SteamID, out data) && data.TryGetValue(key, out value) ? value : "";
			}
		}

		/// <summary>
		/// Sets the caller's own member data; a change posts LobbyDataUpdate_t (lobby, caller) to every member, the caller too.
		/// </summary>
		public static void SetLobbyMemberData(CSteamID lobbyId, string key, string value)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var lobby = SteamStandIn.JoinedLobby(lobbyId);
				if (lobby == null)
					return;

				Dictionary<string, string> data;
				if (!lobby.MemberData.TryGetValue(user.m_SteamID, out data))
				{
					data = new Dictionary<string, string>();
					lobby.MemberData.Add(user.m_SteamID, data);
				}

				string old;
				if (!data.TryGetValue(key, out old) || old != value)
				{
					data[key] = value;
					SteamStandIn.PostToMembers(lobby, SteamStandIn.DataUpdate(lobby, user));
				}
			}
		}

		public static int GetNumLobbyMembers(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				return lobby == null ? 0 : lobby.Members.Count;
			}
		}

		public static CSteamID GetLobbyMemberByIndex(CSteamID lobbyId, int index)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				return lobby != null && index >= 0 && index < lobby.Members.Count ? lobby.Members[index] : CSteamID.Nil;
			}
		}

		public static CSteamID GetLobbyOwner(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				return lobby == null ? CSteamID.Nil : lobby.Owner;
			}
		}

		/// <summary>
		/// Owner only, to a member; the members get the lobby's LobbyDataUpdate_t.
		/// </summary>
		public static bool SetLobbyOwner(CSteamID lobbyId, CSteamID newOwner)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.OwnedLobby(lobbyId);
				if (lobby == null || !lobby.Members.Contains(newOwner))
					return false;

				lobby.Owner = newOwner;
				SteamStandIn.PostToMembers(lobby, SteamStandIn.DataUpdate(lobby, lobby.Id));
				return true;
			}
		}

		public static int GetLobbyMemberLimit(CSteamID lobbyId)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				return lobby == null ? 0 : lobby.MemberLimit;
			}
		}

		/// <summary>
		/// Owner only.
		/// </summary>
		public static bool SetLobbyMemberLimit(CSteamID lobbyId, int maxMembers)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.OwnedLobby(lobbyId);
				if (lobby == null)
					return false;

				lobby.MemberLimit = maxMembers;
				return true;
			}
		}

		/// <summary>
		/// Owner only.
		/// </summary>
		public static bool SetLobbyJoinable(CSteamID lobbyId, bool joinable)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.OwnedLobby(lobbyId);
				if (lobby == null)
					return false;

				lobby.Joinable = joinable;
				return true;
			}
		}

		/// <summary>
		/// Owner only.
		/// </summary>
		public static bool SetLobbyType(CSteamID lobbyId, ELobbyType type)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.OwnedLobby(lobbyId);
				if (lobby == null)
					return false;

				lobby.Type = type;
				return true;
			}
		}

		/// <summary>
		/// Members only; keeps the bytes as a chat entry and posts LobbyChatMsg_t to every member, the sender too.
		/// </summary>
		public static bool SendLobbyChatMsg(CSteamID lobbyId, byte[] body, int length)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var lobby = SteamStandIn.JoinedLobby(lobbyId);
				if (lobby == null)
					return false;

				var bytes = new byte[length];
				Array.Copy(body, bytes, length);
				lobby.Chat.Add(new KeyValuePair<CSteamID, byte[]>(user, bytes));
				SteamStandIn.PostToMembers(lobby, new LobbyChatMsg_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDUser = user.m_SteamID, m_iChatID = (uint)(lobby.Chat.Count - 1) });
				return true;
			}
		}

		/// <summary>
		/// Copies a chat entry's bytes (at most dataSize) and returns how many it copied; 0 for an unknown entry.
		/// </summary>
		public static int GetLobbyChatEntry(CSteamID lobbyId, int chatId, out CSteamID sender, byte[] data, int dataSize, out EChatEntryType type)
		{
			lock (SteamStandIn.Sync)
			{
				sender = CSteamID.Nil;
				type = EChatEntryType.k_EChatEntryTypeInvalid;
				var lobby = SteamStandIn.FindLobby(lobbyId);
				if (lobby == null || chatId < 0 || chatId >= lobby.Chat.Count)
					return 0;

				var entry = lobby.Chat[chatId];
				var length = Math.Min(entry.Value.Length, dataSize);
				Array.Copy(entry.Value, data, length);
				sender = entry.Key;
				type = EChatEntryType.k_EChatEntryTypeChatMsg;
				return length;
			}
		}

		/// <summary>
		/// False until the owner has set the lobby's game server.
		/// </summary>
		public static bool GetLobbyGameServer(CSteamID lobbyId, out uint ip, out ushort port, out CSteamID server)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.FindLobby(lobbyId);
				var set = lobby != null && lobby.HasGameServer;
				ip = set ? lobby.ServerIP : 0;
				port = set ? lobby.ServerPort : (ushort)0;
				server = set ? lobby.Server : CSteamID.Nil;
				return set;
			}
		}

		/// <summary>
		/// Owner only; the members get LobbyGameCreated_t.
		/// </summary>
		public static void SetLobbyGameServer(CSteamID lobbyId, uint ip, ushort port, CSteamID server)
		{
			lock (SteamStandIn.Sync)
			{
				var lobby = SteamStandIn.OwnedLobby(lobbyId);
				if (lobby == null)
					return;

				lobby.HasGameServer = true;
				lobby.ServerIP = ip;
				lobby.ServerPort = port;
				lobby.Server = server;
				SteamStandIn.PostToMembers(lobby, new LobbyGameCreated_t { m_ulSteamIDLobby = lobbyId.m_SteamID });
			}
		}
	}
}
