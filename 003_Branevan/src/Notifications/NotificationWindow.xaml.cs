namespace Branevan.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using Branevan.Managers;
    using Branevan.Models;

    public partial class NotificationWindow : Window
    {
        private Dictionary<string, NotificationBar> DevicePhotoNotifications = new Dictionary<string, NotificationBar>();
        private Dictionary<string, NotificationBar> DeviceStatusNotifications = new Dictionary<string, NotificationBar>();

        public NotificationWindow()
        {
            InitializeComponent();
        }

        public void ShowNotification(string device, DeviceState state)
        {
            try
            {
                // Each device has at most one status bar; a repeat call updates and re-shows it
                // instead of stacking another.
                if (DeviceStatusNotifications.ContainsKey(device))
                {
                    var bar = DeviceStatusNotifications[device];
                    bar.SetDeviceState(state);
                    bar.DeviceOnlineName.Text = device;

                    bar.Show();
                }
                else
                {
                    var bar = new NotificationBar();
                    
                    bar._icon.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/sidebar_devices.png"));
                    bar.HideCompleted += new NotificationBar.OnHideCompleted(barDeviceStatus_HideCompleted);

                    bar.SetDeviceState(state);
                    bar.DeviceOnlineName.Text = device;
                    bar.DeviceOnlinePanel.Visibility = Visibility.Visible;

                    // Index 0 puts the newest bar at the top of the stack.
                    Notifications.Children.Insert(0, bar);

                    bar.Show();

                    DeviceStatusNotifications.Add(device, bar);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so the calling thread never sees them.
                Branevan.Managers.EventManager.Instance.Error("Notification", e);
            }
        }

        public void ShowNotification(string device, int photos)
        {
            try
            {
                // Each device has at most one photo bar; a repeat call only replaces the count and
                // re-shows it.
                if (DevicePhotoNotifications.ContainsKey(device))
                {
                    var bar = DevicePhotoNotifications[device];
                    bar.NoOfPhotos.Text = photos.ToString();
                    bar.Show();
                }
                else
                {
                    var bar = new NotificationBar();
                    bar.HideCompleted += new NotificationBar.OnHideCompleted(bar_HideCompleted);
                    bar.DeviceName.Text = device;
                    bar.NoOfPhotos.Text = photos.ToString();
                    bar.PhotosReceivedPanel.Visibility = Visibility.Visible;

                    Notifications.Children.Insert(0, bar);

                    bar.Show();

                    DevicePhotoNotifications.Add(device, bar);
                }
            }
            catch (Exception e)
            {
                Branevan.Managers.EventManager.Instance.Error("Notification", e);
            }
        }

        public static void ShowLatestTransferred(string device, int photos)
        {
            // A count of zero or less shows nothing.
            if (photos > 0)
            {
                // Invoke runs the update on the window's UI thread and blocks the caller until it
                // finishes, because the maps and controls are only touched on that thread.
                Global.NotificationWindow.Dispatcher.Invoke(new Action(() =>
                {
                    Global.NotificationWindow.ShowNotification(device, photos);
                }), new object[0]);
            }
        }

        public static void ShowDeviceStateChanged(string device, DeviceState state)
        {
            Global.NotificationWindow.Dispatcher.Invoke(new Action(() =>
            {
                Global.NotificationWindow.ShowNotification(device, state);
            }), new object[0]);
        }

        [System.Reflection.Obfuscation(Feature = "renaming")]
        private void bar_HideCompleted(object sender, EventArgs e)
        {
            if (sender is NotificationBar)
            {
                var bar = sender as NotificationBar;

                // Only photo bars leave the photo map here, so the next photo count for that
                // device builds a fresh bar instead of reusing one that has already been hidden.
                if (bar.PhotosReceivedPanel.Visibility == Visibility.Visible)
                {
                    var prop = DevicePhotoNotifications.FirstOrDefault(p => p.Value == bar);
                    DevicePhotoNotifications.Remove(prop.Key);
                }

                // Removing the bar from the panel touches UI elements, so it goes through the
                // panel's dispatcher.
                Notifications.Dispatcher.Invoke(new Action(() =>
                {
                    Notifications.Children.Remove(bar);
                }), new object[0]);
            }
        }

        [System.Reflection.Obfuscation(Feature = "renaming")]
        private void barDeviceStatus_HideCompleted(object sender, EventArgs e)
        {
            if (sender is NotificationBar)
            {
                var bar = sender as NotificationBar;

                // Only status bars leave the status map here, so the next state change for that
                // device builds a fresh bar.
                if (bar.DeviceOnlinePanel.Visibility == Visibility.Visible)
                {
                    var prop = DeviceStatusNotifications.FirstOrDefault(p => p.Value == bar);
                    DeviceStatusNotifications.Remove(prop.Key);
                }

                Notifications.Dispatcher.Invoke(new Action(() =>
                {
                    Notifications.Children.Remove(bar);
                }), new object[0]);
            }
        }

        [System.Reflection.Obfuscation(Feature = "renaming")]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window sits against the right edge of the work area and spans its full height.
            var size = System.Windows.SystemParameters.WorkArea;
            Left = size.Right - Width;
            Top = 0;
            Height = size.Bottom;
            _parent.Height = Height;

            // The window handle exists once Loaded fires, so the extended style can be changed
            // here.
            var wndHelper = new WindowInteropHelper(this);

            int exStyle = (int)NativeMethods.GetWindowLong(wndHelper.Handle, (int)NativeMethods.GetWindowLongFields.GWL_EXSTYLE);
            // WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab.
            exStyle |= (int)NativeMethods.ExtendedWindowStyles.WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(wndHelper.Handle, (int)NativeMethods.GetWindowLongFields.GWL_EXSTYLE, (IntPtr)exStyle);
        }
    }
}
