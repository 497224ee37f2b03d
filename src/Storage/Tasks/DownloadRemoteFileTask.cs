/*
 * Copies one Steam remote-storage file into a local folder in a single synchronous step and then
 * opens that folder. One handler reacts to each state change: Enqueue hands the task to the
 * runner, and Activate reads the file, writes it and sets a result state. Complete does nothing,
 * and FinalizeState turns any recorded error into an error status.
 */
using Carbon.Core.IO;
using Carbon.Online;
using Steamworks;
using IO=System.IO;

namespace Systems.Online.Steam.Storage.Tasks
{
	class DownloadRemoteFileTask : SteamTask<EmptyResponse>
	{
		readonly SteamRunner mRunner;

		readonly string mFileName;
		readonly string mDownFileDir;

		public DownloadRemoteFileTask(SteamRunner runner, string fileName, string downFileDir)
			:
			base(null)
		{
			mRunner = runner;

			mSteamStateHandler = OnSteamStateChanged;

			mFileName = fileName;
			mDownFileDir = downFileDir;
		}

		protected void OnSteamStateChanged(SteamTask<EmptyResponse> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
					break;

				case eSteamState.Activate:
					{
						// A size of zero counts as a missing file, so an empty remote file fails
						// here rather than being written out as an empty local file.
						int fileSize = SteamRemoteStorage.GetFileSize(mFileName);
						if(fileSize <= 0)
						{
							mTaskError = new SteamError
							{
								Reason = Carbon.Online.ErrorReason.PlatformErr,
								Message = string.Format("Unable to read file {0}. It does not exist", mFileName)
							};

							SteamState = eSteamState.ResultError;
							break;
						}

						var fileBytes = new byte[fileSize];
						int fileBytesLength = SteamRemoteStorage.FileRead(mFileName, fileBytes, fileSize);

						// Only a zero count is an error; a short read is written out with only the
						// bytes read.
						if(fileBytesLength == 0)
						{
							mTaskError = new SteamError
							{
								Reason = Carbon.Online.ErrorReason.PlatformErr,
								Message = string.Format("Unable to read file {0}.", mFileName)
							};
							SteamState = eSteamState.ResultError;
							break;
						}

						// Trims the buffer to the count read; for example, size 100 with 60 bytes
						// read writes 60 bytes. The local path is the remote name joined to the
						// target folder.
						System.Array.Resize(ref fileBytes, fileBytesLength);
						IO.File.WriteAllBytes(IO.Path.Combine(mDownFileDir, mFileName), fileBytes);
						FolderBrowserHelper.OpenFolder(mDownFileDir);

						SteamState = eSteamState.ResultSuccess;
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
