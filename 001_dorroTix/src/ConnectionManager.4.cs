using System;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace dorroTix
{
    public partial class ConnectionManager : IDisposable
    {
        public delegate void SessionOpenCallback(ConnectionManager ConnectionManager, bool Success, SessionFailReason Reason);
        public delegate void SessionDrop(ConnectionManager ConnectionManager);
        public delegate void SessionOpenSuccess(ConnectionManager ConnectionManager);
        public delegate void SessionOpenFailure(ConnectionManager ConnectionManager, SessionFailReason Reason);
        public delegate void StatusChange(object sender, ConnectionManagerStatus Status);
        public delegate void StateTractActionFailed(Guid TransactionUID);
        
        public enum SessionFailReason
        {
            NONE,
            TIMEOUT_EXPIRED,
            AUTHENTFICATION_FAILURE,
            SERVER_UNREACHABLE,
            CLIENT_ERROR,
            API_VERSION_UNSUPPORTED
        }
    }
}
