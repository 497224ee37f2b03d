/*
 * Conversion helpers shared by the Steam workshop code. They map visibility in both directions,
 * hold the buffer sizes used for Steam's string outputs, and read one query result's key-value
 * tags into a dictionary.
 */
using System;
using System.Collections.Generic;

using Carbon.Online.UGC;

using Steamworks;

namespace Systems.Online.Steam.UGC
{
    public static class UGCUtils
    {
        /// <summary>
        /// Buffer length passed to GetItemInstallInfo for the install folder path.
        /// </summary>
        public const uint kFolderPathSize = 256;
        /// <summary>
        /// Buffer length for each key and each value read from a query result.
        /// </summary>
        public const Int32 kMaxKeyValueLength = 255;

        /// <summary>
        /// Any Steam visibility other than public or friends-only, including unlisted, is reported
        /// as Private.
        /// </summary>
        public static UGCItemVisibility GetUGCItemVisibility(ERemoteStoragePublishedFileVisibility steamVisibility)
        {
            switch (steamVisibility)
            {
                case ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic:
                    return UGCItemVisibility.Public;
                case ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly:
                    return UGCItemVisibility.FriendsOnly;
                default:
                    return UGCItemVisibility.Private;
            }
        }

        /// <summary>
        /// Anything other than Public or FriendsOnly is sent to Steam as private.
        /// </summary>
        public static ERemoteStoragePublishedFileVisibility GetSteamUGCItemVisibility(UGCItemVisibility visibility)
        {
            switch (visibility)
            {
                case UGCItemVisibility.Public:
                    return ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic;
                case UGCItemVisibility.FriendsOnly:
                    return ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly;
                default:
                    return ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate;
            }
        }

        /// <summary>
        /// Reads all tags of one query result; a tag whose read fails is skipped. Repeated keys
        /// keep the last value read, so (mode, ctf) followed by (mode, koth) gives {mode: koth}.
        /// </summary>
        public static Dictionary<string, string> GetQueryKeyValueTags(UGCQueryHandle_t queryRequestHandle, uint queryResultIndex)
        {
            uint valueCount = SteamUGC.GetQueryUGCNumKeyValueTags(queryRequestHandle, queryResultIndex);
            Dictionary<string, string> returnValue = new Dictionary<string, string>((int)valueCount);

            for(uint valueIndex = 0; valueIndex < valueCount; valueIndex++)
            {
                string key;
                string value;
                if (SteamUGC.GetQueryUGCKeyValueTag(queryRequestHandle, queryResultIndex, valueIndex,
                    out key, kMaxKeyValueLength, out value, kMaxKeyValueLength))
                {
                    returnValue[key] = value;
                }
            }

            return returnValue;
        }
    }
}
