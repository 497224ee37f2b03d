/*
 * Plain data holder for one owned inventory entry. Ownership, attribute ID, market item and Steam
 * instance are fixed at construction; only Quantity changes afterward.
 */
using Carbon.Online.Inventory;
using Carbon.Online.Market;

namespace Systems.Online.Steam.Inventory
{
    public class SteamProfileItem : IProfileItem
    {
        public ProfileOwnership Ownership { get; private set; }
        public string AttributeID { get; private set; }
        public IMarketItem CorrespondingItem { get; private set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Always-owned roster items carry 0 here.
        /// </summary>
        public ulong InstanceID { get; private set; }

        public SteamProfileItem(ProfileOwnership ownership, string attributeID, IMarketItem marketItem, ulong instanceID)
        {
            Ownership = ownership;
            AttributeID = attributeID;
            CorrespondingItem = marketItem;
            InstanceID = instanceID;
        }
    }
}
