// Stand-in for Steamworks' lobby and P2P types (constants, enums, callback and call-result
// structs), as the project's code uses them.
namespace Steamworks
{
	/// <summary>
	/// Steam's size limits.
	/// </summary>
	public static class Constants
	{
		public const int k_nMaxLobbyKeyLength = 255;
	}

	/// <summary>
	/// Who may find and join a lobby.
	/// </summary>
	public enum ELobbyType
	{
		k_ELobbyTypePrivate = 0,
		k_ELobbyTypeFriendsOnly = 1,
		k_ELobbyTypePublic = 2,
		k_ELobbyTypeInvisible = 3,
	}

	/// <summary>
	/// How a lobby-list filter compares a lobby's value with the filter's.
	/// </summary>
	public enum ELobbyComparison
	{
		k_ELobbyComparisonEqual = 0,
		k_ELobbyComparisonNotEqual = 3,
	}

	/// <summary>
	/// How far away the lobbies of a lobby list may be.
	/// </summary>
	public enum ELobbyDistanceFilter
	{
		k_ELobbyDistanceFilterFar = 2,
	}

	/// <summary>
	/// The answer to a lobby join (LobbyEnter_t.m_EChatRoomEnterResponse).
	/// </summary>
	public enum EChatRoomEnterResponse
	{
		k_EChatRoomEnterResponseSuccess = 1,
		k_EChatRoomEnterResponseDoesntExist = 2,
		k_EChatRoomEnterResponseNotAllowed = 3,
		k_EChatRoomEnterResponseFull = 4,
	}

	/// <summary>
	/// Bits of LobbyChatUpdate_t.m_rgfChatMemberStateChange.
	/// </summary>
	public enum EChatMemberStateChange
	{
		k_EChatMemberStateChangeEntered = 0x1,
		k_EChatMemberStateChangeLeft = 0x2,
		k_EChatMemberStateChangeDisconnected = 0x4,
	}

	/// <summary>
	/// The kind of a lobby chat entry.
	/// </summary>
	public enum EChatEntryType
	{
		k_EChatEntryTypeInvalid = 0,
		k_EChatEntryTypeChatMsg = 1,
	}

	/// <summary>
	/// How a P2P packet is sent.
	/// </summary>
	public enum EP2PSend
	{
		k_EP2PSendReliable = 2,
	}

	/// <summary>
	/// Call result of CreateLobby: the new lobby, whose owner and only member is the creator.
	/// </summary>
	public struct LobbyCreated_t
	{
		public EResult m_eResult;
		public ulong m_ulSteamIDLobby;
	}

	/// <summary>
	/// Call result of JoinLobby.
	/// </summary>
	public struct LobbyEnter_t
	{
		public ulong m_ulSteamIDLobby;
		public uint m_EChatRoomEnterResponse;
	}

	/// <summary>
	/// Call result of RequestLobbyList: how many lobbies GetLobbyByIndex now serves.
	/// </summary>
	public struct LobbyMatchList_t
	{
		public uint m_nLobbiesMatching;
	}

	/// <summary>
	/// Callback: a lobby's data changed (member == lobby) or a member's data did (member == that user);
	/// m_bSuccess is 0 when the requested lobby does not exist.
	/// </summary>
	public struct LobbyDataUpdate_t
	{
		public ulong m_ulSteamIDLobby;
		public ulong m_ulSteamIDMember;
		public byte m_bSuccess;
	}

	/// <summary>
	/// Callback: a user entered or left a lobby the receiver is in.
	/// </summary>
	public struct LobbyChatUpdate_t
	{
		public ulong m_ulSteamIDLobby;
		public ulong m_ulSteamIDUserChanged;
		public uint m_rgfChatMemberStateChange;
	}

	/// <summary>
	/// Callback: a chat entry was sent to a lobby the receiver is in; read it with GetLobbyChatEntry.
	/// </summary>
	public struct LobbyChatMsg_t
	{
		public ulong m_ulSteamIDLobby;
		public ulong m_ulSteamIDUser;
		public uint m_iChatID;
	}

	/// <summary>
	/// Callback: the receiver was kicked from a lobby.
	/// </summary>
	public struct LobbyKicked_t
	{
		public ulong m_ulSteamIDLobby;
	}

	/// <summary>
	/// Callback: the owner of a lobby the receiver is in set its game server.
	/// </summary>
	public struct LobbyGameCreated_t
	{
		public ulong m_ulSteamIDLobby;
	}

	/// <summary>
	/// Callback: the user accepted a friend's invite to a lobby in the Steam overlay.
	/// </summary>
	public struct GameLobbyJoinRequested_t
	{
		public CSteamID m_steamIDLobby;
		public CSteamID m_steamIDFriend;
	}

	/// <summary>
	/// Game-server callback: a user wants to open a P2P session.
	/// </summary>
	public struct P2PSessionRequest_t
	{
		public CSteamID m_steamIDRemote;
	}

	/// <summary>
	/// Game-server callback: a P2P session could not be kept up.
	/// </summary>
	public struct P2PSessionConnectFail_t
	{
		public CSteamID m_steamIDRemote;
	}
}
