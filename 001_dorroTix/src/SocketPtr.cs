/*
 * Holds a replaceable Socket together with a corrupted flag and a maintenance-request event, and
 * converts implicitly to the Socket it holds. RequestMaintenance copies the event to a local
 * before invoking it, passing itself as sender.
 */
using System.Net.Sockets;

namespace dorroTix
{
    public class SocketPtr
    {
        public delegate void RequestMaintenanceDelegate(SocketPtr sender);
        public event RequestMaintenanceDelegate onRequestMaintenance;

        /// <summary>
        /// Only this constructor subscribes the no-op handler. An instance built from a socket has
        /// no handlers until someone subscribes, which the null check in RequestMaintenance covers.
        /// </summary>
        public SocketPtr()
        {
            this.onRequestMaintenance += new RequestMaintenanceDelegate(IgnoreMaintenanceRequest);
        }

        public SocketPtr(System.Net.Sockets.Socket soc)
        {
            socket = soc;
        }

        public void RequestMaintenance()
        {
            RequestMaintenanceDelegate handler = onRequestMaintenance;
            if (handler != null)
                handler.Invoke(this);
        }


        private Socket m_socket;
        public Socket socket
        {
            get
            {
                return m_socket;
            }
            set
            {
                m_socket = value;
            }
        }

        private bool m_corrupted = false;
        public bool corrupted
        {
            get { return m_corrupted; }
            set { m_corrupted = value; }
        }

        private void IgnoreMaintenanceRequest(SocketPtr sender)
        {
        }


        /// <summary>
        /// Throws NullReferenceException when s is null, and yields null when no socket has been
        /// set.
        /// </summary>
        public static implicit operator System.Net.Sockets.Socket(SocketPtr s) { return s.socket; }


    }
}
