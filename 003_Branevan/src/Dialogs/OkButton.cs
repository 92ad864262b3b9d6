/*
 * Button captioned with the localized OK text and coloured by the YesButton resource key.
 * NextButton derives from it and keeps these brushes.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class OkButton : BranevanButton
    {
        public OkButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.OK);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("YesButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("YesButton");
        }
    }
}
