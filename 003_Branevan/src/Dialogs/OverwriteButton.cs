/*
 * Button captioned with the localized Overwrite text, using the YesButton resource key for both
 * its hover background and its border.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class OverwriteButton : BranevanButton
    {
        public OverwriteButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.Overwrite);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("YesButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("YesButton");
        }
    }
}
