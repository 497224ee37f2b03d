/*
 * Turns storage calls into remote-file tasks on the runner: reading a file into memory,
 * downloading it to a folder, or uploading a stream. An empty player id is replaced with the local
 * Steam id first, and each task receives the file name plus the folder or data where one is given.
 */
using Carbon.Online;
using Carbon.Online.Storage;

namespace Systems.Online.Steam.Storage
{
	class StorageService : ServiceProxy, IStorageService
	{
		public StorageService(SteamRunner runner) : base(runner, "storage") { }

		public IRequest<IStorageObject> GetStorageObject(string playerId, string filename)
		{
			if(string.IsNullOrEmpty(playerId))
			{
				playerId = Steamworks.SteamUser.GetSteamID().ToString();
			}

			return new Tasks.ReadRemoteFileTask(Runner, filename);
		}

		public IRequest<EmptyResponse> DownloadStorageObject(string playerId, string filename, string fileDir)
		{
			if(string.IsNullOrEmpty(playerId))
			{
				playerId = Steamworks.SteamUser.GetSteamID().ToString();
			}

			return new Tasks.DownloadRemoteFileTask(Runner, filename, fileDir);
		}

		public IRequest<string> UploadStorageObject(string playerId, string filename, System.IO.Stream data)
		{
			if(string.IsNullOrEmpty(playerId))
			{
				playerId = Steamworks.SteamUser.GetSteamID().ToString();
			}

			// The task's constructor reads the stream, so the stream is consumed before this
			// method returns.
			return new Tasks.WriteRemoteFileTask(Runner, filename, data);
		}
	}
}
