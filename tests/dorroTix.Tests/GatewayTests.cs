using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using dorroTix.UPnP;
using Xunit;

namespace dorroTix.Tests
{
    [CollectionDefinition("Gateway", DisableParallelization = true)]
    public class GatewayCollection
    {
    }

    /// <summary>
    /// Run alone: the gateway setup and NAT-PMP share the process-wide port 5350.
    /// </summary>
    [Collection("Gateway")]
    public class GatewayTests
    {
        [Fact]
        public void SessionRunsTheGatewaySetupWithoutNatPmp()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager manager = Net.Connected(supernode))
            {
                Net.Until(() => ConnectionManager.CanUseUPnP);
                Thread.Sleep(1000);
                Assert.False(ConnectionManager.CanUseNatPMP);
                Assert.Equal(ConnectionManager.ConnectionManagerStatus.CONNECTED, manager.Status);
                Assert.Single(Net.Query(manager, "\"UID\":\"" + manager.LocalPeer.UID + "\""));
            }
        }

        [Fact]
        public void UPnPSetupAddsAMappingAndDeletesExpiredOnes()
        {
            MethodInfo search = typeof(ConnectionManager).GetMethod("searchUPnPGateway", BindingFlags.NonPublic | BindingFlags.Static);
            UPnPNAT gateway = new UPnPNAT();
            foreach (UPnPMapping mapping in gateway.GetPortMappings())
                gateway.DeletePortMapping(mapping);

            search.Invoke(null, new object[] { IPAddress.Loopback });
            Assert.Contains(gateway.GetPortMappings(), m => m.Description == "Simple P2P");

            string expired = "Simple P2P - " + DateTime.Now.AddMinutes(-config.UPNPExpiration_minutes - 1).ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string fresh = "Simple P2P - " + DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss", CultureInfo.InvariantCulture);
            gateway.AddPortMapping(true, expired, "TCP", string.Empty, 1, new IPEndPoint(IPAddress.Loopback, 1), 0);
            gateway.AddPortMapping(true, fresh, "TCP", string.Empty, 2, new IPEndPoint(IPAddress.Loopback, 2), 0);

            search.Invoke(null, new object[] { IPAddress.Loopback });
            string[] descriptions = gateway.GetPortMappings().Select(m => m.Description).ToArray();
            Assert.DoesNotContain(expired, descriptions);
            Assert.Contains(fresh, descriptions);
            Assert.True(ConnectionManager.CanUseUPnP);
        }

        [Fact]
        public void NatPmpMapReturnsTheGatewaysPort()
        {
            using (var supernode = Net.Supernode())
            using (Net.Connected(supernode))
            using (Socket gateway = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                Thread.Sleep(1000);
                gateway.Bind(new IPEndPoint(IPAddress.Loopback, 5351));
                Thread responder = new Thread(() =>
                {
                    byte[] request = new byte[12];
                    EndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    gateway.ReceiveFrom(request, ref client);
                    int external = request[6] << 8 | request[7];
                    byte[] reply = new byte[16];
                    reply[1] = (byte)(128 + request[1]);
                    reply[8] = request[4];
                    reply[9] = request[5];
                    reply[10] = (byte)((external + 1) >> 8);
                    reply[11] = (byte)(external + 1);
                    gateway.SendTo(reply, client);
                });
                responder.Start();

                Assert.Equal(5001, NATPMP.Map(ConnectionType.TCP, 4000, 5000, 3600, IPAddress.Loopback));
                responder.Join();
            }
        }

        [Fact]
        public void TTLDistanceOfLoopbackAndError()
        {
            short distance = 0, error = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            NetworkHelper.GetAddressTTLDistance("127.0.0.1", ttl => { distance = ttl; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.Equal(1, distance);

            done.Reset();
            NetworkHelper.GetAddressTTLDistance("no-such-host.invalid", ttl => { error = ttl; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.Equal(-1, error);
        }
    }
}

namespace dorroTix.Tests
{
    public class MultiplexerTests
    {
        [Fact]
        public void MultiplexerCarriesOnlyItsOwnSocketsDatagrams()
        {
            using (Socket carrier = Net.Udp("127.0.0.1"))
            using (Socket counterpart = Net.Udp("127.0.0.3"))
            {
                counterpart.ReceiveTimeout = 2000;
                UDPSocketMultiplexer multiplexer = new UDPSocketMultiplexer(carrier, (IPEndPoint)counterpart.LocalEndPoint);
                Socket channel = multiplexer.createMultiplexedSocket(1);
                channel.Send(new byte[] { 7, 8 });
                byte[] buffer = new byte[100];
                Assert.Equal(3, counterpart.Receive(buffer));
                Assert.Equal(new byte[] { 1, 7, 8 }, buffer.Take(3));

                using (Socket stranger = Net.Udp("127.0.0.2", ((IPEndPoint)channel.LocalEndPoint).Port))
                    stranger.SendTo(new byte[] { 9 }, carrier.LocalEndPoint);
                Thread.Sleep(300);
                Assert.Equal(0, counterpart.Available);

                multiplexer.Dispose();
                carrier.Close();
                Thread.Sleep(300);
            }
        }
    }
}
