using Carbon.Core.Collections;

namespace Carbon.Network
{
    /// <summary>
    /// A platform player group (lobby) carrying membership and group messages.
    /// </summary>
    public interface IPlayerGroupProxy
    {
        /// <summary>
        /// When true the group takes no new members.
        /// </summary>
        bool IsClosed { get; set; }

        Collection<NetworkPlayerID> MemberIDs { get; }

        int MaxMemberCount { get; set; }

        long WorstCaseLatencyMS { get; }

        event PlayerGroupProxyGroupCreatedHandler OnGroupCreated;
        event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin;
        event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave;
        event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage;
        event PlayerGroupProxyHostMigratedHandler OnHostMigrated;

        /// <summary>
        /// Joins the group as a member and announces the local player.
        /// </summary>
        bool Join();

        /// <summary>
        /// Starts hosting the group; it starts closed unless told otherwise.
        /// </summary>
        bool Create(int maxPlayers, bool startClosed = true);

        void Leave();

        bool Kick(NetworkPlayerID playerID);

        bool IsMember(NetworkPlayerID playerID);

        /// <summary>
        /// Sends to every member.
        /// </summary>
        void Send(Message msg);

        /// <summary>
        /// Sends to one member; nothing is sent to the local player.
        /// </summary>
        void Send(NetworkPlayerID playerID, Message msg);
    }
}
