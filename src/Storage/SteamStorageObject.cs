/*
 * Holds one stored file's id, file name and bytes, and hands the bytes out as a read-only stream
 * that is built on first access and then reused.
 */
using System.IO;
using Carbon.Online.Storage;

namespace Systems.Online.Steam.Storage
{
	class SteamStorageObject : IStorageObject
	{
		/// <summary>
		/// Backs the empty stream used when no bytes were given; only a zero-length window of this
		/// array is exposed.
		/// </summary>
		static readonly byte[] kEmptyByteArray = new byte[1];

		string mId;
		byte[] mData;

		string mFilename;
		MemoryStream mMemoryStream;

		public string Id
		{
			get { return mId; }
			set { mId = value; }
		}

		public string Filename
		{
			get { return mFilename; }
			set { mFilename = value; }
		}

		public Stream Data
		{
			get { return ValidateStream(); }
		}

		public SteamStorageObject()
		{
			mId = string.Empty;
			mFilename = string.Empty;
			mMemoryStream = null;
			mData = null;
		}

		public SteamStorageObject(string objectId, string filename, byte[] data)
		{
			mId = objectId;
			mFilename = filename;
			mMemoryStream = null;
			mData = null;

			mData = data;
		}

		/// <summary>
		/// Every read of Data returns the same stream, so its position carries over between
		/// callers; a null byte array yields an empty stream rather than null.
		/// </summary>
		MemoryStream ValidateStream()
		{
			if(mMemoryStream == null)
			{
				if(mData != null)
				{
					mMemoryStream = new MemoryStream(mData, false);
				}
				else
				{
					mMemoryStream = new MemoryStream(kEmptyByteArray, 0, 0, false);
				}
			}

			return mMemoryStream;
		}
	}
}
