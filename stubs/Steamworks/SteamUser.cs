// Stand-in for Steamworks' SteamUser: the calling thread's user and its auth session tickets.
namespace Steamworks
{
	using System;

	/// <summary>
	/// The logged-in user of the calling thread.
	/// </summary>
	public static class SteamUser
	{
		const int kTicketSize = 32;

		static uint mLastTicket;

		public static CSteamID GetSteamID()
		{
			return SteamStandIn.CurrentUser;
		}

		public static bool BLoggedOn()
		{
			var user = SteamStandIn.FindUser(SteamStandIn.CurrentUser);
			return user != null && user.LoggedOn;
		}

		/// <summary>
		/// Writes a fresh ticket (the Steam ID, the app ID, the handle and random bytes) into
		/// ticket and posts GetAuthSessionTicketResponse_t for its handle (not logged on while the
		/// user is logged off).
		/// </summary>
		public static HAuthTicket GetAuthSessionTicket(byte[] ticket, int maxTicket, out uint ticketSize)
		{
			HAuthTicket handle;
			lock (SteamStandIn.Sync)
				handle = new HAuthTicket(++mLastTicket);

			var data = new byte[kTicketSize];
			BitConverter.GetBytes(SteamStandIn.CurrentUser.m_SteamID).CopyTo(data, 0);
			BitConverter.GetBytes(SteamStandIn.AppId).CopyTo(data, 8);
			BitConverter.GetBytes(handle.m_HAuthTicket).CopyTo(data, 12);
			new Random().NextBytes(new Span<byte>(data, 16, kTicketSize - 16));

			ticketSize = (uint)Math.Min(kTicketSize, maxTicket);
			Array.Copy(data, ticket, ticketSize);
			SteamStandIn.Post(SteamStandIn.CurrentUser, new GetAuthSessionTicketResponse_t
			{
				m_hAuthTicket = handle,
				m_eResult = BLoggedOn() ? EResult.k_EResultOK : EResult.k_EResultNotLoggedOn
			});
			return handle;
		}
	}
}
