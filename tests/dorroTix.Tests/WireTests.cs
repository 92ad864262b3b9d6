using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using dorroTix;
using Xunit;

namespace dorroTix.Tests
{
    public class WireTests
    {
        private static Peer SamplePeer()
        {
            Peer peer = new Peer();
            peer.UID = Guid.NewGuid();
            peer.CheckPointUID = Guid.NewGuid();
            peer.LocalEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 4000);
            peer.PublicEP = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 4001);
            peer.CanTCPAccept = true;
            peer.HasNUPnP = true;
            peer.State = Peer.AuthentificatedState;
            peer.HostName = "host";
            peer.OS = "os";
            peer.ApplicationUID = Guid.NewGuid();
            peer["PeerCode"] = "1234";
            peer["device_uuid"] = "abc";
            return peer;
        }

        private static void AssertSamePeer(Peer expected, Peer actual)
        {
            Assert.Equal(expected.UID, actual.UID);
            Assert.Equal(expected.CheckPointUID, actual.CheckPointUID);
            Assert.Equal(expected.LocalEP, actual.LocalEP);
            Assert.Equal(expected.PublicEP, actual.PublicEP);
            Assert.Equal(expected.CanTCPAccept, actual.CanTCPAccept);
            Assert.Equal(expected.HasNUPnP, actual.HasNUPnP);
            Assert.Equal(expected.State, actual.State);
            Assert.Equal(expected.HostName, actual.HostName);
            Assert.Equal(expected.OS, actual.OS);
            Assert.Equal(expected.ApplicationUID, actual.ApplicationUID);
            Assert.Equal(expected.APIVersion, actual.APIVersion);
            Assert.Equal("1234", actual["PeerCode"]);
            Assert.Equal("abc", actual["device_uuid"]);
        }

        private static int CodeOf(Action action)
        {
            return Assert.Throws<zalveTorException>(action).ExceptionCode;
        }

        [Fact]
        public void PeerRoundTripsAndRefusesTruncatedBytes()
        {
            Peer peer = SamplePeer();
            byte[] bytes = peer.GetBytes();
            AssertSamePeer(peer, Peer.ParsePeer(bytes));
            Assert.Equal((int)SP2PEXCREG.Code.MISC_PARSER_EXCEPTION, CodeOf(() => Peer.ParsePeer(bytes.Take(bytes.Length / 2).ToArray())));
        }

        [Fact]
        public void CheckPointMessageRoundTripsAndRefusesTruncatedBytes()
        {
            CheckPointMessage message = new CheckPointMessage();
            message.Type = CheckPointMessage.CheckPointMessageType.PeerConnectResponse;
            message.Service = 7;
            message.MeID = Guid.NewGuid();
            message.Me = SamplePeer();
            message.Peers = new List<Peer> { SamplePeer(), SamplePeer() };
            message.PeerUIDS = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
            message.Query = new XElement("query", "\"UID\":\"x\"");
            message.ConnectionType = ConnectionType.TCP;
            message.HandshakeEP = new IPEndPoint(IPAddress.Loopback, 9000);
            message.HandshakeCard = Guid.NewGuid();
            message.HandshakeIdentifikator = 42;
            message.Outcome = -4;
            message.Data = new byte[] { 1, 2, 3 };
            message.AccessSeed = "ABCD";
            message.InstantMesageType = 5;
            message.IndexServers = new Dictionary<IPEndPoint, int> { { new IPEndPoint(IPAddress.Loopback, 9001), 2 } };

            CheckPointMessage parsed = CheckPointMessage.ParseFromMessageBytes(message.GetBytes());

            Assert.Equal(message.Type, parsed.Type);
            Assert.Equal(7, parsed.Service);
            Assert.Equal(message.ID, parsed.ID);
            Assert.Equal(message.TransactionUid, parsed.TransactionUid);
            Assert.Equal(message.MeID, parsed.MeID);
            AssertSamePeer(message.Me, parsed.Me);
            Assert.Equal(2, parsed.Peers.Count);
            AssertSamePeer(message.Peers[1], parsed.Peers[1]);
            Assert.Equal(message.PeerUIDS, parsed.PeerUIDS);
            Assert.Equal(message.Query.ToString(), parsed.Query.ToString());
            Assert.Equal(ConnectionType.TCP, parsed.ConnectionType);
            Assert.Equal(message.HandshakeEP, parsed.HandshakeEP);
            Assert.Equal(message.HandshakeCard, parsed.HandshakeCard);
            Assert.Equal(42, parsed.HandshakeIdentifikator);
            Assert.Equal(-4, parsed.Outcome);
            Assert.Equal(message.Data, parsed.Data);
            Assert.Equal("ABCD", parsed.AccessSeed);
            Assert.Equal(5, parsed.InstantMesageType);
            Assert.Equal(2, parsed.IndexServers[new IPEndPoint(IPAddress.Loopback, 9001)]);

            byte[] header = new CheckPointMessage { Type = CheckPointMessage.CheckPointMessageType.KeepAlive }.GetBytes();
            Assert.Equal((int)SP2PEXCREG.Code.CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE,
                CodeOf(() => CheckPointMessage.ParseFromMessageBytes(header.Take(header.Length - 5).ToArray())));
        }

        [Fact]
        public void HandshakeMessageRoundTripsAndRefusesTruncatedBytes()
        {
            HandshakeMessage message = new HandshakeMessage();
            message.Type = HandshakeMessage.HandshakeMessageType.Connect;
            message.Peer = SamplePeer();
            message.HandshakeCard = Guid.NewGuid();
            message.TunnelOpenMethod = TunnelOpenMethod.EqualPublicIP;
            message.TunnelOpenSide = TunnelOpenSide.Inviter;
            message.Address = IPAddress.Parse("127.0.0.2");
            message.LocalAddress = IPAddress.Loopback;
            message.Ports = new List<int> { 5000, 5001 };
            message.Step = 2;
            message.Repeat = 1;
            message.ConnectRole = ConnectRole.Accept;
            message.RelayIdentificator = 77;
            message.Secret = Guid.NewGuid();

            byte[] bytes = message.GetBytes();
            HandshakeMessage parsed = HandshakeMessage.ParseHandshakeMessage(bytes);

            Assert.Equal(message.Type, parsed.Type);
            AssertSamePeer(message.Peer, parsed.Peer);
            Assert.Equal(message.HandshakeCard, parsed.HandshakeCard);
            Assert.Equal(TunnelOpenMethod.EqualPublicIP, parsed.TunnelOpenMethod);
            Assert.Equal(TunnelOpenSide.Inviter, parsed.TunnelOpenSide);
            Assert.Equal(message.Address, parsed.Address);
            Assert.Equal(message.LocalAddress, parsed.LocalAddress);
            Assert.Equal(message.Ports, parsed.Ports);
            Assert.Equal(2, parsed.Step);
            Assert.Equal(1, parsed.Repeat);
            Assert.Equal(ConnectRole.Accept, parsed.ConnectRole);
            Assert.Equal(77, parsed.RelayIdentificator);
            Assert.Equal(message.Secret, parsed.Secret);

            Assert.Equal((int)SP2PEXCREG.Code.HANDSHAKEMESSAGE_INVALID_BYTE_SEQUENCE,
                CodeOf(() => HandshakeMessage.ParseHandshakeMessage(bytes.Take(bytes.Length - 5).ToArray())));
        }

        [Fact]
        public void VUserRoundTripsAndRefusesTruncatedBytes()
        {
            VUser user = new VUser();
            user.Username = "someone@example.org";
            user["city"] = "Rome";
            user.PeerUIDS.Add(Guid.NewGuid());
            user.NetworkUIDS.Add(Guid.NewGuid());

            byte[] bytes = user.GetBytes();
            int length = 0;
            VUser parsed = VUser.FromByteArray(bytes, 0, ref length);

            Assert.Equal(bytes.Length, length);
            Assert.Equal("someone@example.org", parsed.Username);
            Assert.Equal("Rome", parsed["city"]);
            Assert.Equal(user.PeerUIDS, parsed.PeerUIDS);
            Assert.Equal(user.NetworkUIDS, parsed.NetworkUIDS);
            Assert.Equal((int)SP2PEXCREG.Code.VUSER_INVALID_BYTE_SEQUENCE,
                CodeOf(() => new VUser().ParseFromBytes(bytes.Take(bytes.Length - 1).ToArray())));
        }
    }

    public class DispatcherTests
    {
        private static CPMessageDispatcher Dispatcher()
        {
            return new CPMessageDispatcher(new IPEndPoint(IPAddress.Loopback, 0), 255, new byte[65507]);
        }

        private static IPEndPoint EndPointOf(CPMessageDispatcher dispatcher)
        {
            return (IPEndPoint)dispatcher.OperatingSocket.socket.LocalEndPoint;
        }

        [Fact]
        public void MessageIsSentAcknowledgedAndDuplicatesDropped()
        {
            using (CPMessageDispatcher a = Dispatcher())
            using (CPMessageDispatcher b = Dispatcher())
            {
                List<CheckPointMessage> received = new List<CheckPointMessage>();
                b.onReceiveMessage += (s, m, ep) => { lock (received) received.Add(m); };
                ManualResetEvent acknowledged = new ManualResetEvent(false);
                bool success = false;

                CheckPointMessage message = new CheckPointMessage { Type = CheckPointMessage.CheckPointMessageType.KeepAlive, Outcome = 3 };
                a.Send(message, EndPointOf(b), 1, (m, ok) => { success = ok; acknowledged.Set(); });

                Assert.True(acknowledged.WaitOne(5000));
                Assert.True(success);

                using (Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    raw.SendTo(message.GetBytes(), EndPointOf(b));
                    Thread.Sleep(300);
                }
                lock (received)
                {
                    Assert.Single(received);
                    Assert.Equal(3, received[0].Outcome);
                }
            }
        }

        [Fact]
        public void DownSocketRecoversOnALaterSend()
        {
            using (CPMessageDispatcher a = Dispatcher())
            using (Socket peer = Net.Udp("127.0.0.1"))
            {
                peer.ReceiveTimeout = 2000;

                a.IsDown = true;
                Thread.Sleep(4100);
                Assert.True(a.Send(new CheckPointMessage { Type = CheckPointMessage.CheckPointMessageType.KeepAlive, DoesNotRequireACK = true }, (IPEndPoint)peer.LocalEndPoint, 1));
                Assert.True(peer.Receive(new byte[65507]) > 0);
            }
        }

        [Fact]
        public void UnansweredMessageTimesOut()
        {
            using (CPMessageDispatcher a = Dispatcher())
            using (Socket silent = Net.Udp("127.0.0.1"))
            {
                a.MessageTimeOut = 1000;
                a.MessageAckTimeout = 200;
                CheckPointMessage timedOut = null;
                a.onMessageTimeout += (s, m) => timedOut = m;
                ManualResetEvent done = new ManualResetEvent(false);
                bool success = true;

                CheckPointMessage message = new CheckPointMessage { Type = CheckPointMessage.CheckPointMessageType.KeepAlive };
                a.Send(message, (IPEndPoint)silent.LocalEndPoint, 1, (m, ok) => { success = ok; done.Set(); });

                Assert.True(done.WaitOne(5000));
                Assert.False(success);
                Assert.Same(message, timedOut);
                Assert.True(silent.Available > 0);
                byte[] first = new byte[65507];
                int read = silent.Receive(first);
                Assert.Equal(message.ID, CheckPointMessage.ParseFromMessageBytes(first.Take(read).ToArray()).ID);
                Thread.Sleep(100);
                Assert.True(silent.Available > 0, "the message is resent until it times out");
            }
        }
    }
}

namespace dorroTix.Tests
{
    public class HelperTests
    {
        [Fact]
        public void DelayedCallRunsAfterAGarbageCollection()
        {
            ManualResetEvent ran = new ManualResetEvent(false);
            Helper.Delay(300, () => ran.Set());
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.True(ran.WaitOne(3000));
        }

        [Fact]
        public void FailingLogListenerIsNotCalledForItsOwnFailure()
        {
            int thread = Environment.CurrentManagedThreadId;
            int calls = 0;
            Logger.LoggerWrite failing = entry =>
            {
                if (Environment.CurrentManagedThreadId != thread)
                    return;
                calls++;
                throw new InvalidOperationException();
            };
            Logger.onLoggerWrite += failing;
            try
            {
                Logger.WriteLogEntry("test", "entry");
            }
            finally
            {
                Logger.onLoggerWrite -= failing;
            }
            Assert.Equal(1, calls);
        }
    }
}
