/*
 * Reads a whole Steam remote-storage file into memory and returns it as a storage object whose id
 * and file name are both the remote name. One handler takes each state change: Enqueue hands the
 * task to the runner, Activate reads synchronously and picks the result state, and FinalizeState
 * maps any recorded error to the status.
 */
using Carbon.Online;
using Carbon.Online.Storage;
using IO = System.IO;
using Steamworks;

namespace Systems.Online.Steam.Storage.Tasks
{
	class ReadRemoteFileTask : SteamTask<IStorageObject>
	{
		readonly SteamRunner mRunner;

		readonly string mFileName;
		IO.MemoryStream mData;

		public ReadRemoteFileTask(SteamRunner runner, string fileName) : base(null)
		{
			mRunner = runner;

			mSteamStateHandler = OnSteamStateChanged;

			mFileName = fileName;
		}

		protected void OnSteamStateChanged(SteamTask<IStorageObject> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
				break;

				case eSteamState.Activate:
					{
						int fileSize = SteamRemoteStorage.GetFileSize(mFileName);
						if(fileSize <= 0)
						{
							mTaskError = new SteamError
							{
								Reason = ErrorReason.PlatformErr,
								Message = string.Format("Unable to read file {0}. It does not exist", mFileName)
							};
							SteamState = eSteamState.ResultError;
							// Even on failure a result object is set, with no bytes, so a caller
							// reading its Data gets an empty stream rather than null.
							mTaskResult = new SteamStorageObject(mFileName, mFileName, null);
							break;
						}

						// The buffer is sized from GetFileSize and trimmed below to the count
						// actually read; for example, 100 allocated and 60 read gives a 60-byte
						// result.
						byte[] dataBlock = new byte[fileSize];
						int bytesRead = SteamRemoteStorage.FileRead(mFileName, dataBlock, fileSize);
						if(bytesRead == 0)
						{
							mTaskError = new SteamError
							{
								Reason = ErrorReason.PlatformErr,
								Message = string.Format("Unable to read file {0}.", mFileName)
							};
							SteamState = eSteamState.ResultError;
							mTaskResult = new SteamStorageObject(mFileName, mFileName, null);
							break;
						}

						SteamState = eSteamState.ResultSuccess;

						// return the data block, only the bytes read
						System.Array.Resize(ref dataBlock, bytesRead);
						mTaskResult = new SteamStorageObject(mFileName, mFileName, dataBlock);
					}
					break;

				case eSteamState.Complete:
					break;

				case eSteamState.FinalizeState:
					if(mTaskError != null)
					{
						Status = Carbon.Online.RequestStatus.Error;
					}
					else
					{
						Status = Carbon.Online.RequestStatus.Success;
					}
					break;
			}
		}
	}
}
