/*
 * A modal settings window for choosing a store folder and a home folder and for setting a
 * remember-me flag. The constructor loads the current values from UserSettingsManager.Instance,
 * and the values are written back only when OK passes validation. One FolderBrowserDialog serves
 * both browse buttons. Show() creates the window, blocks in ShowDialog, returns Result and then
 * disposes the window, which also disposes the folder browser. Space or Return on a focused button
 * calls that button's handler directly.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using Branevan.Extensions;
using Branevan.Localization;
using Branevan.Managers;

#endregion

namespace Branevan.Dialogs
{
    public partial class SettingsDialog : Window, IDisposable
    {
        #region Constructors (1)

        /// <summary>
        /// Protected, so outside code opens the window through Show(), which also takes care of
        /// disposal.
        /// </summary>
        protected SettingsDialog()
            : base()
        {
            InitializeComponent();
            // Both browse handlers reuse this one browser and overwrite SelectedPath each time;
            // Dispose(bool) releases it.
            dialog = new FolderBrowserDialog();
            dialog.SelectedPath = UserSettingsManager.Instance.StoreFolder;
            _selectedFolder.Content = UserSettingsManager.Instance.StoreFolder;
            _homeFolder.Content = UserSettingsManager.Instance.HomeFolder;
            _rememberMe.IsChecked = UserSettingsManager.Instance.RememberMe;
            // The OK button shows the localized Save text.
            _okButton.Text = this.FindString(LocalMessages.Save);
        }

        #endregion Constructors

        #region Events (4)

        [Obfuscation(Feature = "renaming")]
        private void window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Space and Return act the same way: only the focused button's handler runs. Null
            // event args are passed because none of these handlers reads them. Escape is not
            // handled here.
            switch (e.Key)
            {
                case Key.Space:
                    if (_okButton.IsFocused)
                        _okButton_MouseUp(sender, null);
                    if (_cancelButton.IsFocused)
                        CancelButton_Clicked(sender, null);
                    if (_browseButton.IsFocused)
                        _browseButton_MouseUp(sender, null);
                    break;
                case Key.Return:
                    if (_okButton.IsFocused)
                        _okButton_MouseUp(sender, null);
                    if (_cancelButton.IsFocused)
                        CancelButton_Clicked(sender, null);
                    if (_browseButton.IsFocused)
                        _browseButton_MouseUp(sender, null);
                    break;
                default:
                    break;
            }
        }

        [Obfuscation(Feature = "renaming")]
        private void CancelButton_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Result is set before Close so that Show() reads CANCEL once ShowDialog returns.
            Result = ResultType.CANCEL;
            Close();
        }

        [Obfuscation(Feature = "renaming")]
        private void _browseButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Browsing starts from the folder currently shown in the label, not from the saved
            // setting, so a second browse resumes from the last pick. An empty label falls back to
            // Global.CurrentPath.
            dialog.SelectedPath = (string)_selectedFolder.Content;
            if (dialog.SelectedPath == "")
                dialog.SelectedPath = Global.CurrentPath;
            DialogResult result = dialog.ShowDialog();
            // Cancelling the browser leaves the label, and so the pending choice, unchanged.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _selectedFolder.Content = dialog.SelectedPath;
            }
        }

        [Obfuscation(Feature = "renaming")]
        protected virtual void _okButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the store folder is checked. The early return keeps the window open and leaves
            // Result untouched.
            if (!Directory.Exists((string)_selectedFolder.Content))
            {
                MessageDialog.ShowError(this.FindString(LocalMessages.DirectoryNotFoundTitle), this.FindString(LocalMessages.DirectoryNotFound));
                return;
            }

            // Settings are written only after the check passes, so a failed OK changes nothing.
            UserSettingsManager.Instance.StoreFolder = (string)_selectedFolder.Content;
            UserSettingsManager.Instance.RememberMe = _rememberMe.IsChecked.Value;
            UserSettingsManager.Instance.HomeFolder = (string)_homeFolder.Content;

            Result = ResultType.OK;
            Close();
            return;
        }
        #endregion

        private ResultType _result;

        private FolderBrowserDialog dialog;

        # region Properties (1)

        /// <summary>
        /// The setter is protected; within this class only the OK and Cancel handlers assign it.
        /// </summary>
        public ResultType Result
        {
            get { return _result; }
            protected set { _result = value; }
        }

        #endregion

        #region Methods (3)

        // Private Methods (1) 

        [Obfuscation(Feature = "renaming")]
        private void _browseHomeButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The same pattern as the store-folder browse, but an empty label falls back to the
            // saved HomeFolder.
            dialog.SelectedPath = (string)_homeFolder.Content;
            if (dialog.SelectedPath == "")
                dialog.SelectedPath = UserSettingsManager.Instance.HomeFolder;
            DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _homeFolder.Content = dialog.SelectedPath;
            }
        }

        // Public Methods (1) 

        public static ResultType Show()
        {
            // The using block disposes the window only after Result has been read, once ShowDialog
            // has returned.
            using (SettingsDialog settings = new SettingsDialog())
            {
                settings.ShowDialog();

                return settings.Result;
            }
        }

        // Protected Methods (1) 

        protected virtual void Dispose(bool disposing)
        {
            // Releases the shared folder browser.
            dialog.Dispose();
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            // Part of the standard dispose pattern, so no finalizer runs for this object.
            GC.SuppressFinalize(this);
        }
    }
}
