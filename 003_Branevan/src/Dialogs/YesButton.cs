/*
 * Button captioned with the localized Yes text and coloured by the YesButton resource key. The
 * cast fails if that text resource is not a string.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class YesButton : BranevanButton
    {
        public YesButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.Yes);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("YesButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("YesButton");
        }
    }
}
