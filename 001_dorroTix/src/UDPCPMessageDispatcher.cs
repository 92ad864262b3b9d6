using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace dorroTix
{
    /// <summary>
    /// This class implements a non-scalable, non-blocking UDP-CP message dispatcher
    /// </summary>
    public partial class UDPCPMessageDispatcher : DispatcherBase
    {
        
        /// <summary>
        /// One message waiting for its ACK, keyed in pendingMessages by its ID. It holds the
        /// encoded bytes, the destination and the caller's callback.
        /// </summary>
        class PendingMessage
        {
            public CheckPointMessage Message;
            public byte[] MessageBytes;
            public System.DateTime LastSendTime;
            public System.DateTime ExpiryTime;
            public DispatcherBase.MessageSent Callback;
            public System.Net.IPEndPoint EndPoint;
        }

        /// <summary>
        /// Queue of recycled callbacks to avoid the CLR to create too many callbacks instances....
        /// </summary>
        Queue<System.AsyncCallback> recycledSendCallbacks = new Queue<AsyncCallback>();

        /// <summary>
        /// Socket end receive callback
        /// </summary>
        System.AsyncCallback receiveCallback;

        /// <summary>
        /// This is a flag to disable processing when the dispatcher is about to get destroyed
        /// </summary>
        bool isDisposed = false;

        /// <summary>
        /// Cookie for CheckTimeout callback
        /// </summary>
        System.Threading.Timer checkTimer = null;

        /// <summary>
        /// Time for pool I/O time slots in milliseconds
        /// </summary>
        int poolTimeout;

        Queue<Guid> clearedTransactions = new Queue<Guid>();
        Dictionary<Guid, PendingMessage> pendingMessages = new Dictionary<Guid, PendingMessage>();
        DateTime historyStartTime = DateTime.MinValue;
        Guid historyLastMessageId = Guid.Empty;
        HashSet<Guid> receivedMessageIds = new HashSet<Guid>();
        List<Guid> receivedMessageOrder = new List<Guid>();
        System.Net.IPEndPoint localEndPoint = null;

            
        short socketTtl;

        bool ownsSocket = false;

        int serviceIdentificator;

        System.Net.IPEndPoint remoteEndPoint;

        int recoverAttempts;

        /// <summary>
        /// Constructor for the UDPCP message dispatcher
        /// </summary>
        /// <param name="bindEndPoint">IPEndPoint structure containing protocol information from the socket that operates the channel</param>
        /// <param name="Ttl">Value in hops for the newly created client socket</param>
        /// <param name="operatingBuffer">A memory buffer that the dispatcher uses to send and receive messages</param>
        public UDPCPMessageDispatcher(System.Net.IPEndPoint bindEndPoint, short Ttl, byte[] operatingBuffer)
        {
            
            ownsSocket = true;

            // PoolTimeout and CheckPeriod are in milliseconds, and ReceiveHistoryMinutes is in
            // minutes.
            this.PoolTimeout = 500;
            this.MessageTimeOut = 15000;
            this.MessageAckTimeout = 2100;
            this.ReceiveHistoryMinutes = 3;
            this.CheckPeriod = 1;
            // Setting this to now makes the first recovery attempt wait 4000 ms after
            // construction.
            this.LastRecoverTime = System.DateTime.Now;

            this.receiveCallback = new AsyncCallback(OnReceive);
            this.OperatingSocket = new SocketPtr(new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp));
            try
            {
                // If the bind fails, the socket is closed before rethrowing so its handle is not
                // left open.
                this.OperatingSocket.socket.Bind(bindEndPoint);
            }
            catch
            {
                this.OperatingSocket.socket.Close();
                throw;
            }
            this.OperatingSocket.socket.Ttl = Ttl;
            this.OperatingBuffer = operatingBuffer;

            // This records the endpoint actually bound, including any port picked by the system
            // for port 0. RebuildSocket binds to the same endpoint again.
            this.localEndPoint = (System.Net.IPEndPoint)this.OperatingSocket.socket.LocalEndPoint; 
            this.socketTtl = Ttl;
            
            //Start receiving
            System.Net.EndPoint remoteEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 0);
            this.BeginReceive(this.OperatingSocket.socket, this.OperatingBuffer, ref remoteEndPoint, this.receiveCallback, remoteEndPoint);
        
        }

        /// <summary>
        /// Constructor for a UDPCP message dispatcher that operates on a socket owned by someone else
        /// </summary>
        /// <param name="op_socket">The shared socket that operates the channel</param>
        public UDPCPMessageDispatcher(SocketPtr op_socket)
        {
            // With a shared socket, Recover, RebuildSocket and DestroySocket do nothing, and no
            // receive is started here.
            ownsSocket = false;
            this.OperatingSocket = op_socket;

            this.PoolTimeout = 500;
            this.MessageTimeOut = 15000;
            this.MessageAckTimeout = 2100;
            this.ReceiveHistoryMinutes = 3;
            this.CheckPeriod = 1;
        }

        /// <summary>
        /// A message was received from the proper channel, wrap it and push it up to an upper level class
        /// </summary>
        public override event ReceiveMessage onReceiveMessage;

        /// <summary>
        /// A scheduled send message has timed out without a response
        /// </summary>
        public override event SendMessageTimeout onMessageTimeout;

        /// <summary>
        /// This event is fired when a message was successfully acknowledged
        /// </summary>
        public override event SendMessageSuccess onSendMessageSuccess;

        /// <summary>
        /// This event is fired when a envisaged error has happened on the sockets layer, so the upper layer can be are of the issue.
        /// Note that this event is fired from a secure thread, so it creates discontinuity in the call stack.
        /// </summary>
        public override event DispatcherSocketError onDispatcherSocketError;

        /// <summary>
        /// Returns the next time_slot for pool operations
        /// </summary>
        public int PoolTimeout
        {
            get
            {
                return poolTimeout;
            }
            set
            {
                poolTimeout = value;
            }
        }

        /// <summary>
        /// Time to wait for a ACK response, before retry
        /// </summary>
        public int MessageAckTimeout { get; set; }


        /// <summary>
        /// History time for the last seen unique message identifiers (in minutes)
        /// </summary>
        public int ReceiveHistoryMinutes { get; set; }

        /// <summary>
        /// Returns how often is the message queue being checked for scheduled messages
        /// </summary>
        public int CheckPeriod { get; set; }


        /// <summary>
        /// Return the type of this dispatcher
        /// </summary>
        public override DispatcherType TypeOfDispatcher
        {
            get
            {
                return DispatcherType.UDPDispatcher;
            }
        }


        /// <summary>
        /// Clears a given transaction from the dispatcher queue, therefore no ACK will be expected.
        /// A call to this method will fire the onMessageTimeout callback for the cleared message.
        /// The message is considered cleared if the method did not fail entirely.
        /// </summary>
        /// <param name="TransactionUID"></param>
        public void ClearTransactionFromSendQueue(System.Guid TransactionUID)
        {
            // The ID is only queued; the entry stays in pendingMessages here. No lock is taken on
            // this queue.
            this.clearedTransactions.Enqueue(TransactionUID);
        }


        /// <summary>
        /// Check if a particular transaction is still in the sending queue
        /// </summary>
        /// <param name="TransactionUID"></param>
        /// <returns></returns>
        public bool TransactionIsInSendQueue(System.Guid TransactionUID)
        {
            try
            {
                lock (this.pendingMessages)
                {
                    // Pending messages are keyed by message ID, so a lookup by transaction has to
                    // scan every value. Any exception is reported as not queued.
                    int matches = this.pendingMessages.Values.Where(pending => pending.Message.TransactionUid.Equals(TransactionUID)).Count();
                    return matches > 0 ? true : false;
                }
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Handles the reception of a message
        /// </summary>
        /// <param name="Buffer">The buffer where the message is</param>
        /// <param name="read">How many bytes were read</param>
        /// <param name="EP">The EndpPoint that sent this message</param>
        public override void HandleReceivedMessage(byte[] Buffer, int offset, int read, System.Net.EndPoint EP)
        {

            //Build the actual message structures
            CheckPointMessage CpmMessage = new CheckPointMessage();

            // Only the bytes of this datagram are copied out, so Parse never sees leftover bytes
            // of the shared buffer.
            CpmMessage.Parse(Buffer.Skip(offset).Take(read).ToArray(), 0, 0);

            //Check if it is an ACK message, if so wipe it out from the queue and invoke the appropiate callback
            if (CpmMessage.Type == CheckPointMessage.CheckPointMessageType.ACK)
            {
                //Got an ACK for a message that we sent, 
                PendingMessage acknowledged = null;
                // The entry is removed under the lock, and the callbacks run after it is released.
                // An ACK for an unknown or already removed ID only logs.
                lock (this.pendingMessages)
                    if (this.pendingMessages.TryGetValue(CpmMessage.Acknowledgment, out acknowledged))
                        this.pendingMessages.Remove(CpmMessage.Acknowledgment);
                // Because TryGetValue and Remove run together under the lock, a duplicate ACK
                // finds nothing and the success callbacks fire only once per message.
                if (acknowledged != null)
                {
                    Logger.WriteLogEntry(this, "Got an ACK response for a sent message whose UID is: " + CpmMessage.Acknowledgment.ToString());
                    
                    //Invoke the delegates
                    if (this.onSendMessageSuccess != null)
                    {
                        this.onSendMessageSuccess(acknowledged.Message);
                    }
                    if (acknowledged.Callback != null)
                    {
                        acknowledged.Callback(acknowledged.Message, true);
                    }
                    acknowledged = null;
                }
                else
                {
                    Logger.WriteLogEntry(this, "Got ACK response for a message whose UID is : " + CpmMessage.Acknowledgment.ToString() + " but no matching in the queue was found!");                    
                }

                return;

            }//if ACK
            else
            if (CpmMessage.DoesNotRequireACK == false)
            {
                //Respond with an ACK
                CheckPointMessage CpmAck = new CheckPointMessage();
                // The ACK carries the received message's ID. The null callback means this send
                // draws a delegate from the recycled pool.
                CpmAck.Type = CheckPointMessage.CheckPointMessageType.ACK;
                CpmAck.Acknowledgment = CpmMessage.ID;
                
                Byte[] ackBytes = CpmAck.GetBytes();
                this.BeginSend(this.OperatingSocket, (System.Net.IPEndPoint)EP, ackBytes, 0, ackBytes.Length, null, -1);
            }
            

            //Now check for duplicates, and if none was found add it to the list
            if (this.receivedMessageIds.Add(CpmMessage.ID) == true)
            {
                this.receivedMessageOrder.Add(CpmMessage.ID);

                try
                {
                    if (this.onReceiveMessage != null)
                    {
                        this.onReceiveMessage(this, CpmMessage, (System.Net.IPEndPoint)EP);
                    }
                }
                catch (Exception Boom)
                {
                    Logger.WriteLogEntry(this, "Exception raised by the callback for message: " + Boom.Message);
                }

            }

            //Check if we have passed the reception history or not
            if ( this.historyStartTime == DateTime.MinValue)
            {
                this.historyStartTime = System.DateTime.Now;
                if (this.receivedMessageOrder.Count() > 0) this.historyLastMessageId = this.receivedMessageOrder.Last<System.Guid>(); else this.historyLastMessageId =  System.Guid.Empty;
            }
            else if (this.historyStartTime.AddMinutes(ReceiveHistoryMinutes) <= System.DateTime.Now)
            {
                this.historyStartTime = System.DateTime.Now;
                //Remove the messages from the list that belong to the last time (only if we have a last message)
                if (this.historyLastMessageId.Equals(System.Guid.Empty) == false)
                {
                    Guid oldest = Guid.Empty;
                    // This loop stops at the mark. If the mark is no longer in the list, it
                    // empties the whole history.
                    while (this.receivedMessageOrder.Count() > 0)
                    {
                        oldest = this.receivedMessageOrder.First<System.Guid>();
                        this.receivedMessageIds.Remove(oldest);
                        this.receivedMessageOrder.Remove(oldest);
                        if (oldest.Equals(this.historyLastMessageId)) break;
                    }
                }

                if (this.receivedMessageOrder.Count() > 0) this.historyLastMessageId = this.receivedMessageOrder.Last<System.Guid>(); else this.historyLastMessageId = System.Guid.Empty; 
            }

        }


        /// <summary>
        /// Handles the reception of a message from the socket. This method of the MessageDispatcher class is the interface that the 
        /// socket class calls in order to deliver a message. Note that this method must be secure as its execution is sligthly moved from
        /// its original execution path.
        /// </summary>
        /// <param name="s">A parameter containing information regarding the origin of the message, the message itself, etc.</param>
        private void OnReceive(IAsyncResult s)
        {
            try
            {
                // These early returns skip EndReceiveFrom.
                if ( this.isDisposed == true )
                {
                    //The message dispatcher is disposed, therefore we no longer want to resume processing anymore
                    return;
                }

                if (this.OperatingSocket.socket == null)
                {
                    return;
                }

                if (this.OperatingSocket.socket.LocalEndPoint == null)
                {
                    return;
                }
                
                // The state object is the EndPoint passed to BeginReceiveFrom. It is reused as
                // both the ref argument and the state of the next receive.
                System.Net.EndPoint remoteEndPoint = (EndPoint)s.AsyncState;
                int read = this.OperatingSocket.socket.EndReceiveFrom(s, ref remoteEndPoint);
                // The receive time is updated even for a zero-byte datagram, which is not handled
                // further.
                this.LastReceiveTime = System.DateTime.Now;
                if (read > 0)
                {                
                    this.HandleReceivedMessage(OperatingBuffer,0,read, remoteEndPoint);
                }
            }
            catch (Exception Ex)
            {
                //Exceptions are utterly important on this level apart from communicating the upper layer.
                Logger.WriteLogEntry( this , "Exception: " + Ex.Message);

                //Note that the event has been moved off its originating thread, so no try catch contract can protect the
                //responsability of the errors the upper layer can cause. Therefore we avoid executing the event if nothing has
                //registered to listen for it.
                try
                {
                    if (this.onDispatcherSocketError != null)
                    {
                        this.onDispatcherSocketError(this);
                    }
                }
                catch
                { }
            }
            finally
            {
                // The finally block re-arms the receive on every path, including the early returns
                // above. Any failure from that is only logged.
                System.Net.EndPoint remoteEndPoint = (System.Net.IPEndPoint)s.AsyncState;
                try
                {
                    this.BeginReceive(this.OperatingSocket.socket, this.OperatingBuffer, ref remoteEndPoint, this.receiveCallback, remoteEndPoint);
                }
                catch (Exception Ex)
                {
                    Logger.WriteLogEntry( this , "Exception: " + Ex.Message);
                }

            }
        }

        

        /// <summary>
        /// Sends a message to the operating Remote endpoint
        /// </summary>
        /// <param name="Message">UDP message to send</param>
        /// <param name="Callback">A callback for the event of having received a message</param>
        public override bool Send(CheckPointMessage Message, MessageSent Callback = null)
        {
            // An unconnected UDP socket has no RemoteEndPoint. In that case the send goes to the
            // endpoint and service identifier of the last SendTo call.
            return this.SendTo(Message, (System.Net.IPEndPoint)this.OperatingSocket.socket.RemoteEndPoint ?? this.remoteEndPoint, this.serviceIdentificator, Callback);
        }


        /// <summary>
        /// Sends a message to the specified Endpoint
        /// </summary>
        /// <param name="Message">Message to send </param>
        /// <param name="ToEndPoint">Target to send the message</param>
        /// <param name="ServiceIdentificator">Which is the service that it should redirect to on the remote side</param>
        /// <param name="Callback">A callback for the event of having received a message</param>
        /// <param name="DoNotCountAsSendOpertion">If true the time of the last message send will not be updated with this message info</param>
        /// <param name="Ttl">The TTP value for IP traffic, used in the case of setting the TTL to modify the route, or for NAT peer open port sending</param>
        /// <returns></returns>
        public override bool SendTo(CheckPointMessage Message, System.Net.IPEndPoint ToEndPoint, int ServiceIdentificator, MessageSent Callback = null, short Ttl = -1, bool DoNotCountAsSendOpertion = false)
        {
            //A disposed dispatcher does not send anything
            if (this.isDisposed == true)
            {
                return false;
            }
            
            // These values are remembered for later calls to Send, which has no endpoint or
            // service parameter.
            this.serviceIdentificator = ServiceIdentificator;
            this.remoteEndPoint = ToEndPoint;
            //Fill up the service class to allow the routing of the message
            Message.Service = ServiceIdentificator;

            //If the message is just one way then don't count it as a send operation (do not count it form the perspective of the channel life) 
            if (DoNotCountAsSendOpertion == false)
            {
                this.LastSendTime = System.DateTime.Now;
            }

            //Check if the socket is down, try to recover it, and inform the Message timeout delegate since it wasn't send.
            if ((this.IsDown == true) && (this.ownsSocket == true))
            {
                bool failed = false;
                // A new recovery is attempted at most once every 4000 ms. Inside that window a
                // send on a down socket fails immediately and both failure callbacks fire.
                if (this.LastRecoverTime.AddMilliseconds(4000) <= System.DateTime.Now)
                {
                    try
                    {
                        // 200000 microseconds is 200 ms. If the old socket turns out to be
                        // writable, it is reused without a rebuild.
                        if (this.OperatingSocket.socket.Poll(200000, SelectMode.SelectWrite) == true)
                        {
                            this.IsDown = false;
                        }
                    }
                    catch { }
                    if ((this.IsDown == true) && (this.Recover() == false))
                    {
                        failed = true;
                    }
                }
                else
                {
                    failed = true;
                }

                if (failed == true)
                {
                    //Not able to recover yet, inform the returns false, call the callbacks
                    if (this.onMessageTimeout != null)
                    {
                       this.onMessageTimeout(this, Message);
                    }
                    if (Callback != null)
                    {
                       Callback(Message, false);
                    }
                    return false;

                }
            }

            //The socket is no longer down, proceed as usual
            //Check if it is an UDP only send either; in that case do a send and call the respective delegates
            if ((this.OperatingSocket.socket != null) && (this.ownsSocket == false))
            {
                // This flag is set by BeginSend after a failed send on a shared socket. Until it
                // is cleared elsewhere, every send fails at once with the timeout callbacks.
                if (this.OperatingSocket.corrupted == true)
                {
                    //Return an error; there is nothing else to do
                    if (this.onMessageTimeout != null)
                    {
                        this.onMessageTimeout(this, Message);
                    }
                    if (Callback != null)
                    {
                        Callback(Message, false);
                    }
                    return false;                    
                }
            }

            try
            {
                Byte[] messageBytes = Message.GetBytes();

                if (Message.DoesNotRequireACK == false)
                {

                    //Queue it up accordingly with its expired time
                    PendingMessage pending = new PendingMessage();
                    pending.Message = Message;
                    pending.EndPoint = ToEndPoint;
                    pending.LastSendTime = System.DateTime.MinValue;
                    pending.ExpiryTime = System.DateTime.MinValue;
                    pending.Callback = Callback;
                    pending.MessageBytes = messageBytes;


                    Logger.WriteLogEntry(this, "Pending message for send and wait for remote station service class " + Message.Type.ToString() +
                        " in already open channel to " + Message.TransactionUid.ToString() + " and UID: " + Message.ID.ToString());

                    lock (this.pendingMessages)
                        this.pendingMessages.Add(Message.ID, pending);

                    if (this.checkTimer == null)
                    {
                        int store = CheckPeriod;
                        // dueTime 0 runs CheckTimeout at once, then every CheckPeriod milliseconds
                        // (1 ms by default). The Ttl of the send that created the timer is
                        // captured here. Later sends only call Change, so they never replace it.
                        this.checkTimer = new Timer(new TimerCallback(state => this.CheckTimeout(Ttl)), null, 0, store);
                    }
                    else
                    {
                        this.checkTimer.Change(CheckPeriod, CheckPeriod);
                    }

                }
                else
                {
                    //It is enough to send it now
                    this.BeginSend(this.OperatingSocket, ToEndPoint, Message.GetBytes(), 0, messageBytes.Length, null, Ttl);
                }

                return true;

            }
            catch (Exception Ex)
            {
                Logger.WriteLogEntry(this , "Could not send the requested message, error: " + Ex.Message);
                return false;
            }
        }


        /// <summary>
        /// When an error is detected this methods tries to recover the socket, by intrinsic OS methods
        /// </summary>
        /// <returns></returns>
        public bool Recover()
        {
            if (this.ownsSocket == true)
            {
                LastRecoverTime = System.DateTime.Now;
                
                Logger.WriteLogEntry(this, "Recovering the SOCKET, construct a new one and try to rebind to UDP socket....");
                IPAddress boundAddress = this.localEndPoint.Address;
                // Resetting this makes the next received message start a new history window and
                // set a new mark.
                this.historyStartTime = System.DateTime.MinValue;
                try
                {
                    this.RebuildSocket();
                    System.Net.EndPoint remoteEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 0);
                    this.receiveCallback = new AsyncCallback(OnReceive);
                    this.BeginReceive(this.OperatingSocket.socket, this.OperatingBuffer, ref remoteEndPoint, this.receiveCallback, remoteEndPoint);
                    this.IsDown = false;
                    this.recoverAttempts = 0;
                    Logger.WriteLogEntry(this, "Socket was successfully recovered!");
                    return true;
                }
                catch (Exception)
                {
                    // After a failed rebuild, the next attempt binds to any address and any free
                    // port instead of the old endpoint.
                    this.localEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 0);
                    this.IsDown = true;
                    Logger.WriteLogEntry(this, "Socket was not recovered it will try again in a while...");
                    this.recoverAttempts++;
                    return false;

                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Rebuild the operating socket
        /// </summary>
        private void RebuildSocket()
        {
            if (this.ownsSocket)
            {
                //First make sure that the socket is no longer present.
                this.DestroySocket();

                this.OperatingSocket.socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                this.OperatingSocket.socket.Ttl = this.socketTtl;
                this.OperatingSocket.socket.Bind(this.localEndPoint);
            }
        }

        /// <summary>
        /// Dispose the Operating socket and by that implicitly close it, if the situation requires it.
        /// </summary>
        private void DestroySocket()
        {
            if (this.ownsSocket)
            {
                try
                {
                    if (this.OperatingSocket.socket != null)
                    {
                        try
                        {
                            // Shutdown can throw for a UDP socket that was never connected. That
                            // is ignored so that Close and Dispose still run.
                            this.OperatingSocket.socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        }
                        catch { }
                        this.OperatingSocket.socket.Close();
                        this.OperatingSocket.socket.Dispose();
                        // Setting this to null makes OnReceive return early instead of ending a
                        // receive on a closed socket.
                        this.OperatingSocket.socket = null;
                    }
                }
                catch
                {
                }
                Logger.WriteLogEntry(this, "Destroyed current UDP socket!");
            }

        }


        /// <summary>
        /// Disposes the object and cleans all of the references that it contains. As this object is hosting threads too
        /// it is necessary that this call be made, otherwise a memory leak may happen. As this is a base class for UDP 
        /// and SO and TCP this method is called by the destructor whenever dealing with any type of integration.
        /// </summary>
        public override void Dispose()
        {
            //Indicate this RUDP that its disposed to avoid further calls to a damaged socket.
            this.isDisposed = true;

            //Clear the queue of messages waiting for an ACK
            lock (this.pendingMessages)
                this.pendingMessages.Clear();

            //Clear the message reception cache
            this.historyStartTime = System.DateTime.MinValue;
            this.receivedMessageIds.Clear();
            this.receivedMessageOrder.Clear();

            //Release the timer if it is in use, this will prevent the timer loop from trying to process a closed
            //or disposed connection
            if (this.checkTimer != null)
            {
                try
                {
                    // Change(-1, -1) stops further ticks before Dispose, so CheckTimeout is not
                    // started again on a dispatcher that is being torn down.
                    this.checkTimer.Change(-1, -1);
                    this.checkTimer.Dispose();
                    this.checkTimer = null;
                }
                catch
                {
                }
            }


            //In case of UDP or SCTPC this socket is internal, therefore it needs to be disposed by the dispatcher
            if (this.ownsSocket == true)
            {
                this.DestroySocket();
            }

            Logger.WriteLogEntry(this, "Disposed the message dispatcher object, have a nice life.");
        }


        /// <summary>
        /// Starts an asynchronous receive into the whole buffer, once the socket is ready. Gives up after 30 attempts.
        /// </summary>
        /// <param name="socket">Socket to retrieve data from</param>
        /// <returns>The pending operation, or null if it could not be started</returns>
        private IAsyncResult BeginReceive(Socket socket, byte[] buffer, ref EndPoint remoteEndPoint, AsyncCallback callback, Object state)
        {
            //Wait until the socket is no longer blocked...
            IAsyncResult result = null;
            int attempt = 0;
            while (attempt < 30)
            {
                // Poll takes microseconds, so PoolTimeout is in milliseconds. With the default
                // 500, thirty attempts can block the calling thread for about 15 seconds. After
                // that the method returns null, and no caller here checks the result.
                if (socket.Poll((PoolTimeout)* (1000), System.Net.Sockets.SelectMode.SelectWrite) == true)
                {
                    //Ready to do some bytes
                    try
                    {
                        result = socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteEndPoint, callback, state);
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
                attempt++;
            }
            return result;
        }


        /// <summary>
        /// Starts an asynchronous send of the given bytes, once the socket is ready. Gives up after 30 attempts.
        /// </summary>
        /// <param name="socketPtr">Socket to send data through</param>
        private void BeginSend(SocketPtr socketPtr, System.Net.IPEndPoint toEndPoint, byte[] buffer, int offset, int size, AsyncCallback callback, short ttl)
        {
            //Wait until the socket is no longer blocked...
            for (int attempt = 0; attempt < 30; attempt++)
            {
                // Same wait as BeginReceive: PoolTimeout milliseconds per attempt, 30 attempts. If
                // the socket never becomes writable, the data is dropped without any callback or
                // error.
                if (socketPtr.socket.Poll((PoolTimeout) * (1000), System.Net.Sockets.SelectMode.SelectWrite) == true)
                {
                    //Ready to do some bytes
                    try
                    {
                        //Change the returned Ttl in case that it has been muted
                        if (this.ownsSocket == true)
                        {
                            // A TTL of -1 restores the construction TTL, so a one-off TTL set for
                            // one send does not carry over to later sends. A shared socket's TTL
                            // is never touched.
                            if (ttl == -1)
                            {
                                socketPtr.socket.Ttl = this.socketTtl;
                            }
                            else
                            {
                                socketPtr.socket.Ttl = ttl;
                            }
                        }

                        AsyncCallback sendCallback = callback;
                        if ( sendCallback == null )
                        {
                            lock (this.recycledSendCallbacks)
                                if ( this.recycledSendCallbacks.Count() > 0 )
                                    sendCallback = this.recycledSendCallbacks.Dequeue(); 
                                else
                                    sendCallback = new AsyncCallback(OnSendComplete);
                        }
                        // The callback is also passed as the state object, so OnSendComplete can
                        // get the exact delegate back and return it to the pool.
                        socketPtr.socket.BeginSendTo(buffer, offset, size, SocketFlags.None, toEndPoint, sendCallback ,sendCallback);
                    }
                    catch (Exception ex)
                    {
                        //Situation normalizer 
                        if (this.ownsSocket == true)
                        {
                            this.RebuildSocket();
                        }
                        else
                        {
                            socketPtr.corrupted = true;
                            socketPtr.RequestMaintenance();
                        }
                        Logger.WriteLogEntry(this, "Exception when sending data: " + ex.Message);
                        continue;
                    }
                    break;
                }
            }
        }

        private void OnSendComplete(IAsyncResult s)
        {
            try
            {
                this.OperatingSocket.socket.EndSendTo(s);
                lock (this.recycledSendCallbacks)
                    this.recycledSendCallbacks.Enqueue((System.AsyncCallback)s.AsyncState);
            }
            catch
            {
            }
        }

    }
}
