/*
 * A window that shows an unhandled exception in full. It can write that text, together with the
 * operating system version, to the log through dorroTix.Logger.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Branevan.Extensions;
using Branevan.Localization;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Shows an unhandled error. No error-report service is named anywhere, so sending writes the report
    /// to the application log.
    /// </summary>
    public partial class ErrorReport : Window
    {
        public ErrorReport(Exception error)
        {
            InitializeComponent();
            _title.Text = this.FindString(LocalMessages.Error);
            // Exception.ToString gives the type, message and stack trace, so Send logs exactly
            // what the box shows.
            _report.Text = error.ToString();
        }

        private void SendButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            dorroTix.Logger.WriteLogEntry("ErrorReport", Environment.OSVersion + Environment.NewLine + _report.Text);
            Close();
        }

        private void SupportButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any failure to start the process is swallowed, so the button then does nothing.
                System.Diagnostics.Process.Start("http://support.example");
            }
            catch { }
        }

        private void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
