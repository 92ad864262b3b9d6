using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace dorroTix
{
    /// <summary>
    /// Opens a direct TCP connection between two peers. Both sides exchange HandshakeMessages through the
    /// handshake endpoint that the checkpoint names; the acceptor listens, the connector connects to it.
    /// </summary>
    public class PeerConnectionManager
    {
        public delegate void PeerConnectionStateChange(PeerConnectionManager sender, bool Success, ConnectionManager.PeerConnectFailureReason Reason);

        /// <summary>
        /// Raised once, when the handshake succeeds or fails.
        /// </summary>
        public event PeerConnectionStateChange PeerStateChanged;

        private readonly ConnectionManager connectionManager;
        private readonly IPEndPoint handshakeEP;
        private readonly Guid handshakeCard;
        private readonly ConnectionType connectionType;
        private readonly ConnectionManager.PeerConnectCallback callback;

        public Peer Peer { get; private set; }
        public ConnectRole Role { get; private set; }
        public Guid TransactionUid { get; private set; }
        public int HandshakeIdentifikator { get; private set; }

        public PeerConnectionManager(ConnectionManager ConnectionManager, IPEndPoint HandshakeEP, Guid HandshakeCard, int HandshakeIdentifikator,
            Guid TransactionUid, Peer RemotePeer, ConnectionType ConnectionType, ConnectRole Role, ConnectionManager.PeerConnectCallback Callback)
        {
            this.connectionManager = ConnectionManager;
            this.handshakeEP = HandshakeEP;
            this.handshakeCard = HandshakeCard;
            this.HandshakeIdentifikator = HandshakeIdentifikator;
            this.TransactionUid = TransactionUid;
            this.Peer = RemotePeer;
            this.connectionType = ConnectionType;
            this.Role = Role;
            this.callback = Callback;

            // All fields are set before the thread starts, so Handshake sees them. As a background
            // thread it does not keep the process alive.
            new Thread(Handshake) { IsBackground = true }.Start();
        }

        private void Handshake()
        {
            // Used in milliseconds for the socket timeouts and for every wait below.
            int timeout = connectionManager.CheckPointTimeout;
            Peer local = connectionManager.LocalPeer;
            // A new value for each handshake; half of the tunnel secret comes from each side.
            Guid secret = Guid.NewGuid();
            Socket listener = null;
            Socket rendezvous = null;

            try
            {
                HandshakeMessage mine = new HandshakeMessage();
                mine.Type = HandshakeMessage.HandshakeMessageType.Connect;
                mine.HandshakeCard = handshakeCard;
                mine.ConnectRole = Role;
                mine.Peer = local;
                mine.Secret = secret;
                mine.Address = local.PublicEP == null ? null : local.PublicEP.Address;
                mine.LocalAddress = local.LocalEP == null ? null : local.LocalEP.Address;

                if (Role == ConnectRole.Accept)
                {
                    listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Port 0 lets the OS pick a free port. The port actually bound is read back
                    // and sent to the other side.
                    int port = connectionManager.AcceptPortQueue.Count > 0 ? connectionManager.AcceptPortQueue.Dequeue() : 0;
                    listener.Bind(new IPEndPoint(IPAddress.Any, port));
                    listener.Listen(1);
                    mine.Ports = new List<int> { ((IPEndPoint)listener.LocalEndPoint).Port };
                }

                // Both roles connect here and write their message before reading, so neither side
                // waits for the other to speak first.
                rendezvous = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                rendezvous.ReceiveTimeout = timeout;
                rendezvous.SendTimeout = timeout;
                ConnectWithin(rendezvous, handshakeEP, timeout);
                WriteFrame(rendezvous, mine.GetBytes());
                HandshakeMessage theirs = HandshakeMessage.ParseHandshakeMessage(ReadFrame(rendezvous));

                // Equal public addresses make the connector dial the LocalAddress. If either
                // address is null, the public address is used.
                TunnelOpenMethod method = theirs.Address != null && mine.Address != null && theirs.Address.Equals(mine.Address)
                    ? TunnelOpenMethod.EqualPublicIP : TunnelOpenMethod.OpenInternet;
                Socket tunnel;
                if (Role == ConnectRole.Connect)
                {
                    tunnel = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPAddress address = method == TunnelOpenMethod.EqualPublicIP ? theirs.LocalAddress : theirs.Address;
                    // The acceptor sends its listening port as the only entry.
                    ConnectWithin(tunnel, new IPEndPoint(address, theirs.Ports[0]), timeout);
                }
                else
                {
                    IAsyncResult accept = listener.BeginAccept(null, null);
                    // On timeout the finally block closes the listener, which abandons the pending
                    // accept.
                    if (!accept.AsyncWaitHandle.WaitOne(timeout))
                        throw new TimeoutException();
                    tunnel = listener.EndAccept(accept);
                }

                // Ordered by role, not by which side is local, so both ends build the same 32
                // bytes: the connector's 16-byte Guid, then the acceptor's.
                Guid connectorSecret = Role == ConnectRole.Connect ? secret : theirs.Secret;
                Guid acceptorSecret = Role == ConnectRole.Connect ? theirs.Secret : secret;
                Peer.TunnelSecretData = Helper.CombineByteArrays(connectorSecret.ToByteArray(), acceptorSecret.ToByteArray());
                Peer.NATTravMethodsUsed = new List<TunnelOpenMethod> { method };
                Peer.Socket = tunnel;
            }
            catch (Exception e)
            {
                Logger.WriteLogEntry(this, "handshake failed: " + e.Message);
                // Only timeouts map to TIMEOUT_EXPIRED. Every other error, including a rendezvous
                // closed early, is reported as OPERATION_FORBIDEN_ON_NETWORK.
                bool timedOut = e is TimeoutException || (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.TimedOut);
                Finish(false, timedOut ? ConnectionManager.PeerConnectFailureReason.TIMEOUT_EXPIRED : ConnectionManager.PeerConnectFailureReason.OPERATION_FORBIDEN_ON_NETWORK);
                return;
            }
            finally
            {
                // Runs on both success and failure. The accepted tunnel socket is separate from
                // the listener and stays open.
                if (listener != null)
                    listener.Close();
                if (rendezvous != null)
                    rendezvous.Close();
            }
            // Reached after the finally block, so the rendezvous and listener are already closed
            // when subscribers are told.
            Finish(true, ConnectionManager.PeerConnectFailureReason.UNKNOWN);
        }

        private void Finish(bool success, ConnectionManager.PeerConnectFailureReason reason)
        {
            // The event fires before the callback.
            Helper.Raise(PeerStateChanged, this, success, reason);
            if (callback != null)
                callback(success ? Peer : null, Peer.CheckPointUID, Peer.UID, TransactionUid, success, reason);
        }

        private static void ConnectWithin(Socket socket, IPEndPoint endPoint, int timeout)
        {
            IAsyncResult connect = socket.BeginConnect(endPoint, null, null);
            if (!connect.AsyncWaitHandle.WaitOne(timeout))
            {
                socket.Close();
                throw new TimeoutException();
            }
            try
            {
                socket.EndConnect(connect);
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        /// <summary>
        /// Writes a handshake frame: its length in two bytes, then the message.
        /// </summary>
        public static void WriteFrame(Socket socket, byte[] message)
        {
            // The length goes into a ushort, so a message must be at most 65535 bytes.
            // BitConverter uses host byte order and ReadFrame decodes with it too, so both ends
            // must share endianness.
            socket.Send(Helper.CombineByteArrays(BitConverter.GetBytes((ushort)message.Length), message));
        }

        /// <summary>
        /// Reads a handshake frame written by WriteFrame.
        /// </summary>
        public static byte[] ReadFrame(Socket socket)
        {
            byte[] length = ReadExactly(socket, 2);
            return ReadExactly(socket, BitConverter.ToUInt16(length, 0));
        }

        private static byte[] ReadExactly(Socket socket, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                // Receive returns 0 once the peer has closed the connection. Throwing here stops
                // the loop from spinning.
                if (n == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                read += n;
            }
            return buffer;
        }
    }
}
