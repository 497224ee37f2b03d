using System.Collections.Generic;

using Carbon.Network;

namespace Carbon.Simulation.Data
{
    /// <summary>
    /// The seats of a lobby, indexed by slot id.
    /// </summary>
    public class PlayerLoadoutCollection
    {
        public List<PlayerLoadoutSlot> LoadoutSlots { get; set; } = new List<PlayerLoadoutSlot>();

        /// <summary>
        /// Index of the player's seat, or -1 when the player has none.
        /// </summary>
        public int FindPlayerLoadoutSlotIndex(NetworkPlayerID playerID)
        {
            return LoadoutSlots.FindIndex(slot => slot.NetworkPlayerID == playerID);
        }

        /// <summary>
        /// The seat at slotIndex, or an empty seat when there is no such seat yet.
        /// </summary>
        public PlayerLoadoutSlot GetPlayerLoadoutSlot(int slotIndex)
        {
            if (slotIndex >= 0 && slotIndex < LoadoutSlots.Count)
            {
                return LoadoutSlots[slotIndex];
            }
            return PlayerLoadoutSlot.EmptyPlayerLoadout(slotIndex);
        }

        /// <summary>
        /// The lowest empty seat, or Count when every seat is taken.
        /// </summary>
        public int FindFreeSlotIndex()
        {
            int index = LoadoutSlots.FindIndex(slot => slot.NetworkPlayerID == NetworkPlayerID.kInvalidID);
            return index == -1 ? LoadoutSlots.Count : index;
        }

        /// <summary>
        /// The slot ids of the seats of the given player type.
        /// </summary>
        public IEnumerable<int> GetSlotIDs(PlayerType playerType)
        {
            var slotIDs = new List<int>();
            for (int index = 0; index < LoadoutSlots.Count; index++)
            {
                if (LoadoutSlots[index].PlayerType == playerType)
                {
                    slotIDs.Add(index);
                }
            }
            return slotIDs;
        }
    }
}
