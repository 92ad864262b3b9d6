/*
 * Button captioned with the localized Rename text. Its brushes come from the OkButton resource key
 * rather than the YesButton key that OkButton itself uses.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class RenameButton : BranevanButton
    {
        public RenameButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.Rename);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("OkButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("OkButton");
        }
    }
}
