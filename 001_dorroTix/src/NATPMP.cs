/*
 * Speaks NAT-PMP over UDP to the local gateway. getExternalAddress asks for the router's public
 * IPv4 address and reports which gateway answered, and Map sends a TCP or UDP port-mapping request
 * to that gateway address. Both bind client port 5350 with address reuse, send to the gateway on
 * port 5351, and try twice with a quarter-second wait each time. Failures inside the exchange are
 * swallowed and reported as null or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace dorroTix
{
    public class NATPMP
    {
        /// <summary>
        /// Sends the two-byte request (version 0, opcode 0) to every IPv4 gateway of the interfaces
        /// that are up and are not loopback, unknown or tunnel. The first 12-byte reply with result
        /// code 0 supplies the address, and GatewayAddress is set to whoever sent it.
        /// </summary>
        static public IPAddress getExternalAddress(IPAddress usingLocalAddress, out IPAddress GatewayAddress)
        {
            IPAddress result = null;
            GatewayAddress = null;

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPEndPoint ipep = new IPEndPoint(usingLocalAddress, 5350);
                s.Bind(ipep);
                List<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(
                    ni => (ni.Supports(NetworkInterfaceComponent.IPv4)) &&
                    (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                    (ni.NetworkInterfaceType != NetworkInterfaceType.Unknown) &&
                    (ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&                    
                    (ni.OperationalStatus == OperationalStatus.Up)
                    ).ToList();
                for (int i = 0; i < 2; i++)
                {
                    foreach (NetworkInterface ni in interfaces)
                    {
                        List<IPAddress> targets = ni.GetIPProperties().GatewayAddresses.Where(x => x.Address.AddressFamily==AddressFamily.InterNetwork).Select(x => x.Address).ToList();
                        foreach (IPAddress gwaddr in targets)
                        {
                            s.SendTo(new byte[2] { 0, 0 }, new IPEndPoint(gwaddr, 5351));
                        }
                    }
                    // Poll takes microseconds, so 250000 waits a quarter second before the next
                    // round resends.
                    if (s.Poll(250000, SelectMode.SelectRead))
                    {
                        EndPoint senderep = new IPEndPoint(IPAddress.Any, 0);
                        byte[] buf = new byte[12];
                        try
                        {
                            // A reply of any other length is ignored, and the loop moves on to the
                            // next round.
                            if (s.ReceiveFrom(buf, 0, 12, SocketFlags.None, ref senderep) == 12)
                            {
                                // Bytes 2-3 hold the result code; zero reads the same in any byte
                                // order, so no conversion is needed.
                                if (BitConverter.ToUInt16(buf, 2) == 0)
                                {
                                    result = new IPAddress(new byte[] { buf[8], buf[9], buf[10], buf[11] });
                                    GatewayAddress = (senderep as IPEndPoint).Address;
                                }
                                // Any complete reply ends the rounds, including one with a
                                // non-zero result code, which leaves result null.
                                break;
                            }
                        } 
                        catch 
                        {                            
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    s.Close();
                    s.Dispose();
                }
                catch 
                {                    
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the external port the gateway granted, or 0 if no 16-byte reply arrived, the
        /// result code was not zero, or anything threw.
        /// </summary>
        static public UInt16 Map(ConnectionType ConnType, UInt16 LocalPort, UInt16 ExternalPort, UInt32 LifetimeSec, IPAddress GatewayAddress)
        {
            UInt16 MappedPort = 0;
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                byte[] c = new byte[12];
                Array.Clear(c, 0, 12);
                c[0] = 0;           // Version 0
                c[1] = (byte)(ConnType == ConnectionType.TCP ? 2 : 1);    // 2-TCP, 1-UDP
                // Ports and lifetime go into the request in network byte order. The ushort is
                // reinterpreted as a short only to pick a HostToNetworkOrder overload; for
                // example, port 8080 (0x1F90) is written as 0x1F, 0x90.
                Buffer.BlockCopy(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt16(BitConverter.GetBytes(LocalPort), 0))), 0, c, 4, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt16(BitConverter.GetBytes(ExternalPort), 0))), 0, c, 6, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(BitConverter.GetBytes(LifetimeSec), 0))), 0, c, 8, 4);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Binds any local address, whereas getExternalAddress binds the address it is
                // given.
                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 5350);
                s.Bind(ipep);
                for (int i = 0; i < 2; i++)
                {
                    s.SendTo(c, new IPEndPoint(GatewayAddress, 5351));
                    if (s.Poll(250000, SelectMode.SelectRead))
                    {
                        EndPoint senderep = new IPEndPoint(IPAddress.Any, 0);
                        byte[] buf = new byte[16];
                        if (s.ReceiveFrom(buf, 0, 16, SocketFlags.None, ref senderep) == 16)
                        {
                            if (BitConverter.ToUInt16(buf, 2) == 0)
                            {
                                // Bytes 10-11 of the reply hold the mapped external port,
                                // converted back from network order.
                                MappedPort = BitConverter.ToUInt16(BitConverter.GetBytes(System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buf, 10))), 0);
                            }
                            break;
                        }
                    }
                }
                return MappedPort;
            }
            catch
            {
            }
            finally
            {
                try
                {
                    s.Close();
                    s.Dispose();
                }
                catch
                {
                }
            }
            return MappedPort;
        }
    }
}
