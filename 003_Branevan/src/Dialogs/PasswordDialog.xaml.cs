/*
 * Asks for a password in a masked box, returning it from the static Show or null when the user
 * cancels. It works like InputDialog, but without caller-supplied texts.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        /// <summary>
        /// Returns the current content of the password box as a plain string.
        /// </summary>
        public string Password { get { return _password.Password; } }
        public ResultType Result { get; set; }

        private PasswordDialog()
        {
            InitializeComponent();
            _password.Focus();
        }


        [Obfuscation(Feature = "renaming")]
        private void OkButton_Clicked(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.OK;
            Close();
        }

        [Obfuscation(Feature = "renaming")]
        private void CancelButton_Clicked(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.CANCEL;
            Close();
        }


        [Obfuscation(Feature = "renaming")]
        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelButton_Clicked(sender, null);
            }
            if (e.Key == Key.Return)
            {

                // Return in the password box confirms like the yes button, so typing and pressing
                // Return is enough.
                if (_yesButton.IsFocused || _password.IsFocused)
                {
                    OkButton_Clicked(sender, null);
                }
                else if (_noButton.IsFocused)
                {
                    CancelButton_Clicked(sender, null);
                }

            }
        }


        public static string Show()
        {
            var dialog = new PasswordDialog();
            dialog.ShowDialog();

            // Only OK returns the password. Escape, cancel or closing the window yields null,
            // while a confirmed empty box yields an empty string.
            if (dialog.Result == ResultType.OK)
            {
                return dialog.Password;
            }
            return null;
        }

    }
}
