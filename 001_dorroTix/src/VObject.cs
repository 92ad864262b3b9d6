/*
 * Holds an index object as a UID plus a name-to-value dictionary and converts it to and from a
 * length-prefixed binary record. GetSerializationLength sizes the record and GetBytes writes it.
 * ParseFromBytes reads one record at any offset and returns the bytes consumed, so callers can
 * walk consecutive records.
 */
namespace dorroTix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An object of the index: a UID and string properties. Written and parsed like VUser.
    /// </summary>
    public class VObject
    {
        protected Dictionary<string, string> _Properties = new Dictionary<string, string>();
        protected Guid _UID = Guid.Empty;

        public Guid UID
        {
            get { return _UID; }
        }

        public string[] AllProperties
        {
            get { return this._Properties.Keys.ToArray(); }
        }

        public string this[string name]
        {
            get
            {
                if (!this._Properties.ContainsKey(name))
                    return null;

                return this._Properties[name];
            }
            set
            {
                if (Helper.EmptyIfNull(name) == String.Empty)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_PROPERTY_NAME_EMPTY);

                // The name length is written as a single byte, which limits names to 255
                // characters.
                if (name.Length > 255)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_PROPERTY_NAME_EXCIDES_MAX_LENGHT);

                // Null values are stored as empty strings, so the getter returns null only for
                // missing names.
                this._Properties[name] = value ?? String.Empty;
            }
        }

        public int ParseFromBytes(byte[] buff, int startIndex = 0)
        {
            // Properties are cleared before any check, so a failed parse leaves the object
            // emptied.
            this._Properties.Clear();

            // Record layout: a 4-byte total length including itself, then a 16-byte UID. Each
            // property follows as a 1-byte name length, a 4-byte value length, the name and the
            // value. The 20 checked here is the header.
            if (buff == null || buff.Length - startIndex < 20)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_INVALID_BYTE_SEQUENCE);

            var alen = BitConverter.ToUInt32(buff, startIndex);
            if (alen < 20 || alen > buff.Length - startIndex)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_INVALID_BYTE_SEQUENCE);

            // Using long keeps the end and bounds sums from wrapping on large lengths. A negative
            // value length, read as a signed Int32, is rejected below.
            var end = startIndex + (long)alen;
            var len = startIndex + 4;
            this._UID = new Guid(buff.Skip(len).Take(16).ToArray());
            len += 16;

            while (len < end)
            {
                if (len + 5 > end)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_INVALID_BYTE_SEQUENCE);
                var keylen = (int)buff[len];
                var vallen = BitConverter.ToInt32(buff, len + 1);
                len += 5;
                if (vallen < 0 || len + keylen + (long)vallen > end)
                    throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_INVALID_BYTE_SEQUENCE);
                var key = new String(buff.Skip(len).Take(keylen).Select((p) => (Char)p).ToArray());
                len += keylen;
                this._Properties[key] = new String(buff.Skip(len).Take(vallen).Select((p) => (Char)p).ToArray());
                len += vallen;
            }

            // Entries must end exactly at the declared length, so a valid record returns its
            // stored length. For example, one property "a" = "xy" gives 20 + 5 + 1 + 2 = 28.
            return len - startIndex;
        }

        public uint GetSerializationLength()
        {
            uint len = 20;
            foreach (var key in this._Properties.Keys)
                len += 5 + (uint)key.Length + (uint)this._Properties[key].Length;

            return len;
        }

        public byte[] GetBytes()
        {
            var buff = new byte[this.GetSerializationLength()];
            Buffer.BlockCopy(BitConverter.GetBytes(this.GetSerializationLength()), 0, buff, 0, 4);
            Buffer.BlockCopy(this.UID.ToByteArray(), 0, buff, 4, 16);

            var len = 20;
            foreach (var key in this._Properties.Keys)
            {
                // Each char is cast to one byte, keeping only its low 8 bits. Parsing maps bytes
                // back to chars 0 to 255.
                var valB = this._Properties[key].ToCharArray().Select((p) => (Byte)p).ToArray();
                buff[len] = (byte)key.Length;
                Buffer.BlockCopy(BitConverter.GetBytes(valB.Length), 0, buff, len + 1, 4);
                len += 5;
                Buffer.BlockCopy(key.ToCharArray().Select((p) => (Byte)p).ToArray(), 0, buff, len, key.Length);
                len += key.Length;
                Buffer.BlockCopy(valB, 0, buff, len, valB.Length);
                len += valB.Length;
            }

            return buff;
        }
    }
}
