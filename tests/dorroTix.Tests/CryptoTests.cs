using System;
using System.Linq;
using dorroTix.Security;
using Xunit;

namespace dorroTix.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Writes data for crypt on one stream in uneven pieces, carries the crypted bytes to another, reads it back.
        /// </summary>
        internal static byte[] Carry(AESNetworkStream sender, AESNetworkStream receiver, byte[] data)
        {
            byte[] wire = new byte[data.Length * 2 + 1024];
            int wireLength = 0;
            for (int offset = 0, piece = 100; offset < data.Length; offset += piece, piece = piece * 3 % 700 + 1)
            {
                sender.WriteForCrypt(data, offset, Math.Min(piece, data.Length - offset));
                wireLength += sender.ReadCrypted(wire, wireLength, wire.Length - wireLength);
            }

            byte[] result = new byte[data.Length];
            receiver.WriteForDeCrypt(wire, 0, wireLength);
            int read = receiver.ReadDeCrypted(result, 0, result.Length);
            Assert.Equal(data.Length, read);
            Assert.NotEqual(data.Take(16), wire.Skip(1).Take(16));
            return result;
        }

        [Theory]
        [InlineData(AES.KeySize.b128, AES.Mode.ECB)]
        [InlineData(AES.KeySize.Bits256, AES.Mode.CBC)]
        public void StreamDecryptsWhatTheOtherSideCrypted(AES.KeySize size, AES.Mode mode)
        {
            Random random = new Random(1);
            byte[] key = new byte[32];
            byte[] iv = new byte[16];
            random.NextBytes(key);
            random.NextBytes(iv);
            byte[] data = new byte[5000];
            random.NextBytes(data);

            byte[] result = Carry(new AESNetworkStream(size, key, mode, iv), new AESNetworkStream(size, key, mode, iv), data);

            Assert.Equal(data, result);
        }

        [Fact]
        public void CryptedReadTakesOnlyWholeBlocksThatFit()
        {
            byte[] data = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            AESNetworkStream sender = new AESNetworkStream(AES.KeySize.b128, new byte[16], AES.Mode.ECB, new byte[16]);
            sender.WriteForCrypt(data);

            byte[] small = new byte[300];
            byte[] wire = new byte[0];
            for (int read; (read = sender.ReadCrypted(small, 0, small.Length)) > 0; )
                wire = wire.Concat(small.Take(read)).ToArray();

            AESNetworkStream receiver = new AESNetworkStream(AES.KeySize.b128, new byte[16], AES.Mode.ECB, new byte[16]);
            receiver.WriteForDeCrypt(wire);
            byte[] result = new byte[data.Length];
            Assert.Equal(data.Length, receiver.ReadDeCrypted(result));
            Assert.Equal(data, result);
        }

        [Fact]
        public void ShortKeyIsRefused()
        {
            zalveTorException error = Assert.Throws<zalveTorException>(() => new AES(AES.KeySize.Bits256, new byte[16], AES.Padding.None, AES.Mode.CBC));
            Assert.Equal((int)SP2PEXCREG.Code.AES_INVALID_KEY_BUFFER_LENGTH, error.ExceptionCode);
        }
    }
}
