/*
 * Button captioned with the localized ErrorSend text, with its hover background and border both
 * taken from the YesButton resource key.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class SendErrorButton : BranevanButton
    {
        public SendErrorButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.ErrorSend);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("YesButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("YesButton");
        }
    }
}
