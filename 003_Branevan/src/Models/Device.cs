using System;
using System.Linq;
using System.IO;
using dorroTix;
using System.Net;
using Microsoft.Win32;

using Branevan.Transfer;
using Branevan.Exceptions;
using Branevan.Managers;
using System.Net.Sockets;
using Branevan.Extensions;
using Branevan.Utils;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using dorroTix.Security;
using Branevan.Notifications;
using System.Drawing;
using System.Threading;
using System.Net.NetworkInformation;
using System.Globalization;

namespace Branevan.Models
{
    public class Device
    {
        #region Consts
        /// <summary>
        /// Suffix for partially received files, which hold a JSON header line followed by the bytes
        /// received so far.
        /// </summary>
        private const string                INTRANSFER_EXT = ".intransfer";
        /// <summary>
        /// Month folder for media files, e.g. created 2015-08-14 gives "2015-08".
        /// </summary>
        private const string                FOLDER_NAME_FORMAT = "yyyy-MM";
        #endregion

        #region Delegates
        public delegate void                OnDeviceChanged(object sender, EventArgs e);
        public delegate void                OnDeviceDeleted(object sender, EventArgs e);
        public delegate void                OnPicturesToTransferChanged(object sender, PicturesToTransferChangedArgs e);
        public delegate void                OnReceivingProgressChanged(object sender, ReceivingProgressChangedEventArgs e);
        public delegate void                OnReceivingStarted(object sender, EventArgs e);
        public delegate void                OnReceivingStopped(object sender, EventArgs e);
        public delegate void                OnStateChanged(object sender, StateChangedArgs e);
        public delegate void                OnTransferingStateChanged(object sender, TransferringStateChangedArgs e);
        public delegate void                OnTransferredImagesChanged(object sender, TransferredImagesChangedArgs e);
        public delegate void                OnWallpaperChanged(object sender, WallpaperChangedArgs e);
        #endregion

        #region Static Properties & Methods
        public static Device                LocalDevice     = null;

        private static Counter               TransferringCounter = new Counter();

        /// <summary>
        /// Recomputed on each read as SHA-256 of product id, host name and first MAC address. If
        /// any of these changes, the UID changes and GetLocalDeviceOrNew no longer finds the stored
        /// record. When ProductId is absent, the fixed default is hashed instead.
        /// </summary>
        public static string HostUID
        {
            get
            {
                string ProductId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId", "00000-000-0000000-00000").ToString();
                string Hostname = Dns.GetHostName();
                string MacAddress = GetMacAddress();

                return (ProductId + Hostname + MacAddress).ToSHA256();
            }
        }

        /// <summary>
        /// Static watcher on the Desktop key. Any change there rebuilds the thumbnail and raises
        /// WallpaperChanged on the local device.
        /// </summary>
        private static RegistryChangeMonitor wallpaperMonitor = new RegistryChangeMonitor(@"HKEY_CURRENT_USER\Control Panel\Desktop", new RegistryChangeHandler(
            (object s, RegistryChangeEventArgs e) =>
            {
                CreateLocalDeviceWallpaperThumbnail();
            }));

        /// <summary>
        /// Writes a 334×189 JPEG at quality 85 to AppData "wallpaper". The path is returned even
        /// when the thumbnail could not be made, so callers may get a stale or absent file.
        /// Failures such as no wallpaper set or an unreadable image are swallowed.
        /// </summary>
        private static String CreateLocalDeviceWallpaperThumbnail(bool fireEvent = true)
        {
            String wallpaper = Path.Combine(UserSettingsManager.AppDataFolder, "wallpaper");

            try
            {
                // Gets wallpaper from this registry key and save the file.
                // NOTE: This could fail in rare cases.
                // http://stackoverflow.com/questions/1620013/c-sharp-get-desktop-wallpaper-from-a-remote-desktop-session
                // http://pinvoke.net/default.aspx/user32/SystemParametersInfo.html#comments 
                string currentWallpaperPath = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "Wallpaper", "") as string;
                using (Image wallpaperImage = Image.FromFile(currentWallpaperPath))
                using (Image wallpaperThumbnail = wallpaperImage.GetThumbnailImage(334, 189, null, new IntPtr()))
                {
                    File.Delete(wallpaper);
                    ImageUtils.SaveJpeg(wallpaper, wallpaperThumbnail, 85);
                }
            }
            catch (Exception)
            {
            }

            // WallpaperPath calls this with false. RefreshWallpaper reads WallpaperPath, so
            // passing true from there would recurse without end.
            if (fireEvent && LocalDevice != null)
            {
                LocalDevice.RefreshWallpaper();
            }

            return wallpaper;
        }

        /// <summary>
        /// Returns a new wrapper on each call, so events subscribed on an earlier wrapper do not
        /// carry over. Returns null when no record matches.
        /// </summary>
        public static Device FindDeviceByUID(Guid guid)
        {
            VObject devVObj = ZALVETORManager.Instance.VNIndexManager.QueryObjects(String.Format("\"UID\":\"{0}\"", guid.ToString()), 0).FirstOrDefault();
            if (devVObj == null)
            {
                return null;
            }

            return new Device(devVObj);
        }

        public static Device FindDeviceByUUID(string UUID)
        {
            VObject devVObj = ZALVETORManager.Instance.VNIndexManager.QueryObjects(String.Format("\"Properties.device_uuid\":\"{0}\"", UUID), 0).FirstOrDefault();
            if (devVObj == null)
            {
                return null;
            }

            return new Device(devVObj);
        }

        /// <summary>
        /// A new device is not stored until SaveChanges. LastTransferDate MinValue marks a device
        /// that has not transferred yet.
        /// </summary>
        public static Device GetLocalDeviceOrNew()
        {
            VObject devVObj = ZALVETORManager.Instance.VNIndexManager.QueryObjects(String.Format("\"Properties.device_uuid\":\"{0}\"", Device.HostUID), 0).FirstOrDefault();
            if (devVObj == null)
            {
                return new Device()
                {
                    UUID                = Device.HostUID,
                    Alias               = Dns.GetHostName(),
                    CreateDate          = System.DateTime.Now,
                    LastTransferDate    = System.DateTime.MinValue,
                    PicturesToTransfer  = 0,
                    TransferredImages   = 0,
                    Type                = DeviceType.RECEIVER
                };
            }

            return new Device(devVObj);
        }

        /// <summary>
        /// Returns the first interface address with at least 12 hex characters, so interface order
        /// decides the result. Returns "" when there is none, and HostUID then rests on product id
        /// and host name alone.
        /// </summary>
        private static String GetMacAddress()
        {
            string macAddresses = string.Empty;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                string mac = nic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrEmpty(mac) && mac.Length >= 12)
                {
                    macAddresses = mac;
                    return macAddresses;
                }
            }

            return "";
        }
        #endregion


        #region Fields
        private VObject             deviceObject;
        
        private Peer                _peer;
        private bool                transferring = false;
        private Thread              transferThread = null;

        private OnDeviceChanged     m_OnDeviceChanged;
        private OnDeviceDeleted     m_OnDeviceDeleted;
        private OnTransferredImagesChanged m_OnTransferredImagesChanged;
        private OnPicturesToTransferChanged m_OnPicturesToTransferChanged;
        private static OnTransferingStateChanged m_OnTransferingStateChanged;
        private OnStateChanged      m_OnStateChanged;
        private OnWallpaperChanged  m_OnWallpaperChanged;

        private OnReceivingProgressChanged m_OnReceivingProgressChanged;
        private OnReceivingStarted  m_OnReceivingStarted;
        private OnReceivingStopped  m_OnReceivingStopped;
        #endregion

        #region Properties
        /// <summary>
        /// Setting goes through SetObject, which raises DeviceChanged.
        /// </summary>
        public VObject              VObject
        {
            get { return deviceObject; }
            set { SetObject(value); }
        }

        public Guid                 UID
        {
            get { return deviceObject.UID; }
        }

        public String               Username
        {
            get { return deviceObject["Username"]; }
            set { deviceObject["Username"] = value; }
        }

        public Guid                 UserUID
        {
            // new Guid throws when the stored value is missing or malformed.
            get { return new Guid(deviceObject["user_uid"]); }
            set { deviceObject["user_uid"] = value.ToString(); }
        }

        public String               UUID
        {
            get { return deviceObject["device_uuid"]; }
            set { deviceObject["device_uuid"] = value; }
        }

        public String               Alias
        {
            get { return deviceObject["device_alias"]; }
            set { deviceObject["device_alias"] = value; }
        }

        /// <summary>
        /// Stored in invariant "yyyy-MM-dd HH:mm:ss", e.g. "2015-08-14 09:30:00", so fractions of a
        /// second are lost. Missing or unparsable values read as DateTime.MinValue.
        /// </summary>
        public DateTime             CreateDate
        {
            get {
                DateTime d;

                d = deviceObject["create_date"].ParseExactOrDefault("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTime.MinValue);

                return d;
            }
            set { 
                deviceObject["create_date"] = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); 
            }
        }

        public DateTime             LastTransferDate
        {
            get {
                DateTime d;

                d = deviceObject["last_trans_date"].ParseExactOrDefault("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTime.MinValue);

                return d; ;
            }
            set { 
                deviceObject["last_trans_date"] = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); 
            }
        }

        /// <summary>
        /// Clamped at 0 on read and on write, so decrementing at 0 leaves 0. Missing or non-numeric
        /// values read as 0. The event carries the clamped value.
        /// </summary>
        public Int32                PicturesToTransfer
        {
            get {
                try
                {
                    return Math.Max(0, Int32.Parse(deviceObject["pictures_to_transfer"]));
                }
                catch
                {
                    return 0;
                }
            }
            set {
                deviceObject["pictures_to_transfer"] = Math.Max(0, value).ToString();
                Helper.Raise(m_OnPicturesToTransferChanged, this, new PicturesToTransferChangedArgs() { PicturesToTransfer = Math.Max(0, value) });
            }
        }

        private object TransferredImagesMutex = new object();
        /// <summary>
        /// The lock covers each get and each set on its own. The event is raised while the lock is
        /// held.
        /// </summary>
        public Int32                TransferredImages 
        {
            get 
            {
                lock (TransferredImagesMutex)
                {
                    try
                    {
                        return Int32.Parse(deviceObject["trans_images"]);
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
            set 
            {
                lock (TransferredImagesMutex)
                {
                    deviceObject["trans_images"] = value.ToString();
                    Helper.Raise(m_OnTransferredImagesChanged, this, new TransferredImagesChangedArgs() { TransferredImages = value });
                }
            }
        }

        public String               Version
        {
            get { return deviceObject["version"]; }
            set { deviceObject["version"] = value; }   
        }

        /// <summary>
        /// StateChanged and the notification fire only when a peer appears, disappears or changes
        /// UID. Setting the same peer again is silent. The local device gets no notification.
        /// </summary>
        public Peer                 Peer
        {
            get { return _peer; }
            set 
            {
                Peer old = _peer;
                _peer = value; 

                if (old == null && _peer != null || (old != null && _peer == null) || (old != null && _peer != null && old.UID != _peer.UID))
                {
                    Helper.Raise(m_OnStateChanged, this, new StateChangedArgs() { DeviceState = State });
                    if (this != Device.LocalDevice)
                    {
                        NotificationWindow.ShowDeviceStateChanged(Alias, this.State);
                    }
                }
            }
        }

        /// <summary>
        /// Stored codes are "0", "1" and "2". Any other number, e.g. "3", reads as SENDER_RECEIVER
        /// without logging. Parse failures are logged and read the same way.
        /// </summary>
        public DeviceType           Type
        {
            get {
                try
                {
                    switch (int.Parse(deviceObject["type"]))
                    {
                        case 0:
                            return DeviceType.SENDER_RECEIVER;
                        case 1:
                            return DeviceType.RECEIVER;
                        case 2:
                            return DeviceType.SENDER;
                    }
                }
                catch (Exception e)
                {
                    EventManager.Instance.Error(e);
                }

                return DeviceType.SENDER_RECEIVER;
            }
            set {
                switch (value)
                {
                    case DeviceType.SENDER_RECEIVER:
                            deviceObject["type"] = "0";
                            break;
                    case DeviceType.RECEIVER:
                            deviceObject["type"] = "1";
                            break;
                    case DeviceType.SENDER:
                            deviceObject["type"] = "2";
                            break;
                }
            }
        }

        /// <summary>
        /// TRANSFERRING outranks peer presence and is reported even when Peer is null.
        /// </summary>
        public DeviceState          State
        {
            get
            {
                if (transferring)
                {
                    return DeviceState.TRANSFERRING;
                }

                if (Peer == null)
                {
                    return DeviceState.OFFLINE;
                }

                return DeviceState.ONLINE;
            }
        }
        
        /// <summary>
        /// For the local device, every read regenerates the thumbnail. Other devices' wallpapers
        /// are kept in AppData under their UUID and written by USER_BACKGROUND.
        /// </summary>
        public String               WallpaperPath
        {
            get
            {
                if (LocalDevice != null && LocalDevice.UID == UID)
                {
                    return CreateLocalDeviceWallpaperThumbnail(false);
                }

                return Path.Combine(UserSettingsManager.AppDataFolder, UUID);
            }

        }
        #endregion

        #region Event Bindings

        /// <summary>
        /// Lock-free add and remove: the swap is retried when another thread changed the delegate
        /// between the read and CompareExchange. The other events below work the same way.
        /// </summary>
        public event OnDeviceChanged DeviceChanged
        {
            add 
            {
                OnDeviceChanged tmp;

                do
                {
                    tmp = m_OnDeviceChanged;
                }
                while(System.Threading.Interlocked.CompareExchange<OnDeviceChanged>(ref m_OnDeviceChanged, (OnDeviceChanged)Delegate.Combine(tmp, value), tmp) != tmp);              
            }
            remove 
            {
                OnDeviceChanged tmp;

                do
                {
                    tmp = m_OnDeviceChanged;
                }
                while(System.Threading.Interlocked.CompareExchange<OnDeviceChanged>(ref m_OnDeviceChanged, (OnDeviceChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }


        public event OnDeviceDeleted DeviceDeleted
        {
            add 
            {
                OnDeviceDeleted tmp;

                do
                {
                    tmp = m_OnDeviceDeleted;
                }
                while(System.Threading.Interlocked.CompareExchange<OnDeviceDeleted>(ref m_OnDeviceDeleted, (OnDeviceDeleted)Delegate.Combine(tmp, value), tmp) != tmp);              
            }
            remove 
            {
                OnDeviceDeleted tmp;

                do
                {
                    tmp = m_OnDeviceDeleted;
                }
                while(System.Threading.Interlocked.CompareExchange<OnDeviceDeleted>(ref m_OnDeviceDeleted, (OnDeviceDeleted)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnTransferredImagesChanged TransferredImagesChanged
        {
            add
            {
                OnTransferredImagesChanged tmp;

                do
                {
                    tmp = m_OnTransferredImagesChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnTransferredImagesChanged>(ref m_OnTransferredImagesChanged, (OnTransferredImagesChanged)Delegate.Combine(tmp, value), tmp) != tmp);
            }
            remove
            {
                OnTransferredImagesChanged tmp;

                do
                {
                    tmp = m_OnTransferredImagesChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnTransferredImagesChanged>(ref m_OnTransferredImagesChanged, (OnTransferredImagesChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnPicturesToTransferChanged PicturesToTransferChanged
        {
            add
            {
                OnPicturesToTransferChanged tmp;

                do
                {
                    tmp = m_OnPicturesToTransferChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnPicturesToTransferChanged>(ref m_OnPicturesToTransferChanged, (OnPicturesToTransferChanged)Delegate.Combine(tmp, value), tmp) != tmp);
            }
            remove
            {
                OnPicturesToTransferChanged tmp;

                do
                {
                    tmp = m_OnPicturesToTransferChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnPicturesToTransferChanged>(ref m_OnPicturesToTransferChanged, (OnPicturesToTransferChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        /// <summary>
        /// Static: one subscriber list for all devices.
        /// </summary>
        public static event OnTransferingStateChanged TransferringStateChanged
        {
            add
            {
                OnTransferingStateChanged tmp;

                do
                {
                    tmp = m_OnTransferingStateChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnTransferingStateChanged>(ref m_OnTransferingStateChanged, (OnTransferingStateChanged)Delegate.Combine(tmp, value), tmp) != tmp);
            }
            remove
            {
                OnTransferingStateChanged tmp;

                do
                {
                    tmp = m_OnTransferingStateChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnTransferingStateChanged>(ref m_OnTransferingStateChanged, (OnTransferingStateChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnStateChanged StateChanged
        {
            add 
            {
                OnStateChanged tmp;

                do
                {
                    tmp = m_OnStateChanged;
                }
                while(System.Threading.Interlocked.CompareExchange<OnStateChanged>(ref m_OnStateChanged, (OnStateChanged)Delegate.Combine(tmp, value), tmp) != tmp);

            }
            remove 
            {
                OnStateChanged tmp;

                do
                {
                    tmp = m_OnStateChanged;
                }
                while(System.Threading.Interlocked.CompareExchange<OnStateChanged>(ref m_OnStateChanged, (OnStateChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnWallpaperChanged WallpaperChanged
        {
            add
            {
                OnWallpaperChanged tmp;

                do
                {
                    tmp = m_OnWallpaperChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnWallpaperChanged>(ref m_OnWallpaperChanged, (OnWallpaperChanged)Delegate.Combine(tmp, value), tmp) != tmp);

            }
            remove
            {
                OnWallpaperChanged tmp;

                do
                {
                    tmp = m_OnWallpaperChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnWallpaperChanged>(ref m_OnWallpaperChanged, (OnWallpaperChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnReceivingProgressChanged ReceivingProgressChanged
        {
            add
            {
                OnReceivingProgressChanged tmp;

                do
                {
                    tmp = m_OnReceivingProgressChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnReceivingProgressChanged>(ref m_OnReceivingProgressChanged, (OnReceivingProgressChanged)Delegate.Combine(tmp, value), tmp) != tmp);

            }
            remove
            {
                OnReceivingProgressChanged tmp;

                do
                {
                    tmp = m_OnReceivingProgressChanged;
                }
                while (System.Threading.Interlocked.CompareExchange<OnReceivingProgressChanged>(ref m_OnReceivingProgressChanged, (OnReceivingProgressChanged)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnReceivingStarted ReceivingStarted
        {
            add
            {
                OnReceivingStarted tmp;

                do
                {
                    tmp = m_OnReceivingStarted;
                }
                while (System.Threading.Interlocked.CompareExchange<OnReceivingStarted>(ref m_OnReceivingStarted, (OnReceivingStarted)Delegate.Combine(tmp, value), tmp) != tmp);

            }
            remove
            {
                OnReceivingStarted tmp;

                do
                {
                    tmp = m_OnReceivingStarted;
                }
                while (System.Threading.Interlocked.CompareExchange<OnReceivingStarted>(ref m_OnReceivingStarted, (OnReceivingStarted)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }

        public event OnReceivingStopped ReceivingStopped
        {
            add
            {
                OnReceivingStopped tmp;

                do
                {
                    tmp = m_OnReceivingStopped;
                }
                while (System.Threading.Interlocked.CompareExchange<OnReceivingStopped>(ref m_OnReceivingStopped, (OnReceivingStopped)Delegate.Combine(tmp, value), tmp) != tmp);

            }
            remove
            {
                OnReceivingStopped tmp;

                do
                {
                    tmp = m_OnReceivingStopped;
                }
                while (System.Threading.Interlocked.CompareExchange<OnReceivingStopped>(ref m_OnReceivingStopped, (OnReceivingStopped)Delegate.Remove(tmp, value), tmp) != tmp);
            }
        }
        #endregion

        #region Construction
        public Device()
        {
            deviceObject = new VObject();
        }

        public Device(VObject vobject)
        {
            deviceObject = vobject;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Replaces the backing record. Every property then reads from the new object.
        /// </summary>
        public void SetObject(VObject o)
        {
            deviceObject = o;
            m_OnDeviceChanged.RaiseEvent(this, new EventArgs());
        }

        /// <summary>
        /// Without a peer the message is dropped, not queued.
        /// </summary>
        public void SendControlMessage(ControlMessages message)
        {
            if (Peer != null)
            {
                ZALVETORManager.Instance.SendInstantMessage(Peer, "", (int)message);
            }
        }

        public void SendControlMessage(byte[] data, ControlMessages message)
        {
            if (Peer != null)
            {
                ZALVETORManager.Instance.SendInstantMessage(Peer, data, (int)message);
            }
        }

        public void SendControlMessage(String data, ControlMessages message)
        {
            if (Peer != null)
            {
                ZALVETORManager.Instance.SendInstantMessage(Peer, data, (int)message);
            }
        }

        public void SendUserSaved()
        {
            SendControlMessage(ControlMessages.USER_SAVED);
        }

        public void SendUserLogout()
        {
            SendControlMessage(ControlMessages.USER_LOGOFF);
        }

        public void SendUserOnline()
        {
            SendControlMessage(ControlMessages.PEER_PRESENT);
        }

        /// <summary>
        /// Builds a fresh thumbnail, which also raises the local WallpaperChanged. If the file
        /// can't be read, an empty array is sent, and the receiver writes an empty file.
        /// </summary>
        public void SendUserWallpaper()
        {
            byte[] wallpaperBytes = new byte[0];

            String thumb = CreateLocalDeviceWallpaperThumbnail();

            try
            {
                wallpaperBytes = File.ReadAllBytes(thumb);
            }
            catch (Exception)
            {
            }

            SendControlMessage(wallpaperBytes, ControlMessages.USER_BACKGROUND);
        }

        public void SendDeviceChanged(byte[] UID)
        {
            SendControlMessage(UID, ControlMessages.DEVICE_CHANGED);
        }

        /// <summary>
        /// The order matters: the transfer is aborted before the socket closes, and _peer is
        /// cleared directly instead of through the Peer setter. StateChanged and the notification
        /// are then raised exactly once, here. Socket errors are ignored because the socket may
        /// already be closed.
        /// </summary>
        public void DestroyDevicePeer()
        {
            if (Peer != null)
            {
                AbortTransfer();

                try
                {
                    Peer.Socket.Shutdown(SocketShutdown.Both);
                    Peer.Socket.Close();
                }
                catch
                {
                }

                _peer = null;
                Helper.Raise(m_OnStateChanged, this, new StateChangedArgs() { DeviceState = this.State});
                if (this != Device.LocalDevice)
                {
                    NotificationWindow.ShowDeviceStateChanged(Alias, this.State);
                }
            }
        }

        /// <summary>
        /// Abort raises ThreadAbortException in doTransfer, whose catch and finally report the
        /// session and close the socket.
        /// </summary>
        private void AbortTransfer()
        {
            try
            {
                if (transferThread != null)
                {
                    transferThread.Abort();
                }
                transferThread = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// One transfer thread per device. Any running one is aborted before the new one starts.
        /// When the field is still null, the exception from Abort is swallowed. As a background
        /// thread, it doesn't keep the process alive.
        /// </summary>
        public void StartTransfer(Peer p, Guid TransactionUID)
        {
            try
            {
                transferThread.Abort();
            }
            catch
            {

            }

            transferThread = new Thread(doTransfer);
            transferThread.IsBackground = true;
            transferThread.Start
                ( 
                    new TransferData()
                        { 
                            Peer = p,
                            TransactionUID = TransactionUID, 
                            Settings = new TransferSettings() 
                        } 
                );
        }

        /// <summary>
        /// DeviceOnline is reported only when the device had no peer before. The finally runs
        /// however the loop ends: it closes the socket and saves the local device record.
        /// </summary>
        private void doTransfer(object obj)
        {
            if (!(obj is TransferData)) return;
            TransferData data = obj as TransferData;

            if (Peer == null)
            {
                Peer = data.Peer;
                EventManager.Instance.DeviceOnline(UUID);
            }

            if (Peer != data.Peer)
            {
                Peer = data.Peer;
            }

            setSettings(data);
            
            try
            {
                TotalTransferredThisSession = 0;
                whileTransferLoop(data);
            }
            catch (ThreadAbortException)
            {
                // The session summary here covers aborts only. A normal run shows it inside the
                // loop when the pending count reaches 0.
                if (TotalTransferredThisSession > 0)
                {
                    NotificationWindow.ShowLatestTransferred(Alias, TotalTransferredThisSession);
                    EventManager.Instance.PhotosReceived(TotalTransferredThisSession);
                }
            }
            finally
            {
                try
                {
                    data.Peer.Socket.Shutdown(SocketShutdown.Both);
                    data.Peer.Socket.Close();
                }
                catch
                {
                }

                Device.LocalDevice.SaveChanges();
            }
        }

        private int TotalTransferredThisSession = 0;

        /// <summary>
        /// Per file, the loop receives a header line, checks it, replies error, skip or ok (with an
        /// offset when resuming), receives the body, then replies completed. It goes on with the
        /// next header on the same socket. A break or return ends the session, and doTransfer's
        /// finally closes the socket.
        /// </summary>
        private void whileTransferLoop(TransferData data)
        {
            bool close = false;

            while(!data.CloseSocket)
            {
                if (Peer == null)
                {
                    Peer = data.Peer;
                }

                // Runs before waiting for the next header, so the summary and save happen as soon
                // as nothing is pending.
                if (PicturesToTransfer == 0)
                {
                    NotificationWindow.ShowLatestTransferred(Alias, TotalTransferredThisSession);
                    Device.LocalDevice.SaveChanges();
                }

                FileTransferHeader header;
                try
                {
                    header = getHeader(data);
                }
                catch(CancelTransferException)
                {
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch(Exception e)
                {
                    // Error reporting runs on the UI thread. Invoke blocks this thread until the
                    // UI has handled it.
                    Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        EventManager.Instance.Error("TransferLoop: Get Header", e);
                    }));
                    break;
                }

                try
                {
                    checkLocalDevice(header, data);
                }
                catch (LocalDeviceNotFoundException)
                {
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        EventManager.Instance.Error("TransferLoop: Check local device", e);
                    }));
                    break;
                }

                // An empty filename or a size below 1 has already been answered with an error. The
                // loop then waits for the next header instead of ending.
                try
                {
                    checkHeaderForErrors(header, data);
                }
                catch (BadFilenameException)
                {
                    continue;
                }
                catch(BadFileSizeException)
                {
                    continue;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        EventManager.Instance.Error("TransferLoop: Check Header", e);
                    }));
                    break;
                }
                
                String filePath = getFilePathToStoreFile(header, data); //eg: "2015-08\IMAGE.JPG"

                try
                {
                    checkIfFileExists(filePath, header, data);
                }
                catch(FileAlreadyExistsWithSameLengthException)
                {
                    // Same name and same length count as already received. The pending count goes
                    // down, but TransferredImages does not go up.
                    sendResponseSkip(data);
                    PicturesToTransfer -= 1;
                    continue; //Send the next file
                }
                catch(FileExistsWithDifferentLengthException)
                {
                    // Same name but different length is stored under the next free name in the
                    // same folder. The partial-file search then uses that name.
                    filePath = FileManager.Instance.FindNextAvaiableFileName(filePath, Path.GetDirectoryName(filePath));
                }
                catch(FileNotExistsException)
                {

                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        EventManager.Instance.Error("TransferLoop: Check if file exists", e);
                    }));
                    break;
                }

                //Check to see continue or create new file
                FileTransferData fileData = new FileTransferData()
                {
                    FilePath    = filePath,
                    Received    = 0
                };

                // fileData is changed in place. Even when this throws, InTransferPath and FilePath
                // hold the free name the search stopped at, and createInTransferFile uses that
                // name.
                try
                {
                    fileData = getInTransferFile(fileData, header, data);
                }
                catch (FileNotExistsException)
                {
                }

                try
                {
                    // Received 0 means a new partial file, and the sender starts from byte 0.
                    // Otherwise the file is opened for append, and the offset tells the sender
                    // where to resume, e.g. "ok" with offset 400000 for 400,000 bytes already
                    // stored.
                    if (fileData.Received == 0)
                    { //This is a brand new file -- create files
                        fileData.WriteStream = createInTransferFile(data, fileData, header);
                        sendResponseOk(data);
                    }
                    else 
                    { //Continue previous file
                        fileData.WriteStream = File.Open(fileData.InTransferPath, FileMode.Append, FileAccess.Write);
                        sendResponseOk(data, fileData.Received);
                    }
                }
                catch (ThreadAbortException)
                {
                    if (fileData.WriteStream != null)
                    {
                        fileData.WriteStream.Close();
                    }
                    close = true;
                }
                catch (Exception e)
                {
                    Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        EventManager.Instance.Error("TransferLoop: Create InTrasfer File", e);
                    }));
                    if (fileData.WriteStream != null)
                    {
                        fileData.WriteStream.Close();
                    }
                    close = true;
                }

                if (close)
                {
                    return;
                }

                // transferring is true only while a body is being received, so State shows
                // TRANSFERRING only then.
                transferring = true;

                // TransferringCounter is static and shared by all devices. RECEIVING is raised
                // when the first device starts receiving (count reaches 1), and ONLINE when the
                // last one stops (count back to 0).
                if (TransferringCounter.Add() == 1)
                {
                    Helper.Raise(m_OnTransferingStateChanged, this, new TransferringStateChangedArgs() {ClientState = ClientState.RECEIVING});
                }

                Helper.Raise(m_OnStateChanged, this, new StateChangedArgs() { DeviceState = this.State });

                // A peer that closes mid-file reaches the catch below as CancelTransferException
                // and is logged like any other error.
                try
                {
                    try
                    {
                        writeReceivedData(data, fileData, header);
                    }
                    catch (ThreadAbortException)
                    {
                        close = true;
                    }
                    catch (Exception e)
                    {
                        Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                        {
                            EventManager.Instance.Error("TransferLoop: Write Received Data", e);
                        }));
                        close = true;
                    }
                }
                finally
                {
                    // Runs however the body receive ends, so Sub always pairs with the Add above
                    // and the stream is closed.
                    if (m_OnReceivingStopped != null)
                    {
                        m_OnReceivingStopped(this, new EventArgs());
                    }

                    if (fileData.WriteStream != null)
                    {
                        fileData.WriteStream.Close();
                    }

                    transferring = false;

                    if (TransferringCounter.Sub() == 0)
                    {
                        Helper.Raise(m_OnTransferingStateChanged, this, new TransferringStateChangedArgs() { ClientState = ClientState.ONLINE });
                    }

                    Helper.Raise(m_OnStateChanged, this, new StateChangedArgs() { DeviceState = this.State });
                }

                if (close)
                {
                    return;
                }

                // writeReceivedData returns normally only once Received reaches filesize, so this
                // holds whenever close is still false.
                if (fileData.Received >= header.filesize)
                {
                    try
                    {
                        createOriginalFile(data, fileData, header);
                    }
                    catch (ThreadAbortException)
                    {
                        close = true;
                    }
                    catch (Exception e)
                    {
                        Global.MainWindow.Dispatcher.Invoke((Action)(() =>
                        {
                            EventManager.Instance.Error("TransferLoop: Create Original File", e);
                        }));
                        close = true;
                    }
                    finally
                    {
                        if (fileData.ReadStream != null)
                        {
                            fileData.ReadStream.Close();
                        }

                        if (fileData.WriteStream != null)
                        {
                            fileData.WriteStream.Close();
                        }
                    }

                    if (close)
                    {
                        return;
                    }

                    PicturesToTransfer -= 1;
                    TransferredImages += 1;
                    TotalTransferredThisSession++;

                    EventManager.Instance.PhotoReceived();

                    // The local device's count adds up files from every sender. It is the record
                    // saved in doTransfer's finally and when the pending count reaches 0.
                    Device.LocalDevice.TransferredImages += 1;
                    Device.LocalDevice.LastTransferDate = DateTime.Now;
                    LatestTransferredManager.Instance.AddPicture(fileData.FilePath);

                    //Send the next file
                    sendResponseCompleted(data);
                }

                if (PicturesToTransfer == 0)
                {
                    NotificationWindow.ShowLatestTransferred(Alias, TotalTransferredThisSession);
                    EventManager.Instance.PhotosReceived(TotalTransferredThisSession);
                }
            }

        }


        /// <summary>
        /// Encryption is on unless the peer's "encryption" value is "0". The first 16 bytes of
        /// TunnelSecretData are the 128-bit key. Bytes 16–31 go in as the last argument.
        /// </summary>
        private void setSettings(TransferData data)
        {
            data.Peer.Socket.Blocking = true;

            data.Settings.UseEncryption = Convert.ToString(data.Peer["encryption"]) != "0";

            data.Settings.AESStream
                = new AESNetworkStream(
                     AES.KeySize.b128,
                     data.Peer.TunnelSecretData.Take(16).ToArray(),
                     AES.Mode.ECB,
                     data.Peer.TunnelSecretData.Skip(16).Take(16).ToArray()
                );

            // One 32,768-byte buffer (4096 × 8) serves header reads, body reads, encrypted
            // responses and the final file copy. All of these run on the transfer thread.
            data.Buffer = new byte[4096 * 8];
            // The same serializer reads headers from the socket and from partial files, and writes
            // them into partial files.
            data.Serializer = new DataContractJsonSerializer(typeof(FileTransferHeader));
        }


        /// <summary>
        /// The header is one line of JSON ending in '\n'. Reading stops only when the last
        /// decrypted byte of a receive is '\n'. The sender has to wait for the ok response before
        /// sending file bytes, because bytes after the newline in the same read would go into the
        /// header stream.
        /// </summary>
        private FileTransferHeader getHeader(TransferData data)
        {
            FileTransferHeader header = null;

            using (MemoryStream memStream = new MemoryStream())
            {
                int len;
                int count;

                do
                {
                    len = data.Peer.Socket.Receive(data.Buffer);
                    // A receive of 0 bytes means the peer closed the socket. CloseSocket then
                    // stops the outer loop, and the exception ends it right away.
                    if (len <= 0)
                    {
                        data.CloseSocket = true;
                        throw new CancelTransferException();
                    }
                    else
                    {
                        count = 0;
                        if (data.Settings.UseEncryption)
                        {
                            data.Settings.AESStream.WriteForDeCrypt(data.Buffer, 0, len);
                            count = data.Settings.AESStream.ReadDeCrypted(data.Buffer, 0, 0);
                        }
                        else
                        {
                            count = len;
                        }

                        // With encryption on, count can be 0 while the decrypter waits for more
                        // input. The loop keeps reading in that case.
                        if (count > 0)
                        {
                            memStream.Write(data.Buffer, 0, count);
                        }
                    }
                }
                while (count == 0 || data.Buffer[count - 1] != '\n');

                if (data.CloseSocket)
                {
                    throw new CancelTransferException();
                }

                memStream.Position = 0;
                header = (FileTransferHeader)data.Serializer.ReadObject(memStream);
            }

            return header;
        }

        /// <summary>
        /// The error reply is sent before throwing. The loop then ends.
        /// </summary>
        private void checkLocalDevice(FileTransferHeader header, TransferData data)
        {
            if (Device.LocalDevice == null)
            {
                sendResponse(data, "error", 0, 172, "Reciever Error - no referent device object!");
                throw new LocalDeviceNotFoundException();
            }
        }

        private void checkHeaderForErrors(FileTransferHeader header, TransferData data)
        {
            if (Helper.EmptyIfNull(header.filename) == "")
            {
                sendResponse(data, "error", 0, 52, "Filename is invalid");
                throw new BadFilenameException();
            }

            if (header.filesize < 1)
            {
                sendResponse(data, "error", 0, 228, "Filesize is invalid");
                throw new BadFileSizeException();
            }
        }

        /// <summary>
        /// Forward slashes become backslashes, and only the last path segment is kept, so the
        /// sender's folders are dropped. Media files go to a month folder taken from
        /// header.created, or from now if it doesn't parse; other files go to "Other". Example:
        /// "DCIM/100/IMG_1.JPG" created "2015-08-14 09:30:00.123" is stored as
        /// StoreFolder\2015-08\IMG_1.JPG.
        /// </summary>
        private string getFilePathToStoreFile(FileTransferHeader header, TransferData data)
        {
            header.filename = header.filename.Replace(@"/", @"\");
            String filename = header.filename.Split('\\').Last();
            String folderName;

            String extension = Path.GetExtension(header.filename);
            if (MediaUtils.IsMediaExtension(extension))
            {
                DateTime timestamp    = header.created.ParseExactOrDefault("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTime.Now);
                folderName  = timestamp.ToString(FOLDER_NAME_FORMAT);
            }
            else
            {
                folderName = "Other";
            }

            String folder       = 
                Path.Combine(
                    UserSettingsManager.Instance.StoreFolder,
                    folderName);

            String filePath     = Path.Combine(folder, filename);

            return filePath;
        }

        /// <summary>
        /// Always throws. The result is the type of the exception. Only the length is compared, not
        /// the content.
        /// </summary>
        private void checkIfFileExists(string filePath, FileTransferHeader header, TransferData data)
        {
            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);

                if (fileInfo.Length == header.filesize)
                {
                    throw new FileAlreadyExistsWithSameLengthException();
                }
                else
                {
                    throw new FileExistsWithDifferentLengthException();
                }
            }
            else
            {
                throw new FileNotExistsException();
            }
        }

        /// <summary>
        /// Tries "NAME.EXT.intransfer" first, then "NAME_0.EXT.intransfer", "NAME_1.EXT.intransfer"
        /// and so on. It returns when a partial file's header has the same crc and filesize, which
        /// resumes that file. It throws FileNotExistsException at the first name that doesn't
        /// exist. FilePath follows the name being tried, so "IMG.JPG" becomes "IMG_0.JPG" after one
        /// mismatch.
        /// </summary>
        private FileTransferData getInTransferFile(FileTransferData fileData, FileTransferHeader header, TransferData data)
        {
            String inTransfer = Path.Combine(
                Path.GetDirectoryName(fileData.FilePath), 
                    Path.GetFileNameWithoutExtension(fileData.FilePath) + "_{0}" + Path.GetExtension(fileData.FilePath) + INTRANSFER_EXT);

            fileData.InTransferPath = fileData.FilePath + INTRANSFER_EXT;
            
            bool foundFile = false;
            int cnt = 0;
            
            do
            {
                // Reset on every pass because getHeaderFromInTransferFile overwrites Received for
                // each candidate it reads.
                fileData.Received = 0;

                //As in transfer path exists - lets get the header from this and match it
                if (File.Exists(fileData.InTransferPath))
                {
                    //Gets an "InTransfer" header and that will let me know if I can use this file
                    FileTransferHeader inTransferHeader;
                    try
                    {
                        inTransferHeader = this.getHeaderFromInTransferFile(data, fileData);
                    }
                    catch (SerializationException)
                    {
                        inTransferHeader = new FileTransferHeader(); //A damaged header matches no file: the next name is used
                    }
                    
                    //Same header?
                    if (inTransferHeader.crc == header.crc && inTransferHeader.filesize == header.filesize)
                    {
                        return fileData;
                    }
                }
                else
                {
                    fileData.Received = 0;
                    
                    throw new FileNotExistsException();
                }

                //Used for new files
                fileData.InTransferPath = inTransfer.FormatWith(cnt);
                // Removing the suffix gives the final name, e.g. "IMG_0.JPG.intransfer" becomes
                // "IMG_0.JPG".
                fileData.FilePath = fileData.InTransferPath.Replace(INTRANSFER_EXT, "");
                cnt += 1;
            }
            while (!foundFile);

            return null;
        }


        /// <summary>
        /// The partial file holds the JSON header and '\n', then the body bytes. Everything up to
        /// and including the first '\n' is read as the header.
        /// </summary>
        private FileTransferHeader getHeaderFromInTransferFile(TransferData data, FileTransferData fileData)
        {
            FileTransferHeader header;
            using (MemoryStream memStreamHeader = new MemoryStream())
            using (FileStream inTransferReadStream = File.Open(fileData.InTransferPath, FileMode.Open, FileAccess.Read))
            {
                long inTransferLength = inTransferReadStream.Length;

                byte b;
                do
                {
                    b = (byte)inTransferReadStream.ReadByte();
                    memStreamHeader.WriteByte(b);
                }
                while (b != '\n' && inTransferReadStream.Position < inTransferReadStream.Length);

                long memHeaderLength = memStreamHeader.Length;

                memStreamHeader.Position = 0;

                header = (FileTransferHeader)data.Serializer.ReadObject(memStreamHeader);

                // Body bytes already stored, e.g. a 1,200-byte partial file with a 200-byte header
                // line gives Received = 1,000.
                fileData.Received = inTransferLength - memHeaderLength; 
            }

            return header;
        }

        /// <summary>
        /// Writes the header and a single '\n' in the same layout getHeaderFromInTransferFile reads
        /// back. The returned stream is positioned after the newline, so body bytes follow it.
        /// </summary>
        private FileStream createInTransferFile(TransferData data, FileTransferData fileData, FileTransferHeader header)
        {
            FileStream fileStream;

            String directoryPath = Path.GetDirectoryName(fileData.FilePath);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            fileStream = File.Open(fileData.InTransferPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);

            //Header
            data.Serializer.WriteObject(fileStream, header);
            fileStream.Write(new byte[] { (byte)'\n' }, 0, 1);

            return fileStream;
        }

        /// <summary>
        /// Received counts decrypted bytes. Any receive failure or zero-length read becomes
        /// CancelTransferException. Progress is raised at the start, after each chunk and at the
        /// end, always on the transfer thread.
        /// </summary>
        private void writeReceivedData(TransferData data, FileTransferData fileData, FileTransferHeader header)
        {

            if (m_OnReceivingStarted != null)
            {
                m_OnReceivingStarted(this, new EventArgs());
            }
            
            if (m_OnReceivingProgressChanged != null)
            {
                m_OnReceivingProgressChanged(this, new ReceivingProgressChangedEventArgs(fileData.Received, header.filesize));
            }
            

            int len = 0;

            do
            {
                if (fileData.Received < header.filesize)
                {
                    try
                    {
                        len = data.Peer.Socket.Receive(data.Buffer);

                        if (len > 0)
                        {
                            int count = 0;
                            if (data.Settings.UseEncryption)
                            {
                                data.Settings.AESStream.WriteForDeCrypt(data.Buffer, 0, len);
                                count = data.Settings.AESStream.ReadDeCrypted(data.Buffer, 0, 0);
                            }
                            else
                            {
                                count = len;
                            }

                            fileData.WriteStream.Write(data.Buffer, 0, count);
                            fileData.Received += count;

                            if (m_OnReceivingProgressChanged != null)
                            {
                                m_OnReceivingProgressChanged(this, new ReceivingProgressChangedEventArgs(fileData.Received, header.filesize));
                            }
                        }
                        else
                        {
                            throw new CancelTransferException();
                        }
                    }
                    catch
                    {
                        len = 0;
                        throw new CancelTransferException();
                    }
                }
            } while (len > 0 && fileData.Received < header.filesize);


            if (m_OnReceivingProgressChanged != null)
            {
                m_OnReceivingProgressChanged(this, new ReceivingProgressChangedEventArgs(fileData.Received, header.filesize));
            }
        }
        
        /// <summary>
        /// Copies only the body, which is the last Received bytes of the partial file, to FilePath.
        /// FileMode.Create overwrites any file already at that path. The partial file is then
        /// deleted, with one retry after a second if the delete fails.
        /// </summary>
        private void createOriginalFile(TransferData data, FileTransferData fileData, FileTransferHeader header)
        {
            fileData.WriteStream.Close();
            fileData.ReadStream = File.Open(fileData.InTransferPath, FileMode.Open, FileAccess.Read);
            // Skips the header line, e.g. 1,200 - 1,000 = 200.
            fileData.ReadStream.Position = fileData.ReadStream.Length - fileData.Received;

            fileData.WriteStream = File.Open(fileData.FilePath, FileMode.Create, FileAccess.Write);

            long filePosition = 0;
            int count = 0;

            do
            {
                count = fileData.ReadStream.Read(data.Buffer, 0, data.Buffer.Length);
                fileData.WriteStream.Write(data.Buffer, 0, count);
                filePosition += count;
            }
            while (filePosition < fileData.Received && count > 0);

            fileData.ReadStream.Close();
            fileData.WriteStream.Close();

            try
            {
                File.Delete(fileData.InTransferPath);
            }
            catch
            {
                Thread.Sleep(1000);

                try
                {
                    File.Delete(fileData.InTransferPath);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            //Fixes the date
            try
            {
                // The creation time comes from header.created. When that doesn't parse, the file's
                // current creation time is kept.
                File.SetCreationTime(fileData.FilePath, header.created.ParseExactOrDefault("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, File.GetCreationTime(fileData.FilePath)));
            }
            catch
            {
                Thread.Sleep(1000);

                try
                {
                    File.SetCreationTime(fileData.FilePath, header.created.ParseExactOrDefault("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, File.GetCreationTime(fileData.FilePath)));
                }
                catch
                {
                }
            }
        }

        #region Response codes
        public void sendResponseCompleted(TransferData data)
        {
            sendResponse(data, "completed", 0, 0, "");
        }

        public void sendResponseOk(TransferData data)
        {
            sendResponse(data, "ok", 0, 0, "");
        }

        public void sendResponseOk(TransferData data, long offset)
        {
            sendResponse(data, "ok", offset, 0, "");
        }

        public void sendResponseSkip(TransferData data)
        {
            sendResponse(data, "skip", 0, 0, "");
        }

        /// <summary>
        /// With encryption on, the response is encrypted into the shared data.Buffer. This call has
        /// to stay on the transfer thread, between reads.
        /// </summary>
        public void sendResponse(TransferData data, String response, long offset, int error_code, String description)
        {
            byte[] buff = new ResponseHeader() { response = response, offset = offset, error_code = error_code, error_desc = description }.getBytes(true);

            if (data.Settings.UseEncryption)
            {
                data.Settings.AESStream.WriteForCrypt(buff, 0, 0);
                int count = data.Settings.AESStream.ReadCrypted(data.Buffer, 0, 0);
                data.Peer.Socket.Send(data.Buffer, 0, count, SocketFlags.None);
            }
            else
            {
                data.Peer.Socket.Send(buff);
            }
        }
        #endregion

        /// <summary>
        /// The object returned by the store replaces the local one. Errors are logged, not
        /// rethrown.
        /// </summary>
        public void SaveChanges()
        {
            try
            {
                deviceObject = ZALVETORManager.Instance.VNIndexManager.SaveObject(deviceObject);
            }
            catch (Exception e)
            {
                EventManager.Instance.Error(e);
            }
        }

        /// <summary>
        /// Only changes the alias in memory; SaveChanges stores it.
        /// </summary>
        public void Rename(String device_name)
        {
            Alias = device_name;
            m_OnDeviceChanged.RaiseEvent(this, new EventArgs());
        }

        /// <summary>
        /// Clears the user binding only. The record stays, and nothing is saved here.
        /// </summary>
        public void Delete()
        {
            Username = "";
            UserUID = Guid.Empty;

            m_OnDeviceDeleted.RaiseEvent(this, new EventArgs());
        }



        public void RefreshWallpaper()
        {
            if (m_OnWallpaperChanged != null)
            {
                m_OnWallpaperChanged(this, new WallpaperChangedArgs() { WallpaperPath = WallpaperPath });
            }
        }

        /// <summary>
        /// A control message from this device's peer: a present or logged-off device changes its state, a changed
        /// record is read again, the wallpaper is saved where WallpaperPath reads it.
        /// </summary>
        public void ReceiveControlMessage(Peer peer, ControlMessages message, byte[] data)
        {
            switch (message)
            {
                case ControlMessages.PEER_PRESENT:
                    Peer = peer;
                    break;
                case ControlMessages.USER_LOGOFF:
                    DestroyDevicePeer();
                    break;
                case ControlMessages.USER_SAVED:
                case ControlMessages.DEVICE_CHANGED:
                    // Re-reads the stored record by UID and swaps it in. When none is found, the
                    // current record stays.
                    Device stored = FindDeviceByUID(UID);
                    if (stored != null)
                        SetObject(stored.VObject);
                    break;
                case ControlMessages.USER_BACKGROUND:
                    // The bytes are written as received, so an empty array leaves an empty file.
                    File.WriteAllBytes(WallpaperPath, data);
                    RefreshWallpaper();
                    break;
            }
        }

        /// <summary>
        /// Shows the session summary if anything arrived, then starts a new count.
        /// </summary>
        public void ResetTransfer()
        {
            if (TotalTransferredThisSession > 0)
            {
                NotificationWindow.ShowLatestTransferred(Alias, TotalTransferredThisSession);
                EventManager.Instance.PhotosReceived(TotalTransferredThisSession);
            }

            TotalTransferredThisSession = 0;
        }
        #endregion
    }
}
