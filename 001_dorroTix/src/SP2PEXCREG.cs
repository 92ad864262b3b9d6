/*
 * Defines the program's numbered error codes and turns each one into an exception object ready to
 * throw. The Code enum names every error. msg maps a code to its message text through a switch
 * over constants held on zalveTor. The two exc overloads pair that text with the code's integer
 * value in a new zalveTorException. Both are extension methods, so callers write Code.X.exc() and
 * throw the result themselves; nothing here throws. The int stored in the exception is the
 * member's numeric value, so renumbering a member changes what catch blocks see in ExceptionCode.
 */
using System;

namespace dorroTix
{
   /// <summary>
   /// Static so that msg and exc can be declared as extension methods on Code; the class keeps no
   /// fields of its own.
   /// </summary>
   public static class SP2PEXCREG
    {
       /// <summary>
       /// Backed by int so exc can cast a member straight to the integer code stored in
       /// zalveTorException. Every member must have its own value, because msg switches on them and
       /// two members sharing a number would become duplicate case labels and stop the build. Any
       /// int can still be cast to Code, and a value that matches no member falls through msg to
       /// the unknown-exception text.
       /// </summary>
       public enum Code : int
        {
           // CheckpointMessage exceptions
           CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE = 8990,
           /// <summary>
           /// Values within a group are mostly consecutive but not always: no member uses 8992. A
           /// new code should take a free number only after checking the whole enum for clashes.
           /// </summary>
           CHECKPOINTMESSAGE_BUFFER_NULL = 8991,

           // ConnectionManager exceptions
           CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT = 8993,
           CONNECTIONMANAGER_SESSION_IN_PROGRESS = 8994,
           CONNECTIONMANAGER_INSTANT_MESSAGE_SIZE_EXCIDED = 8995,

           // HandshakeMessage exceptions
           HANDSHAKEMESSAGE_INVALID_BYTE_SEQUENCE = 8996,
           HANDSHAKEMESSAGE_BUFFER_NULL = 8997,

           // TcpUdpEmulator exceptions
           TCPUDPEMUL_USR_SOCK_NULL = 8998,
           /// <summary>
           /// These two are the only negative members. exc passes them through the int cast
           /// unchanged, so ExceptionCode reads -1002 or -1007 for them.
           /// </summary>
           TCPUDPEMUL_COULD_NOT_BIND_PROXY = -1002,
           TCPUDPEMUL_COULD_NOT_CREATE_PROXY = -1007,

           // VNetwork exceptions
           VNETWORK_INVALID_BYTE_SEQUENCE = 999,
           VNETWORK_PROPERTY_NAME_EXCIDES_MAX_LENGHT = 9910,
           VNETWORK_VALUE_EXCIDES_MAX_LENGTH = 9911,
           VNETWORK_NAME_EMPTY = 6611,
           VNETWORK_PROPERTY_NAME_EMPTY = 6612,

           // VNManager exceptions
           VNMANAGER_USERNAME_NOT_DEFINED = 9912,
           VNMANAGER_PASSWORD_EXCIDES_MAX_LENGTH = 9913,
           VNMANAGER_NETWORK_NAME_NOT_DEFINED = 9914,
           VNMANAGER_INVALID_OLD_PASS_LENGTH = 9915,
           VNMANAGER_INVALID_NEW_PASS_LENGTH = 9916,
           VNMANAGER_INVALID_USERNAME = 9917,
           VNMANAGER_INVALID_PASSWORD = 9918,

           // VObject exceptions
           VOBJECT_INVALID_BYTE_SEQUENCE = 9919,
           VOBJECT_PROPERTY_NAME_EXCIDES_MAX_LENGHT = 9920,
           VOBJECT_PROPERTY_NAME_EMPTY = 6620,
           VOBJECT_VALUE_EXCIDES_MAX_LENGTH = 9921,

           // VUser exceptions
           VUSER_INVALID_BYTE_SEQUENCE = 9922,
           VUSER_PROPERTY_NAME_EXCIDES_MAX_LENGHT = 9923,
           VUSER_PROPERTY_NAME_EMPTY = 6623,
           VUSER_VALUE_EXCIDES_MAX_LENGTH = 9924,
           VUSER_USERNAME_EMPTY = 6624,


           // Peer exceptions
           PEER_PROPERTY_LENGTH_EXCIDED = 9925,
           PEER_PROPERTY_NAME_EMPTY = 6625,
           PEER_BUFFER_CON_NOT_BE_NULL = 9926,  
           PEER_CAN_NOT_PARSE_OBJECT = 9927,

           // Parser exceptions
           MISC_PARSER_EXCEPTION = 9949,

           // AES exceptions
           AES_INVALID_KEY_BUFFER_LENGTH = 9928,

           // StunClient exceptions
           STUN_INVALID_MESSAGE_VALUE = 9929,
           STUN_INVALID_MESSAGE_TYPE_VALUE = 9930,
           STUN_HOSTNAME_ARG_CAN_NOT_BE_NULL = 9931,
           STUN_SOCKET_ARG_CAN_NOT_BE_NULL = 9932,
           STUN_PORT_ARG_VALUE_INVALID = 9933,
           STUN_SOCKET_ARG_NOT_UDP = 9934,
           STUN_TEST_NO_RESPONSE = 9935,

           // UPNPDevice exceptions
           UPNPDEVICE_IP_ARG_NULL = 9936,
           UPNPDEVICE_URL_ARG_NULL = 9937,

           // UPnpException exceptions
           UPNPEXCEPTION_STREAM_ARG_NULL = 9938,
           UPNPEXCEPTION_COULD_NOT_PARSE_ERROR_TEXT = 9939,

           // Nat exceptions
           UPNPNAT_ARG_NULL = 9940,


           // NetworkHelper
           NETWORKHELPER_TTL_DISTANCE_CALBACK_NULL = 9941,

           // TCPLocalSocketPipe
           TCPLOCALSOCKETPIPE_CARRIER_SOCKET_NOT_CONNECTED = 9942,
           TCPLOCALSOCKETPIPE_PROXY_SOCKET_MUST_BE_CONNECTED = 9943,

           // UDPSocketMultiplexer
           UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NULL = 9944,
           UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NOT_READY = 9945,
           UDPSOCKETMULTIPLEXER_INVALID_REMOTE_ADDRESS = 9946,
           UDPSOCKETMULTIPLEXER_CAN_NOT_ACCESS_DISPOSED_OBJECT = 9947,
           /// <summary>
           /// A new member also needs a matching case in msg. Without one, msg still compiles and
           /// returns the unknown-exception text for that code.
           /// </summary>
           UDPSOCKETMULTIPLEXER_INVALID_CHANNEL_NUMBER = 9948,
        }
       /// <summary>  
       /// Returns the message text registered for an exception code, or the unknown exception message.
       /// </summary>  
       /// <param name="code">Exception code</param>  
       /// <returns>Message text for the code.</returns>  
       public static string msg(this Code code)
       {
           // Starting from the unknown-exception text means any value with no case, including an
           // int cast to Code that matches no member, returns that text.
           string message = zalveTor.MESSAGE_UNKNOWN_EXCEPTION;
           // The switch only picks a constant and builds no text, so any placeholder such as {0}
           // inside a constant stays literal here and is filled only by the exc overload that
           // takes args.
           switch (code)
           {
               case (Code.CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE):
                   message = zalveTor.MESSAGE_CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE;
                   break;
               case (Code.CHECKPOINTMESSAGE_BUFFER_NULL):
                   message = zalveTor.MESSAGE_CHECKPOINTMESSAGE_BUFFER_NULL;
                   break;

               case (Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT):
                   message = zalveTor.MESSAGE_CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT;
                   break;
               case (Code.CONNECTIONMANAGER_SESSION_IN_PROGRESS):
                   message = zalveTor.MESSAGE_CONNECTIONMANAGER_SESSION_IN_PROGRESS;
                   break;
               case (Code.CONNECTIONMANAGER_INSTANT_MESSAGE_SIZE_EXCIDED):
                   message = zalveTor.MESSAGE_CONNECTIONMANAGER_INSTANT_MESSAGE_SIZE_EXCIDED;
                   break;

               case (Code.HANDSHAKEMESSAGE_INVALID_BYTE_SEQUENCE):
                   message = zalveTor.MESSAGE_HANDSHAKEMESSAGE_INVALID_BYTE_SEQUENCE;
                   break;
               case (Code.HANDSHAKEMESSAGE_BUFFER_NULL):
                   message = zalveTor.MESSAGE_HANDSHAKEMESSAGE_BUFFER_NULL;
                   break;

               case (Code.TCPUDPEMUL_USR_SOCK_NULL):
                   message = zalveTor.MESSAGE_EXCEPTION_INT_TCPUDPEMUL_USR_SOCK_NULL;
                   break;
               case (Code.TCPUDPEMUL_COULD_NOT_BIND_PROXY):
                   message = zalveTor.MESSAGE_TCPUDP_COULD_NOT_BIND_PROXY;
                   break;
               case (Code.TCPUDPEMUL_COULD_NOT_CREATE_PROXY):
                   message = zalveTor.MESSAGE_TCPUDP_COULD_NOT_CREATE_PROXY;
                   break;

               case (Code.VNETWORK_INVALID_BYTE_SEQUENCE):
                   message = zalveTor.MESSAGE_VNETWORK_INVALID_BYTE_SEQUENCE;
                   break;
               case (Code.VNETWORK_PROPERTY_NAME_EXCIDES_MAX_LENGHT):
                   message = zalveTor.MESSAGE_VNETWORK_PROPERTY_NAME_EXCIDES_MAX_LENGHT;
                   break;
               case (Code.VNETWORK_VALUE_EXCIDES_MAX_LENGTH):
                   message = zalveTor.MESSAGE_VNETWORK_VALUE_EXCIDES_MAX_LENGTH;
                   break;
               case (Code.VNETWORK_NAME_EMPTY):
                   message = zalveTor.MESSAGE_VNETWORK_NAME_EMPTY;
                   break;
               case (Code.VNETWORK_PROPERTY_NAME_EMPTY):
                   message = zalveTor.MESSAGE_VNETWORK_PROPERTY_NAME_EMPTY;
                   break;

               case (Code.VNMANAGER_USERNAME_NOT_DEFINED):
                   message = zalveTor.MESSAGE_VNMANAGER_USERNAME_NOT_DEFINED;
                   break;
               case (Code.VNMANAGER_PASSWORD_EXCIDES_MAX_LENGTH):
                   message = zalveTor.MESSAGE_VNMANAGER_PASSWORD_EXCIDES_MAX_LENGTH;
                   break;
               case (Code.VNMANAGER_NETWORK_NAME_NOT_DEFINED):
                   message = zalveTor.MESSAGE_VNMANAGER_NETWORK_NAME_NOT_DEFINED;
                   break;
               case (Code.VNMANAGER_INVALID_OLD_PASS_LENGTH):
                   message = zalveTor.MESSAGE_VNMANAGER_INVALID_OLD_PASS_LENGTH;
                   break;
               case (Code.VNMANAGER_INVALID_NEW_PASS_LENGTH):
                   message = zalveTor.MESSAGE_VNMANAGER_INVALID_NEW_PASS_LENGTH;
                   break;
               case (Code.VNMANAGER_INVALID_USERNAME):
                   message = zalveTor.MESSAGE_VNMANAGER_INVALID_USERNAME;
                   break;
               case (Code.VNMANAGER_INVALID_PASSWORD):
                   message = zalveTor.MESSAGE_VNMANAGER_INVALID_PASSWORD;
                   break;

               case (Code.VOBJECT_INVALID_BYTE_SEQUENCE):
                   message = zalveTor.MESSAGE_VOBJECT_INVALID_BYTE_SEQUENCE;
                   break;
               case (Code.VOBJECT_PROPERTY_NAME_EXCIDES_MAX_LENGHT):
                   message = zalveTor.MESSAGE_VOBJECT_PROPERTY_NAME_EXCIDES_MAX_LENGHT;
                   break;
               case (Code.VOBJECT_PROPERTY_NAME_EMPTY):
                   message = zalveTor.MESSAGE_VOBJECT_PROPERTY_NAME_EMPTY;
                   break;
               case (Code.VOBJECT_VALUE_EXCIDES_MAX_LENGTH):
                   message = zalveTor.MESSAGE_VOBJECT_VALUE_EXCIDES_MAX_LENGTH;
                   break;


               case (Code.VUSER_INVALID_BYTE_SEQUENCE):
                   message = zalveTor.MESSAGE_VUSER_INVALID_BYTE_SEQUENCE;
                   break;
               case (Code.VUSER_PROPERTY_NAME_EXCIDES_MAX_LENGHT):
                   message = zalveTor.MESSAGE_VUSER_PROPERTY_NAME_EXCIDES_MAX_LENGHT;
                   break;
               case (Code.VUSER_PROPERTY_NAME_EMPTY):
                   message = zalveTor.MESSAGE_VUSER_PROPERTY_NAME_EMPTY;
                   break;
               case (Code.VUSER_VALUE_EXCIDES_MAX_LENGTH):
                   message = zalveTor.MESSAGE_VUSER_VALUE_EXCIDES_MAX_LENGTH;
                   break;
               case (Code.VUSER_USERNAME_EMPTY):
                   message = zalveTor.MESSAGE_VUSER_USERNAME_EMPTY;
                   break;

               case (Code.PEER_PROPERTY_LENGTH_EXCIDED):
                   message = zalveTor.MESSAGE_PEER_PROPERTY_LENGTH_EXCIDED;
                   break;
               case (Code.PEER_PROPERTY_NAME_EMPTY):
                   message = zalveTor.MESSAGE_PEER_PROPERTY_NAME_EMPTY;
                   break;
               case (Code.PEER_BUFFER_CON_NOT_BE_NULL):
                   message = zalveTor.MESSAGE_PEER_BUFFER_CON_NOT_BE_NULL;
                   break;
               case (Code.PEER_CAN_NOT_PARSE_OBJECT):
                   message = zalveTor.MESSAGE_PEER_CAN_NOT_PARSE_OBJECT;
                   break;
               case (Code.MISC_PARSER_EXCEPTION):
                   message = zalveTor.MESSAGE_MISC_PARSER_EXCEPTION;
                   break;

               case (Code.AES_INVALID_KEY_BUFFER_LENGTH):
                   message = zalveTor.MESSAGE_AES_INVALID_KEY_BUFFER_LENGTH;
                   break;

               case (Code.STUN_INVALID_MESSAGE_VALUE):
                   message = zalveTor.MESSAGE_STUN_INVALID_MESSAGE_VALUE;
                   break;
               case (Code.STUN_INVALID_MESSAGE_TYPE_VALUE):
                   message = zalveTor.MESSAGE_STUN_INVALID_MESSAGE_TYPE_VALUE;
                   break;
               case (Code.STUN_HOSTNAME_ARG_CAN_NOT_BE_NULL):
                   message = zalveTor.MESSAGE_STUN_HOSTNAME_ARG_CAN_NOT_BE_NULL;
                   break;
               case (Code.STUN_SOCKET_ARG_CAN_NOT_BE_NULL):
                   message = zalveTor.MESSAGE_STUN_SOCKET_ARG_CAN_NOT_BE_NULL;
                   break;
               case (Code.STUN_PORT_ARG_VALUE_INVALID):
                   message = zalveTor.MESSAGE_STUN_PORT_ARG_VALUE_INVALID;
                   break;
               case (Code.STUN_SOCKET_ARG_NOT_UDP):
                   message = zalveTor.MESSAGE_STUN_SOCKET_ARG_NOT_UDP;
                   break;
               case (Code.STUN_TEST_NO_RESPONSE):
                   message = zalveTor.MESSAGE_STUN_TEST_NO_RESPONSE;
                   break;


               case (Code.UPNPDEVICE_IP_ARG_NULL):
                   message = zalveTor.MESSAGE_UPNPDEVICE_IP_ARG_NULL;
                   break;
               case (Code.UPNPDEVICE_URL_ARG_NULL):
                   message = zalveTor.MESSAGE_UPNPDEVICE_URL_ARG_NULL;
                   break;

               case (Code.UPNPEXCEPTION_STREAM_ARG_NULL):
                   message = zalveTor.MESSAGE_UPNPEXCEPTION_STREAM_ARG_NULL;
                   break;
               case (Code.UPNPEXCEPTION_COULD_NOT_PARSE_ERROR_TEXT):
                   message = zalveTor.MESSAGE_UPNPEXCEPTION_COULD_NOT_PARSE_ERROR_TEXT;
                   break;

               case (Code.UPNPNAT_ARG_NULL):
                   message = zalveTor.MESSAGE_UPNPNAT_ARG_NULL;
                   break;


               case (Code.NETWORKHELPER_TTL_DISTANCE_CALBACK_NULL):
                   message = zalveTor.MESSAGE_NETWORKHELPER_TTL_DISTANCE_CALBACK_NULL;
                   break;

               case (Code.TCPLOCALSOCKETPIPE_CARRIER_SOCKET_NOT_CONNECTED):
                   message = zalveTor.MESSAGE_TCPLOCALSOCKETPIPE_CARRIER_SOCKET_NOT_CONNECTED;
                   break;
               case (Code.TCPLOCALSOCKETPIPE_PROXY_SOCKET_MUST_BE_CONNECTED):
                   message = zalveTor.MESSAGE_TCPLOCALSOCKETPIPE_PROXY_SOCKET_MUST_BE_CONNECTED;
                   break;

               case (Code.UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NULL):
                   message = zalveTor.MESSAGE_UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NULL;
                   break;
               case (Code.UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NOT_READY):
                   message = zalveTor.MESSAGE_UDPSOCKETMULTIPLEXER_CARRIER_SOCKET_NOT_READY;
                   break;
               case (Code.UDPSOCKETMULTIPLEXER_INVALID_REMOTE_ADDRESS):
                   message = zalveTor.MESSAGE_UDPSOCKETMULTIPLEXER_INVALID_REMOTE_ADDRESS;
                   break;
               case (Code.UDPSOCKETMULTIPLEXER_CAN_NOT_ACCESS_DISPOSED_OBJECT):
                   message = zalveTor.MESSAGE_CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT;
                   break;
               case (Code.UDPSOCKETMULTIPLEXER_INVALID_CHANNEL_NUMBER):
                   message = zalveTor.MESSAGE_UDPSOCKETMULTIPLEXER_INVALID_CHANNEL_NUMBER;
                   break;

           }

           return message; 
       }


       /// <summary>
       /// Builds but does not throw the exception. The caller writes throw
       /// Code.STUN_TEST_NO_RESPONSE.exc(), which gives an exception whose ExceptionCode is 9935
       /// and whose Message is that code's msg text.
       /// </summary>
       public static zalveTorException exc(this Code code)
       {
           // The cast gives the member's underlying int, for example 8995 for
           // CONNECTIONMANAGER_INSTANT_MESSAGE_SIZE_EXCIDED, and the text is used unformatted, so
           // braces in it are kept as written.
           return new zalveTorException(code.msg(), (int)code);
       }
       /// <summary>
       /// A call with no extra arguments binds to the overload above rather than this one, so the
       /// text goes through string.Format only when args are given. For a text such as "port {0}"
       /// with args 70000, the message becomes "port 70000".
       /// </summary>
       public static zalveTorException exc(this Code code, params object[] args)
       {
           // string.Format throws FormatException when the text refers to an index beyond args,
           // and ArgumentNullException when args itself is null; either escapes from here in place
           // of a zalveTorException. Braces in the text are read as format items, so a literal
           // brace must be doubled in any constant used with this overload.
           return new zalveTorException(string.Format(code.msg(), args), (int)code);
       }
   }
}
