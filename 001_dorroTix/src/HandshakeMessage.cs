/*
 * Holds the fields of a handshake exchange and converts them to and from a tag-length-value byte
 * layout. Each attribute is one tag byte from HandshakeMessageAttribute, then a two-byte length in
 * BitConverter's machine byte order, then the value. GetSerializationLength predicts the exact
 * size that WriteToByteArray produces, and GetBytes uses it to size its buffer, so the two must
 * change together. Type is always written; every other field is written only when set, meaning not
 * null, not Guid.Empty, not zero and not None. Parse walks the attributes one at a time through
 * ParseAttribute, and an attribute missing from the bytes leaves its field unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace dorroTix
{
    public class HandshakeMessage
    {
        /// <summary>
        /// Written as a single byte, so only values up to 255 survive a round trip.
        /// </summary>
        public enum HandshakeMessageType : int
        {
            Connect = 1,
            Report = 2,
            ReportFail = 3,
            Advance = 4,
            Complete = 5,
            Abort = 6,
            TCPExternalPort = 7
        }

        /// <summary>
        /// Tag byte that opens each attribute; ParseAttribute switches on it, and a tag not listed
        /// here matches no case, so its value is skipped by its declared length.
        /// </summary>
        public enum HandshakeMessageAttribute : int
        {
            Type = 1,
            Peer = 2,
            HandshakeCard = 3,
            TunnelOpenMethod = 5,
            TunnelOpenSide = 6,
            Address = 7,
            LocalAddress = 8,
            Ports = 9,
            Step = 10,
            Repeat = 11,
            ConnectRole = 12,
            RelayIdentificator = 13,
            Secret = 14
        }

        //Конструкторы и полы
        public HandshakeMessage() { }

        private HandshakeMessageType _Type; public HandshakeMessageType Type { get { return _Type; } set { _Type = value; } }
        private Peer _Peer; public Peer Peer { get { return _Peer; } set { _Peer = value; } }
        private Guid _HandshakeCard; public Guid HandshakeCard { get { return _HandshakeCard; } set { _HandshakeCard = value; } }
        private TunnelOpenMethod _TunnelOpenMethod; public TunnelOpenMethod TunnelOpenMethod { get { return _TunnelOpenMethod; } set { _TunnelOpenMethod = value; } }
        private TunnelOpenSide _TunnelOpenSide; public TunnelOpenSide TunnelOpenSide { get { return _TunnelOpenSide; } set { _TunnelOpenSide = value; } }
        private IPAddress _Address; public IPAddress Address { get { return _Address; } set { _Address = value; } }
        private IPAddress _LocalAddress; public IPAddress LocalAddress { get { return _LocalAddress; } set { _LocalAddress = value; } }
        /// <summary>
        /// Each port is written as two bytes, so the ushort cast drops the high bits of values
        /// above 65535.
        /// </summary>
        private List<int> _Ports; public List<int> Ports { get { return _Ports; } set { _Ports = value; } }
        /// <summary>
        /// Step and Repeat are each written as one byte, so only 1 to 255 survive a round trip; 0
        /// means the attribute is not sent.
        /// </summary>
        private int _Step; public int Step { get { return _Step; } set { _Step = value; } }
        private int _Repeat; public int Repeat { get { return _Repeat; } set { _Repeat = value; } }
        private ConnectRole _ConnectRole; public ConnectRole ConnectRole { get { return _ConnectRole; } set { _ConnectRole = value; } }
        /// <summary>
        /// Written as four bytes, so every int value survives a round trip except 0, which means
        /// absent.
        /// </summary>
        private int _RelayIdentificator; public int RelayIdentificator { get { return _RelayIdentificator; } set { _RelayIdentificator = value; } }
        private Guid _Secret; public Guid Secret { get { return _Secret; } set { _Secret = value; } }
        

        //Размер сообщения
        public int GetSerializationLength()
        {
            // Counts the Type attribute, which is always written: tag 1, two length bytes and one
            // value byte, giving 4.
            int SerializationLength = 4;            // + Message size

            // Adds the tag and length prefix (3) to the size Peer reports for the same true flag
            // that WriteToByteArray passes to Peer.WriteBytes.
            if (Peer != null) SerializationLength += 3 + Peer.GetSerializationLength(true);
            
            // 1 tag byte, 2 length bytes and 16 Guid bytes make 19; Secret below uses the same
            // count.
            if (HandshakeCard != Guid.Empty) SerializationLength += 19;
            
            if (TunnelOpenMethod != TunnelOpenMethod.None) SerializationLength += 4;
            
            if (TunnelOpenSide != TunnelOpenSide.None) SerializationLength += 4;            

            // 1 + 2 + 4 address bytes, because both addresses are written as exactly four bytes.
            if (Address != null) SerializationLength += 7;

            if (LocalAddress != null) SerializationLength += 7;
            
            // Example: ports 5000 and 5001 give 3 + 2 * 2 = 7 bytes. An empty list is skipped
            // here, just as it is in WriteToByteArray.
            if (Ports != null && Ports.Count > 0) SerializationLength += 3 + Ports.Count * 2;
            
            if (Step != 0) SerializationLength += 4;
                 
            if (Repeat != 0) SerializationLength += 4;

            if (ConnectRole != ConnectRole.None) SerializationLength += 4;
            
            // 1 + 2 + a four-byte int makes 7.
            if (RelayIdentificator != 0) SerializationLength += 7;

            if (Secret != Guid.Empty) SerializationLength += 19;

            return SerializationLength;
        }

        //Сериализаци/Десереализаци
        public int WriteToByteArray(ref byte[] buffer, int startIndex = 0)
        {
            // Returns the number of bytes written from startIndex, or 0 when anything fails,
            // including a buffer too short for GetSerializationLength bytes. The failure is logged
            // rather than rethrown, and the buffer may be left partly written.
            int Length;

            try
            {
                // A null buffer goes to the same catch as other failures, so the caller gets 0
                // instead of an exception.
                if (buffer == null) { throw (SP2PEXCREG.exc(SP2PEXCREG.Code.HANDSHAKEMESSAGE_BUFFER_NULL)); }

                int Index = startIndex;

                //Обязательный параметр - версия сообщения
                buffer[Index] = 1; Index++;
                // Tag 1 with length 1, followed by the Type byte, makes up the Type attribute;
                // ParseAttribute reads it back through its Type case.
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, Index, 2); Index += 2;

                //Обязательный параметр - тип сообщения
                buffer[Index] = (byte)Type; Index++;
                
                if (Peer != null)
                {
                    buffer[Index] = 2; Index++;                  
                    // The two length bytes are reserved first because the peer's size is known
                    // only after Peer.WriteBytes returns; the length is filled in afterwards.
                    int sizeindex = Index; Index += 2;
                    int size = Peer.WriteBytes(ref buffer, Index, true);
                    // The ushort cast means the peer's bytes must stay under 65536 for the length
                    // to read back correctly.
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)size), 0, buffer, sizeindex, 2);
                    Index += size;                    
                }

                if (HandshakeCard != Guid.Empty)
                {
                    buffer[Index] = 3; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)16), 0, buffer, Index, 2); Index += 2;
                    Buffer.BlockCopy(HandshakeCard.ToByteArray(), 0, buffer, Index, 16); Index += 16;
                }

                

                if (TunnelOpenMethod != TunnelOpenMethod.None)
                {
                    buffer[Index] = 5; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, Index, 2); Index += 2;
                    buffer[Index] = (byte)TunnelOpenMethod; Index++;
                }

                if (TunnelOpenSide != TunnelOpenSide.None)
                {
                    buffer[Index] = 6; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, Index, 2); Index += 2;
                    buffer[Index] = (byte)TunnelOpenSide; Index++;
                }

                if (Address != null)
                {
                    buffer[Index] = 7; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, Index, 2); Index += 2;
                    // GetAddressBytes is copied as exactly four bytes, so these attributes carry
                    // IPv4 addresses.
                    Buffer.BlockCopy(Address.GetAddressBytes(), 0, buffer, Index, 4); Index += 4;
                }

                if (LocalAddress != null)
                {
                    buffer[Index] = 8; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, Index, 2); Index += 2;
                    Buffer.BlockCopy(LocalAddress.GetAddressBytes(), 0, buffer, Index, 4); Index += 4;
                }
                
                if (Ports != null && Ports.Count > 0)
                {
                    buffer[Index] = 9; Index++;
                    // The length is the byte count, not the port count: three ports give 6.
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)(Ports.Count * 2)), 0, buffer, Index, 2); Index += 2;
                    for (int i = 0; i < Ports.Count; i++)
                    {
                        Buffer.BlockCopy(BitConverter.GetBytes((ushort)Ports[i]), 0, buffer, Index, 2); Index += 2;
                    }
                }
                
                if (Step != 0)
                {
                    buffer[Index] = 10; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, Index, 2); Index += 2;
                    // The byte cast keeps only the low eight bits; for example, Step 257 is
                    // written as 1.
                    buffer[Index] = (byte)Step; Index++;
                }
                
                if (Repeat != 0)
                {
                    buffer[Index] = 11; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, Index, 2); Index += 2;
                    buffer[Index] = (byte)Repeat; Index++;
                }

                if (ConnectRole != ConnectRole.None)
                {
                    buffer[Index] = 12; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)1), 0, buffer, Index, 2); Index += 2;
                    buffer[Index] = (byte)ConnectRole; Index++;
                }

                if (RelayIdentificator != 0)
                {
                    buffer[Index] = 13; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)4), 0, buffer, Index, 2); Index += 2;
                    // Written in BitConverter's machine byte order; ParseAttribute reads it back
                    // with ToInt32 in the same order.
                    Buffer.BlockCopy(BitConverter.GetBytes(RelayIdentificator), 0, buffer, Index, 4); Index += 4;
                }

                if (Secret != Guid.Empty)
                {
                    buffer[Index] = 14; Index++;
                    Buffer.BlockCopy(BitConverter.GetBytes((ushort)16), 0, buffer, Index, 2); Index += 2;
                    Buffer.BlockCopy(Secret.ToByteArray(), 0, buffer, Index, 16); Index += 16;
                }

                // Example: a Complete message with only Step 2 set gives 4 + 4 = 8 bytes.
                Length = Index - startIndex;
            }
            catch(Exception ex)
            {
                Logger.WriteLogEntry(this, "Failed to serialize message: " + ex.Message);
                Length = 0;
            }

            return Length;
        }

        public byte[] GetBytes()
        {
            // The array is sized from GetSerializationLength so the write fills it exactly. A
            // failed write is only logged, and the array is still returned.
            byte[] buffer = new byte[GetSerializationLength()];

            WriteToByteArray(ref buffer);

            return buffer;
        }

        /// <summary>
        /// Reads attributes from startIndex until ParseAttribute signals the end of the buffer or
        /// the consumed bytes reach size; a size of 0 means the rest of the buffer. Fields already
        /// set that do not appear in the bytes keep their values.
        /// </summary>
        public void Parse(byte[] buffer, int startIndex = 0, int size = 0) 
        { 
            int Index = startIndex;
            int LastParsed=0;
            if (size==0)
            {
                size=buffer.Length -startIndex;
            }
            do
            {
                // Each attribute is read against the whole buffer, so the size limit is checked
                // only between attributes, not inside one.
                LastParsed = ParseAttribute(ref buffer, Index);
                Index += LastParsed;
                // -1 means ParseAttribute caught an exception. It is turned into the
                // invalid-byte-sequence exception so a broken message is not returned as if it had
                // parsed.
                if (LastParsed == -1) 
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.HANDSHAKEMESSAGE_INVALID_BYTE_SEQUENCE);
            }
            while (LastParsed != 0 && Index < startIndex + size); //на случай когда нужно распарсить не один
                                                           //хендшейк месседж а 2(от udp к tcp)             
        }

        /// <summary>
        /// Returns the bytes consumed (3 plus the declared length), 0 when no room for an attribute
        /// is left, or -1 when reading the value throws. Example: bytes 10, 1, 0, 3 on a
        /// little-endian machine set Step to 3 and return 4.
        /// </summary>
        private int ParseAttribute(ref byte[] buffer, int index)
        {
            // With one byte or none left there is no room for a tag and length, and Parse takes
            // the 0 as the end.
            if (index >= buffer.Length - 1) return 0;

            int Length = 0;
            byte[] AttributeBytes = null;
            
            try
            {
                // Skip and Take return fewer bytes instead of throwing when the buffer is short,
                // but a length field of under two bytes makes ToUInt16 throw, which gives -1.
                Length = BitConverter.ToUInt16(buffer.Skip(index + 1).Take(2).ToArray(), 0);
                // A declared length that runs past the buffer end leaves AttributeBytes short; any
                // case below that indexes or converts past the end then throws, and the attribute
                // yields -1.
                AttributeBytes = buffer.Skip(index + 3).Take(Length).ToArray();
                switch ((HandshakeMessageAttribute)buffer[index])
                {
                    case HandshakeMessageAttribute.Type:
                        {
                            Type = (HandshakeMessageType)AttributeBytes[0];
                            break;
                        }
                    case HandshakeMessageAttribute.Peer:
                        {
                            Peer = Peer.ParsePeer(AttributeBytes, 0);
                            break;
                        }
                    case HandshakeMessageAttribute.HandshakeCard:
                        {
                            HandshakeCard = new Guid(AttributeBytes.Take(16).ToArray());
                            break;
                        }
                    case HandshakeMessageAttribute.TunnelOpenMethod:
                        {
                            TunnelOpenMethod = (TunnelOpenMethod)AttributeBytes[0];
                            break;
                        }
                    case HandshakeMessageAttribute.TunnelOpenSide:
                        {
                            TunnelOpenSide = (TunnelOpenSide)AttributeBytes[0];
                            break;
                        }
                    case HandshakeMessageAttribute.Address:
                        {
                            // IPAddress accepts 4 or 16 bytes; a value of any other length throws
                            // here.
                            Address = new IPAddress(AttributeBytes);
                            break;
                        }
                    
                    case HandshakeMessageAttribute.LocalAddress:
                        {
                            LocalAddress = new IPAddress(AttributeBytes);
                            break;
                        }
                    case HandshakeMessageAttribute.Ports:
                        {
                            Ports = new List<int>();
                            // Steps two bytes at a time over the declared length; an odd length
                            // leaves a one-byte final slice, and ToUInt16 throws on it.
                            for (int i = 0; i < Length; i += 2)
                            {
                                Ports.Add((int)BitConverter.ToUInt16(AttributeBytes.Skip(i).Take(2).ToArray(), 0));
                            }
                            break;
                        }
                    case HandshakeMessageAttribute.Step:
                        {
                            Step = AttributeBytes[0];
                            break;
                        }
                    case HandshakeMessageAttribute.Repeat:
                        {
                            Repeat = AttributeBytes[0];
                            if (Repeat > 4) Logger.WriteLogEntry(this, "Repeat count is");
                            break;
                        }
                    case HandshakeMessageAttribute.ConnectRole:
                        {
                            ConnectRole = (ConnectRole)AttributeBytes[0];
                            break;
                        }
                    case HandshakeMessageAttribute.RelayIdentificator:
                        {
                            // Needs at least four value bytes; any extra bytes are ignored.
                            RelayIdentificator = BitConverter.ToInt32(AttributeBytes, 0);
                            break;
                        }
                    case HandshakeMessageAttribute.Secret:
                        {
                            Secret = new Guid(AttributeBytes.Take(16).ToArray());
                            break;
                        }
                }
            }
            catch(Exception ex)
            {
                Logger.WriteLogEntry(this, "Invalid data: " + ex.Message);
                return -1;               
            }

            return Length + 3; //Skip AttribType (1 byte) + Length (2 bytes)
        }

        /// <summary>
        /// Parses the whole array from offset 0, where a size of 0 means read to the end; invalid
        /// bytes surface as the exception thrown by Parse.
        /// </summary>
        public static HandshakeMessage ParseHandshakeMessage(byte[] MessageBytes)
        {
            HandshakeMessage hm = new HandshakeMessage();

            hm.Parse(MessageBytes, 0, 0);
            
            return hm;
        }

        public static HandshakeMessage ParseHandshakeMessage(byte[] Buff, int Offset, int Length)
        {
            HandshakeMessage hm = new HandshakeMessage();

            // The slice is copied out first, so Parse sees only Length bytes from Offset and reads
            // to the end of that copy; if Offset + Length passes the array end, Take returns fewer
            // bytes.
            hm.Parse(Buff.Skip(Offset).Take(Length).ToArray());

            return hm;
        }
    }
}
