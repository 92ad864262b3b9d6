/*
 * Enums and event-argument types for device state, device role, client state, control messages and
 * receive progress. They carry no behaviour of their own.
 */
namespace Branevan.Models
{
    public enum DeviceState
    {
        ONLINE,
        OFFLINE,
        TRANSFERRING
    }
}

namespace Branevan.Models
{
    using System;

    public enum DeviceType
    {
        SENDER_RECEIVER,
        RECEIVER,
        SENDER
    }

    public enum ClientState
    {
        ONLINE,
        RECEIVING
    }

    /// <summary>
    /// Instant message types between a device and this program.
    /// </summary>
    public enum ControlMessages
    {
        /// <summary>
        /// The explicit numbers keep each value fixed if members are reordered or added.
        /// </summary>
        USER_SAVED = 1,
        USER_LOGOFF = 2,
        PEER_PRESENT = 3,
        USER_BACKGROUND = 4,
        DEVICE_CHANGED = 5
    }

    /// <summary>
    /// Event-argument types with one value each, holding the new value of whatever changed.
    /// </summary>
    public class PicturesToTransferChangedArgs : EventArgs { public int PicturesToTransfer { get; set; } }
    public class StateChangedArgs : EventArgs { public DeviceState DeviceState { get; set; } }
    public class TransferringStateChangedArgs : EventArgs { public ClientState ClientState { get; set; } }
    public class TransferredImagesChangedArgs : EventArgs { public int TransferredImages { get; set; } }
    public class WallpaperChangedArgs : EventArgs { public string WallpaperPath { get; set; } }

    public class ReceivingProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The setters are private, so both values are fixed once the object is constructed.
        /// </summary>
        public ReceivingProgressChangedEventArgs(long received, long total)
        {
            Received = received;
            Total = total;
        }

        public long Received { get; private set; }
        public long Total { get; private set; }
    }
}
