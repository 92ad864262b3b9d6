/*
 * Asks how to resolve a file conflict, offering overwrite, rename or cancel. The static Show
 * blocks on the modal window until a button or key sets Result and closes it, then returns that
 * choice.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Interaction logic for FileOverwriteDialog.xaml
    /// </summary>
    public partial class FileOverwriteDialog : Window
    {
        public ResultType Result { get; set; }

        private FileOverwriteDialog()
        {
            InitializeComponent();
            // Cancel starts focused, so pressing Return straight away cancels rather than
            // overwrites.
            _cancelButton.Focus();
        }


        [Obfuscation(Feature = "renaming")]
        private void OverwriteButton_Clicked(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.OVERWRITE;
            Close();
        }

        [Obfuscation(Feature = "renaming")]
        private void _renameButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.RENAME;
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
            // Escape always cancels. Return acts on the overwrite or cancel button when one of
            // them has focus, and does nothing while rename is focused. The handlers are passed
            // null event arguments because they never read them.
            if (e.Key == Key.Escape)
            {
                CancelButton_Clicked(sender, null);
            }
            if (e.Key == Key.Return)
            {

                if (_overwriteButton.IsFocused)
                {
                    OverwriteButton_Clicked(sender, null);
                }
                else if (_cancelButton.IsFocused)
                {
                    CancelButton_Clicked(sender, null);
                }

            }
        }

        /// <summary>
        /// If the window is closed without using a button, Result keeps ResultType's default value.
        /// </summary>
        public static ResultType Show()
        {
            var dialog = new FileOverwriteDialog();
            dialog.ShowDialog();

            return dialog.Result;
        }


    }
}
