/*
 * Prompts for one line of text under a caller-supplied title and description. The static Show
 * returns that text, or null when the user does not confirm.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Branevan.Dialogs
{
    public partial class InputDialog : Window
    {
        /// <summary>
        /// Read directly from the text box, so it reflects whatever has been typed at the moment it
        /// is read.
        /// </summary>
        public string Input { get { return _input.Text; } }
        public ResultType Result { get; set; }

        private InputDialog(string title, string description)
        {
            InitializeComponent();
            _title.Text = title;
            _description.Text = description;
            // The text box gets focus at once, so the user can type and press Return without
            // clicking.
            _input.Focus();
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

                // Return in the text box confirms just like the yes button; Return on the no
                // button cancels.
                if (_yesButton.IsFocused || _input.IsFocused)
                {
                    OkButton_Clicked(sender, null);
                }
                else if (_noButton.IsFocused)
                {
                    CancelButton_Clicked(sender, null);
                }

            }
        }


        public static string Show(string title, string description)
        {
            var dialog = new InputDialog(title, description);
            dialog.ShowDialog();

            // Only OK returns the text. Cancel, Escape or closing the window returns null, so a
            // caller can tell a refusal from a confirmed empty entry, which returns an empty
            // string.
            if (dialog.Result == ResultType.OK)
            {
                return dialog.Input;
            }
            return null;
        }

    }
}
