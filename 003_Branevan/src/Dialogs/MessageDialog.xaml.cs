/*
 * Shows a modal message with a title and a single confirming button, in info, warning or error
 * style. Each static method builds the window, swaps the icon and the button's hover and border
 * brushes for its style, and blocks in ShowDialog until the button or Return closes it. The error
 * style also reveals a support button that opens a support page without closing the window.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Branevan.Managers;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Interaction logic for MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Set to OK only by the button; closing the window any other way leaves ResultType's
        /// default value.
        /// </summary>
        public ResultType Result { get; set; }

        private MessageDialog(string title, string message)
        {
            InitializeComponent();
            Message.Text = message;
            _Title.Text = title;
            // The button starts focused, so Return, handled in window_KeyDown, dismisses the
            // dialog straight away.
            _button.Focus();
        }

        [Obfuscation(Feature = "renaming")]
        private void BranevanButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.OK;
            Close();
        }

        [Obfuscation(Feature = "renaming")]
        private void SupportButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any failure to launch the address is swallowed, so the dialog stays open and
                // unchanged.
                System.Diagnostics.Process.Start("http://support.example");
            }
            catch { }
        }

        [Obfuscation(Feature = "renaming")]
        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return counts, and only while the button has focus; every other key, Escape
            // included, is ignored.
            if (_button.IsFocused)
            {
                if (e.Key == Key.Return)
                {
                    BranevanButton_MouseUp(sender, null);
                }
            }
        }

        public static ResultType Show(string title, string message)
        {
            var dialog = new MessageDialog(title, message);
            // The brushes are looked up by key in the window's resources, and FindResource throws
            // for a missing key before the window is ever shown.
            dialog._button.HoverBackgroundBrush = (System.Windows.Media.Brush)dialog.FindResource("OkButton");
            dialog._button.BorderBrush2 = (System.Windows.Media.Brush)dialog.FindResource("OkButton");
            dialog.ShowDialog();
            return dialog.Result;
        }

        public static ResultType ShowInfo(string title, string message)
        {
            // Info uses the plain style of Show and keeps the icon the window starts with.
            return MessageDialog.Show(title, message);
        }

        public static ResultType ShowWarning(string title, string message)
        {
            var dialog = new MessageDialog(title, message);
            dialog._Icon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/warning.png"));
            dialog._button.HoverBackgroundBrush = (System.Windows.Media.Brush)dialog.FindResource("WarningButton");
            dialog._button.BorderBrush2 = (System.Windows.Media.Brush)dialog.FindResource("WarningButton");
            dialog.ShowDialog();
            return dialog.Result;
        }

        public static ResultType ShowError(string title, string message)
        {
            var dialog = new MessageDialog(title, message);
            dialog._Icon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/close.png"));
            dialog._button.HoverBackgroundBrush = (System.Windows.Media.Brush)dialog.FindResource("ErrorButton");
            dialog._button.BorderBrush2 = (System.Windows.Media.Brush)dialog.FindResource("ErrorButton");
            // Only the error style sets the support button visible; the other styles leave its
            // visibility as declared.
            dialog._support.Visibility = Visibility.Visible;

            dialog.ShowDialog();
            return dialog.Result;
        }
    }
}
