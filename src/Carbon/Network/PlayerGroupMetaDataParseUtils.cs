using System;
using LitJson;

namespace Carbon.Network
{
    /// <summary>
    /// Turns values into the strings kept in lobby member data and back; the Parse methods return
    /// the given default for empty or unreadable text.
    /// </summary>
    public static class PlayerGroupMetaDataParseUtils
    {
        static PlayerGroupMetaDataParseUtils()
        {
            // A player id travels as its number; ids fit in a long.
            JsonMapper.RegisterExporter<NetworkPlayerID>((id, writer) => writer.Write(id.ID));
            JsonMapper.RegisterImporter<long, NetworkPlayerID>(value => new NetworkPlayerID((ulong)value));
            JsonMapper.RegisterImporter<int, NetworkPlayerID>(value => new NetworkPlayerID((ulong)value));
        }

        /// <summary>
        /// JSON text of the value's public fields and properties.
        /// </summary>
        public static string ConvertDataStructToString<T>(T data)
        {
            return JsonMapper.ToJson(data);
        }

        public static T ParseDataStructFromString<T>(string text, T defaultValue)
        {
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }

            try
            {
                return JsonMapper.ToObject<T>(text);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static int ParseIntFromString(string text, int defaultValue)
        {
            int value;
            return int.TryParse(text, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Reads "True"/"False" as written by bool.ToString.
        /// </summary>
        public static bool ParseBoolFromString(string text, bool defaultValue)
        {
            bool value;
            return bool.TryParse(text, out value) ? value : defaultValue;
        }
    }
}
