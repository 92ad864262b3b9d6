/*
 * Static helpers that probe the local network stack and the path to a remote host. The TTL search
 * pings with Don't Fragment set and a varying TTL to find the smallest TTL that still gets a
 * reply. The asynchronous entry point sends one ping and runs that same search from its completion
 * handler. Other helpers find the local IPv4 address that routes to a remote address, and test
 * whether a local address can accept TCP by connecting to itself.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace dorroTix
{
    public partial class NetworkHelper
    {
        /// <summary>
        /// Sends a fixed I/O control code with a four-byte zero input and returns what IOControl
        /// returns, or -1 if the call throws for any reason.
        /// </summary>
        public static int preventConnResetOnSocket(Socket s)
        {
            try
            {
                byte[] inValue = new byte[4];
                byte[] outValue = new byte[4];
                return s.IOControl(unchecked((int)0x9800000C), inValue, outValue);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Starts at TTL 13 and steps down while pings succeed and up while they fail. It stops
        /// when a failing TTL plus one equals the last TTL that succeeded, and returns that TTL.
        /// Example, a host needing TTL 10: 13, 12, 11 and 10 succeed, 9 fails, so it returns 10. A
        /// host needing 16: 13, 14 and 15 fail, 16 succeeds, 15 fails, so it returns 16. After 20
        /// pings with no stop it returns 255; any exception returns -1.
        /// </summary>
        public static Int16 GetAddressTTLDistanceSync(string HostNameOrAddress)
        {
            Ping pping = new Ping();
            PingReply reply = null;
            Int16 lasttimedidntbrokeconn = -1;
            bool exit = false;

            int tryNumber = 0;
            try
            {
                Int16 currentTTL = 13;

                do
                {
                    tryNumber++;
                    // Reaching 1 by stepping down returns 1 without pinging at TTL 1.
                    if (currentTTL == 1) return 1;

                    if (currentTTL > 255 || tryNumber > 20)
                    {
                        currentTTL = 255;
                        break;
                    }
                    reply = pping.Send(
                        HostNameOrAddress, 
                        200, 
                        new byte[] { 1, 2, 3, 4 }, 
                        new PingOptions(currentTTL, true) { Ttl = currentTTL });

                    // Timeouts, TTL-expired replies and any other non-success status take the else
                    // branch and raise the TTL.
                    if (reply.Options != null &&
                        reply.Status == IPStatus.Success)
                    {
                        lasttimedidntbrokeconn = currentTTL;
                        currentTTL--;
                    }
                    else
                    {
                        currentTTL++;

                        if (lasttimedidntbrokeconn == currentTTL)
                        {
                            exit = true; ;
                            break;
                        }
                    }
                } while (!exit);

                return currentTTL;
            }
            catch
            {
                return -1;
            }
            finally
            {
                pping.Dispose();
            }
        }

        public delegate void GetAddressTTLDistance_CompletionCallback(Int16 TTL);

        public static void GetAddressTTLDistance(string HostNameOrAddress, GetAddressTTLDistance_CompletionCallback Callback)
        {
            // -1 = ERROR
            // 255 = TIME OUT

            if (Callback == null)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.NETWORKHELPER_TTL_DISTANCE_CALBACK_NULL);

            Ping pping = new Ping();
            pping.PingCompleted += new PingCompletedEventHandler(PingCompleted);
            byte[] buffer = new byte[] { 1, 2, 3, 4 };
            Int16 TTL = 13;

            try
            {
                // PingCompleted unpacks this user-state array by index, so the order Ping, host,
                // callback must match there. If SendAsync throws, the callback gets -1 on the
                // caller's thread.
                pping.SendAsync(HostNameOrAddress, 250, buffer, new PingOptions(TTL, true) { Ttl = TTL }, new object[3] { pping, HostNameOrAddress, Callback });
            }
            catch
            {
                Callback.Invoke(-1);
            }
        }

        /// <summary>
        /// Completes GetAddressTTLDistance: a host that answered is measured, an error calls back -1.
        /// </summary>
        private static void PingCompleted(object sender, PingCompletedEventArgs e)
        {
            object[] state = (object[])e.UserState;
            GetAddressTTLDistance_CompletionCallback callback = (GetAddressTTLDistance_CompletionCallback)state[2];
            ((Ping)state[0]).Dispose();

            // Only an error or cancellation yields -1. Any other status, a timed-out first ping
            // included, still runs the full synchronous search, so the callback can wait for up to
            // 20 pings of 200 ms each.
            if (e.Error != null || e.Cancelled)
                callback(-1);
            else
                callback(GetAddressTTLDistanceSync((string)state[1]));
        }

        public static IPAddress getBindAddressForRemoteAddress(IPAddress RemoteAddress)
        {
            Socket s = null;
            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Connecting a UDP socket sends nothing; it makes the OS pick a route, so
                // LocalEndPoint then shows the local address it would send from. The socket is
                // IPv4-only, so an IPv6 address fails here and the method returns null.
                s.Connect(new IPEndPoint(RemoteAddress, 0));
                IPAddress addr = (s.LocalEndPoint as IPEndPoint).Address;
                s.Close();
                s.Dispose();
                return addr;
            }
            catch
            {
                if (s != null)
                    s.Close();
            }
            return null;
        }

        public static IPAddress getBindAddressForRemoteHost(string Host)
        {
            // Takes the first IPv4 address DNS returns. Resolution errors, and First's exception
            // when there is no IPv4 address, are not caught and reach the caller.
            return NetworkHelper.getBindAddressForRemoteAddress(Dns.GetHostEntry(Host).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork));
        }

        /// <summary>
        /// Listens on an OS-chosen port of the given address and connects to it, waiting up to 300
        /// ms. Accept is never called because a connection pending in the backlog already makes
        /// Connected true. Timeout or refusal gives false; a bind or listen failure closes the
        /// socket and rethrows.
        /// </summary>
        public static Boolean getInterfaceCanTcpAccept(IPAddress localInterfaceAddress)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Bind(new IPEndPoint(localInterfaceAddress, 0));
                s.Listen(5);
            }
            catch
            {
                s.Close();
                throw;
            }
            Socket c = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult ar = c.BeginConnect(s.LocalEndPoint, new AsyncCallback(
                   (result) =>
                   {
                   }
                ), null);
            ar.AsyncWaitHandle.WaitOne(300);
            Boolean r = false;
            r = c.Connected ? true : false;
            try
            {
                s.Close();
                s = null;
            }
            catch { }
            try
            {
                c.Close();
                c = null;
            }
            catch { }
            return r;
        }
    }
}
