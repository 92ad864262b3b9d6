namespace dorroTix
{
    /// <summary>
    /// Message texts of the exception codes in SP2PEXCREG.
    /// </summary>
    public static class zalveTor
    {
        /// <summary>
        /// These are const, so their values are copied into calling assemblies at compile time.
        /// After a change, rebuild every assembly that uses them.
        /// </summary>
        public const string MESSAGE_UNKNOWN_EXCEPTION = "Unknown exception.";
        public const string MESSAGE_CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE = "Checkpointmessage invalid byte sequence.";
        public const string MESSAGE_CHECKPOINTMESSAGE_BUFFER_NULL = "Checkpointmessage buffer null.";
        public const string MESSAGE_CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT = "Connectionmanager can not access disposed object.";
        public const string MESSAGE_CONNECTIONMANAGER_SESSION_IN_PROGRESS = "Connectionmanager session in progress.";
        public const string MESSAGE_CONNECTIONMANAGER_INSTANT_MESSAGE_SIZE_EXCIDED = "Connectionmanager instant message size excided.";
        public const string MESSAGE_HANDSHAKEMESSAGE_INVALID_BYTE_SEQUENCE = "Handshakemessage invalid byte sequence.";
        public const string MESSAGE_HANDSHAKEMESSAGE_BUFFER_NULL = "Handshakemessage buffer null.";
        public const string MESSAGE_EXCEPTION_INT_TCPUDPEMUL_USR_SOCK_NULL = "Exception int tcpudpemul usr sock null.";
        public const string MESSAGE_TCPUDP_COULD_NOT_BIND_PROXY = "Tcpudp could not bind proxy.";
        public const string MESSAGE_TCPUDP_COULD_NOT_CREATE_PROXY = "Tcpudp could not create proxy.";
        public const string MESSAGE_VNETWORK_INVALID_BYTE_SEQUENCE = "Vnetwork invalid byte sequence.";
        public const string MESSAGE_VNETWORK_PROPERTY_NAME_EXCIDES_MAX_LENGHT = "Vnetwork property name excides max lenght.";
        public const string MESSAGE_VNETWORK_VALUE_EXCIDES_MAX_LENGTH = "Vnetwork value excides max length.";
        public const string MESSAGE_VNETWORK_NAME_EMPTY = "Vnetwork name empty.";
        public const string MESSAGE_VNETWORK_PROPERTY_NAME_EMPTY = "Vnetwork property name empty.";
        public const string MESSAGE_VNMANAGER_USERNAME_NOT_DEFINED = "Vnmanager username not defined.";
        public const string MESSAGE_VNMANAGER_PASSWORD_EXCIDES_MAX_LENGTH = "Vnmanager password excides max length.";
        public const string MESSAGE_VNMANAGER_NETWORK_NAME_NOT_DEFINED = "Vnmanager network name not defined.";
        public const string MESSAGE_VNMANAGER_INVALID_OLD_PASS_LENGTH = "Vnmanager invalid old pass length.";
        public const string MESSAGE_VNMANAGER_INVALID_NEW_PASS_LENGTH = "Vnmanager invalid new pass length.";
        public const string MESSAGE_VNMANAGER_INVALID_USERNAME = "Vnmanager invalid username.";
        public const string MESSAGE_VNMANAGER_INVALID_PASSWORD = "Vnmanager invalid password.";
        public const string MESSAGE_VOBJECT_INVALID_BYTE_SEQUENCE = "Vobject invalid byte sequence.";
        public const string MESSAGE_VOBJECT_PROPERTY_NAME_EXCIDES_MAX_LENGHT = "Vobject property name excides max lenght.";
        public const string MESSAGE_VOBJECT_PROPERTY_NAME_EMPTY = "Vobject property name empty.";
        public const string MESSAGE_VOBJECT_VALUE_EXCIDES_MAX_LENGTH = "Vobject value excides max length.";
        public const string MESSAGE_VUSER_INVALID_BYTE_SEQUENCE = "Vuser invalid byte sequence.";
        public const string MESSAGE_VUSER_PROPERTY_NAME_EXCIDES_MAX_LENGHT = "Vuser property name excides max lenght.";
        public const string MESSAGE_VUSER_PROPERTY_NAME_EMPTY = "Vuser property name empty.";
        public const string MESSAGE_VUSER_VALUE_EXCIDES_MAX_LENGTH = "Vuser value excides max length.";
        public const string MESSAGE_VUSER_USERNAME_EMPTY = "Vuser username empty.";
        public const string MESSAGE_PEER_PROPERTY_LENGTH_EXCIDED = "Peer property length excided.";
        public const string MESSAGE_PEER_PROPERTY_NAME_EMPTY = "Peer property name empty.";
        public const string MESSAGE_PEER_BUFFER_CON_NOT_BE_NULL = "Peer buffer con not be null.";
        public const string MESSAGE_PEER_CAN_NOT_PARSE_OBJECT = "Peer can not parse object.";
        /// <summary>
        /// A composite format string that takes two arguments, {0} and {1}. A literal brace added
        /// to it would have to be doubled.
        /// </summary>
        public const string MESSAGE_MISC_PARSER_EXCEPTION = "{0} could not be parsed: {1}";
        public const string MESSAGE_AES_INVALID_KEY_BUFFER_LENGTH = "Aes invalid key buffer length.";
        public const string MESSAGE_STUN_INVALID_MESSAGE_VALUE = "Stun invalid message value.";
        public const string MESSAGE_STUN_INVALID_MESSAGE_TYPE_VALUE = "Stun invalid message type value.";
        public const string MESSAGE_STUN_HOSTNAME_ARG_CAN_NOT_BE_NULL = "Stun hostname arg can not be null.";
        public const string MESSAGE_STUN_SOCKET_ARG_CAN_NOT_BE_NULL = "Stun socket arg can not be null.";
        public const string MESSAGE_STUN_PORT_ARG_VALUE_INVALID = "Stun port arg value invalid.";
        public const string MESSAGE_STUN_SOCKET_ARG_NOT_UDP = "Stun socket arg not udp.";
        public const string MESSAGE_STUN_TEST_NO_RESPONSE = "Stun test no response.";
        public const string MESSAGE_UPNPDEVICE_IP_ARG_NULL = "Upnpdevice ip arg null.";
        public const string MESSAGE_UPNPDEVICE_URL_ARG_NULL = "Upnpdevice url arg null.";
        public const string MESSAGE_UPNPEXCEPTION_STREAM_ARG_NULL = "Upnpexception stream arg null.";
        public const string MESSAGE_UPNPEXCEPTION_COULD_NOT_PARSE_ERROR_TEXT = "Upnpexception could not parse error text.";
        public const string MESSAGE_UPNPNAT_ARG_NULL = "Upnpnat arg null.";
        public const string MESSAGE_NETWORKHELPER_TTL_DISTANCE_CALBACK_NULL = "Networkhelper ttl distance calback null.";
        public const string MESSAGE_TCPLOCALSOCKETPIPE_CARRIER_SOCKET_NOT_CONNECTED = "Tcplocalsocketpipe carrier socket not connected.";
        public const string MESSAGE_TCPLOCALSOCKETPIPE_PROXY_SOCKET_MUST_BE_CONNECTED = "Tcplocalsocketpipe proxy socket must be connected.";
        public const string MESSAGE_UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NULL = "Udpsocketmultiplexer carrier socket null.";
        public const string MESSAGE_UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NOT_READY = "Udpsocketmultiplexer carrier socket not ready.";
        public const string MESSAGE_UDPSOCKETMULTIPLEXER_INVALID_REMOTE_ADDRESS = "Udpsocketmultiplexer invalid remote address.";
        public const string MESSAGE_UDPSOCKETMULTIPLEXER_INVALID_CHANNEL_NUMBER = "Udpsocketmultiplexer invalid channel number.";
    }

    /// <summary>
    /// Texts of the log entries written by ConnectionManager.
    /// </summary>
    public static class LogTexts
    {
        /// <summary>
        /// These are fragments joined with other text. Those starting with a comma follow an
        /// earlier part, and the leading or trailing spaces separate the joined pieces, so keep the
        /// spacing when editing.
        /// </summary>
        public const string SessionClosed = "session closed";
        public const string TransactionLabel = ", transaction ";
        public const string MessageLabel = ", message ";
        public const string CheckPointRedirectReceived = "checkpoint redirect received";
        public const string Received = "received ";
        public const string ReasonLabel = ", reason: ";
        public const string PeerConnectTo = "peer connect to ";
        /// <summary>
        /// The spaces on both sides separate it from the text joined before and after.
        /// </summary>
        public const string Failed = " failed: ";
        public const string PeerConnectRequest = "peer connect request ";
        public const string AcceptedStartingHandshake = " accepted, starting handshake";
        public const string SessionOpenFailed = "session open failed: ";
        public const string CheckPointDownSessionDropped = "checkpoint down, session dropped";
        public const string MessageTimeoutHandlingFailed = "message timeout handling failed: ";
        public const string NotFound = "not found: ";
        /// <summary>
        /// Starts with a space so it can follow other text.
        /// </summary>
        public const string TimedOut = " timed out";
        public const string PeerQueryTimedOut = "peer query timed out";
        public const string InvalidInstantMessagePart = "invalid instant message part: ";
        public const string PeerQueryFailed = "peer query failed";
        public const string PeerConnectionAccepted = "peer connection accepted";
        public const string PeerQueryRequestTimedOut = "peer query request timed out";
        public const string PeerQueryComplete = "peer query completed";
        public const string PeerAcceptRequestFrom = "peer accept request from ";
        public const string PeerConnectionRefused = "peer connection refused";
        public const string PeerAcceptResponseSent = "peer accept response sent";
        public const string CheckPointDownRedirectedTo = "checkpoint down, redirected to ";
        public const string RegisterStateTrackingFailed = "register state tracking failed";
        public const string InstantMessagePartsExpired = "instant message parts expired";
        public const string UnregisterStateTrackingFailed = "unregister state tracking failed";
        public const string StateChangeBroadcastFailed = "state change broadcast failed";
    }

    /// <summary>
    /// Texts by number: log entries, the XML names of a peer query and property names.
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// The ids are constant case labels, so a duplicate id fails to compile. An unknown id
        /// returns string.Empty, never null, so a lookup does not throw.
        /// </summary>
        public static string Get(int id)
        {
            switch (id)
            {
                case 16401173: return "supernode unreachable";
                case 16405981: return "peer query expired";
                // The escaped quotes stay in the returned text, so this yields "UID":" with its
                // quotes. The entry 16406113 is one double-quote character.
                case 16406047: return "\"UID\":\"";
                case 16406068: return "application";
                case 16406076: return "query";
                case 16406102: return "instant message send failed";
                case 16406113: return "\"";
                case 16406133: return "pageLimit";
                case 16406136: return "page";
                case 16406476: return "authenticate request could not be sent";
                case 16406501: return "authenticating at ";
                case 16415000: return "Username";
                default: return string.Empty;
            }
        }
    }
}
