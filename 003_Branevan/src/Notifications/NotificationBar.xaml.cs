/*
 * A notification control that fades in over 300 ms on Show. Five seconds later, driven by a
 * dispatcher timer, it fades out over 500 ms and then raises HideCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Branevan.Models;

namespace Branevan.Notifications
{
    /// <summary>
    /// One notification: a device's state or the photos received from it. Show fades it in;
    /// after a few seconds it fades out and raises HideCompleted.
    /// </summary>
    public partial class NotificationBar : UserControl
    {
        public delegate void OnHideCompleted(object sender, EventArgs e);

        public event OnHideCompleted HideCompleted;

        private readonly DispatcherTimer hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        public NotificationBar()
        {
            InitializeComponent();
            // The timer is stopped first so each Show leads to one fade-out. HideCompleted fires
            // only when the fade finishes, not at the tick.
            hideTimer.Tick += (s, e) =>
            {
                hideTimer.Stop();
                DoubleAnimation fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(500));
                fadeOut.Completed += (a, b) => { if (HideCompleted != null) HideCompleted(this, EventArgs.Empty); };
                BeginAnimation(OpacityProperty, fadeOut);
            };
        }

        public void SetDeviceState(DeviceState state)
        {
            // Shows the state's enum name in lower case, so a value named Connected appears as
            // "connected".
            DeviceStateText.Text = state.ToString().ToLowerInvariant();
        }

        public void Show()
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));
            // Stopping before starting restarts the wait, so a second Show while visible keeps the
            // bar up for five seconds from that call.
            hideTimer.Stop();
            hideTimer.Start();
        }
    }
}
