using System;
using Branevan.Notifications;

namespace Branevan
{
    /// <summary>
    /// The answer of a dialog.
    /// </summary>
    public enum ResultType
    {
        OK,
        CANCEL,
        YES,
        NO,
        HIDE,
        OVERWRITE,
        RENAME,
        ERROR
    }

    /// <summary>
    /// State shared by the windows of the program.
    /// </summary>
    public static class Global
    {
        public static MainWindow MainWindow;
        public static NotificationWindow NotificationWindow;
        public static string CurrentPath;
        public static readonly Random Random = new Random();

        /// <summary>
        /// The password that opens protected photos.
        /// </summary>
        public static string Password { get; private set; }

        public static void SetPassword(string password)
        {
            Password = password;
        }
    }
}
