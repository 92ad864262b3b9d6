/*
 * Holds a user record (VUser) made of a UID, lists of peer and network GUIDs and a
 * string-to-string property map, and converts it to and from a length-prefixed byte layout.
 * GetSerializationLength computes the exact byte size, WriteToByteArray fills a caller's buffer in
 * the same field order that ParseFromBytes reads back, and GetBytes and FromByteArray wrap these
 * two. Property writes through the indexer and Username go through setProperty, which enforces the
 * name rules, while the parser writes the dictionary directly. Enums describing connection kinds
 * and tunnel roles and methods are declared alongside.
 */
namespace dorroTix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class VUser
    {
        /// <summary>
        /// setProperty never stores null here, and getProperty returns null only for a key that is
        /// absent.
        /// </summary>
        protected Dictionary<string, string> _Properties = new Dictionary<string, string>();
        protected List<Guid> _NetworkUIDS = new List<Guid>();
        protected List<Guid> _PeerUIDS = new List<Guid>();
        protected Guid _UID = Guid.Empty;

        public VUser()
        {
            // Seeds the key that Username uses with an empty value, so a fresh instance lists it
            // in AllProperties. ParseFromBytes clears it again unless the bytes carry it.
            setProperty(StringTable.Get(16415000), string.Empty);
        }

        public Guid UID
        {
            get { return _UID; }
        }

        public List<Guid> NetworkUIDS
        {
            get { return this._NetworkUIDS; }
        }

        public List<Guid> PeerUIDS
        {
            get { return this._PeerUIDS; }
        }

        public string Username
        {
            get
            {
                return this.getProperty(StringTable.Get(16415000));
            }
            set
            {
                // Rejects values that Helper.EmptyIfNull maps to String.Empty, although
                // setProperty itself accepts empty values.
                if (Helper.EmptyIfNull(value) == String.Empty)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_USERNAME_EMPTY);

                this.setProperty(StringTable.Get(16415000), value);
            }
        }

        public string[] AllProperties
        {
            get
            {
                return (this._Properties.Keys).ToArray();
            }
        }

        public void RemoveProperty(string name)
        {
            if (!this._Properties.ContainsKey(name))
                return;

            this._Properties.Remove(name);
        }

        public string this[string name]
        {
            get
            {
                return getProperty(name);
            }
            set
            {
                setProperty(name, value);
            }
        }

        public string getProperty(string name)
        {
            if (!this._Properties.ContainsKey(name))
                return (null);

            return this._Properties[name];
        }

        public void setProperty(string name, string value)
        {
            if (Helper.EmptyIfNull(name) == String.Empty)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_PROPERTY_NAME_EMPTY);

            // 255 is the largest key length that the single length byte written by
            // WriteToByteArray can hold.
            if (name.Length > 255)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_PROPERTY_NAME_EXCIDES_MAX_LENGHT);

            if (value != null && value.Length > Int32.MaxValue)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_VALUE_EXCIDES_MAX_LENGTH, Int32.MaxValue);

            // A null value is stored as String.Empty, both for a new key and for an existing one.
            if (!this._Properties.ContainsKey(name))
            {
                this._Properties.Add(name, value ?? String.Empty);
                return;
            }

            if (value == null)
            {
                this._Properties[name] = String.Empty;
                return;
            }

            this._Properties[name] = value;
        }

        /// <summary>
        /// Reads the layout written by WriteToByteArray and returns the number of bytes consumed.
        /// The first four bytes hold the total length, counting themselves. Every later read is
        /// bounded by startIndex plus that length through EnsureAvailable.
        /// </summary>
        public int ParseFromBytes(byte[] buff, int startIndex = 0)
        {
            // State is cleared first, so a throw part way through leaves the instance holding only
            // what was read before it. The UID keeps its old value if the throw comes before it is
            // read.
            this._NetworkUIDS.Clear();
            this._PeerUIDS.Clear();
            this._Properties.Clear();

            var len = startIndex;

            var alen = BitConverter.ToUInt32(buff, len);
            len += 4;

            if (alen > buff.Length - startIndex)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_INVALID_BYTE_SEQUENCE);

            var end = (long)startIndex + alen;

            EnsureAvailable(len, 16, end);
            this._UID = new Guid(buff.Skip(len).Take(16).ToArray());
            len += 16;

            EnsureAvailable(len, 2, end);
            var pc = BitConverter.ToUInt16(buff, len);
            len += 2;

            EnsureAvailable(len, (long)pc * 16, end);
            for (var i = 0; i < pc; i++)
            {
                this._PeerUIDS.Add(new Guid(buff.Skip(len).Take(16).ToArray()));
                len += 16;
            }

            EnsureAvailable(len, 2, end);
            var nc = BitConverter.ToUInt16(buff, len);
            len += 2;

            EnsureAvailable(len, (long)nc * 16, end);
            for (var i = 0; i < nc; i++)
            {
                this._NetworkUIDS.Add(new Guid(buff.Skip(len).Take(16).ToArray()));
                len += 16;
            }

            // Each property entry is one key-length byte and a four-byte signed value length,
            // followed by the key bytes and the value bytes. Each byte is widened to one char. A
            // repeated key keeps its last value.
            while (len - startIndex < alen)
            {
                EnsureAvailable(len, 5, end);
                var keylen = (int)((Byte)buff[len]);
                len++;
                var vallen = BitConverter.ToInt32(buff, len);
                len += 4;
                EnsureAvailable(len, keylen, end);
                var key = new String(buff.Skip(len).Take(keylen).Select((p) => (Char)p).ToArray());
                len += keylen;
                EnsureAvailable(len, vallen, end);
                var val = new String(buff.Skip(len).Take(vallen).Select((p) => (Char)p).ToArray());
                len += vallen;

                this._Properties[key] = val;
            }

            if (alen != len - startIndex)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_INVALID_BYTE_SEQUENCE);

            return (len - startIndex);
        }

        private static void EnsureAvailable(long position, long count, long end)
        {
            // A negative count comes from a negative value-length field. It is rejected in the
            // same way as a read that would run past end.
            if (count < 0 || position + count > end)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VUSER_INVALID_BYTE_SEQUENCE);
        }

        public uint GetSerializationLength()
        {
            // 20 covers the four-byte total length and the 16-byte UID. For example, one peer, no
            // networks and a property "ab" = "xyz" give 20 + (16+2) + (0+2) + (5+2+3) = 50.
            uint len = 20;

            len += ((uint)(this._PeerUIDS.Count()) * (16) + 2);
            len += ((uint)(this._NetworkUIDS.Count()) * (16) + 2);

            foreach (var key in this._Properties.Keys)
            {
                len += (5);
                len += ((uint)key.ToCharArray().Count() + (uint)this._Properties[key].ToCharArray().Count());
            }

            return (len);
        }

        /// <summary>
        /// buff must have room for GetSerializationLength bytes from startIndex. Fields are written
        /// in the order ParseFromBytes expects, with counts and lengths in BitConverter's machine
        /// byte order.
        /// </summary>
        public int WriteToByteArray(byte[] buff, int startIndex = 0)
        {
            var len = startIndex;

            var alen = this.GetSerializationLength();
            var alenB = BitConverter.GetBytes(alen);

            Buffer.BlockCopy(alenB, 0, buff, len, 4);
            len += 4;

            Buffer.BlockCopy(this.UID.ToByteArray(), 0, buff, len, 16);
            len += 16;

            var pcb = BitConverter.GetBytes((UInt16)this._PeerUIDS.Count());
            Buffer.BlockCopy(pcb, 0, buff, len, 2);
            len += 2;

            foreach (var puid in this._PeerUIDS)
            {
                var pub = puid.ToByteArray();

                Buffer.BlockCopy(pub, 0, buff, len, 16);
                len += 16;
            }

            var ncb = BitConverter.GetBytes((UInt16)this._NetworkUIDS.Count());
            Buffer.BlockCopy(ncb, 0, buff, len, 2);
            len += 2;

            foreach (var nuid in this._NetworkUIDS)
            {
                var nub = nuid.ToByteArray();

                Buffer.BlockCopy(nub, 0, buff, len, 16);
                len += 16;
            }

            foreach (var key in this._Properties.Keys)
            {
                // Each char becomes one byte. This matches the count GetSerializationLength adds
                // and the byte-to-char widening in ParseFromBytes.
                var keyB = key.ToCharArray().Select((p) => (Byte)p).ToArray();
                var valB = this._Properties[key].ToCharArray().Select((p) => (Byte)p).ToArray();

                buff[len] = (byte)keyB.Count();
                len++;

                var valLB = BitConverter.GetBytes(valB.Count());
                Buffer.BlockCopy(valLB, 0, buff, len, 4);
                len += 4;

                Buffer.BlockCopy(keyB, 0, buff, len, keyB.Count());
                len += keyB.Count();

                Buffer.BlockCopy(valB, 0, buff, len, valB.Count());
                len += valB.Count();
            }

            return (len - startIndex);
        }

        public byte[] GetBytes()
        {
            // The array is sized exactly, so WriteToByteArray fills all of it starting at index 0.
            var buff = new byte[this.GetSerializationLength()];

            this.WriteToByteArray(buff);

            return (buff);
        }

        /// <summary>
        /// Erzeugt einen VUser aus einem Byte-Array
        /// </summary>
        /// <param name="buff">Byte-Array, das behandelt werden soll</param>
        /// <returns>Der erzeugte VUser.</returns>
        public static VUser FromByteArray(byte[] buff, int startIndex, ref int bytesLength)
        {
            var vuser = new VUser();
            // bytesLength receives the number of bytes consumed, so a caller can advance
            // startIndex to the next record in the same buffer.
            bytesLength = vuser.ParseFromBytes(buff, startIndex);

            return (vuser);
        }
    }

    public enum ConnectionType : int
    {
        UDP = 0,
        TCP = 1
    }

    /// <summary>
    /// In this enum and the next two, None = 0 is the value an unassigned field of the type holds.
    /// </summary>
    public enum ConnectRole : int
    {
        None = 0,
        Connect = 1,
        Accept = 2,
    }

    public enum TunnelOpenSide : int
    {
        None = 0,
        Inviter = 1,
        Passer = 2,
    }

    public enum TunnelOpenMethod : int
    {
        None = 0,
        OpenInternet = 1,
        EqualPublicIP = 2,
        NUPNP = 3,
        CyclicShot = 4,
        Relay = 5,
    }
}
