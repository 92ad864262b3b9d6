/*
 * Two dialog buttons built on BranevanButton that take a localized caption and set both hover and
 * border brushes from resources, "NoButton" for Cancel and "WarningButton" for Browse.
 */
using System.Windows.Media;
using Branevan.Localization;

namespace Branevan.Dialogs
{
    class CancelButton : BranevanButton
    {
        public CancelButton()
            : base()
        {
            _buttonText.Content = (string)this.FindResource(LocalMessages.Cancel);
            HoverBackgroundBrush = (Brush)this.FindResource("NoButton");
            BorderBrush2 = (Brush)this.FindResource("NoButton");
        }
    }
    class BrowseButton : BranevanButton
    {
        public BrowseButton()
            : base()
        {
            _buttonText.Content = (string)this.FindResource(LocalMessages.Browse);
            HoverBackgroundBrush = (Brush)this.FindResource("WarningButton");
            BorderBrush2 = (Brush)this.FindResource("WarningButton");
        }
    }
}
