/*
 * Describes one peer and converts it to and from a compact byte form. The peer's data covers
 * identifiers, local, public and checkpoint endpoints, NAT type, reachability flags, state, host
 * name, OS, application id, API version and named custom properties. GetSerializationLength sizes
 * the buffer, GetBytes allocates it and WriteBytes fills it, while Parse resets every serialized
 * field and reads the bytes back. The form is a 2-byte total length followed by entries of a type
 * byte, a 2-byte data length and the data; a field at its default value gets no entry. Socket,
 * Tag, TunnelSecretData, LastActivityTime and NATTravMethodsUsed exist only in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dorroTix
{
    /// <summary>
    /// Reprezintã un dispozitiv într'o reþea peer-to-peer.
    /// </summary>
    /// <remarks>Serializaaaaaaaaata</remarks>
    public class Peer
    {
        /// <summary>
        /// State 0 is also the value that WriteBytes omits and parseReset restores, so a
        /// disconnected peer carries no state entry.
        /// </summary>
        public const uint DisconnectedState = 0;
        public const uint AuthentificatedState = 1;

        /// <summary>
        /// Stays null until the indexer sets a name or Parse meets a custom-property entry. Values
        /// may be any object but are written through Convert.ToString, so after a round trip every
        /// value is a string.
        /// </summary>
        private Dictionary<string, object> LocalProperties = null;

        private byte[] tunnelSecretData;
        /// <summary>
        /// reserved
        /// </summary>
        public byte[] TunnelSecretData
        {
            get { return tunnelSecretData; }
            set { tunnelSecretData = value; }
        }


        private Guid uid;
        public Guid UID
        {
            get { return this.uid; }
            set { this.uid = value; }
        }

        private uint state;
        public uint State
        {
            get { return this.state; }
            set { this.state = value; }
        }
        
        private Guid checkpointuid;
        public Guid CheckPointUID
        {
            get { return checkpointuid; }
            set { checkpointuid = value; }
        }

        private Stun.NAT_Type nat;
        public Stun.NAT_Type NatType
        {
            get { return nat; }
            set { nat = value; }
        }

        private Boolean hasNUPnP;
        public Boolean HasNUPnP
        {
            get { return hasNUPnP; }
            set { hasNUPnP = value; }
        }

        private Boolean canTCPAccept;
        public Boolean CanTCPAccept
        {
            get { return canTCPAccept; }
            set { canTCPAccept = value; }
        }


        private IPEndPoint localEndPoint;
        public IPEndPoint LocalEP
        {
            get { return localEndPoint; }
            set { localEndPoint = value; }
        }

        private IPEndPoint publicEndPoint;
        public IPEndPoint PublicEP
        {
            get { return publicEndPoint; }
            set { publicEndPoint = value; }
        }

        private DateTime lastActivityTime;
        public DateTime LastActivityTime
        {
            get { return lastActivityTime; }
            set { lastActivityTime = value; }
        }

        private Socket socket;
        public Socket Socket
        {
            get { return socket; }
            set { socket = value; }
        }



        private IPEndPoint checkpointEP;
        public IPEndPoint CheckPointEP
        {
            get { return checkpointEP; }
            set { checkpointEP = value; }
        }


        private string hostname;
        public string HostName
        {
            get { return hostname; }
            set { hostname = value; }
        }


        private string os;
        public string OS
        {
            get { return os; }
            set { os = value; }
        }


        private Guid appUID;
        public Guid ApplicationUID
        {
            get { return appUID; }
            set { appUID = value; }
        }


        private int apiVersion;
        public int APIVersion
        {
            get { return apiVersion; }
            set { apiVersion = value; }
        }
        
        /// <summary>
        /// GetBytes sizes its array from this result, so each condition here mirrors one in
        /// WriteBytes: a present field costs 3 header bytes (type plus 2-byte length) plus its
        /// data. Example: a peer with a UID, a public endpoint, a known NAT type, host name "pc1"
        /// and a non-zero API version needs 2 + 19 + 9 + 4 + 6 + 4 = 44 bytes.
        /// </summary>
        public int GetSerializationLength(bool serializeCustomProperties = true)
        {
            int length = 2; // length in bytes
            if (this.UID != Guid.Empty)
            {
                length += 19; // 3 header + 16 data
            }
            if (this.LocalEP != null)
                if (!this.LocalEP.Address.Equals(IPAddress.Any) || this.LocalEP.Port != 0)
                {
                    length += 9; // 3 header + 6 data
                }
            if (this.PublicEP != null)
                if (!this.PublicEP.Address.Equals(IPAddress.Any) || this.PublicEP.Port != 0)
                {
                    length += 9; // 3 header + 6 data
                }
            if (this.NatType != Stun.NAT_Type.Unknown)
            {
                length += 4; // 3 header + 1 data
            }
            if (this.HasNUPnP)
            {
                length += 4; // 3 header + 1 data
            }
            if (this.CanTCPAccept)
            {
                length += 4; // 3 header + 1 data
            }
            if (this.CheckPointEP != null) 
                if (!this.CheckPointEP.Address.Equals(IPAddress.Any) || this.CheckPointEP.Port != 0)
                {
                    length += 9; // 3 header + 6 data
                }
            if (this.CheckPointUID != Guid.Empty)
            {
                length += 19; // 3 header + 16 data
            }
            if (this.State != 0)
            {
                length += 7; // 3 header + 4 data
            }

            // Strings are written one byte per char, so their length in chars is their length in
            // bytes.
            if (Helper.EmptyIfNull(this.HostName) != String.Empty)
            {
                length += 3 + this.HostName.Length; // 3 header + string
            }
            if (Helper.EmptyIfNull(this.OS) != String.Empty)
            {
                length += 3 + this.OS.Length; // 3 header + string
            }
            if (this.ApplicationUID != Guid.Empty)
            {
                length += 19; // 3 header + 16 data
            }
            
            if (this.APIVersion != 0)
            {
                length += 4; // 3 header + 1 data
            }
            if (serializeCustomProperties)
            {
                if (LocalProperties != null)
                {
                    if (LocalProperties.Count > 0)
                    {
                        // The custom block adds its own 3-byte header. Each property then adds 3
                        // bytes (one key-length byte, two value-length bytes) plus the key and
                        // value lengths, with a null value counted as empty.
                        length += 3; // type + count
                        foreach (string name in LocalProperties.Keys)
                        {
                            length += 3;
                            length += name.Length;
                            length += Helper.EmptyIfNull(Convert.ToString(LocalProperties[name])).Length;
                        }
                    }
                }
            }
            return length;
        }
        /// <summary>
        /// Obþine un vector de octeþi care reprezintã serializarea curentã a obiectului. (CheckPointEP dacã este null sau Address = IPAddress.Any)
        /// </summary>
        public byte[] GetBytes(bool serializeCustomProperties = true)
        {
            // Writing at index 0 puts the array's own length in its first two bytes.
            byte[] retBytes = new byte[GetSerializationLength(serializeCustomProperties)];
            WriteBytes(ref retBytes, 0, serializeCustomProperties);

            return retBytes;
        }

        /// <summary>
        /// . returns How Many Bytes Where Written
        /// </summary>
        public int WriteBytes(ref byte[] buffer, int startIndex = 0, bool serializeCustomProperties = true)
        {
            // The buffer must have room for GetSerializationLength bytes from startIndex. Only
            // null is checked, and writing past the end throws. The ref is never reassigned, so
            // the caller's array is filled in place.
            if (buffer == null)
            {
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.PEER_BUFFER_CON_NOT_BE_NULL);
            }

            int workingStartIndex = startIndex;


            // The total length is known only at the end, so its two bytes are skipped here and
            // filled last.
            workingStartIndex += 2; // serialized size
            byte[] addressBytes;
            int trackingIndex;

            ushort customPropertySize;

            if (this.UID != null)
            {
                // A UID of Guid.Empty gets no entry, and Parse then leaves UID at Guid.Empty.
                if (!this.UID.Equals(Guid.Empty))
                {
                    // 3+16
                    buffer[workingStartIndex] = (byte)ParserEntry.Type.ClientGUID;
                    workingStartIndex++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)16), 0, buffer, workingStartIndex, 2);
                    workingStartIndex += 2;
                    Buffer.BlockCopy(this.UID.ToByteArray(), 0, buffer, workingStartIndex, 16);
                    workingStartIndex += 16;
                }
            }
            if (this.LocalEP != null)
            {
                if (!this.LocalEP.Address.Equals(IPAddress.Any) || this.LocalEP.Port != 0)
                {
                    // 3+6
                    buffer[workingStartIndex] = (byte)ParserEntry.Type.LocalEndPoint;
                    workingStartIndex++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)6), 0, buffer, workingStartIndex, 2);
                    workingStartIndex += 2;
                    Buffer.BlockCopy(Helper.ToEPButeArray(this.LocalEP), 0, buffer, workingStartIndex, 6);
                    workingStartIndex += 6;
                }
            }
            if (this.PublicEP != null)
            {
                if (!this.PublicEP.Address.Equals(IPAddress.Any) || this.PublicEP.Port != 0)
                {
                    // 3+6
                    buffer[workingStartIndex] = (byte)ParserEntry.Type.PublicEndPoint;
                    workingStartIndex++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)6), 0, buffer, workingStartIndex, 2);
                    workingStartIndex += 2;
                    Buffer.BlockCopy(Helper.ToEPButeArray(this.PublicEP), 0, buffer, workingStartIndex, 6);
                    workingStartIndex += 6;
                }
            }
            if (this.NatType != Stun.NAT_Type.Unknown)
            {
                // 3+1
                buffer[workingStartIndex] = (byte)ParserEntry.Type.NATType_1;
                workingStartIndex++;
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;
                // The NAT type is written as one byte and Parse casts it straight back, so both
                // sides rely on the same Stun.NAT_Type numbering.
                buffer[workingStartIndex] = (byte)this.NatType;
                workingStartIndex++;
            }
            if (this.HasNUPnP == true)
            {
                // 3+1
                buffer[workingStartIndex] = (byte)ParserEntry.Type.HasNUPnP;
                workingStartIndex++;
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;
                // Flag entries are written only when the flag is true, so their data byte is
                // always 1; a false flag is shown by the missing entry.
                buffer[workingStartIndex] = Convert.ToByte(this.HasNUPnP);
                workingStartIndex++;
            }
            if (this.CanTCPAccept == true)
            {
                // 3+1
                buffer[workingStartIndex] = (byte)ParserEntry.Type.CanTCPAccept;
                workingStartIndex++;
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;
                buffer[workingStartIndex] = Convert.ToByte(this.CanTCPAccept);
                workingStartIndex++;
            }
            if (this.CheckPointEP != null)
            {
                if (!this.CheckPointEP.Address.Equals(IPAddress.Any) || this.CheckPointEP.Port != 0)
                {
                    // 3+6
                    buffer[workingStartIndex] = (byte)ParserEntry.Type.NATCheckPoint;
                    workingStartIndex++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)6), 0, buffer, workingStartIndex, 2);
                    workingStartIndex += 2;
                    Buffer.BlockCopy(Helper.ToEPButeArray(this.CheckPointEP), 0, buffer, workingStartIndex, 6);
                    workingStartIndex += 6;
                }
            }
            if (this.CheckPointUID != null)
            {
                if (!this.CheckPointUID.Equals(Guid.Empty))
                {
                    // 3+16
                    buffer[workingStartIndex] = (byte)ParserEntry.Type.NATCheckPointUID;
                    workingStartIndex++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)16), 0, buffer, workingStartIndex, 2);
                    workingStartIndex += 2;
                    Buffer.BlockCopy(CheckPointUID.ToByteArray(), 0, buffer, workingStartIndex, 16);
                    workingStartIndex += 16;
                }
            }
            if (this.State != 0)
            {
                // 3+4
                buffer[workingStartIndex] = (byte)ParserEntry.Type.ConnectionState;
                workingStartIndex++;
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;
                // The uint state is written as 4 bytes in BitConverter byte order.
                Buffer.BlockCopy(BitConverter.GetBytes(this.State), 0, buffer, workingStartIndex, 4);
                workingStartIndex += 4;
            }
            if (Helper.EmptyIfNull(this.HostName) != String.Empty)
            {
                // 3+LEN
                buffer[workingStartIndex] = (byte)ParserEntry.Type.HostName;
                workingStartIndex++;

                // Each char is cut to its low byte and only the first 255 chars are kept, so
                // characters above 255 do not survive a round trip. The length field written here
                // counts the bytes actually copied.
                addressBytes = this.HostName.ToCharArray().Take(byte.MaxValue).Select((s) => (byte)s).ToArray();
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)addressBytes.Length), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;

                Buffer.BlockCopy(addressBytes, 0, buffer, workingStartIndex, addressBytes.Length);
                workingStartIndex += addressBytes.Length;
            }
            if (Helper.EmptyIfNull(this.OS) != String.Empty)
            {
                // 3+LEN
                buffer[workingStartIndex] = (byte)ParserEntry.Type.OS;
                workingStartIndex++;

                // The OS string follows the same rules as HostName.
                addressBytes = this.OS.ToCharArray().Take(byte.MaxValue).Select((s) => (byte)s).ToArray();
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)addressBytes.Length), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;

                Buffer.BlockCopy(addressBytes, 0, buffer, workingStartIndex, addressBytes.Length);
                workingStartIndex += addressBytes.Length;
            }
            if (this.ApplicationUID != null)
            {
                if (!this.ApplicationUID.Equals(Guid.Empty))
                {
                    // 3+16
                    buffer[workingStartIndex] = (byte)ParserEntry.Type.ApplicationUID;
                    workingStartIndex++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)16), 0, buffer, workingStartIndex, 2);
                    workingStartIndex += 2;
                    Buffer.BlockCopy(this.ApplicationUID.ToByteArray(), 0, buffer, workingStartIndex, 16);
                    workingStartIndex += 16;
                }
            }
            
            if (this.APIVersion != 0)
            {
                // 3+1
                buffer[workingStartIndex] = (byte)ParserEntry.Type.APIVersion;
                workingStartIndex++;
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, workingStartIndex, 2);
                workingStartIndex += 2;
                // Only the low 8 bits of APIVersion are written.
                buffer[workingStartIndex] = (byte)this.APIVersion;
                workingStartIndex++;
            }
            if (serializeCustomProperties)
            {

                if (LocalProperties != null)
                {
                    if (LocalProperties.Count > 0)
                    {
                        // Custom properties form one nested entry: a type byte, a 2-byte size
                        // reserved at trackingIndex, then for each property a key-length byte, a
                        // 2-byte value length, the key bytes and the value bytes. Example: one
                        // property "a" = "xy" gives a size of 1 + 2 + 1 + 2 = 6.
                        buffer[workingStartIndex] = (byte)ParserEntry.Type.LocalCustomProperties;
                        workingStartIndex += 1;
                        trackingIndex = workingStartIndex;
                        workingStartIndex += 2;

                        byte[] keyName;
                        byte[] value;
                        foreach (string name in LocalProperties.Keys)
                        {
                            // Keys and values are cut to one byte per char, like the host name.
                            // The key length fits one byte because the indexer rejects names over
                            // 255 chars.
                            keyName = name.ToCharArray().Select((s) => (byte)s).ToArray();
                            value = Convert.ToString(LocalProperties[name]).ToCharArray().Select((s) => (byte)s).ToArray();
                            buffer[workingStartIndex] = (byte)keyName.Length;
                            workingStartIndex++;
                            Buffer.BlockCopy(BitConverter.GetBytes((short)value.Length), 0, buffer, workingStartIndex, 2);
                            workingStartIndex += 2;

                            Buffer.BlockCopy(keyName, 0, buffer, workingStartIndex, keyName.Length);
                            workingStartIndex += keyName.Length;
                            Buffer.BlockCopy(value, 0, buffer, workingStartIndex, value.Length);
                            workingStartIndex += value.Length;

                        }

                        // The reserved size is filled after the loop with the bytes written after
                        // it, not counting its own two bytes. Parse uses this size to bound its
                        // property loop.
                        customPropertySize = (ushort)(workingStartIndex - trackingIndex - 2);
                        Buffer.BlockCopy(BitConverter.GetBytes(customPropertySize), 0, buffer, trackingIndex, 2);
                    }
                }
            }
            // The prefix counts every byte written, itself included, and equals the return value;
            // in the 44-byte example above it holds 44.
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)(workingStartIndex - startIndex)), 0, buffer, startIndex, 2);
            return workingStartIndex - startIndex;
        }

        private void parseReset()
        {
            this.UID = Guid.Empty;
            this.LocalEP = new IPEndPoint(0, 0);
            this.PublicEP = new IPEndPoint(0, 0);
            this.NatType = Stun.NAT_Type.Unknown;
            this.HasNUPnP = false;
            this.CanTCPAccept = false;
            this.CheckPointEP = new IPEndPoint(0, 0);
            this.CheckPointUID = Guid.Empty;
            this.State = 0;
            this.HostName = null;
            this.OS = null;
            this.ApplicationUID = Guid.Empty;
            this.LocalProperties = null;
            this.APIVersion = 0;
        }
        /// <param name="Data">Vectorul de octeþi care reprezintã serializarea</param>
        /// <returns>Numãrul de octeþi parsaþi (numãrul de octeþi consumaþi)</returns>
        /// <summary>
        /// reinitializatã Ÿi suprascrisã de rezultatul parsãrii octeþilor primiþi, complet sau parþial corect
        /// </summary>
        public int Parse(byte[] Data, int startIndex = 0)
        {
            // Resetting first lets one Peer be parsed into more than once. If parsing fails
            // partway, fields read before the bad entry keep their parsed values and the rest stay
            // at their defaults.
            this.parseReset();

            // This read is outside the try, so Data shorter than 2 bytes throws unwrapped. The
            // prefix bounds the loop: entries are read until the index reaches startIndex plus
            // this length.
            int serializedLength = BitConverter.ToUInt16(Data, startIndex);
            int workingStartIndex = startIndex + 2;
            byte type = 0;
            int length = 0;
            try
            {
                do
                {
                    type = Data[workingStartIndex];
                    workingStartIndex++;
                    // The declared length is what moves the index at the bottom of the loop,
                    // whether or not the case used it. Fixed-size fields read their known size,
                    // while strings and the custom block use this length.
                    length = BitConverter.ToUInt16(Data, workingStartIndex);
                    workingStartIndex += 2;

                    // A type byte that matches no case is stepped over by its length rather than
                    // rejected.
                    switch (type)
                    {
                        case (byte)ParserEntry.Type.ClientGUID:
                            this.UID = new Guid(Data.Skip(workingStartIndex).Take(16).ToArray());
                            break;
                        case (byte)ParserEntry.Type.LocalEndPoint:
                            // The address is the next 4 bytes and the port is the 2 bytes after
                            // them, read as a UInt16 in BitConverter byte order.
                            this.LocalEP = new IPEndPoint(new IPAddress(Data.Skip(workingStartIndex).Take(4).ToArray()), BitConverter.ToUInt16(Data, workingStartIndex + 4));
                            break;
                        case (byte)ParserEntry.Type.PublicEndPoint:
                            this.PublicEP = new IPEndPoint(new IPAddress(Data.Skip(workingStartIndex).Take(4).ToArray()), BitConverter.ToUInt16(Data, workingStartIndex + 4));
                            break;
                        case (byte)ParserEntry.Type.NATType_1:
                            this.NatType = (Stun.NAT_Type)Data[workingStartIndex];
                            break;
                        case (byte)ParserEntry.Type.HasNUPnP:
                            this.HasNUPnP = Convert.ToBoolean(Data[workingStartIndex]);
                            break;
                        case (byte)ParserEntry.Type.CanTCPAccept:
                            this.CanTCPAccept = Convert.ToBoolean(Data[workingStartIndex]);
                            break;
                        case (byte)ParserEntry.Type.NATCheckPoint:
                            this.CheckPointEP = new IPEndPoint(new IPAddress(Data.Skip(workingStartIndex).Take(4).ToArray()), BitConverter.ToUInt16(Data, workingStartIndex + 4));
                            break;
                        case (byte)ParserEntry.Type.NATCheckPointUID:
                            this.CheckPointUID = new Guid(Data.Skip(workingStartIndex).Take(16).ToArray());
                            break;
                        case (byte)ParserEntry.Type.ConnectionState:
                            this.State = BitConverter.ToUInt32(Data, workingStartIndex);
                            break;
                        case (byte)ParserEntry.Type.HostName:
                            this.HostName = new string(Data.Skip(workingStartIndex).Take(length).Select((b) => (char)b).ToArray());
                            break;
                        case (byte)ParserEntry.Type.OS:
                            this.OS = new string(Data.Skip(workingStartIndex).Take(length).Select((b) => (char)b).ToArray());
                            break;
                        case (byte)ParserEntry.Type.ApplicationUID:
                            this.ApplicationUID = new Guid(Data.Skip(workingStartIndex).Take(16).ToArray());
                            break;
                        case (byte)ParserEntry.Type.APIVersion:
                            this.APIVersion = (int)Data[workingStartIndex];
                            break;
                        case (byte)ParserEntry.Type.LocalCustomProperties:
                            int propertyIndex = workingStartIndex;
                            int arrayLength = propertyIndex + length;
                            // parseReset has set LocalProperties to null, so a new dictionary is
                            // made here. The loop stops at the end of this entry, and each
                            // property's two lengths move propertyIndex past its key and value.
                            if (LocalProperties == null) LocalProperties = new Dictionary<string, object>();
                            else LocalProperties.Clear();
                            while (propertyIndex < arrayLength)
                            {
                                byte keyLength = Data[propertyIndex];
                                propertyIndex++;
                                ushort valueLength = BitConverter.ToUInt16(Data, propertyIndex);
                                propertyIndex += 2;
                                string key = new string(Data.Skip(propertyIndex).Take(keyLength).Select((b) => (char)b).ToArray());
                                propertyIndex += keyLength;
                                string value = new string(Data.Skip(propertyIndex).Take(valueLength).Select((b) => (char)b).ToArray());
                                propertyIndex += valueLength;

                                // A duplicate key makes Add throw, and the catch below turns that
                                // into a parser exception.
                                LocalProperties.Add(key, value);

                            }
                            break;
                    }
                    workingStartIndex += length;
                } while (workingStartIndex < startIndex + serializedLength);
            }
            catch (Exception ex)
            {
                // Any failure inside the loop, including reading past the end of Data, is rethrown
                // as a parser exception carrying this type's name and the original message.
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.MISC_PARSER_EXCEPTION,
                    this.GetType().ToString(), ex.Message);
            }

            // Returns the bytes consumed from startIndex. For well-formed data this equals the
            // prefix length, so the caller can step to the next record.
            return workingStartIndex - startIndex;
        }

        public static Peer ParsePeer(byte[] Data, int startIndex = 0)
        {
            Peer P = new Peer();
            P.Parse(Data, startIndex);
            return P;
        }
        /// <summary>
        /// Like the first overload but also returns the consumed byte count. Several peers stored
        /// back to back in one buffer can be read by advancing startIndex by size each time.
        /// </summary>
        public static Peer ParsePeer(byte[] Data, out int size, int startIndex = 0)
        {
            size = 0;
            Peer P = new Peer();
            size = P.Parse(Data, startIndex);
            return P;
        }

        /// <summary>
        /// The getter returns null both for a missing name and for a stored null value, so the two
        /// cases look the same.
        /// </summary>
        public object this[string PropertyName]
        {
            get
            {
                if (LocalProperties == null)
                {
                    return null;
                }
                if (LocalProperties.ContainsKey(PropertyName) == false)
                {
                    return null;
                }
                return LocalProperties[PropertyName];
            }
            set
            {
                // Names must be non-empty and at most 255 chars because WriteBytes stores a key's
                // length in one byte. Setting an existing name replaces its value instead of
                // adding a second entry.
                if (Helper.EmptyIfNull(PropertyName) == String.Empty)
                {
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.PEER_PROPERTY_NAME_EMPTY);
                }
                if (Helper.EmptyIfNull(PropertyName).Length > 255)
                {
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.PEER_PROPERTY_LENGTH_EXCIDED);
                }
                if (LocalProperties == null)
                {
                    LocalProperties = new Dictionary<string, object>();
                }
                if (LocalProperties.ContainsKey(PropertyName))
                {
                    LocalProperties[PropertyName] = value;
                    return;
                }
                LocalProperties.Add(PropertyName, value);
            }
        }
        /// <summary>
        /// Returns a new array of the current names, or an empty array rather than null when none
        /// exist.
        /// </summary>
        public String[] AllProperties
        {
            get
            {
                if (LocalProperties == null)
                {
                    return new String[0];
                }
                return LocalProperties.Keys.ToArray();
            }
        }
        

        /// <summary>
        /// Tag and the tried-methods list below are never written by WriteBytes.
        /// </summary>
        private object tag;
        /// <summary>
        /// Utilizat pentru asocierea de informatii într'un cadru general
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }


        private List<TunnelOpenMethod> triedConnections;
        public List<TunnelOpenMethod> NATTravMethodsUsed
        {
            get { return triedConnections; }
            set { triedConnections = value; }
        }

        
        public static class ParserEntry
        {
            /// <summary>
            /// WriteBytes puts these codes in each entry's type byte and Parse switches on them.
            /// Changing a value changes the byte format, so bytes written with the old code are no
            /// longer read into that field.
            /// </summary>
            public enum Type : byte
            {
                ClientGUID = 1,
                LocalEndPoint = 2,
                PublicEndPoint = 3,
                NATType_1 = 4,
                HasNUPnP = 5,
                CanTCPAccept = 6,
                NATCheckPoint = 7,
                NATCheckPointUID = 8,
                ConnectionState = 9,
                HostName = 10,
                OS = 11,
                ApplicationUID = 12,
                APIVersion = 13,
                LocalCustomProperties = 14
            }
        }

        /// <summary>
        /// NatType starts at Unknown, so it gets no entry until it is set. APIVersion starts at
        /// ConnectionManager.APIVersion and is written whenever that value is non-zero.
        /// </summary>
        public Peer()
        {
            this.NatType = Stun.NAT_Type.Unknown;
            this.APIVersion = ConnectionManager.APIVersion;
        }
    }
}
