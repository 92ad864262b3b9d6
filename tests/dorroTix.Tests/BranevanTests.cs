using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Branevan.Cryptography;
using Branevan.Transfer;
using Xunit;

namespace dorroTix.Tests
{
    /// <summary>
    /// Rules of the photo browser that touch no WPF type, compiled from its own files.
    /// </summary>
    public class BranevanTests
    {
        [Fact]
        public void ProtectedPhotoOpensOnlyWithItsPassword()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string photo = Path.Combine(folder, "photo.jpg");
                byte[] content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(photo, content);

                string locked = ProtectedFile.Encrypt(photo, "secret");
                Assert.True(ProtectedFile.IsProtected(locked));
                Assert.False(File.Exists(photo));
                Assert.NotEqual(content, File.ReadAllBytes(locked).Skip(51).Take(content.Length));
                Assert.Equal(content, ProtectedFile.Open(File.ReadAllBytes(locked), "secret"));
                Assert.ThrowsAny<CryptographicException>(() => ProtectedFile.Open(File.ReadAllBytes(locked), "wrong"));
                Assert.ThrowsAny<CryptographicException>(() => ProtectedFile.Open(content, "secret"));

                Assert.Equal(photo, ProtectedFile.Decrypt(locked, "secret"));
                Assert.Equal(content, File.ReadAllBytes(photo));
                Assert.False(File.Exists(locked));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TransferHeaderAndResponseAreJsonLines()
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(FileTransferHeader));
            FileTransferHeader header = (FileTransferHeader)serializer.ReadObject(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                "{\"filename\":\"DCIM/IMG_1.JPG\",\"filesize\":1234,\"created\":\"2015-08-01 10:00:00.000\",\"crc\":\"ab\"}\n")));
            Assert.Equal("DCIM/IMG_1.JPG", header.filename);
            Assert.Equal(1234, header.filesize);
            Assert.Equal("ab", header.crc);

            byte[] response = new ResponseHeader { response = "ok", offset = 10 }.getBytes(true);
            Assert.Equal((byte)'\n', response.Last());
            ResponseHeader parsed = (ResponseHeader)new DataContractJsonSerializer(typeof(ResponseHeader)).ReadObject(new MemoryStream(response, 0, response.Length - 1));
            Assert.Equal("ok", parsed.response);
            Assert.Equal(10, parsed.offset);
        }
    }
}
