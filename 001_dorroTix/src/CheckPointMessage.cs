using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml.Linq;

namespace dorroTix
{
    /// <summary>
    /// A message is a 4-byte Service followed by TLV records. Empty Guids, null references, false,
    /// 0 for the int fields and Int32.MinValue for Outcome count as absent and are not written.
    /// </summary>
    public class CheckPointMessage
    {
        #region Attributes
        /// <summary>
        /// Typ der Nachricht bestimmt zusammen mit der Nachricht die TLV-Gruppen innerhalb der Nachricht
        /// </summary>
        public enum CheckPointMessageType
        {
            /// <summary>
            /// The type is sent as one byte, so values must stay within 0..255 and keep their
            /// numbers for both sides to agree.
            /// </summary>
            AuthenticateRequest = 120,  //(=> Token) Gegenstelle fordert Authentifizierung an
            AuthenticateResponse = 121,  //(Response auf AuthenticateRequest)  =>Payload (hier 0 = Zugriff, else = Failure Code der Liste) 
            RedirectCheckPoint = 122,   //Shedule an weiteren Checkpoint
            QueryPeersRequest = 123,    //Warte auf Clients - Clients warten auf Ergebnis
            QueryPeersResponse = 124,   //Gefundene Clients  => Peer Array
            PeerConnectRequest = 125,   //(Wer will eine verbindung?) => ConnectToken
            PeerConnectResponse = 126,  //Toke Vorhanden, oder nicht
            PeerAcceptRequest = 127,    //Wahr, falsch + PeerUID Auth neuer Client //ConnectToken
            PeerAcceptResponse = 128,   //Hast du jetzt angenommen:ja, nein?
            PeerStateChanged = 129,     //State des Peers wurde individuell geändert.
            RegisterPeerStateTrack = 130, //Registriere dich auf State änderungen eines Peerss
            UnregisterPeerStateTrack = 131,  //Lösche Registrierung auf State änderungen eines Perrs
            KeepAlive = 132,           //NOOP
            NotFound = 133,            //Kann auf alles folgen, wenn Beziehung zwischen Request und Response nicht gefunden wird ebenfalls: wenn auhc guid leer ist.
            InstantMessage = 134,        //Nachricht, die ohne TCP zugestellt wird sowohl im CheckPoint als auch nach außen hin ( Keine Garantie für die Zustellung!)
			CheckPointDown = 135,		//Der aktuelle Checkpoint ist down. Soll einen neuen Checkpoint anfragen
			NATMaintain = 155,
            Echo = 254,
            ACK = 255
        }

        /// <summary>
        /// TLV-Gruppen innerhalb einer Nachricht
        /// </summary>
        public enum CheckPointMessageAttribute
        {
            /// <summary>
            /// Each member's position is its one-byte tag on the wire. WriteToByteArray writes many
            /// tags as literal numbers that match this order (3 AccessSeed, 5 Me, 15 MessageType,
            /// 26 StunServers and so on), so reordering members or inserting one in between changes
            /// the protocol. A new member only keeps existing tags if it goes at the end.
            /// </summary>
            ID, //guid
            ProviderToken, //guid
            ApplicationToken, //guid
            AccessSeed, //string
            MeID, //guid
            Me,// Peer
            Peers,//Peer[]
            RedirectCheckPoint, //specifiziert?
            Query, //string
            Connect, //guid
            ConnectCheckPoint, //guid
            ConnectionType, //byte
            Outcome, //int32
            HandshakeEP, //string
            HandshakeCard, //guid
            MessageType,//unint byte
            TransactionUid,//guid
            Acknowledgment,//guid
            DoesNotRequireACK,//bool
            Data,//byte[]
            InstantMessagePeerUID, //guid pers to pers
            InstantMessageCPUID, //guid app to pers
            InstantMesageType, //int
            IndexServers,
            PeerUIDS,
            HandshakeIdentifikator,
            StunServers,
        }
        #endregion

        #region Propertys
        /// <summary>
        /// Gibt an um welchen Service (siehe ZALVETOR Service Übersicht) es sich handelt. Pflichtfeld, wird bei der Deserialisierung gesucht, Fehlt es, wirft es eine Exception
        /// </summary>
        public int Service { get; set; }

        /// <summary>
        /// Gibt die ID der Message zurück.
        /// Wird für ACK benutzt
        /// Wird für indirektes Messaging benutzt um verlorene Pakete nachzeichnen, zu können.
        /// Indirektes Nachschauen, ob etwas zugestellt wurde.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// Anwort auf einen bestimmte ID wird hier zurück gegeben
        /// </summary>
        public Guid Acknowledgment { get; set; }

        /// <summary>
        /// ACK is no longer needed. A Wrong use of ACK would cause an packet send storm.
        /// So i decided to implement it on a very basic public level. A Checkpoint to Checkpoint Messaging
        /// will ignore any Acknowledgments.
        /// </summary>
        public bool DoesNotRequireACK { get; set; }

        /// <summary>
        /// Als Ergebnis der QueryPeersRequest wird der TransactionUid zurückgegeben
        /// Der Wissende kann dann die angefragten Peers abrufen
        /// Diese Variable ist als physikalische Variable durch den Fehler NoPersId eingesprungen.
        /// </summary>
        public Guid TransactionUid { get; set; }

        /// <summary>
        /// Art der Nachricht
        /// </summary>
        public CheckPointMessageType Type { get; set; }
        
        /// <summary>
        /// Token, welcher Programm eindeutig erkennt
        /// </summary>
        public Guid ProviderToken { get; set; }
        /// <summary>
        /// Token, welcher die Einsatz in einer App erkennen lässt
        /// </summary>
        public Guid ApplicationToken { get; set; }
        /// <summary>
        /// Zugriffsgruppe, in der sich ein Dienstnehmer befindet
        /// </summary>
        public string AccessSeed { get; set; }
        /// <summary>
        /// Bestimmt einen Peer im Zusammenhang mit einer Message. Bei QueryPeersRequest wird MeID gefüllt
        /// </summary>
        public Guid MeID { get; set; }
        /// <summary>
        /// Bestimmt den Peer der Nachricht als als Objekt. z.B. AuthenticateRequest
        /// </summary>
        public Peer Me { get; set; }
        /// <summary>
        /// Erkannte Peers eines QueryPeersRequest
        /// </summary>
        public List<Peer> Peers { get; set; }
        /// <summary>
        /// Peer-Uids, die z.b. gerade online sind.
        /// </summary>
        public List<Guid> PeerUIDS { get; set; }
        /// <summary>
        /// IP-EndPoint eines neongefundenen CheckPoints. Z.B bei RedirecteCheckPoint
        /// </summary>
        public IPEndPoint RedirectCheckPoint { get; set; }
        /// <summary>
        /// XML Fragment zur Suche von Peers am CheckPoint
        /// </summary>
        public XElement Query { get; set; }
        /// <summary>
        /// Guid des Peers, mit dem eine Verbindung angefordert wird. bei PeerConnectRequest wird Connect, bei AcceptRequest hier Me ausgefüllt.
        /// </summary>
        public Guid Connect { get; set; }
        /// <summary>
        /// Guid des ConnectCheckPointThats
        /// </summary>
        public Guid ConnectCheckPoint { get; set; }
        /// <summary>
        /// Welcher ConnectionTyp wird verwendet, wenn Accept ist und Verbindung zum Endsystem ist?
        /// </summary>
        public ConnectionType? ConnectionType { get; set; }
        /// <summary>
        /// Socket bei welchem sich der Peer König melden soll.
        /// </summary>
        public IPEndPoint HandshakeEP { get; set; }
        /// <summary>
        /// Guid des PunchCards welche Dieser Peer mitbringt.
        /// </summary>
        public Guid HandshakeCard { get; set; }
        /// <summary>
        /// Erkennung des Hanschake Stadiums
        /// </summary>
        public int HandshakeIdentifikator { get; set; }
        /// <summary>
        /// Ergebniss
        /// </summary>
        public int Outcome { get; set; }
        /// <summary>
        /// Payload einer InstantMessage
        /// </summary>
        public byte[] Data { get; set; }
        /// <summary>
        /// PeerUID des Empfängers einer InstantMessage
        /// </summary>
        public Guid InstantMessagePeerUID { get; set; }
        /// <summary>
        /// Ändert bei InstantMessage Paketen den Empfänger in der CPUID
        /// </summary>
        public Guid InstantMessageCPUID { get; set; }
        /// <summary>
        /// Saggt bei Instant Messaging die Art und Weise bzw. den Service an.
        /// </summary>
        public int InstantMesageType { get; set; }
        /// <summary>
        /// Zu kennende Index Server
        /// </summary>
        public Dictionary<IPEndPoint, int> IndexServers { get; set; }
        /// <summary>
        /// Informiert übber dener existenz von Stun Servern.
        /// </summary>
        public List<IPEndPoint> StunServers { get; set; }
        /// <summary>
        /// Überträgt die Internen Verbindungsdaten.
        /// </summary>
        public bool MultipartTransaction { get; set; }
        /// <summary>
        /// Nachrichten die länger sind,als PACKAGE_SIZÈ(derzeit 512) überschreiten müssen in multiple TLV Records geteilt werden.
        /// Wenn
        /// Condition
        /// </summary>
        public Guid Condition { get; set; }
        #endregion

        public void ReUse()
        {
                  // Only ID is renewed, so the same instance goes out as a new message for ACK
                  // matching. TransactionUid and every other field keep their values.
                  ID= Guid.NewGuid();
        }
        #region Parser
        /// <summary>
        /// Zerlegt eine CheckPointMessage aus einem Byte-Stream in eine instanziierte CheckPointMessage
        /// Deserialisierung
        /// </summary>
        /// <param name="Message">Byte-Stream</param>
        /// <param name="startIndex"></param>
        /// <param name="size">Wenn nicht 0, wird die übergebene Größe als Datenbreite angesehen.
        /// Der "End of Message" eines Byte-Arrays wird also ignoriert.
        /// 0 wird verwendet, wenn es kein "Feste Länge" gibt.</param>
        public void Parse(byte [] Message,int startIndex=0,int size=0)
        {
            // Service is read without the TLV framing. An array shorter than startIndex + 4 throws
            // from BitConverter here, not as INVALID_BYTE_SEQUENCE.
            int s=startIndex;
            int tlvSize = 0;
            if (size == 0)
            {
                // With size 0 the rest of the array is parsed. TLVparser still checks against the
                // full array length, so with a fixed size the loop condition below is what stops
                // at startIndex + size.
                size = Message.Length - startIndex;
            }

            //Die Nachricht "Service" ist kein Part eines TLV-Records,
            //da die Nachricht TLV-Records selber beinhaltet.
            Service = BitConverter.ToInt32(Message, s);
            s += 4;

            // Runs until TLVparser reports the end (0) or the position reaches startIndex + size.
            // Each step advances by tag + length + value, e.g. 19 for a Guid TLV.
            do
            {
                //Laufe, bis der File endet oder der TLV-Terminator
                //gefunden wurde.
                tlvSize = TLVparser(ref Message, s);

                //Bewege den Zeiger auf die nächste Position
                s = s + tlvSize;

				// s has already moved by -1 here, but that does not matter because the method
				// throws.
				if (tlvSize == -1)
                {
					throw SP2PEXCREG.exc(SP2PEXCREG.Code.CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE);
                }
            } while (tlvSize != 0 && s < startIndex + size);
                //done :-)
        }

        /// <summary>
        /// Verarbeitet einen TLV
        /// </summary>
        /// <param name="s"></param>
        /// <param name="parseStart">on-Off Value</param>
        /// <returns>TLV-Gesamtlänge</returns>
        private int TLVparser(ref byte[] s, int parseStart)
        {
            // Fewer than two bytes left counts as end of message. A single trailing byte is
            // ignored.
            if (parseStart >= s.Length - 1) //Gibt es noch etwas (einen Typ) zu lesen?
                return 0;
            int len=0;
            byte[] bytes=null;
            try
            {
                // Lengths and integers use BitConverter's native byte order on both sides, so
                // sender and receiver must share endianness. Take stops at the array end without
                // error: a declared length longer than the data yields fewer bytes here.
                len = BitConverter.ToUInt16(s.Skip(parseStart + 1).Take(2).ToArray(), 0); //Ermittle die Datenlänge

                bytes = s.Skip(parseStart + 3).Take(len).ToArray(); //Extrahiere die Daten des TLV
                // No default branch: an unknown tag is skipped using its length, so newer senders
                // can add tags. For the scalar fields, a tag that appears twice keeps its last
                // value.
                switch ((CheckPointMessageAttribute)s[parseStart])//s[0] /poll on type
                {
                    //in der Regel wird immer nur ein konkreter TLV-Typ erwartet.
                    #region MessageType (osolet)
                    case CheckPointMessageAttribute.MessageType:
                        Type = (CheckPointMessageType)bytes[0];
                        break;
                    #endregion
                    #region ID
                    case CheckPointMessageAttribute.ID:
                        ID = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region TransactionUid
                    case CheckPointMessageAttribute.TransactionUid:
                        TransactionUid = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region Acknowledgment
                    case CheckPointMessageAttribute.Acknowledgment:
                        Acknowledgment = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region ProviderToken
                    case CheckPointMessageAttribute.ProviderToken:
                        ProviderToken = new Guid(bytes.Take(16).ToArray()); //Entnehme einen bekannten Wert aus den Bytes)
                        break;
                    #endregion
                    #region ApplicationToken
                    case CheckPointMessageAttribute.ApplicationToken:
                        ApplicationToken = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region AccessSeed
                    case CheckPointMessageAttribute.AccessSeed:
                        // One byte per char. Chars above 255 lose their high byte when written, so
                        // only Latin-1 text comes back unchanged.
                        AccessSeed = new string(bytes.Select(j => (char)j).ToArray());
                        break;
                    #endregion
                    #region MeID
                    case CheckPointMessageAttribute.MeID:
                        MeID = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region Me
                    case CheckPointMessageAttribute.Me:
                        Me = Peer.ParsePeer(bytes, 0);
                        break;
                    #endregion
                    #region Peers
                    case CheckPointMessageAttribute.Peers:
                        Peers = new List<Peer>();
                        // end is added to x, so it has to be the byte count of the peer just read,
                        // and it must be above zero for the loop to move forward.
                        for (int x = 0; x < bytes.Length; ) //Iteriere über das Datenarray 
                        {
                            int end;
                            Peers.Add(Peer.ParsePeer(bytes, out end, x));
                                                    //Wenn Parser die nächste Stelle in einem out parameter;
                                                    //liefert, kann man seinen eigenen Zeiger dort parklegen.
                            x += end; //gehe zur nächsten Peer-Ds
                        }
                        break;
                    #endregion
                    #region PeerUIDS
                    case CheckPointMessageAttribute.PeerUIDS:
                        PeerUIDS = new List<Guid>();
                        // Entries are 16 bytes each. A length that is not a multiple of 16 leaves
                        // a short final slice, and the Guid constructor throws on it.
                        for (int x = 0; x < bytes.Length; x += 16)
                        {
                            PeerUIDS.Add(new Guid(bytes.Skip(x).Take(16).ToArray()));
                        }
                        break;
                    #endregion
                    #region RedirectCheckPoint
                    case CheckPointMessageAttribute.RedirectCheckPoint:
                        // Endpoints are fixed at 4 address bytes plus a 2-byte port, so only IPv4
                        // addresses fit.
                        RedirectCheckPoint = new IPEndPoint(new IPAddress(bytes.Take(4).ToArray()), BitConverter.ToUInt16(bytes.Skip(4).Take(2).ToArray(), 0));
                        break;
                    #endregion
                    #region Query
                    case CheckPointMessageAttribute.Query:
                        // Same one-byte-per-char encoding as AccessSeed. The text must form a
                        // single XML element or XElement.Parse throws.
                        Query = XElement.Parse(
                                                     new string(  //Wandle den byte in ein string
                                                             bytes.Select(j => (char)j).ToArray() // Wandle jeden Buchstaben in byte um.
                                                             )
                                                       ); 
                                                        //Wandle den string in ein XElement
                        break;
                    #endregion
                    #region Connect
                    case CheckPointMessageAttribute.Connect:
                        Connect = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region ConnectCheckPoint
                    case CheckPointMessageAttribute.ConnectCheckPoint:
                        ConnectCheckPoint = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region ConnectionType
                    case CheckPointMessageAttribute.ConnectionType:
                        // Only the first byte is used. An empty value makes First throw, which
                        // fails the parse.
                        ConnectionType = (dorroTix.ConnectionType)(int)bytes.First<byte>();
                        break;
                    #endregion
                    #region Outcome
                    case CheckPointMessageAttribute.Outcome:
                        Outcome = BitConverter.ToInt32(bytes,0);
                        break;
                    #endregion
                    #region HandshakeEP
                    case CheckPointMessageAttribute.HandshakeEP:
                        HandshakeEP = new IPEndPoint(new IPAddress(bytes.Take(4).ToArray()), BitConverter.ToUInt16(bytes.Skip(4).Take(2).ToArray(), 0));
                        break;
                    #endregion
                    #region HandshakeCard
                    case CheckPointMessageAttribute.HandshakeCard:
                        HandshakeCard = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region HandshakeIdentifikator
                    case CheckPointMessageAttribute.HandshakeIdentifikator:
                        HandshakeIdentifikator = BitConverter.ToInt32(bytes, 0);
                        break;
                    #endregion
                    #region DoesNotRequireACK
                    case CheckPointMessageAttribute.DoesNotRequireACK:
                        // Any nonzero byte reads as true. The writer only sends this TLV when the
                        // flag is true.
                        DoesNotRequireACK = Convert.ToBoolean((int)bytes.First<byte>());
                        break;
                    #endregion
                    #region Data
                    case CheckPointMessageAttribute.Data:
                        // ToArray made a new array, so Data does not share the caller's message
                        // buffer.
                        Data = bytes;
                        break;
                    #endregion
                    #region InstantMessagePeerUID
                    case CheckPointMessageAttribute.InstantMessagePeerUID:
                        InstantMessagePeerUID = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region InstantMessageCPUID
                    case CheckPointMessageAttribute.InstantMessageCPUID:
                        InstantMessageCPUID = new Guid(bytes.Take(16).ToArray());
                        break;
                    #endregion
                    #region InstantMesageType
                    case CheckPointMessageAttribute.InstantMesageType:
                        InstantMesageType = BitConverter.ToInt32(bytes, 0);
                        break;
                    #endregion
                    #region IndexServers
                    case CheckPointMessageAttribute.IndexServers:
                        // Unlike Peers and PeerUIDS, which are replaced, IndexServers and
                        // StunServers are appended to any existing collection. Repeated TLVs or an
                        // earlier value therefore accumulate.
                        if (IndexServers == null)
                        {
                            IndexServers = new Dictionary<IPEndPoint, int>();
                        }

                        for (int x = 0; x < bytes.Length; )
                        {
                            IPEndPoint ep = new IPEndPoint(new IPAddress(bytes.Skip(x).Take(4).ToArray()), BitConverter.ToUInt16(bytes, x + 4));
                            x += 6;
                            int index = BitConverter.ToInt32(bytes, x);
                            x += 4;
                            // Dictionary.Add throws on an endpoint already present. One duplicate
                            // entry makes the whole Parse throw
                            // CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE.
                            IndexServers.Add(ep, index);
                        }
                        break;
                    #endregion
                    #region StunServers
                    case CheckPointMessageAttribute.StunServers:
                        if (StunServers == null)
                        {
                            StunServers = new List<IPEndPoint>();
                        }

                        for (int x = 0; x < bytes.Length; x += 6)
                        {
                            StunServers.Add(new IPEndPoint(new IPAddress(bytes.Skip(x).Take(4).ToArray()), BitConverter.ToUInt16(bytes, x + 4)));
                        }
                        break;
                        #endregion
                }
            }
            catch (Exception e)
            {
                // Any failure while decoding a value is turned into -1 here. This includes a Guid
                // built from fewer than 16 bytes, invalid XML, or reading past the extracted
                // bytes. Parse then throws CHECKPOINTMESSAGE_INVALID_BYTE_SEQUENCE.
                Logger.WriteLogEntry("CheckPointMessage - Parse", "Coulnd't convert Typ one to constant: " + e.Message);
                return -1;
            }
            return len + 3;          //gebe die TLV-Gesamtlänge zurück
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Ermittelt die Länge der serialisierten CheckPointMessage.
        /// </summary>
        /// <returns>Benötigte Bytes</returns>
        public int GetSerializationLength()
        {
            //4 Byte für FromService!
            int Length = 4;

            //4 Byte für den Typ
           Length += 4; //TLV!


            // Every size here has to match what WriteToByteArray writes under the same condition.
            // If this returns less, GetBytes' buffer overflows and the write fails with 0. 19 is
            // tag 1 + length 2 + Guid 16.
            if (ID != Guid.Empty)
                Length += 19;

            if (TransactionUid != Guid.Empty)
                Length += 19;
            if (Acknowledgment != Guid.Empty)
                Length += 19;

            if (ProviderToken != Guid.Empty)
                Length += 19;

            if(ApplicationToken != Guid.Empty)
                Length += 19;

            // AccessSeed.Length equals the byte count because each char is written as one byte.
            if (Helper.EmptyIfNull(AccessSeed) != String.Empty)
                Length += 3 + AccessSeed.Length;

            if (MeID != Guid.Empty) 
                Length += 19;

            if(Me != null)
                Length += 3 + Me.GetSerializationLength(true); //Hier muss die Länge explizit angegeben werden.

            if (Peers != null && Peers.Count > 0)
                Length += 3 + Peers.Select(j=> j.GetSerializationLength(true)).Sum(); //Hier muss die Länge explizit angegeben werden.

            // 9 is tag 1 + length 2 + endpoint 6. ConnectionType and DoesNotRequireACK take 4 (one
            // value byte), and the int fields take 7.
            if (RedirectCheckPoint != null)
                Length += 9;

            if (Query != null) 
                Length += 3 + Query.ToString().Length;

            if (Connect != Guid.Empty)
                Length += 19;

            if (ConnectCheckPoint != Guid.Empty)
                Length += 19;

            if (ConnectionType != null)
                Length += 4;

            if (HandshakeEP != null)
                Length += 9;

            if (HandshakeCard != Guid.Empty)
                Length += 19;

            if (HandshakeIdentifikator != 0)
                Length += 7;

            // Same sentinel as in WriteToByteArray: only Int32.MinValue is left out, so 0 is
            // counted.
            if (Outcome != Int32.MinValue)
                Length += 7;

            if (DoesNotRequireACK)
                Length += 4;

            if (Data != null)
                Length += 3 + Data.Length;

            if (InstantMessagePeerUID != Guid.Empty)
                Length += 19;

            if (InstantMessageCPUID != Guid.Empty)
                Length += 19;

            if (InstantMesageType != 0)
                Length += 7;

            // Matches the 10 bytes per entry written for IndexServers. StunServers use 6 and
            // PeerUIDS 16 per entry.
            if (IndexServers != null && IndexServers.Count() > 0)
                Length += 3 + IndexServers.Count() * 10;

            if (StunServers != null && StunServers.Count() > 0)
                Length += 3 + StunServers.Count() * 6;

            if (PeerUIDS != null && PeerUIDS.Count() > 0)
                Length += 3 + PeerUIDS.Count() * 16;

            return Length;
        }


        /// <summary>
        /// Returns the absolute index after the 19 written bytes, not a count, so callers assign it
        /// straight back to index.
        /// </summary>
        private int ConvertTLV(Guid inpt, CheckPointMessageAttribute Tag, ref byte[] buffer, int start)
        {
            int index = start;
                buffer[index] = (byte)Tag;
                index += 1;
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)(16)), 0, buffer, index, 2);
                index += 2;
                
                Buffer.BlockCopy(inpt.ToByteArray(), 0, buffer, index, 16);
                index += 16;

            return index;
        }


        /// <summary>
        /// Schreibt die CheckPointMessage in den übergebenen Buffer an den übergebenen startIndex
        /// </summary>
        /// <param name="buffer">Schreib Buffer</param>
        /// <param name="startIndex">Stelle im Buffer, an welcher die Nachricht startet</param>
        /// <returns>Anzahl der benutzten byte im Buffer</returns>
        public int WriteToByteArray(ref byte[] buffer, int startIndex)
        {
            // Every exception in here is caught, including the null-buffer exception thrown just
            // below. A null buffer, a buffer too short, or any other failure logs and returns 0
            // instead of throwing.
            try
            {
                /* Eine Message hat ungefähr diesen Aufbau:
                 * 0.-3. Byte Service
                 * 4.-7. Byte Typ => Flat TLV
                 * danach Parameter, jeder der CheckPointMessageAttribute Werte:
                 *      [Tag (1 byte)][Length (2 byte)][Value (n byte)]
                 * ... nächste TLV
                 */

                //zunächst stellt man die Indextabelle bereit
                int index = startIndex;

                //4 byte für den Service!

                if (buffer == null)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.CHECKPOINTMESSAGE_BUFFER_NULL);

                Buffer.BlockCopy(BitConverter.GetBytes(Service), 0, buffer, index, 4);
                index += 4;  //eine Greße von einem int32

                #region TLV Flat
                // 15 is MessageType's position in CheckPointMessageAttribute. This TLV is always
                // written, right after Service, with a one-byte value, so every
                // CheckPointMessageType has to fit in a byte.
                buffer[index] = (byte)15; //15 = Flat TLV
                index++;

                Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, index, 2);
                index += 2;

                buffer[index] = (byte)Type;
                index++;
                #endregion

                if (ID != Guid.Empty)
                    {
                       index= ConvertTLV(ID, CheckPointMessageAttribute.ID, ref buffer, index);
                    }

                if (TransactionUid != Guid.Empty)
                { 
                    index = ConvertTLV(TransactionUid, CheckPointMessageAttribute.TransactionUid, ref buffer, index);
                }

                if (Acknowledgment != Guid.Empty)
                {
                    index = ConvertTLV(Acknowledgment, CheckPointMessageAttribute.Acknowledgment, ref buffer, index);
                }

                if (ProviderToken != Guid.Empty)
                {
                    index = ConvertTLV(ProviderToken, CheckPointMessageAttribute.ProviderToken, ref buffer, index);
                }

                if(ApplicationToken != Guid.Empty)
                {
                    index = ConvertTLV(ApplicationToken, CheckPointMessageAttribute.ApplicationToken, ref buffer, index);
                }

                if (Helper.EmptyIfNull(AccessSeed) != String.Empty)
                {
                    byte[] bytes = AccessSeed.ToCharArray().Select(j => (byte)j).ToArray(); //Wandle den String in ein Byte-Array 

                    // Length fields are ushort, so one value can carry at most 65535 bytes. A
                    // longer one wraps in the unchecked cast and the receiver reads a wrong
                    // length. The same limit applies to Query, Data, Peers and the lists below.
                    buffer[index] = (byte)3;
                    index++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)bytes.Length), 0, buffer, index, 2);
                    index += 2;

                    Buffer.BlockCopy(bytes, 0, buffer, index, bytes.Length);
                    index += bytes.Length;
                }

                if (MeID != Guid.Empty)
                {
                    index = ConvertTLV(MeID, CheckPointMessageAttribute.MeID, ref buffer, index);
                }

                if (Me != null)
                {
                    buffer[index] = (byte)5;
                    index ++;

                    // The two length bytes are reserved first and patched after Me.WriteBytes
                    // reports how much it wrote. GetSerializationLength relies on
                    // Me.GetSerializationLength(true) giving the same count.
                    int length_marker = index; //Erstelle einen Zeiger hinter dem tag
                    index += 2; //gehe zwei Stellen nach hinten

                    int len = Me.WriteBytes(ref buffer, index, true); //Schreibe den tag
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)len), 0, buffer, length_marker, 2); //Speicher die Länge auf der Markierung

                    index += len;
                }

                if (Peers != null && Peers.Count > 0)
                {
                    buffer[index] = (byte)6;
                    index++;

                    int next_marker = index;
                    index += 2;

                    foreach (Peer p in Peers)
                    {
                        int len = p.WriteBytes(ref buffer, index, true);
                        index += len;
                    }

                    // Length covers only the peer data after the marker. For example, with the
                    // marker at 100 and two 30-byte peers, index ends at 162 and 60 is stored.
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)(index - next_marker - 2)), 0, buffer, next_marker, 2);
                }

                if (RedirectCheckPoint != null)
                {
                    buffer[index] = (byte)7;
                    index++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)6), 0, buffer, index, 2);
                    index += 2;

                    // Parse reads 4 address bytes and then the port with BitConverter.ToUInt16.
                    // ToEPButeArray has to produce that same 6-byte layout for a round trip.
                    Buffer.BlockCopy(Helper.ToEPButeArray(RedirectCheckPoint), 0, buffer, index, 6);
                    index += 6;
                }

                if (Query != null)
                {
                    byte[] bytes = Query.ToString().ToCharArray().Select(j => (byte)j).ToArray();

                    buffer[index] = (byte)8;
                    index ++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)bytes.Length), 0, buffer, index, 2);
                    index += 2;

                    Buffer.BlockCopy(bytes, 0, buffer, index, bytes.Length);
                    index += bytes.Length;
                }

                if (Connect != Guid.Empty)
                {
                    index = ConvertTLV(Connect, CheckPointMessageAttribute.Connect, ref buffer, index);
                }

                if (ConnectCheckPoint != Guid.Empty)
                {
                    index = ConvertTLV(ConnectCheckPoint, CheckPointMessageAttribute.ConnectCheckPoint, ref buffer, index);
                }

                if (ConnectionType != null)
                {
                    buffer[index] = (byte)11;
                    index++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, index, 2);
                    index += 2;
                    buffer[index] = (byte)ConnectionType.Value;
                    index++;
                }

                if (HandshakeEP != null)
                {
                    buffer[index] = (byte)13;
                    index ++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)6), 0, buffer, index, 2);
                    index += 2;
                    
                    Buffer.BlockCopy(Helper.ToEPButeArray(HandshakeEP), 0, buffer, index, 6);
                    index += 6;
                }

                // A value of 0 is not sent and the receiver defaults to 0 anyway.
                // InstantMesageType behaves the same way.
                if (HandshakeIdentifikator != 0)
                {
                    buffer[index] = (byte)25;
                    index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, index, 2);
                    index += 2;

                    Buffer.BlockCopy(BitConverter.GetBytes(HandshakeIdentifikator), 0, buffer, index, 4);
                    index += 4;
                }

                if (HandshakeCard != Guid.Empty)
                {
                    index = ConvertTLV(HandshakeCard, CheckPointMessageAttribute.HandshakeCard, ref buffer, index);
                }

                // Outcome is sent for every value except the Int32.MinValue sentinel set by the
                // constructor.
                if (Outcome != Int32.MinValue)
                {
                    buffer[index] = (byte)12;
                    index++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, index, 2);
                    index += 2;

                    Buffer.BlockCopy(BitConverter.GetBytes(Outcome), 0, buffer, index, 4);
                    index += 4;
                }

                if (DoesNotRequireACK)
                {
                    buffer[index] = (byte)18;
                    index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, index, 2);
                    index+=2;

                    buffer[index] = Convert.ToByte(DoesNotRequireACK);
                    index++;
                }

                if (Data != null)
                {
                    buffer[index] = (byte)19;
                    index ++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)(Data.Length)), 0, buffer, index, 2);
                    index += 2;

                    Buffer.BlockCopy(Data, 0, buffer, index, Data.Length);
                    index += Data.Length;
                }

                if (InstantMessagePeerUID != Guid.Empty)
                {
                    index= ConvertTLV(InstantMessagePeerUID, CheckPointMessageAttribute.InstantMessagePeerUID, ref buffer, index);
                }

                if (InstantMessageCPUID != Guid.Empty)
                {
                    index = ConvertTLV(InstantMessageCPUID, CheckPointMessageAttribute.InstantMessageCPUID, ref buffer, index);
                }

                if (IndexServers != null && IndexServers.Count() > 0)
                {
                    buffer[index] = (byte)23;
                    index++;

                    // 10 bytes per entry: 6 for the endpoint and 4 for the int. Two servers store
                    // 20, a 23-byte TLV.
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)(IndexServers.Count() * 10)), 0, buffer, index, 2);
                    index += 2;

                    foreach (IPEndPoint e in IndexServers.Keys)
                    {
                        Buffer.BlockCopy(Helper.ToEPButeArray(e), 0, buffer, index, 6);
                        index += 6;

                        Buffer.BlockCopy(BitConverter.GetBytes(IndexServers[e]), 0, buffer, index, 4);
                        index += 4;
                    }
                }


                if (StunServers != null && StunServers.Count() > 0)
                {
                    buffer[index] = (byte)26;
                    index++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)(StunServers.Count() * 6)), 0, buffer, index, 2);
                    index += 2;

                    foreach (IPEndPoint e in StunServers)
                    {
                        Buffer.BlockCopy(Helper.ToEPButeArray(e), 0, buffer, index, 6);
                        index += 6;
                    }
                }
                


                if (PeerUIDS != null && PeerUIDS.Count() > 0)
                {
                    buffer[index] = (byte)24;
                    index++;

                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)(PeerUIDS.Count() * 16)), 0, buffer, index, 2);
                    index += 2;

                    foreach (Guid g in PeerUIDS)
                    {
                        Buffer.BlockCopy(g.ToByteArray(), 0, buffer, index, 16);
                        index += 16;
                    }
                }


                if (InstantMesageType != 0)
                {
                    buffer[index] = (byte)22;
                    index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, index, 2);
                    index += 2;

                    Buffer.BlockCopy(BitConverter.GetBytes(InstantMesageType), 0, buffer, index, 4);
                    index += 4;
                }


                // The number of bytes written from startIndex, which equals
                // GetSerializationLength() when both stay in step.
                return index - startIndex;
            }
            catch (Exception e)
            {
                Logger.WriteLogEntry("CheckPointMessage - Write", "Coulnd't convert Typ to Bytes: " + e.Message);
                return 0;
            }

        }

        public byte[] GetBytes()
        {
            // The result of WriteToByteArray is not checked. If the write fails, it logs, and this
            // returns the buffer only partly filled.
            byte[] buffer = new byte[GetSerializationLength()];
            this.WriteToByteArray(ref buffer, 0);
            return buffer;
        }
        #endregion

        #region Static
        /// <summary>
        /// Erstellt eine CheckPointMessage aus einem Byte-Stream
        /// </summary>
        /// <param name="Message">Nachrichtenkörper</param>
        /// <returns>Zeiger auf eine neunaufgebaute Nachricht</returns>
        public static CheckPointMessage ParseFromMessageBytes(byte[] Message)
        {
            CheckPointMessage res = new CheckPointMessage();
            // A fresh instance already holds random ID and TransactionUid values from the
            // constructor. A message without those TLVs therefore parses to random Guids, not
            // Guid.Empty, and an absent Outcome parses to Int32.MinValue.
            res.Parse(Message);
            return res;
        }
        #endregion

        public CheckPointMessage()
        {
            // Int32.MinValue marks Outcome as unset, and it is never serialized. This lets an
            // Outcome of 0 (access granted in AuthenticateResponse) still be sent. ID and
            // TransactionUid start non-empty, so a new message always carries both TLVs.
            this.Outcome = Int32.MinValue;
            this.ID = Guid.NewGuid();
            this.TransactionUid = Guid.NewGuid();
        }
    }
}
