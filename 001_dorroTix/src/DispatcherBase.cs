/*
 * Provides an abstract base for message dispatchers: a type tag, events for received messages,
 * send timeouts, send successes and socket errors, and shared state for send and receive times, a
 * down flag, a socket handle and a byte buffer. Every virtual operation here is empty or returns
 * false, so a derived class must override HandleReceivedMessage, SendTo and Send to do any work.
 * Only derived classes can set the send and receive times, and LastActivityTime reports the later
 * of the two.
 */
using System;
using System.Net;

namespace dorroTix
{
    public abstract class DispatcherBase: IDisposable
    {
        public enum DispatcherType { BASEDispatcher, UDPDispatcher, TCPDispatcher }
        /// <summary>
        /// Derived classes override this to report their own kind; the base always returns
        /// BASEDispatcher.
        /// </summary>
        public virtual DispatcherType TypeOfDispatcher { get { return DispatcherType.BASEDispatcher; } }


        public delegate void ReceiveMessage(DispatcherBase sender, CheckPointMessage Message, IPEndPoint RemoteEndPoint);
        public virtual event ReceiveMessage onReceiveMessage;


        public delegate void SendMessageTimeout(DispatcherBase sender, CheckPointMessage Message);
        public virtual event SendMessageTimeout onMessageTimeout;


        public delegate void SendMessageSuccess(CheckPointMessage Message);
        public virtual event SendMessageSuccess onSendMessageSuccess;


        public delegate void DispatcherSocketError(DispatcherBase sender);
        public virtual event DispatcherSocketError onDispatcherSocketError;


        private int messageTimeOut;
        public int MessageTimeOut
        {
            set
            {
                messageTimeOut = value;
            }
            get { return messageTimeOut; }
        }

        /// <summary>
        /// Both times start at DateTime.MinValue, so LastActivityTime stays MinValue until a
        /// derived class records a send or a receive.
        /// </summary>
        private DateTime lastReceiveTime = DateTime.MinValue;
        private DateTime lastSendTime = DateTime.MinValue;

        /// <summary>
        /// On a tie the send time is returned; a receive two seconds after the last send yields the
        /// receive time.
        /// </summary>
        public DateTime LastActivityTime { get { return (lastReceiveTime > lastSendTime) ? lastReceiveTime : lastSendTime; } }

        public DateTime LastSendTime
        {
            get { return lastSendTime; }
            protected set { lastSendTime = value; }
        }
        public DateTime LastReceiveTime
        {
            get { return lastReceiveTime; }
            protected set { lastReceiveTime = value; }
        }
        protected DateTime LastRecoverTime = DateTime.MinValue;

        private bool isDown;
        public bool IsDown
        {
            set { isDown = value; }
            get { return isDown; }
        }

        private SocketPtr operatingSocket;
        public SocketPtr OperatingSocket
        {
            set { operatingSocket = value; }
            get { return operatingSocket; }
        }

        private byte[] operatingBuffer;
        protected byte[] OperatingBuffer
        {
            set { operatingBuffer = value; }
            get { return operatingBuffer; }
        }

        /// <summary>
        /// The base ignores incoming data; an override gets the buffer with the offset and byte
        /// count of the received segment.
        /// </summary>
        public virtual void HandleReceivedMessage(byte[] Buffer, int offset, int read, EndPoint EP)
        {
        }


        public virtual void Dispose()
        {
        }


        public delegate void MessageSent(CheckPointMessage Message, bool Success);

        /// <summary>
        /// The base sends nothing and returns false, so Callback, Ttl and DoNotCountAsSendOpertion
        /// take effect only in overrides.
        /// </summary>
        public virtual bool SendTo(CheckPointMessage Message, IPEndPoint ToEndPoint, int ServiceIdentificator, 
            MessageSent Callback = null, short Ttl = -1, bool DoNotCountAsSendOpertion = false)
        {
            return false;
        }
        public virtual bool Send(CheckPointMessage Message, MessageSent Callback = null)
        {
            return false;
        }
    }
}
