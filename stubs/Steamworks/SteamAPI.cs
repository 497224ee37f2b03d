// Stand-in for Steamworks' SteamAPI: start-up, shutdown and the callback pump of the Steam client.
namespace Steamworks
{
	/// <summary>
	/// Steam client start-up and the callback pump; each thread is one player.
	/// </summary>
	public static class SteamAPI
	{
		/// <summary>
		/// Logs the calling thread in as its picked user (SteamStandIn.LogInAs), else the first
		/// user; loads STEAM_STANDIN if the backend has no user. False when there is no user.
		/// </summary>
		public static bool Init()
		{
			return SteamStandIn.LogIn();
		}

		public static void Shutdown()
		{
			SteamStandIn.LogOut();
		}

		/// <summary>
		/// Delivers the callbacks and call results queued for the calling thread's user.
		/// </summary>
		public static void RunCallbacks()
		{
			SteamStandIn.Deliver();
		}

		public static bool IsSteamRunning()
		{
			return true;
		}
	}
}
