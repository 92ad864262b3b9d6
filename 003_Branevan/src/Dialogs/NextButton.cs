/*
 * Button captioned with the localized Next text. OkButton's constructor runs first, so this one
 * only replaces the caption and keeps OkButton's colours.
 */
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class NextButton : OkButton
    {
        public NextButton()
        {
            _buttonText.Content = (string)FindResource(LocalMessages.Next);
        }
    }
}
