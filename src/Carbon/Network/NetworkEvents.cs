/*
 * Declares the event payloads, one class per occurrence, all deriving from the empty NetworkEvent.
 * Each class sets its properties once in its constructor and exposes them through private setters,
 * so a posted event cannot be changed from outside. Every class except NetworkEvent and
 * GroupDisconnectEvent carries the GroupID it concerns, so a consumer can tell apart events from
 * different groups.
 */
namespace Carbon.Network
{
    /// <summary>
    /// Base of the events a player group posts to its event queue.
    /// </summary>
    public abstract class NetworkEvent
    {
    }

    /// <summary>The local player created a group.</summary>
    public class GroupCreateEvent : NetworkEvent
    {
        /// <summary>
        /// PlayerGroupSetupStatus declares Success as its only named value.
        /// </summary>
        public PlayerGroupSetupStatus Status { get; private set; }
        public ulong GroupID { get; private set; }

        public GroupCreateEvent(PlayerGroupSetupStatus status, ulong groupID)
        {
            Status = status;
            GroupID = groupID;
        }
    }

    /// <summary>The local player entered a group.</summary>
    public class GroupEnterEvent : NetworkEvent
    {
        /// <summary>
        /// Uses the same status values as GroupCreateEvent; GroupID is the group that was entered
        /// rather than created.
        /// </summary>
        public PlayerGroupSetupStatus Status { get; private set; }
        public ulong GroupID { get; private set; }

        public GroupEnterEvent(PlayerGroupSetupStatus status, ulong groupID)
        {
            Status = status;
            GroupID = groupID;
        }
    }

    /// <summary>The local player lost the group.</summary>
    public class GroupDisconnectEvent : NetworkEvent
    {
    }

    /// <summary>A player joined the group.</summary>
    public class PlayerJoinEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }
        /// <summary>
        /// JoinType declares only Normal.
        /// </summary>
        public JoinType JoinType { get; private set; }
        public ulong GroupID { get; private set; }

        public PlayerJoinEvent(NetworkPlayerID playerID, JoinType joinType, ulong groupID)
        {
            PlayerID = playerID;
            JoinType = joinType;
            GroupID = groupID;
        }
    }

    /// <summary>A player left the group.</summary>
    public class PlayerLeaveEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }
        /// <summary>
        /// Disconnect or HostMigrate, so a consumer can tell a host change apart from a player
        /// dropping out.
        /// </summary>
        public PlayerGroupLeaveReason Reason { get; private set; }
        public ulong GroupID { get; private set; }

        public PlayerLeaveEvent(NetworkPlayerID playerID, PlayerGroupLeaveReason reason, ulong groupID)
        {
            PlayerID = playerID;
            Reason = reason;
            GroupID = groupID;
        }
    }

    /// <summary>A player sent a chat line.</summary>
    public class PlayerChatEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }
        /// <summary>
        /// All or Team, matching LobbyChatMessage.ChatType, which travels as a single byte.
        /// </summary>
        public PlayerChatType ChatType { get; private set; }
        public string ChatText { get; private set; }
        public ulong GroupID { get; private set; }

        public PlayerChatEvent(NetworkPlayerID playerID, PlayerChatType chatType, string chatText, ulong groupID)
        {
            PlayerID = playerID;
            ChatType = chatType;
            ChatText = chatText;
            GroupID = groupID;
        }
    }

    /// <summary>A player left the running game.</summary>
    public class PlayerExitGameEvent : NetworkEvent
    {
        /// <summary>
        /// Named ExitingPlayerID, unlike the PlayerID used by the other player events.
        /// </summary>
        public NetworkPlayerID ExitingPlayerID { get; private set; }
        public ulong GroupID { get; private set; }

        public PlayerExitGameEvent(NetworkPlayerID exitingPlayerID, ulong groupID)
        {
            ExitingPlayerID = exitingPlayerID;
            GroupID = groupID;
        }
    }

    /// <summary>A player voted to kick another.</summary>
    public class SessionKickVoteEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerToKick { get; private set; }
        public NetworkPlayerID Voter { get; private set; }
        public ulong GroupID { get; private set; }

        /// <summary>
        /// Takes the target before the voter; because both are NetworkPlayerID, a swap compiles and
        /// records the vote against the wrong player.
        /// </summary>
        public SessionKickVoteEvent(NetworkPlayerID playerToKick, NetworkPlayerID voter, ulong groupID)
        {
            PlayerToKick = playerToKick;
            Voter = voter;
            GroupID = groupID;
        }
    }

    /// <summary>A player reported its actions per minute.</summary>
    public class SessionPlayerAPMEvent : NetworkEvent
    {
        public int APM { get; private set; }
        public NetworkPlayerID PlayerID { get; private set; }
        public ulong GroupID { get; private set; }

        /// <summary>
        /// Takes the APM first and the player second, the reverse of the order in the join and
        /// leave events.
        /// </summary>
        public SessionPlayerAPMEvent(int apm, NetworkPlayerID playerID, ulong groupID)
        {
            APM = apm;
            PlayerID = playerID;
            GroupID = groupID;
        }
    }

    /// <summary>A player voted on a team's surrender.</summary>
    public class SessionPlayerSurrenderVoteEvent : NetworkEvent
    {
        /// <summary>
        /// These three values are raw ints passed through unchanged; nothing here checks their
        /// ranges.
        /// </summary>
        public int TeamID { get; private set; }
        public int SurrenderState { get; private set; }
        public int UpdateData { get; private set; }
        public NetworkPlayerID PlayerID { get; private set; }
        public ulong GroupID { get; private set; }

        /// <summary>
        /// Argument order is team, state, data, player, group; the first three are all int, so the
        /// compiler cannot catch a swap among them.
        /// </summary>
        public SessionPlayerSurrenderVoteEvent(int teamID, int surrenderState, int updateData, NetworkPlayerID playerID, ulong groupID)
        {
            TeamID = teamID;
            SurrenderState = surrenderState;
            UpdateData = updateData;
            PlayerID = playerID;
            GroupID = groupID;
        }
    }

    /// <summary>A player reported its ping variance.</summary>
    public class SessionPlayerVariancePingEvent : NetworkEvent
    {
        public int VariancePing { get; private set; }
        public NetworkPlayerID PlayerID { get; private set; }
        public ulong GroupID { get; private set; }

        /// <summary>
        /// Takes the variance first and the player second, the same order as SessionPlayerAPMEvent.
        /// </summary>
        public SessionPlayerVariancePingEvent(int variancePing, NetworkPlayerID playerID, ulong groupID)
        {
            VariancePing = variancePing;
            PlayerID = playerID;
            GroupID = groupID;
        }
    }
}
