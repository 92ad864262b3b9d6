using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Permissions;
using System.Security;
using System.Threading;
using dorroTix.Stun;
using dorroTix.UPnP;
using System.Collections;
using System.Globalization;

namespace dorroTix
{
    /// <summary>
    /// manages message dispatching, peer connections, session open and maintenance. 
    /// </summary>
    public partial class ConnectionManager:IDisposable
    {
        /// <summary>
        /// Event is fired when the Status of the ConnectionManager changes.
        /// </summary>
        public event StatusChange onStatusChange;

        /// <summary>
        /// Event is fired after successfull beginning of session maintenance
        /// </summary>
        public event SessionOpenSuccess onSessionOpenSuccess;

        /// <summary>
        /// Event is fired if there is an error starting session maintenance. for example an error communicating with the supernode.
        /// </summary>
        public event SessionOpenFailure onSessionOpenFailure;

        /// <summary>
        /// Event is fired when a session is being closed for virtually and reason.
        /// </summary>
        public event SessionDrop onSessionDrop;

        /// <summary>
        /// Event is fired when a peer connects to the connection manager
        /// </summary>
        public event PeerConnect onPeerConnect;

        /// <summary>
        /// Event is fired when a peer query ( supernode ) result arrives.
        /// </summary>
        public event PeerQueryCompleted onPeerQueryResponse;

        /// <summary>
        /// Event is fired when a peer's P2PState property changes
        /// </summary>
        public event PeerStateChanged onPeerStateChanged;

        /// <summary>
        /// Event is fired when a new instant message arrives from a peer
        /// </summary>
        public event ReceiveInstantMessage onReceiveInstantMessage;

        /// <summary>
        /// Event is fired when a connection attempt from a peer ends in success. This event may be raised even if instance of this class could not successfully connect to the peer.\nthis event is not raised when ConnectionManager accepts the request from this class.
        /// </summary>
        public event PeerAccept onPeerAccepted;

        /// <summary>
        /// Event is fired if connection is successfuly connect to the peer in TCP layer, but application protocol negotiation between peers fail.
        /// </summary>
        public event PeerConnectFailure onPeerAcceptFailure;

        /// <summary>
        /// Event is fired when ConnectionManager Connect method could not connect to the peer.
        /// </summary>
        public event PeerConnectFailure onPeerConnectFailure;

        /// <summary>
        /// Event is raise to inform of the failed state change as result of an StateTract action
        /// </summary>
        public event StateTractActionFailed onStateTractActionFailed;

        /// <summary>
        /// Event is fired when an attempt to send an instant message, or deliver completion to supernode, both, are complete or failed.
        /// </summary>
        public event SendInstantMessageComplete onSendInstantMessageComplete;

        /// <summary>
        /// Event is fired if network interface of the host changes.
        /// </summary>
        public event NetworkInterfaceChange onNetworkInterfaceChange;


        /// <summary>
        /// Initilize a new instance of ConnectionManager class.
        /// </summary>
        /// <param name="SupernodeEP">Network Index Server endpoint</param>
        public ConnectionManager(IPEndPoint SupernodeEP)
            : this(SupernodeEP, null)
        { 
            
        }

        /// <summary>
        /// Initilize a new instance of ConnectionManager class.
        /// </summary>
        /// <param name="SupernodeEP">Network Index Server endpoint</param>
        /// <param name="LocalBindPoint">IPEndPoint address to bind this instance to, if null is passed, the default interface will be used.</param>
        public ConnectionManager(IPEndPoint SupernodeEP, IPEndPoint LocalBindPoint)
        {
            // The demand throws before any socket or DNS work if the caller lacks unrestricted
            // socket permission.
            SocketPermission p = new SocketPermission(PermissionState.Unrestricted);
            p.Demand();

            //open a tcp connection for a few miliseconds to work around slow start on socket 2 of windows 
            try
            { 
                // Port 0 lets the OS pick a free ephemeral port. The listener lives for about 1 ms
                // and is then closed.
                Socket tsock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                tsock.Bind(new IPEndPoint(IPAddress.Any, 0));
                tsock.Listen(5);
                // The callback is empty and never calls EndAccept, so closing the socket with the
                // accept still pending raises nothing here.
                var acr = tsock.BeginAccept((x) => { }, null);
                acr.AsyncWaitHandle.WaitOne(1);
                tsock.Close();
                tsock.Dispose();
            }
            catch{ }
            Logger.WriteLogEntry(this,"slow start workaround attempted");

            this.localPeer = new Peer();
            // IntPtr.Size shows the bitness of this process, not of the OS, so a 32-bit process on
            // a 64-bit OS reports " - 32 bit".
            this.localPeer.OS = Environment.OSVersion.VersionString + ( IntPtr.Size == 8 ? " - 64 bit" : " - 32 bit" );
            this.localPeer.HostName = System.Net.Dns.GetHostName();

            this.AcceptPortQueue = new Queue<int>();
            status = ConnectionManagerStatus.NONE;

            this.AcceptPeerConnectionReslover = new AcceptPeerConnection(this.FreePort);
            // The timeout is passed to the dispatcher as MessageTimeOut when Open runs.
            this.CheckPointTimeout = 16000;
            this.MaintainSession = true;


            this.localBindPoint = LocalBindPoint;
            this.supernodeEndPoint = SupernodeEP;
            this.alternateEndPoint = null;

            // Every event gets an empty handler, so its delegate is never null even when the host
            // subscribes to nothing.
            onPeerConnect += new PeerConnect(defaultOnPeerConnect);
            onPeerAccepted += new PeerAccept(defaultOnPeerAccepted);
            onPeerConnectFailure += new PeerConnectFailure(defaultOnPeerConnectFailure);
            onPeerAcceptFailure += new PeerConnectFailure(defaultOnPeerAcceptFailure);
            onSessionDrop += new SessionDrop(defaultOnSessionDrop);
            onSessionOpenFailure += new SessionOpenFailure(defaultOnSessionOpenFailure);
            onSessionOpenSuccess += new SessionOpenSuccess(defaultOnSessionOpenSuccess);
            onStatusChange += new StatusChange(defaultOnStatusChange);
            onPeerQueryResponse += new PeerQueryCompleted(defaultOnPeerQueryResponse);
            onPeerStateChanged += new PeerStateChanged(defaultOnPeerStateChanged);
            onReceiveInstantMessage += new ReceiveInstantMessage(defaultOnInstantMessageReceived);
            onStateTractActionFailed += new StateTractActionFailed(OnStateTractActionFailed);
            onSendInstantMessageComplete += new SendInstantMessageComplete(ConnectionManager_onSendInstantMessageComplete);
            onNetworkInterfaceChange += new NetworkInterfaceChange(ConnectionManager_onNetworkInterfaceChange);
            // These are static system events, so the handlers keep this instance reachable for as
            // long as they stay attached, and they run on system threads.
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(ConnectionManager_onNetworkChanged);
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(ConnectionManager_onNetworkAddressChanged);


        }

       
        /// <summary>
        /// The field is volatile so that threads reading Status or calling Open see the latest
        /// value without taking a lock.
        /// </summary>
        private volatile bool disposed;

        #region API Version
        /// <summary>
        /// ZALVETOR API Version, will be changed across version update.
        /// </summary>
        public static int APIVersion
        {
            // The value is fixed at 2 for this build.
            get { return 2; }
        }

        #endregion
        #region Events and EventTriggers
        private SessionOpenCallback sessionOpenCallback;

        #region Events

        /// <summary>
        /// ZALVETOR Connection Manager's Status Public Property
        /// </summary>
        public ConnectionManagerStatus Status
        {
            get
            {
                // Every member that checks this flag throws once the instance is disposed.
                if (this.disposed == true)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);

                return this.status;
            }
            
        }

        #endregion

        #region Accept Callback 
        /// <summary>
        /// AcceptPeerConnection Callback.
        /// Can be set to asyncrounously resolve a request for connection and return false ( reject incoming request ) when needed.
        /// </summary>
        public AcceptPeerConnection AcceptPeerConnectionReslover
        {
            get { return this.acceptPeerConnectionResolver; }
            set { this.acceptPeerConnectionResolver = value; }
        }

        /// <summary>
        /// PeerConnection Callback.
        /// Can be set to asyncrounously resolve a request for connection and return ConnectionResult.Failed ( reject incoming request ) when needed.
        /// </summary>
        public PeerConnectCallback PeerAccepted
        {
            get { return this.peerAcceptedCallback; }
            set { this.peerAcceptedCallback = value; }
        }

        private AcceptPeerConnection acceptPeerConnectionResolver;
        private PeerConnectCallback peerAcceptedCallback;
        #endregion


        #endregion
        #region Chassis
        /// <summary>
        /// Peer object raised by this instance of Connection manager
        /// </summary>
        public Peer LocalPeer { get { return this.localPeer; } }

        private Peer localPeer;
        private CPMessageDispatcher dispatcher;

        #region CPMessage Callbacks

        private Guid getProviderUID()
        {
            return this.providerUID;
        }

        private void setProviderUID(Guid s)
        {
            this.providerUID = s;
        }

        private Guid getApplicationUID()
        {
            return this.applicationUID;
        }

        private void setApplicationUID(Guid s)
        {
            this.applicationUID = s;
        }

        private string getAccessKey()
        {
            return this.accessKey;
        }

        private void setAccessKey(string s)
        {
            this.accessKey = s;
        }

        #endregion

        private ConnectionManagerStatus status;
        private IPEndPoint supernodeEndPoint;
        private IPEndPoint alternateEndPoint;
        private IPEndPoint localBindPoint;
        public Dictionary<IPEndPoint, int> IndexServers;
        public List<IPEndPoint> StunServers;

        #endregion

        #region Timer
        private VNManager vnManager;
        private bool networkRecheckPending;
        private bool sessionOpened;
        private int sessionAttempts;
        private CheckPointMessage lastCheckPoint;
        private System.Threading.Timer networkCheckTimer;
        #endregion

        #region Members

        private Guid sessionUID = Guid.Empty;
        /// <summary>
        /// 65507 bytes is the largest UDP payload over IPv4 (65535 minus the 20-byte IP header and
        /// the 8-byte UDP header), so any datagram fits. The same buffer goes to every dispatcher
        /// created by Open.
        /// </summary>
        private byte[] receiveBuffer = new byte[65507];
        private short natProbeCommand = 52;

        private List<PeerConnectionManager> activeConnections = new List<PeerConnectionManager>();
        private List<PendingConnection> pendingConnections = new List<PendingConnection>();
        private List<PendingRequest> pendingRequests = new List<PendingRequest>();
        private List<RequestState> requestStates = new List<RequestState>();
        private byte[] messageMarker = new byte[] { 155 };

        private Guid providerUID;
        private Guid applicationUID;
        private string accessKey;

        /// <summary>
        /// this property determines wether to block incoming connection request and be invisible. STUN traffic would go through though as its stateless.
        /// </summary>
        private bool blockIncoming;

        /// <summary>
        /// if set to true, session restores itself in case of failure.
        /// </summary>
        private bool maintainSession;

        /// <summary>
        /// These fields are static, so UPnP and NAT-PMP results are shared by every
        /// ConnectionManager in the process.
        /// </summary>
        private static List<object> sharedObjects = new List<object>();
        private static UPnPNAT upnpNat;
        private static bool natSetupStarted = false;
        private static bool upnpAvailable = false;
        private static bool natPmpAvailable = false;

        public static IPAddress NatPMPGatewayIP = null;

        public static AsyncCallback defaultSendTCPCallback = new AsyncCallback(DefaultSendTCPCompleted);
        public static AsyncCallback defaultSendUDPCallback = new AsyncCallback(DefaultSendUDPCompleted);

        /// <summary>
        /// true if a UPnP port mapping could be used on the gateway.
        /// </summary>
        public static bool CanUseUPnP { get { return upnpAvailable; } }

        /// <summary>
        /// true if the gateway answered a NAT-PMP request.
        /// </summary>
        public static bool CanUseNatPMP { get { return natPmpAvailable; } }

        public VNManager VNIndexManager { get { return this.vnManager; } }

        /// <summary>
        /// if set to true, session restores itself in case of failure.
        /// </summary>
        public bool MaintainSession { get { return this.maintainSession; } set { this.maintainSession = value; } }

        /// <summary>
        /// A queue containing port available ports for peer connections.
        /// </summary>
        public Queue<int> AcceptPortQueue { get; set; }

        /// <summary>
        /// Defines Checkpoint messages timeout.
        /// </summary>
        public int CheckPointTimeout { get; set; }

        /// <summary>
        /// this property determines wether to block incoming connection request and be invisible. STUN traffic would go through though as its stateless.
        /// </summary>
        public bool BlockIncoming { get { return this.blockIncoming; } set { this.blockIncoming = value; } }
        
        #endregion

        #region System Events Listeners

        /// <summary>
        /// Handles System's NetworkChange.NetworkAvailabilityChanged event to force a re-check on network environment
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        private void ConnectionManager_onNetworkChanged(object s, NetworkAvailabilityEventArgs e)
        {
            
            try
            {
                if (networkCheckTimer != null)
                {
                    // The flag is set before the timer is rescheduled, so the next tick, 1000
                    // later, sees the recheck request. Nothing is done before the timer exists.
                    networkRecheckPending = true;
                    networkCheckTimer.Change(1000, 1000);
                }
            }
            catch { }
        
        }

        /// <summary>
        /// Handles System's NetworkChange.NetworkAddressChanged event to force a re-check on netwrok environment.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        private void ConnectionManager_onNetworkAddressChanged(object s, EventArgs e)
        {
            try
            {
                if (networkCheckTimer != null)
                {
                    networkRecheckPending = true;
                    networkCheckTimer.Change(1000, 1000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets Tracking Server ( Index Server ) Access Tokens.
        /// </summary>
        /// <param name="ProviderUID">Index Server Provider UID</param>
        /// <param name="ApplicationUID">Index Server Application UID</param>
        /// <param name="AccessKey">Index Server Access Key</param>
        public void setAccessTokens ( Guid ProviderUID, Guid ApplicationUID, string AccessKey )
        {
            this.setProviderUID(ProviderUID);
            this.setApplicationUID(ApplicationUID);
            this.setAccessKey(AccessKey);
        }
        #endregion
        #region Support setup routines

        /// <summary>
        /// Initilize a NATPMP Search routine.
        /// </summary>
        /// <param name="gatewayAddress"></param>
        private static void setupNatPmp(IPAddress gatewayAddress)
        {
            Helper.Delay(5, () => searchUPnPGateway(gatewayAddress));
            try
            {
                // natPmpAvailable stays false when the query returns null or throws.
                if (NATPMP.getExternalAddress(gatewayAddress, out NatPMPGatewayIP) != null)
                    natPmpAvailable = true;
            }
            catch { }

            
        }

        /// <summary>
        /// Initialize a UPNP NAT Forwarding routine
        /// </summary>
        /// <param name="localAddress"></param>
        private static void setupUPnP(IPAddress localAddress)
        {
            try
            {
                UPnPMapping[] l = upnpNat.GetPortMappings();
                if ( l.Count() == 0 )
                {// no port forwarding rule

                    // The long file time is cast to int, which keeps its low 32 bits. The seed can
                    // therefore be negative, which Random accepts.
                    Random rnd = new Random((int)DateTime.Now.ToFileTime());
                    
                    // These three draws are discarded and only move the generator forward.
                    // Next(1078, 65200) gives 1078 to 65199, because the upper bound is exclusive.
                    rnd.Next(1078, 65200);
                    rnd.Next(1078, 65200);
                    rnd.Next(1078, 65200);

                    try
                    {
                        // The external and internal ports are drawn separately, so they usually
                        // differ. The last argument is 0 on this first try.
                        upnpNat.AddPortMapping(true, "Simple P2P", "TCP Port Forwarding", String.Empty, rnd.Next(1078, 65200), new IPEndPoint(localAddress, rnd.Next(1078, 65200)), 0);
                        upnpAvailable = true;
                    }
                    catch
                    {// failed becouse of unknown reason possibly time limit, setting timelimit to specified amount
                        try
                        {
                            // The retry draws fresh ports and passes 300 instead of 0.
                            // upnpAvailable is set only when one of the two calls returns without
                            // throwing.
                            upnpNat.AddPortMapping(true, "Simple P2P", "TCP Port Forwarding", String.Empty, rnd.Next(1078, 65200), new IPEndPoint(localAddress, rnd.Next(1078, 65200)), 300);
                            upnpAvailable = true;
                        }
                        catch
                        {
                            //cannot set, soldier on without it
                        }
                    }

                }
                else
                {// there are some portforward rules defined
                    // Any existing mapping, whatever its description, counts as proof that UPnP
                    // works. The flag is set before any cleanup is tried.
                    upnpAvailable = true;
                    // ToArray takes a snapshot of the matching rules first, so deleting mappings
                    // on the gateway does not change the set being looped over.
                    foreach (UPnPMapping m in l.Where((x) => x.Description.StartsWith("Simple P2P - ")).ToArray())
                    {// go though rules
                        try
                        {
                            // Rule age is read from the text after the prefix, first in the
                            // "yyyy-MM-dd_HH-mm-ss" form. A rule whose text fits neither form is
                            // never deleted.
                            DateTime t = DateTime.ParseExact(m.Description.Replace("Simple P2P - ", ""), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
                            // The parsed time is compared with local DateTime.Now, so a rule older
                            // than config.UPNPExpiration_minutes is deleted.
                            if (t.AddMinutes(config.UPNPExpiration_minutes) < DateTime.Now)
                            {
                                //check wether this rule is somewhat older than time limit
                                //delete old rules

                                upnpNat.DeletePortMapping(m);
                            }
                        }
                        catch
                        {
                            try
                            {
                                // This is the second accepted form, with colons in the time.
                                // Replace strips every occurrence of the prefix, not only the
                                // leading one.
                                DateTime t = DateTime.ParseExact(m.Description.Replace("Simple P2P - ", ""), "yyyy-MM-dd_HH:mm:ss", CultureInfo.InvariantCulture);
                                if (t.AddMinutes(config.UPNPExpiration_minutes)< DateTime.Now)
                                {
                                    //check wether this rule is somewhat older than time limit
                                    //delete old rules

                                    upnpNat.DeletePortMapping(m);
                                }
                            }
                            catch
                            {

                            }
                        }
                        
                    }
                }
            }
            catch 
            {
                //port forwarding failed
                //probably UPNP NAT is disabled or missing on gateway
            }
        }
        #endregion

        #region Status Management
        /// <summary>
        /// the only place in which connection manager changes it's global status property.
        /// </summary>
        /// <param name="s">status to be set as new status</param>
        private void setStatus(ConnectionManagerStatus s)
        {
            // Setting the same status again is a no-op and raises no onStatusChange.
            if (s == status)
                return;

            status = s;
            Helper.Raise(onStatusChange, this, status);

            Logger.WriteLogEntry(this, "status set to: " + s.ToString());

            // Entering DOWN slows the network check to a 4000 period. A network change event later
            // sets it back to 1000.
            if (networkCheckTimer != null && s == ConnectionManagerStatus.DOWN)
                networkCheckTimer.Change(4000, 4000);
        }
        #endregion

        #region Default Event Handlers
        private void defaultOnStatusChange(object s, ConnectionManagerStatus e)
        {
        }

        private void defaultOnSessionOpenSuccess(ConnectionManager s)
        {
        }

        private void defaultOnSessionOpenFailure(ConnectionManager s, SessionFailReason e)
        {
        }

        private void defaultOnSessionDrop(ConnectionManager s)
        {
        }

        private void defaultOnPeerConnect(Peer s, Guid e)
        {
            
        }

        private void defaultOnPeerAccepted(Peer s, Guid e)
        {
            
        }

        private void defaultOnPeerConnectFailure(Guid s, Guid e, Guid requestId, PeerConnectFailureReason reason)
        {
        }

        private void defaultOnPeerAcceptFailure(Guid s, Guid e, Guid requestId, PeerConnectFailureReason reason)
        {
        }

        private void defaultOnPeerQueryResponse(List<Peer> s, bool e, Guid requestId, int first, int count, int total)
        {
        }

        private void defaultOnPeerStateChanged(Peer s, uint e)
        {
        }

        private void defaultOnInstantMessageReceived(Guid s, Guid e, Guid messageId, int type, byte[] data)
        {
            
        }

        private void OnStateTractActionFailed(Guid s)
        {
            
        }

        private void ConnectionManager_onSendInstantMessageComplete(Guid s, bool e)
        {
            
        }

        private void ConnectionManager_onNetworkInterfaceChange(ConnectionManager s, IPAddress e)
        {
        
        }
        #endregion

        #region API Members

        /// <summary>
        /// Opens a session with server or tries to restore a previously opened session
        /// </summary>
        public void Open(SessionOpenCallback Callback = null)
        {
            if (disposed == true)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
                
            // Open is allowed only from NONE or DOWN. Reading Status also throws once the instance
            // is disposed.
            if (Status != ConnectionManagerStatus.NONE && Status != ConnectionManagerStatus.DOWN)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_SESSION_IN_PROGRESS);

            // Per-session state is reset so that reopening after DOWN does not reuse the previous
            // checkpoint.
            sessionOpened = false;
            lastCheckPoint = null;

            IPAddress bindIP;
            int bindPort = 0;

            if (localBindPoint == null)
            {
                // With no bind point, the local address is picked from the supernode address, and
                // port 0 lets the OS choose the port.
                bindIP = NetworkHelper.getBindAddressForRemoteAddress(supernodeEndPoint.Address);
            }
            else
            {
                bindIP = localBindPoint.Address;
                bindPort = localBindPoint.Port;
            }

            sessionOpenCallback = Callback;
            // Each Open builds a new dispatcher around the shared receive buffer.
            this.dispatcher = new CPMessageDispatcher(new IPEndPoint(bindIP, bindPort), (short)255, receiveBuffer);
            // CheckPointTimeout is copied only here, so changing it later affects only the next
            // Open.
            this.dispatcher.MessageTimeOut = CheckPointTimeout;
            this.dispatcher.onMessageTimeout += new CPMessageDispatcher.SendMessageTimeout(dispatcher_onMessageTimeout);
            this.dispatcher.onReceiveMessage += new CPMessageDispatcher.ReceiveMessage(dispatcher_onReceiveMessage);
            this.dispatcher.onDispatcherSocketError += new CPMessageDispatcher.DispatcherSocketError(dispatcher_onSocketError);
            this.dispatcher.onBindAddressChanged += new CPMessageDispatcher.BindAddressChanged(dispatcher_onBindAddressChanged);

            localPeer.ApplicationUID = getApplicationUID();
            localPeer.State = 0;
            // The NAT flags are static and read only at Open. If NAT setup finishes later, the
            // peer shows the change only after the next Open.
            localPeer.HasNUPnP = ( upnpAvailable || natPmpAvailable);
            localPeer.NatType = Stun.NAT_Type.Unknown;

            Logger.WriteLogEntry(this, "starting session open process");

            startSessionOpen();
        }

        private void dispatcher_onBindAddressChanged(CPMessageDispatcher s,IPAddress e)
        {
            try
            {
                // Exceptions thrown by subscriber handlers are swallowed so they never reach the
                // dispatcher.
                Helper.Raise(onNetworkInterfaceChange, this, e);
            }
            catch { }
        }
        #endregion

    }
}
