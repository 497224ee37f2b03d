/*
 * Uploads a stream's bytes to Steam remote storage as an asynchronous write and returns the file
 * name on success. The constructor copies the stream's remaining bytes at once. Activate starts
 * the write and waits in PendingResult, and the completion callback then records an error or the
 * result and sets the final state. Complete disposes the callback holder, and FinalizeState maps
 * any error to a status.
 */
using System;
using System.IO;
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.Storage.Tasks
{
	class WriteRemoteFileTask : SteamTask<string>
	{
		readonly SteamRunner mRunner;

		readonly string mFileName;
		readonly System.IO.MemoryStream mData;

		CallResult<RemoteStorageFileWriteAsyncComplete_t> mFileWriteCompleteHandler;

		public WriteRemoteFileTask(SteamRunner runner, string fileName, System.IO.Stream data) : base(null)
		{
			mRunner = runner;

			mSteamStateHandler = OnSteamStateChanged;

			mFileName = fileName;
			// Only the bytes from the current position onward are taken; for example, length 100
			// at position 40 gives a 60-byte buffer. The stream must be able to report its length.
			byte[] buffer = new byte[data.Length - data.Position];
			mData = new MemoryStream(buffer);
			// Reads until the buffer is full, since one Read may return fewer bytes than asked.
			data.ReadExactly(buffer, 0, buffer.Length);
		}

		protected void OnSteamStateChanged(SteamTask<string> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					mRunner.EnqueueTask(this);
				break;

				case eSteamState.Activate:
					mFileWriteCompleteHandler = CallResult<RemoteStorageFileWriteAsyncComplete_t>.Create(OnFileWriteComplete);
					// ToArray copies the buffer, and a length above uint.MaxValue makes Convert
					// throw an OverflowException.
					SteamAPICall_t hSteamAPICall = SteamRemoteStorage.FileWriteAsync(mFileName, mData.ToArray(), Convert.ToUInt32(mData.Length));
					mFileWriteCompleteHandler.Set(hSteamAPICall);

					// Check for error
					if(hSteamAPICall == SteamAPICall_t.Invalid)
					{
						mTaskError = new SteamError
						{
							Reason = Carbon.Online.ErrorReason.PlatformErr,
							Message = string.Format("Unable to write file {0}.", mFileName)
						};

						SteamState = eSteamState.ResultError;
						break;
					}

					// Wait until complete is handled
					SteamState = eSteamState.PendingResult;
				break;

				case eSteamState.Complete:
					if(mFileWriteCompleteHandler != null)
					{
						mFileWriteCompleteHandler.Dispose();
						mFileWriteCompleteHandler = null;
					}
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

		void OnFileWriteComplete(RemoteStorageFileWriteAsyncComplete_t callback, bool ioFailure)
		{
			if(ioFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
				return;
			}

			// A write that Steam refused (e.g. over quota) is an error too.
			if(callback.m_eResult != EResult.k_EResultOK)
			{
				mTaskError = new SteamError { Reason = ErrorReason.PlatformErr, Message = string.Format("Unable to write file {0}: {1}", mFileName, callback.m_eResult) };
				SteamState = eSteamState.ResultError;
				return;
			}

			// The result is the file name that was given to the task, not a name reported back by
			// Steam.
			mTaskResult = mFileName;
			SteamState = eSteamState.ResultSuccess;
		}
	}
}
