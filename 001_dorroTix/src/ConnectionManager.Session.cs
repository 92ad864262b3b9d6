using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using dorroTix.UPnP;

namespace dorroTix
{
    public partial class ConnectionManager : IDisposable
    {
        /// <summary>
        /// Starts (or restarts) authentication with the checkpoint.
        /// </summary>
        private void startSessionOpen()
        {
            if (disposed || closing)
                return;

            sessionAttempts++;
            Authenticate();
        }

        /// <summary>
        /// Keep-alive timer: keeps the session alive while connected, restores it while down.
        /// </summary>
        private void networkCheckTimer_Callback(object state)
        {
            if (disposed || closing)
                return;

            if (networkRecheckPending)
            {
                networkRecheckPending = false;
                IPAddress bindIP = NetworkHelper.getBindAddressForRemoteAddress(supernodeEndPoint.Address);
                IPEndPoint current = dispatcher.OperatingSocket.socket == null ? null : dispatcher.OperatingSocket.socket.LocalEndPoint as IPEndPoint;
                if (localBindPoint == null && bindIP != null && (current == null || !bindIP.Equals(current.Address)))
                    dispatcher.Recover(bindIP);
                if (networkCheckTimer != null && status == ConnectionManagerStatus.CONNECTED)
                    networkCheckTimer.Change(25000, 25000);
            }

            if (status == ConnectionManagerStatus.CONNECTED)
            {
                CheckPointMessage keepAlive = new CheckPointMessage();
                keepAlive.Type = CheckPointMessage.CheckPointMessageType.KeepAlive;
                keepAlive.MeID = localPeer.UID;
                lastCheckPoint = keepAlive;
                dispatcher.Send(keepAlive, alternateEndPoint, service, (m, success) =>
                {
                    if (!success && lastCheckPoint == m && status == ConnectionManagerStatus.CONNECTED)
                    {
                        Helper.Raise(onSessionDrop, this);
                        setStatus(ConnectionManagerStatus.DOWN);
                    }
                }, -1, false);
            }
            else if (status == ConnectionManagerStatus.DOWN && MaintainSession)
            {
                startSessionOpen();
            }
        }

        /// <summary>
        /// Ends a connected session: tells the checkpoint the local peer is disconnected, then tears down.
        /// </summary>
        private void closeSession()
        {
            CheckPointMessage bye = new CheckPointMessage();
            bye.Type = CheckPointMessage.CheckPointMessageType.PeerStateChanged;
            bye.MeID = localPeer.UID;
            localPeer.State = Peer.DisconnectedState;
            bye.Me = localPeer;
            bye.DoesNotRequireACK = true;
            dispatcher.Send(bye, alternateEndPoint, service, null, -1, false);
            teardown();
        }

        /// <summary>
        /// Releases the session's timer and dispatchers locally.
        /// </summary>
        private void teardown()
        {
            StopKeepAliveTimer();
            setStatus(ConnectionManagerStatus.DOWN);
            sessionOpened = false;
            if (vnManager != null)
                vnManager.Dispose();
            if (dispatcher != null)
            {
                dispatcher.onMessageTimeout -= dispatcher_onMessageTimeout;
                dispatcher.onReceiveMessage -= dispatcher_onReceiveMessage;
                dispatcher.onDispatcherSocketError -= dispatcher_onSocketError;
                dispatcher.onBindAddressChanged -= dispatcher_onBindAddressChanged;
                dispatcher.Dispose();
            }
        }

        /// <summary>
        /// Recovers the dispatcher's socket; a session that can't be recovered goes down.
        /// </summary>
        private void recoverFromSocketError()
        {
            if (disposed || closing || dispatcher == null)
                return;

            if (!dispatcher.Recover() && status == ConnectionManagerStatus.CONNECTED)
            {
                Helper.Raise(onSessionDrop, this);
                setStatus(ConnectionManagerStatus.DOWN);
            }
        }

        /// <summary>
        /// Sets up port mapping on the gateway, once.
        /// </summary>
        private void setupGateway()
        {
            if (natSetupStarted)
                return;

            natSetupStarted = true;
            setupNatPmp(localPeer.LocalEP.Address);
            localPeer.HasNUPnP = upnpAvailable || natPmpAvailable;
        }

        /// <summary>
        /// Looks for a UPnP gateway reached through the local address and sets up port forwarding on it.
        /// </summary>
        private static void searchUPnPGateway(IPAddress localAddress)
        {
            upnpNat = new UPnPNAT();
            setupUPnP(localAddress);
        }

        /// <summary>
        /// Tells the checkpoint of the local peer after a session opened with a new public address.
        /// </summary>
        private void broadcastLocalPeer()
        {
            if (!disposed && !closing)
                BrodcastStateChange();
        }

        /// <summary>
        /// Tells the checkpoint of the local peer's changed properties and state.
        /// </summary>
        public void BrodcastStateChange()
        {
            if (disposed)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);

            CheckPointMessage change = new CheckPointMessage();
            change.Type = CheckPointMessage.CheckPointMessageType.PeerStateChanged;
            change.MeID = localPeer.UID;
            change.Me = localPeer;
            dispatcher.Send(change, alternateEndPoint, service, null, -1, false);
        }

        /// <summary>
        /// Asks the checkpoint for a connection to the peer.
        /// </summary>
        /// <returns>the connect transaction UID</returns>
        public Guid Connect(Peer Peer, PeerConnectCallback Callback = null)
        {
            if (disposed)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);

            CheckPointMessage request = new CheckPointMessage();
            request.Type = CheckPointMessage.CheckPointMessageType.PeerConnectRequest;
            request.MeID = localPeer.UID;
            request.Connect = Peer.UID;
            request.ConnectCheckPoint = Peer.CheckPointUID;
            request.ConnectionType = ConnectionType.TCP;

            PendingConnection pending = new PendingConnection();
            pending.TransactionUid = request.TransactionUid;
            pending.Message = request;
            pending.PeerConnectCallback = Callback;
            pendingConnections.Add(pending);

            dispatcher.Send(request, alternateEndPoint, service, null, -1, false);
            return request.TransactionUid;
        }

        /// <summary>
        /// Default accept resolver: accepts unless incoming connections are blocked.
        /// </summary>
        private bool FreePort(Peer Peer, ConnectionType ConnectionType)
        {
            return !BlockIncoming;
        }

        /// <summary>
        /// Raises the result of a finished peer handshake.
        /// </summary>
        private void peerConnectionManager_PeerStateChanged(PeerConnectionManager sender, bool Success, PeerConnectFailureReason Reason)
        {
            activeConnections.Remove(sender);
            Peer peer = sender.Peer;
            if (Success)
            {
                if (sender.Role == ConnectRole.Connect)
                    Helper.Raise(onPeerConnect, peer, sender.TransactionUid);
                else
                    Helper.Raise(onPeerAccepted, peer, sender.TransactionUid);
            }
            else
            {
                if (sender.Role == ConnectRole.Connect)
                    Helper.Raise(onPeerConnectFailure, peer.CheckPointUID, peer.UID, sender.TransactionUid, Reason);
                else
                    Helper.Raise(onPeerAcceptFailure, peer.CheckPointUID, peer.UID, sender.TransactionUid, Reason);
            }
        }

        public static void DefaultSendTCPCompleted(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch
            {
            }
        }

        public static void DefaultSendUDPCompleted(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSendTo(ar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the session and releases the system event handlers.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            Close();
            disposed = true;
            NetworkChange.NetworkAvailabilityChanged -= ConnectionManager_onNetworkChanged;
            NetworkChange.NetworkAddressChanged -= ConnectionManager_onNetworkAddressChanged;
        }
    }
}
