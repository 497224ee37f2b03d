// Stand-in for Steamworks' core handle types, enums and user/friends callback structs, as the
// project's code uses them.
namespace Steamworks
{
	/// <summary>
	/// A Steam ID (user or lobby); ToString gives the decimal ID.
	/// </summary>
	public record struct CSteamID
	{
		public static readonly CSteamID Nil = new CSteamID();

		public ulong m_SteamID;

		public CSteamID(ulong id)
		{
			m_SteamID = id;
		}

		/// <summary>The account ID: the low 32 bits of the Steam ID.</summary>
		public AccountID_t GetAccountID()
		{
			return new AccountID_t((uint)m_SteamID);
		}

		public override string ToString()
		{
			return m_SteamID.ToString();
		}
	}

	/// <summary>
	/// The account part of a Steam ID.
	/// </summary>
	public struct AccountID_t
	{
		public uint m_AccountID;

		public AccountID_t(uint value)
		{
			m_AccountID = value;
		}
	}

	/// <summary>
	/// A Steam app ID.
	/// </summary>
	public record struct AppId_t
	{
		public uint m_AppId;

		public AppId_t(uint value)
		{
			m_AppId = value;
		}
	}

	/// <summary>
	/// The handle of an asynchronous call, answered by a call result.
	/// </summary>
	public record struct SteamAPICall_t
	{
		public static readonly SteamAPICall_t Invalid = new SteamAPICall_t();

		public ulong m_SteamAPICall;

		public SteamAPICall_t(ulong value)
		{
			m_SteamAPICall = value;
		}
	}

	/// <summary>
	/// The handle of an auth session ticket.
	/// </summary>
	public struct HAuthTicket
	{
		public uint m_HAuthTicket;

		public HAuthTicket(uint value)
		{
			m_HAuthTicket = value;
		}
	}

	/// <summary>
	/// Result codes of Steam calls.
	/// </summary>
	public enum EResult
	{
		k_EResultNone = 0,
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultFileNotFound = 9,
		k_EResultAccessDenied = 15,
		k_EResultNotLoggedOn = 21,
		k_EResultPending = 22,
	}

	/// <summary>
	/// Which friends GetFriendCount/GetFriendByIndex list.
	/// </summary>
	public enum EFriendFlags
	{
		k_EFriendFlagBlocked = 0x01,
		k_EFriendFlagImmediate = 0x04,
		k_EFriendFlagAll = 0xFFFF,
	}

	/// <summary>
	/// How the overlay opens a web page.
	/// </summary>
	public enum EActivateGameOverlayToWebPageMode
	{
		k_EActivateGameOverlayToWebPageMode_Default = 0,
	}

	/// <summary>
	/// Callback: a user's persona data has arrived.
	/// </summary>
	public struct PersonaStateChange_t
	{
		public ulong m_ulSteamID;
	}

	/// <summary>
	/// Callback: an avatar that was still loading is available under m_iImage.
	/// </summary>
	public struct AvatarImageLoaded_t
	{
		public CSteamID m_steamID;
		public int m_iImage;
		public int m_iWide;
		public int m_iTall;
	}

	/// <summary>
	/// Callback: an auth session ticket is ready.
	/// </summary>
	public struct GetAuthSessionTicketResponse_t
	{
		public HAuthTicket m_hAuthTicket;
		public EResult m_eResult;
	}

	/// <summary>
	/// Callback: the client lost its connection to Steam's servers.
	/// </summary>
	public struct SteamServersDisconnected_t
	{
	}
}
