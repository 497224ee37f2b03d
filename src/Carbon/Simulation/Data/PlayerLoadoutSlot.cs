using Carbon.Network;

namespace Carbon.Simulation.Data
{
    /// <summary>
    /// Whether a loadout slot belongs to a human player.
    /// </summary>
    public enum PlayerType
    {
        PlayerHuman
    }

    /// <summary>
    /// What a player brings into a match; Faction is -1 when none was chosen.
    /// </summary>
    public struct PlayerLoadoutRoster
    {
        // Internal, not public: LitJson would otherwise write this static member inside every
        // roster, without end.
        internal static readonly PlayerLoadoutRoster kEmptyRoster = new PlayerLoadoutRoster { Faction = -1 };

        public int Faction;

        /// <summary>
        /// Makes this roster a copy of other.
        /// </summary>
        public void Copy(PlayerLoadoutRoster other)
        {
            Faction = other.Faction;
        }
    }

    /// <summary>
    /// One seat of a lobby: the player in it, whether they are ready, and their roster. An empty
    /// seat holds NetworkPlayerID.kInvalidID.
    /// </summary>
    public struct PlayerLoadoutSlot
    {
        // Internal for the same reason as PlayerLoadoutRoster.kEmptyRoster.
        internal static readonly PlayerLoadoutSlot kDefaultPlayerLoadout = EmptyPlayerLoadout(-1);

        public int SlotID;
        public PlayerType PlayerType;
        public string Name;
        public NetworkPlayerID NetworkPlayerID;
        public bool Ready;
        public int SelectedAvatar;
        public PlayerLoadoutRoster Roster;

        /// <summary>
        /// An empty seat with the given slot id.
        /// </summary>
        public static PlayerLoadoutSlot EmptyPlayerLoadout(int slotID)
        {
            return new PlayerLoadoutSlot
            {
                SlotID = slotID,
                PlayerType = PlayerType.PlayerHuman,
                Name = string.Empty,
                NetworkPlayerID = NetworkPlayerID.kInvalidID,
                Ready = false,
                SelectedAvatar = 0,
                Roster = PlayerLoadoutRoster.kEmptyRoster
            };
        }

        public PlayerLoadoutSlot Copy()
        {
            return this;
        }
    }
}
