/*
 * Frames data for an AES-encrypted network link in both directions. Outgoing bytes are gathered
 * into 256-byte blocks in cryptQueue: each full block is encrypted as soon as it fills, and any
 * leftover is held as one plaintext block at the tail. ReadCrypted emits each block as one length
 * byte (plain length minus one) followed by ciphertext padded to a multiple of 16. WriteForDeCrypt
 * parses such frames back and decrypts them into decryptQueue, holding a frame that is split
 * across calls until its missing bytes arrive. ReadDeCrypted returns the plaintext of whole frames
 * only, and emptied blocks are recycled through a shared free pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorroTix.Security
{
    public class AESNetworkStream
    {
        private AES aes;
        //AES暗号化したデータは100～1000tick必要 暗号化したデータを多めにバッファして戻り値でリードしたデータ長を返す。
        private sealed class Block
        {
            /// <summary>
            /// Fixed at 256 bytes, which is the largest frame. Because the header byte stores the
            /// plain length minus one, lengths 1 to 256 fit in a single byte.
            /// </summary>
            public byte[] buff = new byte[256];
            public int dataLength;
            /// <summary>
            /// The meaning depends on the queue. In cryptQueue it marks a full 256-byte block that
            /// is already encrypted. In decryptQueue it marks a frame that has been fully received
            /// and decrypted.
            /// </summary>
            public bool isCrypted;
            /// <summary>
            /// Used only in decryptQueue. It counts the ciphertext bytes still owed to a frame that
            /// was cut off at the end of a WriteForDeCrypt call.
            /// </summary>
            public int missing;
        }
        private List<Block> cryptQueue = new List<Block>();
        private List<Block> decryptQueue = new List<Block>();
        private Queue<Block> freeBlocks = new Queue<Block>();
        /// <summary>
        /// Takes a pooled block when one is available and resets its counters and flag. The buffer
        /// contents are not zeroed, so only the first dataLength bytes are meaningful.
        /// </summary>
        private Block NewBlock()
        {
            Block q = null;
            if (freeBlocks.Count() > 0)
            {
                q = freeBlocks.Dequeue();
            }
            else
            {
                q = new Block();
            }
            q.isCrypted = false;
            q.dataLength = 0;
            q.missing = 0;
            return q;
        }
        /// <summary>
        /// Scratch space for joining a held tail with new bytes before a single Crypt or Decrypt
        /// call.
        /// </summary>
        private byte[] blockBuffer = new byte[256];
        public AESNetworkStream(AES.KeySize AESKeySize, byte[] AESKeyBytes, 
            AES.Mode AESChiperMode = AES.Mode.CBC, byte[] CBCInitialVector=null)
        {
            // No padding is requested, so partial frames rely on the padded lengths computed in
            // this class.
            aes = new AES(AESKeySize, AESKeyBytes, AES.Padding.None, AESChiperMode, null);
            if (CBCInitialVector != null)
            {
                aes.CBCInitialVector = CBCInitialVector;
            }
        }
        public void ResetKey(byte[] keyBytes)
        {
            aes.ResetKey(keyBytes);
        }
        public byte[] CBCInitialVector { get { return aes.CBCInitialVector; } }

        /// <summary>
        /// Keeps an invariant: cryptQueue holds at most one unencrypted block, and it is always the
        /// last one. Each branch either completes that block or appends after an encrypted one.
        /// </summary>
        public int WriteForCrypt(byte[] buff, int offset = 0, int length = 0)
        {
            if (length == 0) length = buff.Count() - offset;
            for (int sp = offset; sp < offset + length; sp = sp + 256)
            {
                // A whole 256-byte slice of the input is available from sp onward.
                if (sp + 256 <= offset + length)
                {
                    bool last_full_isnull_flag = false;
                    if (cryptQueue.Count() > 0)
                    {
                        last_full_isnull_flag = !cryptQueue.Last().isCrypted;
                    }
                    if (last_full_isnull_flag)
                    {
                        //最後のが256未満なら 満たして暗号化 256バイトキューイング
                        var s = cryptQueue.Last();
                        int fill = 256 - s.dataLength;
                        System.Buffer.BlockCopy(s.buff, 0, blockBuffer, 0, s.dataLength);
                        // The held tail takes the first fill bytes of this slice. For example, a
                        // 100-byte tail takes 156 bytes, and the other 100 bytes become the new
                        // held tail.
                        System.Buffer.BlockCopy(buff, sp, blockBuffer, s.dataLength, fill);
                        aes.Crypt(blockBuffer, 0, 256, s.buff, 0);
                        s.dataLength = 256;
                        s.isCrypted = true;
                        int rest = 256 - fill;
                        var n = NewBlock();
                        System.Buffer.BlockCopy(buff, sp + fill, n.buff, 0, rest);
                        n.isCrypted = false;
                        n.dataLength = rest;
                        cryptQueue.Add(n);
                    }
                    else
                    {
                        var n = NewBlock();
                        aes.Crypt(buff, sp, 256, n.buff, 0);
                        n.isCrypted = true;
                        n.dataLength = 256;
                        cryptQueue.Add(n);
                    }
                }
                else
                {
                    // The final slice is shorter than 256 bytes.
                    int last_length = offset + length - sp;
                    bool last_not_full_flag = false;
                    if (cryptQueue.Count() > 0)
                    {
                        last_not_full_flag = !cryptQueue.Last().isCrypted;
                    }
                    if (last_not_full_flag)
                    {
                        var s = cryptQueue.Last();
                        // If the tail plus these bytes reach 256, the tail is completed and
                        // encrypted, and only the surplus is held.
                        if (last_length + s.dataLength >= 256)
                        {
                            //遡り256以上になったら、満たして暗号化 256バイトキューイング
                            int fill = 256 - s.dataLength;
                            System.Buffer.BlockCopy(s.buff, 0, blockBuffer, 0, s.dataLength);
                            System.Buffer.BlockCopy(buff, sp, blockBuffer, s.dataLength, fill);
                            aes.Crypt(blockBuffer, 0, 256, s.buff, 0);
                            s.dataLength = 256;
                            s.isCrypted = true;
                            int rest = last_length - fill;
                            //余りは new
                            if (rest > 0)
                            {
                                var n = NewBlock();
                                System.Buffer.BlockCopy(buff, sp + fill, n.buff, 0, rest);
                                n.isCrypted = false;
                                n.dataLength = rest;
                                cryptQueue.Add(n);
                            }
                        }
                        else
                        {
                            System.Buffer.BlockCopy(buff, sp, s.buff, s.dataLength, last_length);
                            s.dataLength += last_length;
                        }
                    }
                    else
                    {
                        //new
                        var n = NewBlock();
                        System.Buffer.BlockCopy(buff, sp, n.buff, 0, last_length);
                        n.isCrypted = false;
                        n.dataLength = last_length;
                        cryptQueue.Add(n);
                    }
                }
            }
            // Every byte is accepted, so the return value is always the requested length.
            return length;
        }
        /// <summary>
        /// Writes frames from the head of cryptQueue into buff and returns the number of bytes
        /// written. A block is consumed only when its header and whole payload fit.
        /// </summary>
        public int ReadCrypted(byte[] buff, int offset = 0, int desired_length = 0)
        {
            if (desired_length == 0) desired_length = buff.Count() - offset;
            int sp = offset;
            while (cryptQueue.Count() > 0 && (sp - offset)  < desired_length)
            {  //切れ目は暗号化TypeとL。
                var block = cryptQueue.First();
                // Rounds up to a multiple of 16. For example, 20 bytes become 32, giving a 33-byte
                // frame with header byte 19.
                int crypted_length = block.dataLength / 16 * 16 + ((block.dataLength % 16 == 0) ? 0 : 16);
                if (sp - offset + 1 + crypted_length > desired_length) break; // only whole blocks that fit (a crypted block is 256 bytes)
                if (block.isCrypted)
                {
                    buff[sp] = (byte)(block.dataLength - 1);
                    ++sp;
                    System.Buffer.BlockCopy(block.buff, 0, buff, sp, 256);
                    sp += block.dataLength;
                    cryptQueue.RemoveAt(0);
                    freeBlocks.Enqueue(block);
                }
                else
                {
                    buff[sp] = (byte)(block.dataLength - 1);
                    ++sp;
                    // The held tail is encrypted only now, at read time. This removes it from the
                    // queue, so later writes start a new tail.
                    aes.Crypt(block.buff, 0, block.dataLength, buff, sp);
                    sp += crypted_length;
                    cryptQueue.RemoveAt(0);
                    freeBlocks.Enqueue(block);
                    break; // 部分暗号化のばあいはこれ以上の暗号化の取り出しは エラーになるため抜ける
                }
            }
            return sp - offset;
        }

        /// <summary>
        /// Returns the number of plaintext bytes that became ready during this call. A frame
        /// completed from an earlier call counts with its full plain length.
        /// </summary>
        public int WriteForDeCrypt(byte[] buff, int offset = 0, int length = 0)
        {
            if (length == 0) length  = buff.Count() - offset;
            int sp = offset;
            int decrypted = 0;
            // An undecrypted last block is a frame cut short by the previous call, and it must be
            // finished before new headers are parsed.
            if (decryptQueue.Count() > 0 && !decryptQueue.Last().isCrypted)
            {
                var block = decryptQueue.Last();
                int paddedLength = (block.dataLength / 16 * 16) + ((block.dataLength % 16 == 0) ? 0 : 16);
                if (block.missing <= length)
                {
                    System.Buffer.BlockCopy(block.buff, 0, blockBuffer, 0, paddedLength - block.missing);
                    // The stored partial ciphertext and the first missing bytes of this input are
                    // joined, so the whole padded frame is decrypted at once.
                    System.Buffer.BlockCopy(buff, sp, blockBuffer, paddedLength - block.missing, block.missing);
                    aes.Decrypt(blockBuffer, 0, paddedLength, block.buff, 0);
                    block.isCrypted = true;
                    sp += block.missing;
                    block.missing = 0;
                    decrypted += block.dataLength;
                }
                else
                {
                    // This input is still not enough, so all of it is appended. This leaves sp at
                    // the end, and the loop below does not run.
                    System.Buffer.BlockCopy(buff, sp, block.buff, paddedLength - block.missing, length);
                    block.missing -= length;
                    sp += length;
                }
            }
            while (sp < offset + length)
            {
                // Each frame starts with its plain length minus one.
                int plainLength = (int)buff[sp] + 1;
                ++sp;
                int paddedLength = plainLength / 16 * 16 + ((plainLength % 16 == 0) ? 0 : 16);
                // The header was read, but the padded payload runs past the input. For example,
                // with plain length 20 (padded to 32) and 10 bytes left, missing becomes 22.
                if (paddedLength > offset + length - sp)
                {
                    int available = offset + length - sp; //切れ目の部分暗号化バッファ作成　
                    var n = NewBlock();
                    System.Buffer.BlockCopy(buff, sp, n.buff, 0, available);
                    n.isCrypted = false;
                    n.dataLength = plainLength;
                    n.missing = paddedLength - available; //missing 要求データ長に足りない分
                    decryptQueue.Add(n);
                    sp += available;
                }
                else
                {
                    var n = NewBlock();
                    int codedLen = aes.Decrypt(buff, sp, paddedLength, n.buff, 0);
                    n.isCrypted = true;
                    n.dataLength = plainLength;
                    // Advances by the byte count that Decrypt reports as consumed.
                    sp += codedLen;
                    decryptQueue.Add(n);

                    decrypted += plainLength;
                }
            }
            return decrypted;
        }
        /// <summary>
        /// Copies plaintext of whole, decrypted frames in order and returns the byte count. It
        /// stops at an incomplete frame or at one that would overflow buff.
        /// </summary>
        public int ReadDeCrypted(byte[] buff, int offset = 0, int desired_length = 0)
        {
            if (decryptQueue.Count() == 0) return 0;
            if (desired_length == 0) desired_length = buff.Count() - offset;
            int sp = offset;
            while (sp < offset + desired_length && decryptQueue.Count() > 0)
            {
                var block = decryptQueue.First();
                if (!block.isCrypted || sp + block.dataLength > offset + desired_length) break;
                System.Buffer.BlockCopy(block.buff, 0, buff, sp, block.dataLength);
                sp += block.dataLength;
                decryptQueue.RemoveAt(0);
                freeBlocks.Enqueue(block);
            }
            return sp - offset;
        }

        /// <summary>
        /// Counts the bytes that ReadCrypted could emit for the whole queue: one header byte per
        /// block, plus 256 for an encrypted block or the padded tail length for the held block.
        /// </summary>
        public int AvailableCrypted
        {
            get
            {
                int sp = 0;
                foreach (var block in cryptQueue)
                {
                    if (block.isCrypted)
                    {
                        ++sp;
                        sp += block.dataLength;
                    }
                    else
                    {
                        ++sp;
                        sp += block.dataLength / 16 * 16 + ((block.dataLength % 16 == 0) ? 0 : 16);
                    }
                }
                return sp;
            }
        }
        /// <summary>
        /// Sums plaintext only up to the first incomplete frame, since ReadDeCrypted stops there as
        /// well.
        /// </summary>
        public int AvailableDeCrypted
        {
            get
            {
                int sp = 0;
                foreach (var block in decryptQueue)
                {
                    if (!block.isCrypted) break;
                    sp += block.dataLength;
                }
                return sp;
            }
        }
        public void ClearCrypted()
        {
            cryptQueue.Clear();
        }
        public void ClearDeCrypted()
        {
            decryptQueue.Clear();
        }
        /// <summary>
        /// Blocks still in the queues are dropped rather than returned to the pool, and the pool is
        /// emptied too.
        /// </summary>
        public void Clear()
        {
            ClearCrypted();
            ClearDeCrypted();
            freeBlocks.Clear();
        }
        public void Dispose()
        {
            Clear();
        }
        ~AESNetworkStream()
        {
            try
            {
                // Exceptions during finalization are swallowed.
                Dispose();
            }
            catch
            {
            }
        }
    }
}
