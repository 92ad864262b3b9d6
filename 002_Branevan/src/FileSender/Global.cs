using System;
using System.Linq;

namespace Branevan.FileSender
{
    public enum ConnectButtonState
    {
        CONNECT,
        CONNECTING,
        CONNECTED,
        ERROR
    }

    /// <summary>
    /// State shared by the windows of Branevan.FileSender.
    /// </summary>
    public static class Global
    {
        private static readonly Random random = new Random();

        public static MainWindow MainWindow;
        public static Settings SettingsWindow;

        /// <summary>
        /// This program's code, published as the peer property "PeerCode".
        /// </summary>
        public static string LocalID;

        /// <summary>
        /// A random code of the given number of digits.
        /// </summary>
        public static string GetCode(int length)
        {
            lock (random)
                return new string(Enumerable.Range(0, length).Select(i => (char)('0' + random.Next(10))).ToArray());
        }

        public static string GetHostUID()
        {
            return Branevan.Models.Device.HostUID;
        }
    }

    /// <summary>
    /// The settings window: Branevan's settings dialog, shown once at a time.
    /// </summary>
    public class Settings : Branevan.Dialogs.SettingsDialog
    {
        public Settings()
        {
            Closed += (s, e) => Global.SettingsWindow = null;
        }

        /// <summary>
        /// Shows the window without waiting (SettingsDialog's static Show waits for it).
        /// </summary>
        public new void Show()
        {
            ((System.Windows.Window)this).Show();
        }
    }
}
