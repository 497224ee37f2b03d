namespace Carbon.Network
{
    /// <summary>
    /// Player id helpers; the local-player and display-name questions go to the calling thread's
    /// <see cref="NetworkPlayerIDManager.Instance"/>.
    /// </summary>
    public static class NetworkPlayerIDExtensions
    {
        public static bool IsValid(this NetworkPlayerID id)
        {
            return id != NetworkPlayerID.kInvalidID;
        }

        /// <summary>
        /// True for the local player, or for the observed player while one is observed.
        /// </summary>
        public static bool IsLocalPlayer(this NetworkPlayerID id)
        {
            return NetworkPlayerIDManager.Instance.IsLocalPlayer(id);
        }

        public static string GetDisplayName(this NetworkPlayerID id)
        {
            return NetworkPlayerIDManager.Instance.GetDisplayName(id);
        }

        /// <summary>
        /// Sets idString to the decimal form of the id.
        /// </summary>
        public static void GetStringIDs(this NetworkPlayerID id, ref string idString)
        {
            idString = id.ID.ToString();
        }
    }
}
