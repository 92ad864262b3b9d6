/*
 * Shows one file transfer as a WPF control with its file name, peer, direction labels and a
 * progress bar with a whole-number percentage. Callers build it with the total byte count, then
 * report bytes through SetProgress or SetCompleted. Each update is marshalled to the UI thread
 * through Dispatcher.Invoke. When the count reaches the maximum, a five-second delay starts the
 * "Hide" storyboard. Hide_Completed raises the static FileStatusCompleted event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Timers;
using Branevan.Managers;
using System.Diagnostics;
using dorroTix;
using EventManager = Branevan.Managers.EventManager;

namespace Branevan.FileSender
{
    /// <summary>
    /// Interaction logic for FileStatus.xaml
    /// </summary>
    public partial class FileStatus : UserControl
    {
        public delegate void OnFileStatusCompleted(object sender, EventArgs e);
        /// <summary>
        /// The event is static, so its subscribers hear from every instance and get the finishing
        /// control as sender.
        /// </summary>
        public static event OnFileStatusCompleted FileStatusCompleted; // This is used to remove FileStatus from list of status

        public FileStatus()
        {
            InitializeComponent();
        }

        public FileStatus(string filename, string peer, long totalBytes, bool from) : this()
        {
            // FileName
            this.FileName.Text = filename;
            this.PeerNumber.Text = peer;
            // Percentage button
            this.Progress.Maximum = (double)totalBytes;
            // Only one direction label keeps its text: with from true the To label is blanked,
            // otherwise From is.
            if (from)  this.To.Text = "";
            else this.From.Text = "";
        }

        public FileStatus(string filename, long totalBytes)
            : this()
        {
            // FileName
            this.FileName.Text = filename;
            this.PeerNumber.Text = "";
            // Percentage button
            this.Progress.Maximum = (double)totalBytes;
            this.To.Text = "";
            this.From.Text = "";
        }

        // Set Progress value
        public void SetProgress(long received)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                Progress.Value = received;
                // The percentage is truncated: 512 of 2048 bytes shows 25. A maximum of zero shows
                // 100, which avoids dividing by zero.
                ProgressPercentage.Text = "" + (Progress.Maximum > 0 ? (int)(((Progress.Value) * 100) / (Progress.Maximum)) : 100);
                 // after 5 seconds hide
                 if (received >= Progress.Maximum) Helper.Delay(5000, new Helper.noArgCallbackFunction(() =>
                 {
                     // The storyboard is started through the dispatcher again because the delay
                     // callback runs outside this Invoke.
                     this.Dispatcher.Invoke(new System.Action(() =>
                     {
                         this.BeginStoryboard(this.FindResource("Hide") as Storyboard);
                     }));
                 }));

            }));
        }

        internal void SetCompleted()
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                // Pushing the maximum as the received count reuses SetProgress, so the display
                // shows 100 and the hide runs.
                this.SetProgress((long)(Progress.Maximum));
            }));
            
        }

        private void Hide_Completed(object sender, EventArgs e)
        {
            if (FileStatusCompleted != null) FileStatusCompleted(this, e);
        }


        public void SetError(Exception e)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                // An error recolours the bar with the ErrorColor resource and puts the exception
                // message in the tooltip.
                Progress.Foreground = FindResource("ErrorColor")as SolidColorBrush ;
                this.ToolTip = e.Message;
            }));
        }

        private void userControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EventManager.Instance.ReceivedFilesButton(true);
            // Any exception from opening the store folder is caught and ignored, so a click never
            // throws.
            try
            {
                Process.Start(UserSettingsManager.Instance.StoreFolder);

            }
            catch
            {
            }
        }
    }
}
