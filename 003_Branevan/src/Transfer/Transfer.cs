using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using dorroTix;
using dorroTix.Security;

namespace Branevan.Transfer
{
    /// <summary>
    /// One device's transfer over a peer socket.
    /// </summary>
    public class TransferData
    {
        public Peer Peer { get; set; }
        public System.Guid TransactionUID { get; set; }
        public TransferSettings Settings { get; set; }
        public bool CloseSocket { get; set; }
        public byte[] Buffer { get; set; }
        public DataContractJsonSerializer Serializer { get; set; }
    }

    public class TransferSettings
    {
        public bool UseEncryption { get; set; }
        public AESNetworkStream AESStream { get; set; }
    }

    /// <summary>
    /// What the sender tells of each file: a JSON line.
    /// </summary>
    [DataContract]
    public class FileTransferHeader
    {
        [DataMember] public string filename { get; set; }
        [DataMember] public long filesize { get; set; }
        [DataMember] public string created { get; set; }
        [DataMember] public string crc { get; set; }
    }

    /// <summary>
    /// The file being received: its final path, its ".intransfer" file and how much of it has arrived.
    /// </summary>
    public class FileTransferData
    {
        public string FilePath { get; set; }
        public string InTransferPath { get; set; }
        public long Received { get; set; }
        public FileStream WriteStream { get; set; }
        public FileStream ReadStream { get; set; }
    }

    /// <summary>
    /// The receiver's answer to a header or a file: a JSON line.
    /// </summary>
    [DataContract]
    public class ResponseHeader
    {
        [DataMember] public string response { get; set; }
        [DataMember] public long offset { get; set; }
        [DataMember] public int error_code { get; set; }
        [DataMember] public string error_desc { get; set; }

        public byte[] getBytes(bool newLine)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ResponseHeader)).WriteObject(stream, this);
                if (newLine)
                    stream.WriteByte((byte)'\n');
                return stream.ToArray();
            }
        }
    }
}
