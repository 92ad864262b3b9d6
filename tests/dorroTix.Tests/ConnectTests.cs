using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dorroTix.Security;
using Xunit;

namespace dorroTix.Tests
{
    public class ConnectTests
    {
        private class Pair : IDisposable
        {
            public Supernode.Supernode Supernode = Net.Supernode();
            public ConnectionManager A, B;
            public Peer Connected, Accepted;
            public Guid ConnectTransaction, AcceptTransaction;
            public ConnectionManager.PeerConnectFailureReason? Failure;
            public bool? CallbackSuccess;

            public Pair()
            {
                A = Net.Connected(Supernode);
                B = Net.Connected(Supernode);
                A.onPeerConnect += (peer, tx) => { ConnectTransaction = tx; Connected = peer; };
                B.onPeerAccepted += (peer, tx) => { AcceptTransaction = tx; Accepted = peer; };
                A.onPeerConnectFailure += (cp, uid, tx, reason) => Failure = reason;
            }

            /// <summary>
            /// A finds B by its published code and connects.
            /// </summary>
            public Guid Connect()
            {
                string code = Guid.NewGuid().ToString("N");
                B.LocalPeer["PeerCode"] = code;
                B.BrodcastStateChange();
                Peer found = null;
                Net.Until(() => (found = Net.Query(A, "\"Properties.PeerCode\":\"" + code + "\"").FirstOrDefault()) != null);
                return A.Connect(found, (peer, cp, uid, tx, success, reason) => CallbackSuccess = success);
            }

            public void Dispose()
            {
                A.Dispose();
                B.Dispose();
                Supernode.Dispose();
            }
        }

        private static Pair Connected()
        {
            Pair pair = new Pair();
            Guid transaction = pair.Connect();
            Net.Until(() => pair.Connected != null && pair.Accepted != null && pair.CallbackSuccess != null);
            Assert.Equal(transaction, pair.ConnectTransaction);
            Assert.Equal(true, pair.CallbackSuccess);
            return pair;
        }

        [Fact]
        public void ConnectGivesBothSidesOneSocketAndSecret()
        {
            using (Pair pair = Connected())
            {
                Assert.Equal(pair.B.LocalPeer.UID, pair.Connected.UID);
                Assert.Equal(pair.A.LocalPeer.UID, pair.Accepted.UID);
                Assert.Equal(32, pair.Connected.TunnelSecretData.Length);
                Assert.Equal(pair.Connected.TunnelSecretData, pair.Accepted.TunnelSecretData);
                Assert.Equal(TunnelOpenMethod.EqualPublicIP, pair.Connected.NATTravMethodsUsed.Single());

                pair.Connected.Socket.Send(new byte[] { 1, 2, 3 });
                byte[] buffer = new byte[3];
                pair.Accepted.Socket.ReceiveTimeout = 5000;
                Assert.Equal(3, pair.Accepted.Socket.Receive(buffer));
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
            }
        }

        [Fact]
        public void EncryptedStreamCrossesTheConnectedPair()
        {
            using (Pair pair = Connected())
            {
                AESNetworkStream Stream(Peer peer) => new AESNetworkStream(AES.KeySize.b128, peer.TunnelSecretData.Take(16).ToArray(), AES.Mode.ECB, peer.TunnelSecretData.Skip(16).ToArray());
                AESNetworkStream sending = Stream(pair.Connected);
                AESNetworkStream receiving = Stream(pair.Accepted);

                byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
                sending.WriteForCrypt(data);
                byte[] wire = new byte[8192];
                int length = sending.ReadCrypted(wire);
                pair.Connected.Socket.Send(wire, 0, length, SocketFlags.None);

                byte[] arrived = new byte[length];
                pair.Accepted.Socket.ReceiveTimeout = 5000;
                for (int read = 0; read < length;)
                    read += pair.Accepted.Socket.Receive(arrived, read, length - read, SocketFlags.None);
                receiving.WriteForDeCrypt(arrived);
                byte[] result = new byte[data.Length];

                Assert.Equal(data.Length, receiving.ReadDeCrypted(result));
                Assert.Equal(data, result);
            }
        }

        [Fact]
        public void RefusedOrUnknownPeerFails()
        {
            using (Pair pair = new Pair())
            {
                pair.B.AcceptPeerConnectionReslover = (peer, type) => false;
                pair.Connect();
                Net.Until(() => pair.Failure != null && pair.CallbackSuccess != null);
                Assert.Equal(ConnectionManager.PeerConnectFailureReason.REFUSED_BY_PEER, pair.Failure);
                Assert.False(pair.CallbackSuccess);
                Assert.Null(pair.Accepted);

                pair.Failure = null;
                pair.A.Connect(new Peer { UID = Guid.NewGuid() });
                Net.Until(() => pair.Failure != null);
                Assert.Equal(ConnectionManager.PeerConnectFailureReason.PEER_NOT_FOUND, pair.Failure);

                // A tunnel that can't be opened (nothing listens at the handshake endpoint) is no timeout.
                Socket closed = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                closed.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                IPEndPoint nobody = (IPEndPoint)closed.LocalEndPoint;
                closed.Close();
                ConnectionManager.PeerConnectFailureReason? reason = null;
                new PeerConnectionManager(pair.A, nobody, Guid.NewGuid(), 0, Guid.NewGuid(), new Peer { UID = Guid.NewGuid() },
                    ConnectionType.TCP, ConnectRole.Connect, (peer, cp, uid, tx, success, failure) => reason = failure);
                Net.Until(() => reason != null);
                Assert.Equal(ConnectionManager.PeerConnectFailureReason.OPERATION_FORBIDEN_ON_NETWORK, reason);
            }
        }
    }
}
