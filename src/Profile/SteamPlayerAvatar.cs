using Carbon.Online.Profile;
using Steamworks;

namespace Systems.Online.Steam.Profile
{
    /// <summary>
    /// Steam player profile avatar.
    /// </summary>
    public class SteamPlayerAvatar : IPlayerAvatar
    {
        /// <summary>
        /// Number of bytes per pixel in PlayerAvatar.
        /// </summary>
        private const int kNumBytesPerPixel = 4;

        /// <summary>
        /// Raw avatar texture data.
        /// </summary>
        private byte[] mData;

        /// <summary>
        /// Image width of avatar.
        /// </summary>
        private int mWidth;

        /// <summary>
        /// Image height of avatar.
        /// </summary>
        private int mHeight;

        /// <summary>
        /// Whether this is a valid avatar.
        /// </summary>
        private bool mIsValid;

        /// <inheritdoc />
        /// <summary>
        /// <see cref="IPlayerAvatar.Width"/>
        /// </summary>
        public int Width { get { return mWidth; } }

        /// <inheritdoc />
        /// <summary>
        /// <see cref="IPlayerAvatar.Height"/>
        /// </summary>
        public int Height { get { return mHeight; } }

        /// <inheritdoc />
        /// <summary>
        /// <see cref="IPlayerAvatar.RawData"/>
        /// </summary>
        public byte[] RawData { get { return mData; } }

        /// <summary>
        /// Asset descriptor for local avatar cache.
        /// </summary>
        public string AssetDescriptor { get { return string.Empty; } }

        /// <summary>
        /// Whether this is a valid avatar
        /// </summary>
        public bool IsVaid { get { return mIsValid; } }

        /// <summary>
        /// Load the Steam player avatar from Steam's image ID.
        /// </summary>
        /// <param name="imageHandle">Steam's handle for the avatar.</param>
        /// <returns>true if successful.</returns>
        public bool Load(int imageHandle)
        {
            uint width;
            uint height;
            if (!SteamUtils.GetImageSize(imageHandle, out width, out height))
            {
                return false;
            }
            // GetImageSize reports unsigned sizes; the casts assume they fit in int, which holds
            // for avatar-sized images.
            Load(imageHandle, (int)width, (int)height);
            // This returns true even when the pixel copy in the other overload fails; callers have
            // to check IsVaid to know whether the data loaded.
            return true;
        }

        /// <summary>
        /// Load the Steam player avatar from Steam's image ID and dimensions.
        /// </summary>
        /// <param name="imageID">Steam's handle for the avatar.</param>
        /// <param name="imageWidth">The width of the avatar in pixels.</param>
        /// <param name="imageHeight">The height of the avatar in pixels.</param>
        /// <returns>true if successful.</returns>
        public bool Load(int imageID, int imageWidth, int imageHeight)
        {
            // Width and height are stored before the pixel fetch, so a failed fetch leaves the new
            // size next to old or null data with IsVaid unchanged.
            mWidth = imageWidth;
            mHeight = imageHeight;
            // RGBA is 4 bytes a pixel, so a 184 x 184 avatar needs 184 * 184 * 4 = 135424 bytes.
            var bufferSize = imageWidth * imageHeight * kNumBytesPerPixel;
            var tempBuffer = new byte[bufferSize];
            if (!SteamUtils.GetImageRGBA(imageID, tempBuffer, bufferSize))
            {
                return false;
            }

            // The rows are copied into a second buffer in reverse order, so row 0 of Steam's image
            // ends up as the last row of mData, putting the image bottom-up as bottom-origin
            // textures expect.
            mData = new byte[bufferSize];
            var lineSize = imageWidth * kNumBytesPerPixel;
            var tmpIndex = 0;
            // Writing starts at the last row; with 184 x 184 that is 135424 - 736 = 134688, and
            // each step moves back by one 736-byte row.
            var actualIndex = bufferSize - lineSize;
            for (var y = 0; y < imageHeight; ++y)
            {
                System.Buffer.BlockCopy(tempBuffer, tmpIndex, mData, actualIndex, lineSize);
                tmpIndex += lineSize;
                actualIndex -= lineSize;
            }

            mIsValid = true;
            return true;
        }
    }
}
