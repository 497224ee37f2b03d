/*
 * Tracks each player's connection as Closed, Pending or Open on top of a transport whose
 * DataReceived event feeds OnTransportDataReceived. Initialize must run before anything else: it
 * sets the clock, factory, transport, shared send buffer and reader, and subscribes to the
 * transport. Every outgoing message goes through Send, which fills one shared buffer, so one send
 * must finish before the next starts. The host's periodic Update closes silent connections and
 * broadcasts the view that refreshes each peer's LastReceiveTimeMS. Shutdown closes everything and
 * unsubscribes.
 */
using System.Collections.Generic;
using System.IO;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Keeps a connection per player over a transport: opens it with a request/reply handshake,
    /// sends messages as [UInt16 type][body], exchanges each side's network view once a second
    /// (which also keeps the connection alive), closes silent connections after a timeout, and
    /// raises events with the decoded messages.
    /// </summary>
    public abstract class ConnectionManagerBase : IConnectionManager
    {
        /// <summary>
        /// Size of mSendBuffer; the writer's stream wraps exactly this many bytes, so the type
        /// header plus the body must fit in 65536 bytes.
        /// </summary>
        private const int kMaxPacketSize = 64 * 1024;
        /// <summary>
        /// Example: view sent at 2000 ms and nothing changed since; an Update at 2999 sends
        /// nothing, an Update at 3000 sends.
        /// </summary>
        private const long kNetworkViewIntervalMS = 1000;
        /// <summary>
        /// A Pending or Open connection is closed by the first Update where now minus
        /// LastReceiveTimeMS reaches this; last heard at 5000 ms means closed by an Update at 15000
        /// ms or later.
        /// </summary>
        private const long kConnectionTimeoutMS = 10000;

        protected readonly object mLockObject = new object();

        /// <summary>
        /// Set by <see cref="Initialize"/>.
        /// </summary>
        protected IClock mClock;

        /// <summary>
        /// Entries are added but never removed; a closed player keeps its entry in the Closed
        /// state, and GetOrAddConnection reuses it on reopening.
        /// </summary>
        private readonly Dictionary<NetworkPlayerID, ConnectionData> mConnections = new Dictionary<NetworkPlayerID, ConnectionData>();
        private NetworkMessageFactory mMessageFactory;
        private TransportLayerBase mTransportLayer;
        private NetworkPlayerID mLocalPlayerID;
        /// <summary>
        /// Shared by every Send: mWriter writes into it, and the transport is handed it with
        /// mWriter.DataLength as the length.
        /// </summary>
        private byte[] mSendBuffer;
        private BinaryStreamWriter mWriter;
        private BinaryStreamReader mReader;
        /// <summary>
        /// Time of the last view broadcast; Initialize sets it to the start time, so the first
        /// periodic view goes out one interval later.
        /// </summary>
        private long mLastNetworkViewTimeMS;
        /// <summary>
        /// Set when a connection opens or closes, so the next Update broadcasts at once instead of
        /// waiting for the interval.
        /// </summary>
        private bool mNetworkViewChanged;
        private IDebugPlayerPing mDebugPlayerPing;

        public abstract bool IsMatchMakingConnected { get; }

        public abstract bool IsNetworkingEnabled { get; }

        public NetworkPlayerID LocalPlayerID { get { return mLocalPlayerID; } }

        /// <summary>
        /// TimedOut once a connection was dropped for silence, until a connection opens again.
        /// </summary>
        public TimeoutStatus TimeoutStatus { get; private set; }

        public event NetworkConnectionHandler NetworkConnectionOpen;
        public event NetworkConnectionHandler NetworkConnectionDisconnect;
        public event NetworkConnectionMessageHandler NetworkConnectionMessageReceive;

        public virtual void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            mClock = clock;
            mMessageFactory = messageFactory;
            mTransportLayer = transportLayer;
            mLocalPlayerID = NetworkPlayerIDManager.Instance.LocalPlayerID;
            mSendBuffer = new byte[kMaxPacketSize];
            mWriter = new BinaryStreamWriter(new MemoryStream(mSendBuffer, 0, kMaxPacketSize), false);
            mReader = new BinaryStreamReader(new MemoryStream(0), false);
            mLastNetworkViewTimeMS = clock.GetElapsedTimeSinceStart();
            mTransportLayer.DataReceived += OnTransportDataReceived;
        }

        /// <summary>
        /// Closes the connections that went silent and sends the network view when it changed or
        /// once per interval.
        /// </summary>
        public virtual void Update()
        {
            long now = mClock.GetElapsedTimeSinceStart();

            // Silent players are collected first and closed afterwards: Close raises
            // NetworkConnectionDisconnect, and a handler that opened a connection would add to
            // mConnections during the enumeration.
            var silent = new List<NetworkPlayerID>();
            foreach (var connection in mConnections)
            {
                if (connection.Value.ConnectionState != ConnectionState.Closed
                    && now - connection.Value.LastReceiveTimeMS >= kConnectionTimeoutMS)
                {
                    silent.Add(connection.Key);
                }
            }
            foreach (var playerID in silent)
            {
                // Set before each Close so disconnect handlers already see TimedOut; a later
                // SetOpen resets it to None.
                TimeoutStatus = TimeoutStatus.TimedOut;
                Close(playerID, false);
            }

            if (mNetworkViewChanged || now - mLastNetworkViewTimeMS >= kNetworkViewIntervalMS)
            {
                SendNetworkView(now);
            }
        }

        /// <summary>
        /// Closes every connection, telling the peers.
        /// </summary>
        public void Shutdown()
        {
            // Keys are copied for the same reason as in Update: Close raises an event whose
            // handlers may change mConnections.
            foreach (var playerID in new List<NetworkPlayerID>(mConnections.Keys))
            {
                Close(playerID, true);
            }
            mTransportLayer.DataReceived -= OnTransportDataReceived;
        }

        public abstract bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers);

        public abstract bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players);

        public void SetDebugPlayerPing(IDebugPlayerPing playerPing)
        {
            mDebugPlayerPing = playerPing;
        }

        /// <summary>
        /// Sends an open request unless a connection is already open or pending. The local player
        /// gets no connection (false).
        /// </summary>
        public bool OpenConnection(NetworkPlayerID playerID)
        {
            if (playerID == mLocalPlayerID)
            {
                return false;
            }

            // Creates the entry on first use; a new ConnectionData is Closed because Closed is the
            // enum's first value.
            ConnectionData data = GetOrAddConnection(playerID);
            if (data.ConnectionState == ConnectionState.Closed)
            {
                data.ConnectionState = ConnectionState.Pending;
                // Starts the timeout at the request: requested at 1000 ms with no reply, the
                // Update at 11000 ms closes the Pending connection.
                data.LastReceiveTimeMS = mClock.GetElapsedTimeSinceStart();
                Send(playerID, new ConnectionControlMessage(MessageType.ConnectionRequest));
            }
            return true;
        }

        /// <summary>
        /// Tells the peer, closes the transport session and raises NetworkConnectionDisconnect.
        /// </summary>
        public void RequestCloseConnection(NetworkPlayerID playerID)
        {
            Close(playerID, true);
        }

        public bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool includePending)
        {
            ConnectionState state = GetConnectionDataForPlayerID(playerID).ConnectionState;
            return state == ConnectionState.Open || (includePending && state == ConnectionState.Pending);
        }

        /// <summary>
        /// Sends over an open or pending connection; false when there is none or the transport
        /// refuses.
        /// </summary>
        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            // Pending counts, so messages can go out before the reply arrives; the receiving side
            // drops application messages while it is not Open.
            if (!IsPlayerConnectionOpen(playerID, true))
            {
                return false;
            }
            return Send(playerID, message);
        }

        public void AddPlayerVPings(NetworkPlayerID playerID, int variancePing)
        {
            ConnectionData data;
            if (mConnections.TryGetValue(playerID, out data))
            {
                data.VariancePing = variancePing;
            }
        }

        /// <summary>
        /// The open connections the player last reported, each with the ms since it last heard
        /// from that peer; null before its first report or once closed.
        /// </summary>
        protected KeyValuePair<NetworkPlayerID, long>[] GetNetworkViewForPlayerID(NetworkPlayerID playerID)
        {
            ConnectionData data;
            return mConnections.TryGetValue(playerID, out data) ? data.NetworkView : null;
        }

        /// <summary>
        /// Never null: an unknown player gets a Closed connection.
        /// </summary>
        protected ConnectionData GetConnectionDataForPlayerID(NetworkPlayerID playerID)
        {
            ConnectionData data;
            return mConnections.TryGetValue(playerID, out data) ? data : new ConnectionData();
        }

        private ConnectionData GetOrAddConnection(NetworkPlayerID playerID)
        {
            ConnectionData data;
            if (!mConnections.TryGetValue(playerID, out data))
            {
                data = new ConnectionData();
                mConnections.Add(playerID, data);
            }
            return data;
        }

        private bool Send(NetworkPlayerID playerID, Message message)
        {
            mWriter.Truncate();
            // Wire layout is [UInt16 type][body]; OnTransportDataReceived reads the type back the
            // same way before the factory reads the body.
            mWriter.WriteUInt16((ushort)message.UniqueType);
            message.Write(mWriter);
            return mTransportLayer.SendNetworkData(mSendBuffer, mWriter.DataLength, playerID);
        }

        private void SendNetworkView(long now)
        {
            mNetworkViewChanged = false;
            mLastNetworkViewTimeMS = now;

            var view = new ConnectionControlMessage(MessageType.ConnectionNetworkView);
            foreach (var connection in mConnections)
            {
                if (connection.Value.ConnectionState == ConnectionState.Open)
                {
                    // Each entry is how long ago this side last heard from that peer; now 7300 ms
                    // and last heard 7000 ms gives 300.
                    view.NetworkView.Add(new KeyValuePair<NetworkPlayerID, long>(connection.Key, now - connection.Value.LastReceiveTimeMS));
                }
            }
            foreach (var entry in view.NetworkView)
            {
                Send(entry.Key, view);
            }
        }

        private void SetOpen(NetworkPlayerID playerID, ConnectionData data)
        {
            // Only the transition to Open raises NetworkConnectionOpen, so a repeated request or
            // reply fires nothing.
            if (data.ConnectionState != ConnectionState.Open)
            {
                data.ConnectionState = ConnectionState.Open;
                mNetworkViewChanged = true;
                TimeoutStatus = TimeoutStatus.None;
                if (NetworkConnectionOpen != null)
                {
                    NetworkConnectionOpen(playerID);
                }
            }
        }

        private void Close(NetworkPlayerID playerID, bool notifyPeer)
        {
            ConnectionData data;
            // Unknown or already Closed players return here, so NetworkConnectionDisconnect fires
            // once per connection.
            if (!mConnections.TryGetValue(playerID, out data) || data.ConnectionState == ConnectionState.Closed)
            {
                return;
            }

            if (notifyPeer)
            {
                // Sent before mTransportLayer.CloseConnection ends the transport session for this
                // player.
                Send(playerID, new ConnectionControlMessage(MessageType.ConnectionClose));
            }
            data.ConnectionState = ConnectionState.Closed;
            data.NetworkView = null;
            mNetworkViewChanged = true;
            mTransportLayer.CloseConnection(playerID);
            if (NetworkConnectionDisconnect != null)
            {
                NetworkConnectionDisconnect(playerID);
            }
        }

        /// <summary>
        /// Decodes a packet before the transport reuses its buffer; control messages are handled
        /// here, the rest raised while the connection is open.
        /// </summary>
        private void OnTransportDataReceived(byte[] buffer, int length, NetworkPlayerID sender)
        {
            // A packet shorter than the two-byte type header is dropped.
            if (length < sizeof(ushort))
            {
                return;
            }

            mReader.ResetContents(buffer, length);
            MessageType type = (MessageType)mReader.ReadUInt16();
            // The factory reads the body from mReader after the type; a null result drops the
            // packet without creating an entry or refreshing any timeout.
            Message message = mMessageFactory.ConstructItem(type, mReader);
            if (message == null)
            {
                return;
            }

            // Any sender that gets this far gains an entry, even one never opened locally.
            ConnectionData data = GetOrAddConnection(sender);
            switch (type)
            {
                case MessageType.ConnectionRequest:
                    // Opens from Closed or Pending; when both sides request at once, each replies
                    // and opens, and the later replies are ignored because neither side is Pending
                    // any more.
                    Send(sender, new ConnectionControlMessage(MessageType.ConnectionReply));
                    SetOpen(sender, data);
                    break;

                case MessageType.ConnectionReply:
                    // A reply only completes a local request; one arriving while Closed or Open
                    // changes nothing.
                    if (data.ConnectionState == ConnectionState.Pending)
                    {
                        SetOpen(sender, data);
                    }
                    break;

                case MessageType.ConnectionClose:
                    Close(sender, false);
                    break;

                case MessageType.ConnectionNetworkView:
                    if (data.ConnectionState == ConnectionState.Open)
                    {
                        // ToArray stores a copy separate from the message's list; views from peers
                        // that are not Open are discarded.
                        data.NetworkView = ((ConnectionControlMessage)message).NetworkView.ToArray();
                    }
                    break;

                default:
                    // Application messages from a Pending or Closed peer are dropped rather than
                    // raised.
                    if (data.ConnectionState == ConnectionState.Open && NetworkConnectionMessageReceive != null)
                    {
                        NetworkConnectionMessageReceive(sender, message);
                    }
                    break;
            }

            // Any accepted packet refreshes the timeout, whether it is a control message or not;
            // after a ConnectionClose the state is Closed, so the time is left unchanged.
            if (data.ConnectionState != ConnectionState.Closed)
            {
                data.LastReceiveTimeMS = mClock.GetElapsedTimeSinceStart();
            }
        }
    }
}
