/*
 * Encrypts or decrypts byte ranges with the platform Aes class in CBC or ECB mode. The constructor
 * stores the size and mode, copies the key and may set a vector. Crypt and Decrypt both go through
 * Transform, which pads the input with zeros and runs one transform with a new Aes instance each
 * call.
 */
using System;
using System.Security.Cryptography;

namespace dorroTix.Security
{
    /// <summary>
    /// AES block cipher without padding: a partial last block is filled with zeros.
    /// Every call starts from the CBCInitialVector.
    /// </summary>
    public class AES
    {
        public enum KeySize
        {
            b128 = 128,
            Bits256 = 256
        }

        public enum Mode
        {
            CBC,
            ECB
        }

        public enum Padding
        {
            None
        }

        private readonly KeySize keySize;
        private readonly Mode mode;
        private byte[] key;
        /// <summary>
        /// The getter returns this array itself, so writing into it changes the vector used by
        /// later calls.
        /// </summary>
        private byte[] initialVector = new byte[16];

        public AES(KeySize KeySize, byte[] Key, Padding Padding, Mode Mode, byte[] CBCInitialVector = null)
        {
            this.keySize = KeySize;
            this.mode = Mode;
            ResetKey(Key);
            if (CBCInitialVector != null)
            {
                this.CBCInitialVector = CBCInitialVector;
            }
        }

        public byte[] CBCInitialVector
        {
            get { return initialVector; }
            set
            {
                // A value shorter than 16 bytes fills only the leading bytes and leaves the rest
                // zero. Bytes past 16 are ignored.
                initialVector = new byte[16];
                Buffer.BlockCopy(value, 0, initialVector, 0, Math.Min(16, value.Length));
            }
        }

        public void ResetKey(byte[] Key)
        {
            // KeySize values are bit counts, so 128 needs a 16-byte key and 256 a 32-byte key. A
            // longer buffer is cut to that length.
            int length = (int)keySize / 8;
            if (Key == null || Key.Length < length)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.AES_INVALID_KEY_BUFFER_LENGTH);

            key = new byte[length];
            Buffer.BlockCopy(Key, 0, key, 0, length);
        }

        public int Crypt(byte[] input, byte[] output)
        {
            return Crypt(input, 0, input.Length, output, 0);
        }

        public int Crypt(byte[] source, int offset, int length, byte[] destination, int destinationOffset)
        {
            return Transform(true, source, offset, length, destination, destinationOffset);
        }

        public int Decrypt(byte[] source, int offset, int length, byte[] destination, int destinationOffset)
        {
            return Transform(false, source, offset, length, destination, destinationOffset);
        }

        private int Transform(bool encrypt, byte[] source, int offset, int length, byte[] destination, int destinationOffset)
        {
            // Rounds up to whole 16-byte blocks. For example, 20 bytes give (20 + 15) / 16 * 16 =
            // 32, with bytes 20 to 31 set to zero. The destination needs room for all of them.
            int blocks = (length + 15) / 16 * 16;
            byte[] data = new byte[blocks];
            Buffer.BlockCopy(source, offset, data, 0, length);

            using (Aes aes = Aes.Create())
            {
                aes.Mode = mode == Mode.CBC ? CipherMode.CBC : CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(key, initialVector) : aes.CreateDecryptor(key, initialVector))
                {
                    transform.TransformBlock(data, 0, blocks, destination, destinationOffset);
                }
            }
            // Returns the padded length, not the input length. Decrypted output keeps its trailing
            // zeros, so the caller must track the real length.
            return blocks;
        }
    }
}
