/*
 * Opens a session with a checkpoint server, sends peer queries and state-tracking registrations to
 * it, and sends instant messages in chunks, all through the shared dispatcher. ProbeCheckPoint
 * makes a TCP connection to supernodeEndPoint to learn the endpoint it actually reaches, stores it
 * in alternateEndPoint and then calls Authenticate. Authenticate calls ProbeCheckPoint itself when
 * no endpoint is known yet. Queries and state-tracking messages are sent to alternateEndPoint with
 * the current service value, so they rely on that endpoint having been set. Session-open failures
 * go to onSessionOpenFailure and to sessionOpenCallback, which is cleared once invoked; query
 * requests are kept in pendingRequests and marked expired if no reply starts in time.
 */
#region using statements

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

#endregion

namespace dorroTix
{

    public partial class ConnectionManager : IDisposable
    {

        /// <summary>
        /// Connects to supernodeEndPoint and blocks the caller for up to 7000 ms; on success the
        /// connect callback records the reached endpoint and calls Authenticate, possibly on
        /// another thread.
        /// </summary>
        private void ProbeCheckPoint()
        {
            Socket socket;
            // Captured by the callback so that a connect finishing after the timeout has already
            // reported the server unreachable does not report it a second time.
            bool timedOut = false;
            // Cleared first so the callback's null check only sees an endpoint found by this
            // probe.
            alternateEndPoint = null;

            // Reports an unreachable server: logs, raises the failure event, then invokes
            // sessionOpenCallback and clears it so it is called at most once per open attempt.
            void unreachable()
            {
                Logger.WriteLogEntry(this, StringTable.Get(16401173));
                onSessionOpenFailure(this, SessionFailReason.SERVER_UNREACHABLE);
                if (sessionOpenCallback != null)
                {
                    sessionOpenCallback(this, false, SessionFailReason.SERVER_UNREACHABLE);
                    sessionOpenCallback = null;
                }
            }

            socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            IAsyncResult connectResult = socket.BeginConnect(supernodeEndPoint, a =>
            {
                try
                {
                    // If EndConnect throws (refused, unreachable, socket closed), the empty catch
                    // leaves alternateEndPoint null, which leads to the unreachable branch below.
                    socket.EndConnect(a);
                    // The endpoint actually reached becomes the checkpoint address for
                    // Authenticate and every later request; this probe connection is only used to
                    // learn it and is dropped right away.
                    alternateEndPoint = (System.Net.IPEndPoint)socket.RemoteEndPoint;
                    socket.Disconnect(false);
                }
                catch
                {
                }

                try
                {
                    socket.Close();
                    socket.Dispose();
                    // Nulling the captured socket tells the timeout check after WaitOne that the
                    // callback has already released it.
                    socket = null;
                }
                catch
                {
                }

                // With alternateEndPoint set, Authenticate goes straight to sending instead of
                // probing again.
                if (alternateEndPoint != null)
                {
                    Authenticate();
                }
                else if (!timedOut)
                {
                    unreachable();
                }

            }, null);
            // The wait handle is signalled when the connect completes, whether it succeeded or
            // failed, so this returns early in either case.
            connectResult.AsyncWaitHandle.WaitOne(7000);


            // Still incomplete after the wait and not yet released by the callback means a
            // timeout; timedOut is set before reporting so that, if the callback still runs later,
            // it stays silent.
            if (connectResult.IsCompleted == false && socket != null)
            {
                timedOut = true;
                unreachable();

                try
                {
                    socket.Close();
                    socket.Dispose();
                    socket = null;
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Returns without doing anything if disposed, closing, or already CONNECTING, so a second
        /// authentication round cannot start while one is in flight.
        /// </summary>
        private void Authenticate()
        {
            if (disposed)
            {
                return;
            }

            if (closing)
            {
                return;
            }


            if (status == ConnectionManagerStatus.CONNECTING)
            {
                return;
            }


            // Reset before each attempt; the same value is passed to every dispatcher.Send made to
            // the checkpoint.
            service = 0;

            // With no endpoint yet, the probe runs first and its callback calls Authenticate again
            // once the endpoint is known, so this pass ends here.
            if (alternateEndPoint == null)
            {
                ProbeCheckPoint();
                return;
            }


            setStatus(ConnectionManagerStatus.CONNECTING);
            Logger.WriteLogEntry(this, StringTable.Get(16406501) + alternateEndPoint.ToString());

            // The local peer sent in the request is described by the dispatcher's operating
            // socket: its local endpoint and whether that interface can accept TCP connections.
            localPeer.HostName = Dns.GetHostName();
            localPeer.LocalEP = (IPEndPoint)dispatcher.OperatingSocket.socket.LocalEndPoint;
            localPeer.CanTCPAccept = NetworkHelper.getInterfaceCanTcpAccept(localPeer.LocalEP.Address);

            localPeer.Socket = dispatcher.OperatingSocket.socket;
            localPeer.CheckPointEP = alternateEndPoint;
            localPeer.State = 0;
            // State and NAT type are reset for each attempt; the NAT type stays unknown here.
            localPeer.NatType = Stun.NAT_Type.Unknown;
            var request = new CheckPointMessage();
            request.Type = CheckPointMessage.CheckPointMessageType.AuthenticateRequest;
            request.ProviderToken = getProviderUID();
            request.ApplicationToken = getApplicationUID();
            request.Me = localPeer;
            request.MeID = localPeer.UID;
            // A new transaction id per attempt; it is stored in authenticationTransactionUid for
            // matching the response and also serves as the AES initial vector below.
            request.TransactionUid = Guid.NewGuid();

            // Stores a null access key back as empty, so the comparison below and later reads of
            // the key see a string.
            setAccessKey(Helper.EmptyIfNull(getAccessKey()));
            if (getAccessKey() != string.Empty)
            {
                // The 32-byte key takes each access-key char truncated to one byte and pads with
                // 0xff; chars past 32 are ignored. Example: key "abc" gives 0x61 0x62 0x63
                // followed by 29 bytes of 0xff.
                var key = new byte[32];

                var accessCode = getAccessKey().ToCharArray();

                for (var i = 0; i < 32; i++)
                {
                    if (i < accessCode.Length)
                    {
                        key[i] = (byte)accessCode[i];
                    } else
                    {
                        key[i] = 0xff;
                    }
                }

                var aes = new Security.AES(Security.AES.KeySize.Bits256, key, Security.AES.Padding.None, Security.AES.Mode.CBC);
                // Guid.ToByteArray yields 16 bytes, the AES block size needed for a CBC initial
                // vector.
                aes.CBCInitialVector = request.TransactionUid.ToByteArray();
                var encryptedSeed = new byte[32];
                // The plaintext is provider UID then application UID, 16 + 16 = 32 bytes, exactly
                // two AES blocks, so no padding is needed and the 32-byte output buffer fits.
                aes.Crypt(Helper.CombineByteArrays(getProviderUID().ToByteArray(), getApplicationUID().ToByteArray()), encryptedSeed);


                // Uppercase hex, two characters per byte, so the seed is a 64-character string.
                request.AccessSeed = string.Join("", encryptedSeed.Select(x => x.ToString("X2")).ToArray());
            } else
            {
                request.AccessSeed = string.Empty;
            }

            authenticationTransactionUid = request.TransactionUid;
            // On a failed send, the stored transaction id is cleared so no response can match it,
            // and the failure goes to the event and the one-shot callback.
            if (dispatcher.Send(request, alternateEndPoint, service, null, -1, false) == false)
            {
                authenticationTransactionUid = Guid.Empty;
                onSessionOpenFailure(this, SessionFailReason.CLIENT_ERROR);
                if (sessionOpenCallback != null)
                {
                    sessionOpenCallback(this, false, SessionFailReason.CLIENT_ERROR);
                }
                sessionOpenCallback = null;
                Logger.WriteLogEntry(this, StringTable.Get(16406476));
            }
        }


        /// <summary>
        /// Builds a query whose text wraps the peer's index handle between two fixed strings and
        /// passes page 0 and page limit 0, which skip the clamping done in the text overload.
        /// </summary>
        public Guid Query(Guid PeerUID, PeerQueryCompleted Callback = null)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }

            var query = new XElement(StringTable.Get(16406076));
            query.SetAttributeValue(StringTable.Get(16406068), getApplicationUID());

            var handle = VNManager.IndexHandleFromGuid(PeerUID);
            query.Value = StringTable.Get(16406047) + handle + StringTable.Get(16406113);

            return SendQuery(query, Callback, 0, 0);
        }

        public Guid Query(string QueryText, PeerQueryCompleted Callback = null, int page = 0, int pageLimit = 64)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }

            // Clamps the page size: 0 or negative becomes 64 and anything above 256 becomes 256,
            // e.g. 1000 becomes 256; page itself is not checked.
            if (pageLimit <= 0)
            {
                pageLimit = 64;
            }

            if (pageLimit > 256)
            {
                pageLimit = 256;
            }


            var query = new XElement(StringTable.Get(16406076));
            query.SetAttributeValue(StringTable.Get(16406068), getApplicationUID());
            query.Value = QueryText;

            return SendQuery(query, Callback, page, pageLimit);
        }

        /// <summary>
        /// Adds the paging attributes, registers a PendingRequest keyed by the message's
        /// transaction id, sends the message and returns that id so callers can match the result
        /// delivered later.
        /// </summary>
        private Guid SendQuery(XElement query, PeerQueryCompleted callback, int page, int pageLimit)
        {
            query.SetAttributeValue(StringTable.Get(16406136), page);
            query.SetAttributeValue(StringTable.Get(16406133), pageLimit);

            var message = new CheckPointMessage();
            message.Type = CheckPointMessage.CheckPointMessageType.QueryPeersRequest;
            message.MeID = LocalPeer.UID;
            message.Query = query;

            var request = new PendingRequest();
            request.PeerQueryCompleted = callback;
            request.AvailableData = new List<Peer>();
            request.TransactionUid = message.TransactionUid;
            // MinValue marks that no reply has started yet; the delayed check below relies on it.
            request.StartDateTime = DateTime.MinValue;
            request.PartDataCurrent = page;
            request.PartDataCount = pageLimit;

            // Added before sending so a fast reply can already find its pending request.
            this.pendingRequests.Add(request);
            dispatcher.Send(message, alternateEndPoint, service, null, -1, false);

            // After 16500 ms, a request whose StartDateTime is still MinValue is flagged Expired
            // and logged; it is not removed from pendingRequests here.
            Helper.Delay(16500, () =>
            {
                if (request.StartDateTime != DateTime.MinValue)
                {
                    return;
                }

                request.Expired = true;
                Logger.WriteLogEntry(this, StringTable.Get(16405981));
            });


            return request.TransactionUid;
        }

        #region State Tracking

        /// <summary>
        /// Single-peer overloads wrap the id in a one-element list and share the list version's
        /// result.
        /// </summary>
        public Guid RegisterStateTracking(Guid PeerUID)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }
            var peers = new List<Guid>();
            peers.Add(PeerUID);
            return RegisterStateTracking(peers);
        }

        public Guid UnregisterStateTracking(Guid PeerUID)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }
            var peers = new List<Guid>();
            peers.Add(PeerUID);
            return UnregisterStateTracking(peers);
        }

        public Guid RegisterStateTracking(List<Guid> PeerUIDList)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }
            // A null or empty list sends nothing and returns Guid.Empty, so callers can tell that
            // no request was made.
            if (PeerUIDList != null && PeerUIDList.Count != 0)
            {
                var message = new CheckPointMessage();
                message.Type = CheckPointMessage.CheckPointMessageType.RegisterPeerStateTrack;
                message.MeID = LocalPeer.UID;
                message.PeerUIDS = PeerUIDList;
                dispatcher.Send(message, alternateEndPoint, service, null, -1, false);
                return message.TransactionUid;
            }
            return Guid.Empty;
        }

        public Guid UnregisterStateTracking(List<Guid> PeerUIDList)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }
            if (PeerUIDList != null && PeerUIDList.Count != 0)
            {

                var message = new CheckPointMessage();
                message.Type = CheckPointMessage.CheckPointMessageType.UnregisterPeerStateTrack;
                message.MeID = LocalPeer.UID;
                message.PeerUIDS = PeerUIDList;
                dispatcher.Send(message, alternateEndPoint, service, null, -1, false);
                return message.TransactionUid;
            }
            return Guid.Empty;
        }

        #endregion


        #region Public


        #region Public Sending Instant Message

        /// <summary>
        /// Splits the payload into 1300-byte chunks sent from a delayed background action and
        /// returns the delivery id at once; Callback later gets that id with true or false.
        /// </summary>
        public Guid SendInstantMessage(Guid RemotePeerCheckpointUID, Guid RemotePeerUID, byte[] messageBytes, int InstantMessageType = 0, SendInstantMessageComplete Callback = null)
        {
            if (disposed)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
            }

            // 85195500 is 65535 × 1300, the largest payload whose chunk count still fits the
            // ushort below.
            if (messageBytes.Length > 85195500) // 65535 parts of 1300 bytes
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_INSTANT_MESSAGE_SIZE_EXCIDED);
            }


            int ChunkSize = 1300;

            // Example: 2700 bytes gives 2700 / 1300 = 2.08, rounded up to 3 chunks; an empty array
            // still yields 1 chunk through Math.Max.
            var total_messages = (ushort)Math.Max(1, Math.Ceiling((double)messageBytes.Length / (double)ChunkSize));

            // Counts chunks whose write callback reported success; updated with Interlocked
            // because those callbacks may run on other threads.
            int executionCount = 0;


            // One delivery id shared by every chunk of this message, passed to the dispatcher and
            // returned to the caller.
            Guid cDeliveryGUID = Guid.NewGuid();

            Helper.Delay(3, () =>
            {
                try
                {
                    AutoResetEvent ev;

                    for (UInt16 i = 0; i < total_messages; i++)
                    {

                        ev = new AutoResetEvent(false);

                        if (i + 1 == total_messages)
                        {
                            // Each call passes the whole array together with the chunk size, chunk
                            // count and index i, leaving the choice of slice to the dispatcher.
                            dispatcher.WriteInstantMessageToSocket(RemotePeerCheckpointUID, RemotePeerUID, messageBytes, ChunkSize, total_messages, i, g =>
                            {

                                // A write counts as failed when the written range length differs
                                // from the data length and g.Failed() is true; Retries is then
                                // decremented and executionCount is not advanced.
                                if ((g.End() - g.Start()) != g.Data.Length && g.Failed())
                                {
                                    try
                                    {
                                        g.Retries -= 1;
                                    }
                                    catch
                                    {

                                    }
                                    ev.Set();
                                    return;
                                }

                                Thread.Sleep(11);
                                Interlocked.Increment(ref executionCount);
                                ev.Set();


                            }, InstantMessageType, cDeliveryGUID);
                        } else
                        {
                            dispatcher.WriteInstantMessageToSocket(RemotePeerCheckpointUID, RemotePeerUID, messageBytes, ChunkSize, total_messages, i, (g) =>
                            {

                                if ((g.End() - g.Start()) != g.Data.Length && g.Failed())
                                {
                                    try
                                    {
                                        g.Retries -= 1;
                                    }
                                    catch
                                    {

                                    }
                                    ev.Set();
                                    return;
                                }

                                Thread.Sleep(11);
                                Interlocked.Increment(ref executionCount);
                                ev.Set();


                            }, InstantMessageType, cDeliveryGUID);
                        }

                    }
                    // Polls every 39 ms until the number of successful chunk callbacks reaches
                    // total_messages; only then is Callback given true.
                    while (executionCount < total_messages)
                    {
                        Thread.Sleep(39);
                    }

                    if (Callback != null)
                    {
                        Callback(cDeliveryGUID, true);
                    }

                }
                catch
                {
                    // Any exception while issuing the chunks reports false with the same delivery
                    // id and logs the failure.
                    if (Callback != null)
                    {
                        Callback(cDeliveryGUID, false);
                    }


                    Logger.WriteLogEntry(this, StringTable.Get(16406102));

                }

            });

            return cDeliveryGUID;
        }

        /// <summary>
        /// Each char is cast to one byte, so 'A' stays 0x41 but a char above 0xFF keeps only its
        /// low byte.
        /// </summary>
        public Guid SendInstantMessage(Guid RemotePeerCheckpointUID, Guid RemotePeerUID, string Message, int InstantMessageType = 0, SendInstantMessageComplete Callback = null)
        {
            return SendInstantMessage(RemotePeerCheckpointUID, RemotePeerUID, Message.ToCharArray().Select(x => (byte)x).ToArray(), InstantMessageType, Callback);
        }

        /// <summary>
        /// Peer overloads take the checkpoint UID and peer UID from the given peer.
        /// </summary>
        public Guid SendInstantMessage(Peer Peer, byte[] messageBytes, int InstantMessageType = 0, SendInstantMessageComplete Callback = null)
        {
            return SendInstantMessage(Peer.CheckPointUID, Peer.UID, messageBytes, InstantMessageType, Callback);
        }

        public Guid SendInstantMessage(Peer Peer, string Message, int InstantMessageType = 0, SendInstantMessageComplete Callback = null)
        {
            return SendInstantMessage(Peer.CheckPointUID, Peer.UID, Message.ToCharArray().Select(x => (byte)x).ToArray(), InstantMessageType, Callback);

        }
        #endregion

        #endregion


        #region Private Methods

        /// <summary>
        /// Stops any existing timer first so only one runs; the new timer is created disabled and
        /// then set to fire every 25000 ms, first after 25 s, with this instance as its state.
        /// </summary>
        private void StartKeepAliveTimer()
        {
            StopKeepAliveTimer();
            networkCheckTimer = new Timer(networkCheckTimer_Callback, this, Timeout.Infinite, Timeout.Infinite);
            networkCheckTimer.Change(25000, 25000);
        }

        #endregion

    }
}
