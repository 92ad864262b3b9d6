/*
 * Button captioned with the localized No text, with its hover and border brushes both taken from
 * the NoButton resource key.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class NoButton : BranevanButton
    {
        public NoButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.No);
            this.HoverBackgroundBrush = (System.Windows.Media.Brush)this.FindResource("NoButton");
            this.BorderBrush2 = (System.Windows.Media.Brush)this.FindResource("NoButton");
        }
    }
}
