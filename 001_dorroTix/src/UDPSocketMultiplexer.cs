using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace dorroTix
{
    /// <summary>
    /// A class for multiplexing one UDP socket persistently to comply firewall, NAT and proxies
    /// without changing their configuration.
    /// </summary>
    public class UDPSocketMultiplexer
    {
        private Dictionary<short, IPEndPoint> LocalPortMap;
        private Dictionary<int, short> RemotePortMap;

        private Socket CarrierSocket;
        private IPEndPoint RemoteEndPoint;

        /// <summary>
        /// Shared by every receive; each completed receive overwrites it with that datagram's
        /// sender.
        /// </summary>
        private EndPoint RecvFromEP = new IPEndPoint(IPAddress.Any, 0);

        private AsyncCallback callback;

        /// <summary>
        /// Initialize a UDPSocketMultiplexer instance using a given carrier UDP socket and given
        /// remote end point we need to communicate with.
        /// </summary>
        /// <param name="UDPCarrierSocket">The UDP carrier socket we will use to communicate with remote host.</param>
        /// <param name="RemoteEndPoint">The remote end point of target host we need to communicate.</param>
        public UDPSocketMultiplexer(Socket UDPCarrierSocket, IPEndPoint RemoteEndPoint)
            : this(UDPCarrierSocket,RemoteEndPoint, 65507)
        {

        }

        /// <summary>
        /// The UDP buffer containing data recved.
        /// </summary>
        byte[] buffer, tempbuf;
        private IAsyncResult IAR;
        List<Socket> MultiplexSockets;
        private volatile bool Disposing = false;

        private byte[] keepaliveFormat = new byte[] { 0xFF, 0x00, 0x01, 0x02, 0x03 };

        /// <summary>
        /// Initialize a UDPSocketMultiplexer instance using a given carrier UDP socket and given
        /// remote end point we need to communicate with.
        /// </summary>
        /// <param name="UDPCarrierSocket">The UDP carrier socket we will use to communicate with remote host.</param>
        /// <param name="RemoteEndPoint">The remote end point of target host we need to communicate.</param>
        /// <param name="BufferSize">The buffer size used for this UDPSocketMultiplexer transporting.</param>
        public UDPSocketMultiplexer(Socket UDPCarrierSocket, IPEndPoint RemoteEndPoint, int BufferSize)
        {
            // Set before init, because init starts the timer with this value.
            KeepAliveInterval = 15000;
            CarrierSocket = UDPCarrierSocket;
            this.RemoteEndPoint = RemoteEndPoint;

            // Zero selects 65507, the largest IPv4 UDP payload (65535 - 20 IP - 8 UDP header
            // bytes).
            if (BufferSize == 0)
            {
                BufferSize = 65507;
            }
            init(BufferSize);
        }

        /// <summary>
        /// Gets or Sets the keep alive interval.
        /// </summary>
        public int KeepAliveInterval { get { return keepaliveInterval;  } set { keepaliveInterval = value;  } }
        private int keepaliveInterval = 0;

        /// <summary>
        /// init the internal parameter and start the incoming data retriever
        /// </summary>
        private void init(int s)
        {
            if (CarrierSocket == null)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NULL);
            }

            if (!CarrierSocket.IsBound)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NOT_READY);
            }


            if (RemoteEndPoint.Address.Equals(IPAddress.Any))
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.UDPSOCKETMULTIPLEXER_INVALID_REMOTE_ADDRESS);
            }


            MultiplexSockets = new List<Socket>();
            buffer = new byte[s];
            tempbuf = new byte[s + 1];
            LocalPortMap = new Dictionary<short, IPEndPoint>();
            RemotePortMap = new Dictionary<int, short>();
            callback = new AsyncCallback(recvFrom);
            IAR = CarrierSocket.BeginReceiveFrom(buffer,0,buffer.Length,SocketFlags.None,ref RecvFromEP,callback,null);
            lastActive = DateTime.Now;

            keepAliveTimer = new Timer(new TimerCallback(keepAlive), null, keepaliveInterval, keepaliveInterval);
        }

        /// <summary>
        /// Handle incoming data from carrier socket.
        /// </summary>
        private void recvFrom(IAsyncResult s)
        {
            try
            {
				// EndReceiveFrom runs before the Disposing check so the pending receive is always
				// completed. Returning here also skips the re-arm below, which ends the receive
				// loop.
				int n = CarrierSocket.EndReceiveFrom(s, ref RecvFromEP);

				if (Disposing)
				{
					return;
				}

                
                IPEndPoint realIP = RecvFromEP as IPEndPoint;
         
                if (realIP.Address.Equals(RemoteEndPoint.Address))
                {
                  
                    //Data coming from our counterpart.
                    if (LocalPortMap.ContainsKey(buffer[0]))
                    {
                        // if this data are sent to our multiplex socket.
                        CarrierSocket.SendTo(buffer, 1, n - 1, SocketFlags.None, LocalPortMap[buffer[0]]);
                    }

                    lastActive = DateTime.Now;
                }
                else
                {
                    //Data coming from other than our counterpart, regardless the sender, we will use a forge-par algorithm that
                    //converts other data source into our container. This ensures our UDP data containers are strictly peer to peer protocol
                    int port = realIP.Port;

                    // Traffic is only accepted from a registered multiplexed socket: both the
                    // source port and the full endpoint must match one. Anything else is dropped
                    // without touching lastActive.
                    if (RemotePortMap.ContainsKey(port) && realIP.Equals(LocalPortMap[RemotePortMap[port]]))
                    {

                        // The channel byte goes in front of the payload so the peer can route it;
                        // tempbuf is one byte longer than buffer, so a full-sized datagram plus
                        // the prefix still fits.
                        tempbuf[0] = (byte)RemotePortMap[port];
                        Buffer.BlockCopy(buffer, 0, tempbuf, 1, n);
                        CarrierSocket.SendTo(tempbuf, 0, n + 1, SocketFlags.None, RemoteEndPoint);

                        lastActive = DateTime.Now;
                    }
                }
            }
            catch
            {
                ;
            }

           
            // The receive is re-armed even when handling failed, since errors above are swallowed;
            // otherwise one bad datagram would stop all forwarding.
            try
            {
                IAR = CarrierSocket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref RecvFromEP, callback, null);
            }
            catch
            {
                ;
            }
        }

        

        /// <summary>
        /// Create a multiplexed socket which acts like a basic UDP socket you used to use.
        /// </summary>
        /// <param name="channel">A channel number you have to specific using an unique number (0-254) </param>
        /// <returns>
        /// A multiplexed socket you could use just like the socket you always used to use.
        /// </returns>
        /// <seealso cref="Socket"/>
        public Socket createMultiplexedSocket(short channel)
        {
            if (Disposing)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.UDPSOCKETMULTIPLEXER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }

            // Channels must fit in the one prefix byte. 255 is excluded, so it can never match the
            // keepalive's leading 0xFF.
            if (channel > 254 || channel < 0)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.UDPSOCKETMULTIPLEXER_INVALID_CHANNEL_NUMBER);
            }

            Socket NewMultiplexedSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Port 0 lets the system pick a free port on the carrier's address; that port becomes
            // the key in RemotePortMap.
            NewMultiplexedSocket.Bind(new IPEndPoint((CarrierSocket.LocalEndPoint as IPEndPoint).Address,0));
            // Connecting to the carrier makes plain Send calls on the new socket arrive at the
            // carrier from this socket's port.
            NewMultiplexedSocket.Connect(CarrierSocket.LocalEndPoint);

            int Port = (NewMultiplexedSocket.LocalEndPoint as IPEndPoint).Port;

            // Reusing a channel replaces its mapping. The older socket stays in MultiplexSockets
            // and open, but its traffic is no longer forwarded.
            if (LocalPortMap.ContainsKey(channel))
            {
                RemotePortMap.Remove(LocalPortMap[channel].Port);
                LocalPortMap.Remove(channel);
            }

            RemotePortMap.Add(Port, channel);
            LocalPortMap.Add(channel, (NewMultiplexedSocket.LocalEndPoint as IPEndPoint));
            MultiplexSockets.Add(NewMultiplexedSocket);
            return NewMultiplexedSocket;
            
        }


        /// <summary>
        /// Dispose the instance and free all sockets inside.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool DisposeMultiplexSockets)
        {
            
            Disposing = true;

            #region Close keepalive timer
            if (keepAliveTimer != null)
            {

                try
                {
                    keepAliveTimer.Change(-1, -1);
                    keepAliveTimer.Dispose();
                    keepAliveTimer = null;
                }
                catch
                {
                    ;
                }
            }
            #endregion

            #region Close carrier socket

            try
            {
                if (IAR != null)
                {
                    IAR.AsyncWaitHandle.WaitOne(0);
                }
            }
            catch
            {
                ;
            }

            if (DisposeMultiplexSockets)
            {
                try
                {
                    foreach (Socket s in MultiplexSockets)
                    {
                        try
                        {
                            s.Close();
                            s.Dispose();
                        }
                        catch
                        {
                            ;
                        }

                    }
                }
                catch
                {
                    ;
                }
            }
            #endregion


        }

        private DateTime lastActive;
        private Timer keepAliveTimer;

        private void keepAlive(object s)
        {
            Timer timer = keepAliveTimer;
            if (timer == null)
            {
                return;
            }
               

            try
            {
                // The timer is paused while the callback runs so slow sends cannot overlap with
                // the next tick.
                timer.Change(-1, -1);
                // A keepalive is sent only when no traffic has passed for a whole interval, e.g.
                // with 15000 ms and the last packet 16 s ago.
                if (lastActive.AddMilliseconds(keepaliveInterval) <= DateTime.Now)
                {
                    CarrierSocket.SendTo(keepaliveFormat, 0, keepaliveFormat.Length, SocketFlags.None, RemoteEndPoint);
                    lastActive = DateTime.Now;
                }

            }
            catch
            {
                ;
            }

            try
            {
                // Dispose may have freed the timer meanwhile, which makes this throw
                // ObjectDisposedException.
                timer.Change(keepaliveInterval, keepaliveInterval);
            }
            catch (ObjectDisposedException)
            {
                ;
            }
        }
    }
}
