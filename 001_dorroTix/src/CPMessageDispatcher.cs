/*
 * Sends and receives CheckPointMessage datagrams over UDP, with acknowledgements, duplicate
 * suppression and socket recovery. Send stamps the service, then either writes a no-ACK message
 * straight to the socket or parks it in SendingMessages and arms messageTimer. An incoming ACK
 * removes that entry and fires onSendMessageSuccess and the message's own callback. Received bytes
 * come from OnSocketMessage, or from a caller through HandleReceivedMessage; they are parsed,
 * answered with an ACK, checked against a time-windowed set of IDs, and only then raised through
 * onReceiveMessage. In managed mode the dispatcher owns its socket, keeps one receive pending and
 * rebuilds the socket in Recover; in unmanaged mode the socket belongs to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace dorroTix
{
    public partial class CPMessageDispatcher : IDisposable
    {
        /// <summary>
        /// Completion delegate for BeginReceiveFrom; Recover builds a new one each time it replaces
        /// the socket.
        /// </summary>
        private AsyncCallback ReceiveCallback;
        private volatile object listeningState; // the state of the one receive that may go on; Recover replaces it
        /// <summary>
        /// Pool of send-completion delegates: Send takes one or creates it, and FinishedSocketWork
        /// puts it back after a successful EndSendTo, so repeated sends reuse delegates.
        /// </summary>
        private Queue<AsyncCallback> CallbackSocketMessage = new Queue<AsyncCallback>();
        /// <summary>
        /// Guarded by the SendingMessages lock, like the dictionary itself.
        /// </summary>
        private Queue<Guid> clearSendingQueue = new Queue<Guid>();
        /// <summary>
        /// Only records the transaction ID under the lock; SendingMessages itself is not touched
        /// here.
        /// </summary>
        public void ClearTransactionFromSendQueue(Guid TransactionUID)
        {
            lock (SendingMessages)
                clearSendingQueue.Enqueue(TransactionUID);
        }
        /// <summary>
        /// Set first thing in Dispose; Send and OnSocketMessage check it and stop working once it
        /// is true.
        /// </summary>
        bool IsDisposing;
        /// <summary>
        /// Created lazily by the first send that needs an ACK, with period CheckPeriod, and stopped
        /// in Dispose.
        /// </summary>
        private System.Threading.Timer messageTimer;
        /// <summary>
        /// Set each time a receive completes on the current socket, before the data is parsed.
        /// </summary>
        DateTime lastReceive;
        /// <summary>
        /// Updated by Send unless the caller passes DoNotCountAsSendOpertion.
        /// </summary>
        private DateTime lastSend;
        /// <summary>
        /// The later of the last receive and the last send; for example, a receive at 10:00:05 and
        /// a send at 10:00:02 give 10:00:05.
        /// </summary>
        public DateTime LastActivityTime
        {
            get
            {
                if (lastReceive > lastSend)
                    return lastReceive;

                return lastSend;
            }
        }
        public DateTime LastSendTime
        {
            get
            {
                return lastSend;
            }
        }
        public DateTime LastReceiveTime
        {
            get
            {
                return lastReceive;
            }
        }

        int check_counter = 0;

        /// <summary>
        /// The newest ID at the start of the current duplicate window; when the window ends, IDs
        /// are pruned up to and including this one.
        /// </summary>
        private Guid lastReceivedInWindow = Guid.Empty;
        /// <summary>
        /// DateTime.MinValue means no window is running; the next received message starts one.
        /// Recover and Dispose reset it.
        /// </summary>
        private DateTime receiveHistoryTimerStart = DateTime.MinValue;
        /// <summary>
        /// Messages awaiting an ACK, keyed by message ID; the dictionary also serves as the lock
        /// for itself and clearSendingQueue.
        /// </summary>
        Dictionary<Guid, sending_structure> SendingMessages = new Dictionary<Guid, sending_structure>();
        /// <summary>
        /// The IDs seen recently, kept in a set for a quick duplicate test; ReceivingOrder holds
        /// the same IDs in arrival order so the oldest can be pruned first.
        /// </summary>
        HashSet<Guid> ReceivingMessages = new HashSet<Guid>();
        List<Guid> ReceivingOrder = new List<Guid>();
        public delegate void ReceiveMessage(CPMessageDispatcher sender, CheckPointMessage Message, IPEndPoint RemoteEndPoint);

        /// <summary>
        /// Raised once per new message ID; exceptions thrown by handlers are logged and swallowed.
        /// </summary>
        public event ReceiveMessage onReceiveMessage;

        public delegate void SendMessageTimeout(CPMessageDispatcher sender, CheckPointMessage Message);
        /// <summary>
        /// Raised by Send when the socket is down or corrupted and the message cannot go out.
        /// </summary>
        public event SendMessageTimeout onMessageTimeout;

        public delegate void SendMessageSuccess(CheckPointMessage Message);
        //event triggered, when message was received and acknowledged by received and does not need other than API-wise acknowledgement
        public event SendMessageSuccess onSendMessageSuccess;
        public delegate void DispatcherSocketError(CPMessageDispatcher sender);
        /// <summary>
        /// Raised when processing a completed receive throws, for example when the interface goes
        /// away.
        /// </summary>
        public event DispatcherSocketError onDispatcherSocketError;
        public delegate void BindAddressChanged(CPMessageDispatcher sender, IPAddress newAddress);
        /// <summary>
        /// Raised only after a Recover call with a new address succeeds.
        /// </summary>
        public event BindAddressChanged onBindAddressChanged;

        private DateTime lastLostConnectionTime;

        private IPEndPoint InitBindEndpoint;
        private short InitBindTTL;
        private bool isManaged;

        /// <summary>
        /// Poll timeout in milliseconds, multiplied by 1000 because Socket.Poll takes microseconds;
        /// each send or listen loop can wait up to 30 times this value.
        /// </summary>
        public int PoolTimeout
        {
            get;
            set;
        }
        public int MessageTimeOut
        {
            get;
            set;
        }
        public int MessageAckTimeout
        {
            get;
            set;
        }
        public int ReceiveHistoryMinutes
        {
            get;
            set;
        }
        /// <summary>
        /// Period of messageTimer in milliseconds.
        /// </summary>
        public int CheckPeriod
        {
            get;
            set;
        }
        /// <summary>
        /// Set by a failed Recover and cleared by a successful Recover or a writable poll in Send;
        /// while true, Send fails fast or tries to recover.
        /// </summary>
        public bool IsDown
        {
            get;
            set;
        }
        /// <summary>
        /// Shared wrapper around the socket; InternalClose swaps the Socket inside it, so every
        /// holder of this wrapper sees the new socket.
        /// </summary>
        public SocketPtr OperatingSocket
        {
            get;
            set;
        }
        /// <summary>
        /// A single receive buffer; only one receive is pending at a time, so it is never filled by
        /// two receives at once.
        /// </summary>
        public byte[] OperatingBuffer
        {
            get;
            set;
        }
        /// <summary>
        /// Parses one datagram from Buffer[offset..offset+read) and routes it: ACKs settle a
        /// pending send, and other messages are acknowledged, checked for duplicates, raised, and
        /// then the duplicate window is maintained.
        /// </summary>
        public void HandleReceivedMessage(byte[] Buffer, int offset, int read, EndPoint EP)
        {
            var msg = new CheckPointMessage();
            // Copies just the received slice, so the parser never sees stale bytes left over from
            // a longer earlier datagram.
            msg.Parse(Buffer.Skip(offset).Take(read).ToArray());

            //if this is an acknowledgement
            if (msg.Type == CheckPointMessage.CheckPointMessageType.ACK)
            {
                sending_structure SendingMessage = null;
                // Looks up and removes the entry under the lock, then runs the callbacks outside
                // it, so handlers cannot block other senders.
                lock (SendingMessages)
                    if (SendingMessages.TryGetValue(msg.Acknowledgment, out SendingMessage))
                        SendingMessages.Remove(msg.Acknowledgment);
                if (SendingMessage != null)
                {
                    Logger.WriteLogEntry(this, "ACK received for: " + msg.Acknowledgment.ToString()+". Removing.");

                    if (onSendMessageSuccess != null)
                        onSendMessageSuccess(SendingMessage.Message);
                    if (SendingMessage.Callback != null)
                        SendingMessage.Callback(SendingMessage.Message, true);

                    SendingMessage = null;
                }
                else
                {
                    Logger.WriteLogEntry(this, "Received acknowledgment for message "+msg.Acknowledgment.ToString()+", but this is not in the Sending queue. Maybe timeout already happened. Message drop.");
                }

                //we wont process ACKs further
                return;
            }
            // if Message requies acknowledgement send it back now
            if (!msg.DoesNotRequireACK)
            {
                // The ACK goes out before the duplicate check, so a sender whose first ACK was
                // lost still gets one for its resend.
                var ack = new CheckPointMessage();
                ack.Type = CheckPointMessage.CheckPointMessageType.ACK;
                ack.Acknowledgment = msg.ID;

                var ackData = ack.GetBytes();
                // Sent with TTL -1, which means the dispatcher's initial TTL in managed mode.
                Send(OperatingSocket, (IPEndPoint)EP, ackData, 0, ackData.Length, null,-1);
            }

            //if message is duplicated dont propagate it
            if (ReceivingMessages.Add(msg.ID))
            {
                ReceivingOrder.Add(msg.ID);
                //raise message
                try
                {
                    if (onReceiveMessage != null)
                        onReceiveMessage(this, msg, (IPEndPoint)EP);
                }
                catch (Exception e)
                {
                    Logger.WriteLogEntry(this, "listener exception: "+e.Message);
                }
            }

            //if this is the first receive move expiration date 
            if (receiveHistoryTimerStart == DateTime.MinValue)
            {
                receiveHistoryTimerStart = DateTime.Now;
                if (ReceivingOrder.Count() > 0)
                    lastReceivedInWindow = ReceivingOrder.Last();
                else
                    lastReceivedInWindow = Guid.Empty;
            }
            else
            {
                //timeout reached
                if (receiveHistoryTimerStart.AddMinutes(ReceiveHistoryMinutes) <= DateTime.Now)
                {
                    receiveHistoryTimerStart = DateTime.Now;

                    if (!lastReceivedInWindow.Equals(Guid.Empty))
                    {
                        //time to clean up
                        Guid removingGuild = Guid.Empty;
                        do
                        {
                            // Stops if the list empties before the marker is found.
                            if (ReceivingOrder.Count() <= 0)
                                break;
                            removingGuild = ReceivingOrder.First();


                            ReceivingMessages.Remove(removingGuild);
                            ReceivingOrder.Remove(removingGuild);

                        } while (!removingGuild.Equals(lastReceivedInWindow));
                    }

                    if (ReceivingOrder.Count() > 0)
                        lastReceivedInWindow = ReceivingOrder.Last();
                    else
                        lastReceivedInWindow = Guid.Empty;
                }
            }

        }
        /// <summary>
        /// Completion of the pending receive: it checks that the result belongs to the current
        /// socket, reads the datagram, hands it on, and always tries to post the next receive.
        /// </summary>
        private void OnSocketMessage(IAsyncResult ar)
        {
            // listeningState is compared by reference. A completion from a socket that Recover
            // replaced returns here, before the finally block, so it posts no receive on the new
            // socket.
            if (ar.AsyncState != listeningState)
                return; // a receive on a socket that Recover has replaced
            try
            {


                if (IsDisposing)
                    return;
                if (OperatingSocket.socket == null)
                    return;
                if (OperatingSocket.socket.LocalEndPoint == null)
                    return;

                lastReceive = DateTime.Now;
                // The state object is the endpoint that was passed in; EndReceiveFrom overwrites
                // this local with the real sender.
                EndPoint senderRep = (EndPoint)ar.AsyncState;

                int read = OperatingSocket.socket.EndReceiveFrom(ar, ref senderRep);

                if (read > 0)
                {
                    HandleReceivedMessage(OperatingBuffer, 0, read, senderRep);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLogEntry(this, "Exception during received callback processing:" + e.Message);
                 //this happens when interface is down
                try
                {
                    if (onDispatcherSocketError != null)
                        onDispatcherSocketError(this);
                }
                catch
                {
                }
            }
            finally
            {
                // Takes AsyncState again instead of the updated sender, so the next receive
                // carries the same object that listeningState refers to.
                EndPoint senderRepf = (IPEndPoint)ar.AsyncState;
                try
                {
                    // The receive is posted again only if Recover has not replaced the state while
                    // this callback ran.
                    if (senderRepf == listeningState)
                        StartListening(OperatingSocket.socket, OperatingBuffer, ref senderRepf, ReceiveCallback, senderRepf);
                }
                catch(Exception e)
                {
                    Logger.WriteLogEntry(this, "Exception during receive retry after callback processing:" + e.Message);
                }
            }
        }

        /// <summary>
        /// Managed constructor: it creates and binds its own UDP socket, keeps the endpoint and TTL
        /// for rebuilding it later, and starts the first receive.
        /// </summary>
        public CPMessageDispatcher(IPEndPoint bindEndPoint, short Ttl, byte[] operatingBuffer)
        {
            isManaged = true;
            PoolTimeout = 500; //1/2 second
            MessageTimeOut = 15*1000; //15 second
            MessageAckTimeout = 2100; // 2 seconds
            ReceiveHistoryMinutes = 3; //3 minutes
            // Timer period of 1 ms.
            CheckPeriod = 1;
            // Counts as a lost connection at start-up, so Send will not try to recover within the
            // first 4000 ms.
            lastLostConnectionTime = DateTime.Now;

            ReceiveCallback = new AsyncCallback(OnSocketMessage);
            OperatingSocket = new SocketPtr(new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp));
            try
            {
                OperatingSocket.socket.Bind(bindEndPoint);
            }
            catch
            {
                OperatingSocket.socket.Close();
                throw;
            }
            OperatingSocket.socket.Ttl = Ttl;
            OperatingBuffer = operatingBuffer;
            
            InitBindEndpoint = bindEndPoint;
            InitBindTTL = Ttl;
            

            //start listening
            EndPoint senderRep = new IPEndPoint(IPAddress.Any, 0);
            // listeningState must be set before the receive starts, or the first completion would
            // fail the check in OnSocketMessage.
            listeningState = senderRep;
            StartListening(OperatingSocket.socket, OperatingBuffer, ref senderRep, ReceiveCallback, senderRep);
        }
        /// <summary>
        /// Unmanaged constructor: the caller's socket is used as is, no receive is started and no
        /// buffer is set; incoming data reaches the dispatcher only through the public
        /// HandleReceivedMessage.
        /// </summary>
        public CPMessageDispatcher(SocketPtr op_socket)
        {
            isManaged = false;
            OperatingSocket = op_socket;
            PoolTimeout = 500; //1/2 second
            MessageTimeOut = 15*1000; //15 second
            MessageAckTimeout = 2100; // 2 seconds
            ReceiveHistoryMinutes = 3; //3 minutes
            CheckPeriod = 1;
        }
        /// <summary>
        /// Tries up to 30 times to start a receive, each time first waiting up to PoolTimeout ms
        /// for the socket to be writable. It returns null if no attempt succeeds; with the 500 ms
        /// default that can take about 15 s.
        /// </summary>
        private IAsyncResult StartListening(Socket s, byte[] dataBuffer, ref EndPoint senderRep, AsyncCallback ac, object ToPass)
        {
            int attempt;
            for (attempt = 0; attempt < 30; attempt++)
            {
                if (s.Poll(PoolTimeout * 1000, SelectMode.SelectWrite))
                {
                    try
                    {
                        return s.BeginReceiveFrom(dataBuffer, 0, dataBuffer.Length, SocketFlags.None, ref senderRep, ac, ToPass);
                    }
                    catch (Exception)
                    {
                        continue; //trying again
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Sends a message
        /// </summary>
        /// <param name="Message">message to be sent</param>
        /// <param name="ToEndPoint">target address</param>
        /// <param name="ServiceIdentificator">service identification number</param>
        /// <param name="Callback">callback called with the result of sending the message</param>
        /// <param name="Ttl">sent message's TTL property (-1 - message will use the dispatcher's default setting)</param>
        /// <returns></returns>
        public bool Send(CheckPointMessage Message, IPEndPoint ToEndPoint, int ServiceIdentificator, MessageSent Callback = null, short Ttl = -1, bool DoNotCountAsSendOpertion = false)
        {
            if (IsDisposing)
                return false;


            // The message is changed in place, so the caller's object carries the service number
            // afterwards.
            Message.Service = ServiceIdentificator;
            lastEndPoint = ToEndPoint;
            lastService = ServiceIdentificator;
            if (!DoNotCountAsSendOpertion)
                lastSend = DateTime.Now;


            // While down, an unmanaged dispatcher fails at once. A managed one tries to come back
            // at most once every 4000 ms after the last Recover, first with a 0.2 s writability
            // poll and then with a full Recover. For example, after a failed recovery at t=0, a
            // send at t=2 s fails without trying, and one at t=4 s tries again.
            if (IsDown)
            {
                if (!isManaged)
                {
                    if (onMessageTimeout != null)
                        onMessageTimeout(this, Message);
                    if (Callback != null)
                        Callback(Message, false);
                    return false;
                }
                else
                {
                    bool exit = false;
                    //we try to recover the connection at most every 4000 ms
                    if (lastLostConnectionTime.AddMilliseconds(4000) <= DateTime.Now)
                    {
                        try
                        {
                            if (OperatingSocket.socket.Poll(System.Convert.ToInt32(0.2*1000*1000), SelectMode.SelectWrite))
                            {
                                IsDown = false;
                            }
                        }
                        catch
                        {
                        }
                        if (IsDown && !Recover())
                            exit = true;
                    }
                    else
                        exit = true;

                    if (exit)
                    {
                        if (onMessageTimeout != null)
                            onMessageTimeout(this, Message);
                        if (Callback != null)
                            Callback(Message, false);


                        return false;
                    }
                }
            }
            else
                if (OperatingSocket.socket != null && !isManaged && OperatingSocket.corrupted)
                {
                    if (onMessageTimeout != null)
                        onMessageTimeout(this, Message);
                    if (Callback != null)
                        Callback(Message, false);

                    return false;
                }

            try
            {
                byte[] data = Message.GetBytes();
                // An ACK-requiring message is not written here; it is only stored with its bytes
                // and the callback, and messageTimer is armed. A repeated message ID makes
                // Dictionary.Add throw, which the catch below turns into false.
                if (!Message.DoesNotRequireACK)
                {
                    var tran = new sending_structure();
                    tran.Message = Message;
                    tran.ToEndPoint = ToEndPoint;
                    tran.lastSent = DateTime.MinValue;
                    tran.started = DateTime.MinValue;
                    tran.Callback = Callback;
                    tran.Data = data;
                    Logger.WriteLogEntry(this, "Message (" + Message.Type + ", " + Message.TransactionUid.ToString() + ") saved for ACK. ID: " + Message.ID.ToString());
                    lock (SendingMessages)
                        SendingMessages.Add(Message.ID, tran);

                    if (messageTimer == null)
                        messageTimer = new Timer(new TimerCallback(TimerCallback), null, 0, CheckPeriod);
                    else
                        messageTimer.Change(CheckPeriod, CheckPeriod);
                }
                else
                {
                    // The Ttl argument is used only on this path.
                    short savedTtl = Ttl;
                    Send(OperatingSocket, ToEndPoint, Message.GetBytes(), 0, data.Length, null, savedTtl);
                }


                return true;
            }
            catch (System.Exception g)
            {
                Logger.WriteLogEntry(this, "Failed to send message:" + g.Message);
                return false;
            }
        }

        /// <summary>
        /// Managed only: it rebuilds and rebinds the socket and restarts listening, returning true
        /// on success. A failure restores the previous address, marks the dispatcher down and
        /// counts the retry.
        /// </summary>
        public bool Recover(IPAddress withNewBindAddress = null)
        {
            if (isManaged)
            {
                // Stamped at the start, so Send's 4000 ms spacing counts from each attempt whether
                // it succeeds or fails.
                lastLostConnectionTime = DateTime.Now;
                Logger.WriteLogEntry(this, "recovering from reported network fault...");
                IPAddress prevIP = InitBindEndpoint.Address;
                if (withNewBindAddress != null)
                {
                    InitBindEndpoint.Address = withNewBindAddress;
                }
                // The duplicate window starts over with the first message received after recovery.
                receiveHistoryTimerStart = DateTime.MinValue;
                try
                {
                    // if port was already corrupted and no one said otherwise, alter the port;
                    if (ManagedRetries > 3 && withNewBindAddress == null)
                    {
                        // After more than three failed attempts in a row (ManagedRetries of 4 or
                        // more), the bind uses port 0, so the system picks a free port. The catch
                        // restores only the address, so the port stays 0.
                        InitBindEndpoint.Port = 0;
                    }
                    EndPoint senderRep = new IPEndPoint(IPAddress.Any, 0);
                    // Replaced before the old socket is closed, so completions from the old socket
                    // are ignored in OnSocketMessage.
                    listeningState = senderRep;
                    InternalClose();
                    ReceiveCallback = new AsyncCallback(OnSocketMessage);

                    // A null result means all 30 attempts failed; it is turned into an exception
                    // so the shared catch path runs.
                    if (StartListening(OperatingSocket.socket, OperatingBuffer, ref senderRep, ReceiveCallback, senderRep) == null)
                        throw new SocketException();
                    IsDown = false;
                    ManagedRetries = 0;
                    if (withNewBindAddress == null)
                        Logger.WriteLogEntry(this, "recover successful...");
                    else
                    {
                        Logger.WriteLogEntry(this, "recover successful... new bind address:" + withNewBindAddress.ToString());
                        if (onBindAddressChanged != null)
                            onBindAddressChanged(this, withNewBindAddress);
                    }
                    return true;
                }
                catch (Exception)
                {
                    InitBindEndpoint.Address = prevIP;
                    IsDown = true;
                    Logger.WriteLogEntry(this, "recover failed...");
                    ManagedRetries++;
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Replaces the Socket inside the same SocketPtr with a new one bound to InitBindEndpoint
        /// with InitBindTTL; a failed bind throws to the caller.
        /// </summary>
        private void InternalClose()
        {
            if (isManaged)
            {
                CloseSocket();

                OperatingSocket.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                OperatingSocket.socket.Ttl = InitBindTTL;
                OperatingSocket.socket.Bind(InitBindEndpoint);

            }
        }
        /// <summary>
        /// Managed only: it shuts down, closes and disposes the socket and sets it to null,
        /// ignoring every error.
        /// </summary>
        private void CloseSocket()
        {
            if (isManaged)
            {
                try
                {
                    if (OperatingSocket.socket != null)
                    {
                        try
                        {
                            OperatingSocket.socket.Shutdown(SocketShutdown.Both);
                        }
                        catch 
                        {
                        }
                        OperatingSocket.socket.Close();
                        OperatingSocket.socket.Dispose();
                        OperatingSocket.socket = null;
                    }
                }
                catch 
                {
                }
                Logger.WriteLogEntry(this, "SOCKET CLEANED UP FROM CPMSGDISPATCHER");
            }
        }
        /// <summary>
        /// Sets IsDisposing first, drops pending sends and the duplicate history, stops the timer
        /// and closes the socket only when the dispatcher owns it; an unmanaged socket is left to
        /// its owner.
        /// </summary>
        public void Dispose()
        {
            IsDisposing = true;
            lock (SendingMessages)
                SendingMessages.Clear();
            receiveHistoryTimerStart = DateTime.MinValue;
            ReceivingMessages.Clear();
            ReceivingOrder.Clear();

            if (messageTimer != null)
            {
                try
                {
                    // -1 for both arguments equals Timeout.Infinite, which stops the timer before
                    // it is disposed.
                    messageTimer.Change(-1, -1);
                    messageTimer.Dispose();
                    messageTimer = null;
                }
                catch
                {
                }
            }

            if (isManaged)
                CloseSocket();


            Logger.WriteLogEntry(this, "CPMessage Dispatcher disposed...");
        }

        /// <summary>
        /// Starts one asynchronous send with up to 30 tries, each waiting up to PoolTimeout ms for
        /// writability. If no poll succeeds, the data is dropped without an error.
        /// </summary>
        private void Send(SocketPtr s, IPEndPoint to, byte[] data, int offset, int count, AsyncCallback cb, short ttl)
        {
            //try to send message up to 30 times
            for (int a = 0; a < 30; a++)
            {
                if (s.socket.Poll(PoolTimeout * 1000, SelectMode.SelectWrite))
                {
                    try
                    {
                        // TTL is changed only on a socket the dispatcher owns; -1 means the TTL
                        // given at construction.
                        if (isManaged)
                            if (ttl == -1)
                                s.socket.Ttl = InitBindTTL;
                            else
                                s.socket.Ttl = ttl;


                        AsyncCallback cbb;
                        if (cb == null)
                        {
                            lock (CallbackSocketMessage)
                                if (CallbackSocketMessage.Count() > 0)
                                    cbb = CallbackSocketMessage.Dequeue();
                                else
                                    cbb = new AsyncCallback(FinishedSocketWork);
                        }
                        else
                            cbb = cb;

                        // The callback is also passed as the state, so FinishedSocketWork can put
                        // the same delegate back into the pool.
                        s.socket.BeginSendTo(data, offset, count, SocketFlags.None, to, cbb, cbb);
                    }
                    catch(Exception e)
                    {
                        // In managed mode a failure rebuilds the socket; since s is the shared
                        // wrapper, the next try uses the new socket. In unmanaged mode the wrapper
                        // is flagged and its owner is asked to step in.
                        if (isManaged)
                            InternalClose();
                        else
                        {
                            s.corrupted = true;
                            s.RequestMaintenance();
                        }
                        Logger.WriteLogEntry(this, "Exception when Socket.Beginsend occured:" + e.Message);
                        continue; //try again
                    }

                    break;
                }
            }
        }
        /// <summary>
        /// Completes a send started with a pooled callback and returns the delegate to the pool; if
        /// EndSendTo throws, the delegate is not returned and a new one is made later.
        /// </summary>
        void FinishedSocketWork(IAsyncResult ar)
        {
            try
            {
                OperatingSocket.socket.EndSendTo(ar);
                lock (CallbackSocketMessage)
                    CallbackSocketMessage.Enqueue((AsyncCallback)ar.AsyncState);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Consecutive failed Recover calls; reset to 0 on success and checked to decide when to
        /// rebind to port 0.
        /// </summary>
        int ManagedRetries = 0;

        /// <summary>
        /// One message awaiting an ACK: the message, its serialized bytes, its destination and the
        /// callback to run when it is settled.
        /// </summary>
        private class sending_structure
        {
            public CheckPointMessage Message { get; set; }
            public byte[] Data { get; set; }
            /// <summary>
            /// Set to DateTime.MinValue when the message is queued in Send.
            /// </summary>
            public DateTime started { get; set; }
            public DateTime lastSent { get; set; }
            public MessageSent Callback { get; set; }
            public IPEndPoint ToEndPoint { get; set; }
        }

        /// <summary>
        /// Success is true when an ACK arrives, and false when Send refuses the message because the
        /// socket is down or corrupted.
        /// </summary>
        public delegate void MessageSent(CheckPointMessage Message, bool Success);

    }
}
