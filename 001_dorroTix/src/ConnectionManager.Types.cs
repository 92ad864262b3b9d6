/*
 * Declares ConnectionManager's callback signatures, status and failure enums, and three private
 * record types that track work still in progress: peer connect requests awaiting a response, paged
 * peer queries, and instant messages arriving in parts. It also holds the list of partial instant
 * messages, the service number, the authentication transaction ID and a closing flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace dorroTix
{
    public partial class ConnectionManager : IDisposable
    {
        /// <summary>
        /// Success is paired with a SessionFailReason, so one callback reports both outcomes.
        /// </summary>
        public delegate void SessionOpenCallback(ConnectionManager ConnectionManager, bool Success, SessionFailReason Reason);
        public delegate void SessionDrop(ConnectionManager ConnectionManager);
        public delegate void SessionOpenSuccess(ConnectionManager ConnectionManager);
        public delegate void SessionOpenFailure(ConnectionManager ConnectionManager, SessionFailReason Reason);
        public delegate void StatusChange(object sender, ConnectionManagerStatus Status);
        public delegate void StateTractActionFailed(Guid TransactionUID);
        public delegate void PeerConnect(Peer Peer, Guid TransactionUID);
        public delegate void PeerAccept(Peer Peer, Guid TransactionUID);
        public delegate void PeerConnectFailure(Guid PeerCheckpointUID, Guid PeerUID, Guid TransactionUID, PeerConnectFailureReason Reason);
        public delegate void PeerQueryCompleted(List<Peer> FoundPeers, bool Completed, Guid TransactionUID, int Page, int PageLimit, int TotalPeers);
        public delegate void PeerStateChanged(Peer Peer, uint State);
        public delegate void ReceiveInstantMessage(Guid PeerUID, Guid PeerCheckpointUID, Guid TransactionUID, int Type, byte[] Data);
        public delegate void SendInstantMessageComplete(Guid TransactionUID, bool Success);
        public delegate void NetworkInterfaceChange(ConnectionManager ConnectionManager, IPAddress NewAddress);
        /// <summary>
        /// Returns a bool, so the handler decides whether an incoming peer connection is accepted.
        /// </summary>
        public delegate bool AcceptPeerConnection(Peer Peer, ConnectionType ConnectionType);
        public delegate void PeerConnectCallback(Peer Peer, Guid PeerCheckpointUID, Guid PeerUID, Guid TransactionUID, bool Success, PeerConnectFailureReason Reason);

        /// <summary>
        /// NONE is the first member, so it is the default value of the type.
        /// </summary>
        public enum ConnectionManagerStatus
        {
            NONE,
            DOWN,
            CONNECTING,
            CONNECTED
        }

        public enum PeerConnectFailureReason
        {
            UNKNOWN,
            REFUSED_BY_PEER,
            PEER_NOT_FOUND,
            OPERATION_FORBIDEN_ON_NETWORK,
            TIMEOUT_EXPIRED
        }
        
        public enum SessionFailReason
        {
            NONE,
            TIMEOUT_EXPIRED,
            AUTHENTFICATION_FAILURE,
            SERVER_UNREACHABLE,
            CLIENT_ERROR,
            API_VERSION_UNSUPPORTED
        }

        /// <summary>
        /// A PeerConnectRequest waiting for its PeerConnectResponse.
        /// </summary>
        private class PendingConnection
        {
            /// <summary>
            /// Used to match a response to this request.
            /// </summary>
            public Guid TransactionUid;
            public CheckPointMessage Message;
            public PeerConnectCallback PeerConnectCallback;
            /// <summary>
            /// Handler for changes in the peer's connection state, kept with the request it belongs
            /// to.
            /// </summary>
            public PeerConnectionManager.PeerConnectionStateChange PeerStateChangedHandler;
        }

        /// <summary>
        /// A peer query waiting for its QueryPeersResponse parts.
        /// </summary>
        private class PendingRequest
        {
            public PeerQueryCompleted PeerQueryCompleted;
            /// <summary>
            /// Peers collected so far from the parts received.
            /// </summary>
            public List<Peer> AvailableData;
            public Guid TransactionUid;
            public DateTime StartDateTime;
            /// <summary>
            /// Tracks progress through a response that arrives in parts: the part reached so far
            /// against the expected count.
            /// </summary>
            public int PartDataCurrent;
            public int PartDataCount;
            /// <summary>
            /// Set when the query has outlived its allowed time.
            /// </summary>
            public bool Expired;
        }

        /// <summary>
        /// The parts of an instant message received so far.
        /// </summary>
        private class InstantMessageDescription
        {
            /// <summary>
            /// When the entry was last touched, so stale partial messages can be found.
            /// </summary>
            public DateTime LastAccess;
            public Guid TransactionUid;
            public int Parts;
            public int Sum;
            /// <summary>
            /// One byte array per part of the message.
            /// </summary>
            public byte[][] Data;
        }

        private List<InstantMessageDescription> instantMessageParts = new List<InstantMessageDescription>();
        private int service;
        private Guid authenticationTransactionUid;
        /// <summary>
        /// Volatile, so a change made on one thread is seen by reads on other threads without a
        /// lock.
        /// </summary>
        private volatile bool closing;
    }
}
