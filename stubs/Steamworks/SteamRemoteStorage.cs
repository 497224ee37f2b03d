// Stand-in for Steamworks' SteamRemoteStorage: the calling thread's user's cloud files, kept by
// the stand-in's backend (SteamStandIn), and the details of workshop preview files.
namespace Steamworks
{
	using System;
	using System.IO;

	/// <summary>
	/// The cloud files of the calling thread's user.
	/// </summary>
	public static class SteamRemoteStorage
	{
		/// <summary>The file's size; 0 if the user has no such file.</summary>
		public static int GetFileSize(string file)
		{
			lock (SteamStandIn.Sync)
			{
				byte[] data;
				return SteamStandIn.PlayerOf(SteamStandIn.CurrentUser).Files.TryGetValue(file, out data) ? data.Length : 0;
			}
		}

		/// <summary>Copies up to size bytes of the file; returns how many (0 if the user has no such file).</summary>
		public static int FileRead(string file, byte[] data, int size)
		{
			lock (SteamStandIn.Sync)
			{
				byte[] stored;
				if (!SteamStandIn.PlayerOf(SteamStandIn.CurrentUser).Files.TryGetValue(file, out stored))
					return 0;

				var count = Math.Min(size, stored.Length);
				Array.Copy(stored, data, count);
				return count;
			}
		}

		/// <summary>Writes the first size bytes as the file; answers RemoteStorageFileWriteAsyncComplete_t.</summary>
		public static SteamAPICall_t FileWriteAsync(string file, byte[] data, uint size)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var stored = new byte[size];
				Array.Copy(data, stored, size);
				SteamStandIn.PlayerOf(user).Files[file] = stored;

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new RemoteStorageFileWriteAsyncComplete_t { m_eResult = EResult.k_EResultOK });
				return call;
			}
		}

		/// <summary>
		/// The details of a workshop item's preview file (its app, file name, size on disk if the
		/// file exists, owner); false for a handle of no item or an item without a preview.
		/// </summary>
		public static bool GetUGCDetails(UGCHandle_t content, out AppId_t app, out string name, out int size, out CSteamID owner)
		{
			lock (SteamStandIn.Sync)
			{
				var item = SteamStandIn.FindWorkshopItem(content.m_UGCHandle);
				app = new AppId_t();
				name = string.Empty;
				size = 0;
				owner = CSteamID.Nil;
				if (item == null || item.Preview.Length == 0)
					return false;

				app = item.App;
				name = Path.GetFileName(item.Preview);
				size = File.Exists(item.Preview) ? (int)new FileInfo(item.Preview).Length : 0;
				owner = item.Owner;
				return true;
			}
		}
	}
}
