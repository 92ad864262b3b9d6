/*
 * Button captioned with the localized Support text. FindResource throws if either that text key or
 * the YesButton brush key cannot be found.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class SupportButton : BranevanButton
    {
        public SupportButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.Support);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("YesButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("YesButton");
        }
    }
}
