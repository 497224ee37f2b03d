// Stand-in for Steamworks' SteamUtils: avatar images, the user's IP country and the server clock.
namespace Steamworks
{
	using System;

	/// <summary>
	/// Image data of avatar handles, the IP country and the server time.
	/// </summary>
	public static class SteamUtils
	{
		public static bool GetImageSize(int image, out uint width, out uint height)
		{
			var user = SteamStandIn.FindImage(image);
			width = user == null ? 0 : (uint)user.AvatarWidth;
			height = user == null ? 0 : (uint)user.AvatarHeight;
			return user != null;
		}

		/// <summary>
		/// Copies the avatar's RGBA bytes; false for an unknown handle or a too small buffer.
		/// </summary>
		public static bool GetImageRGBA(int image, byte[] dest, int destSize)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.FindImage(image);
				if (user == null || destSize < user.Avatar.Length)
					return false;

				Array.Copy(user.Avatar, dest, user.Avatar.Length);
				return true;
			}
		}

		public static string GetIPCountry()
		{
			var user = SteamStandIn.FindUser(SteamStandIn.CurrentUser);
			return user == null ? "" : user.Country;
		}

		/// <summary>The machine clock in Unix seconds.</summary>
		public static uint GetServerRealTime()
		{
			return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}
}
