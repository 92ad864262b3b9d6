/*
 * A user control that shows a text label and an icon, and carries two public storyboards, Show and
 * Hide, which fade and resize the control itself. Both constructors call InitializeComponent
 * before InitializeAnimations. The two-argument constructor then fills in the label and icon,
 * which need the elements created from the XAML to exist. Callers start Show or Hide to animate
 * Opacity and Width toward 1.0 and 100, or toward 0.0 and 0, over ANIMATION_SPEED milliseconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Branevan.Utils;
using System.Windows.Controls.Primitives;
using Branevan.Localization;
using Branevan.Dialogs;
using Branevan.Extensions;
using Branevan.Managers;

namespace Branevan.ActionBar
{
    /// <summary>
    /// Interaction logic for BarButton.xaml
    /// </summary>
    public partial class BarButton : UserControl
    {
        private const int ANIMATION_SPEED = 250;
        private const int HOVER_SPEED = 100;

        private Uri IconImage
        {
            set
            {
                // Any failure while building the bitmap, including a null or unreachable URI, is
                // swallowed, so the icon keeps whatever source it already had.
                try
                {
                    _icon.Source = new BitmapImage(value);
                }
                catch{ }
            }
        }

        /// <summary>
        /// Only a To value is set, so each animation starts from the property's current value; a
        /// Hide begun halfway through Show shrinks from the width reached so far rather than
        /// jumping back to 100.
        /// </summary>
        private DoubleAnimation opacityShow = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(ANIMATION_SPEED));
        private DoubleAnimation opacityHide = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(ANIMATION_SPEED));
        private DoubleAnimation widthShow = new DoubleAnimation(100.0, TimeSpan.FromMilliseconds(ANIMATION_SPEED));
        private DoubleAnimation widthHide = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(ANIMATION_SPEED));

        public string ButtonText
        {
            get
            {
                return _text.Text;
            }
            private set
            {
                _text.Text = value;
            }
        }
        public Storyboard Show = new Storyboard();
        public Storyboard Hide = new Storyboard();


        public BarButton()
        {
            InitializeComponent();
            InitializeAnimations();
        }

        public BarButton( string text, Uri icon )
        {
            InitializeComponent();
            InitializeAnimations();
            ButtonText = text;
            IconImage = icon;
        }

        /// <summary>
        /// Each timeline targets this control itself and is added to exactly one storyboard, so
        /// this should run once per instance.
        /// </summary>
        private void InitializeAnimations()
        {
            //Show
            Storyboard.SetTarget( opacityShow, this );
            Storyboard.SetTargetProperty( opacityShow, new PropertyPath( Button.OpacityProperty ) );
            Show.Children.Add( opacityShow );

            Storyboard.SetTarget( widthShow, this );
            Storyboard.SetTargetProperty( widthShow, new PropertyPath( Button.WidthProperty ) );
            Show.Children.Add( widthShow );

            //Hide
            Storyboard.SetTarget( opacityHide, this );
            Storyboard.SetTargetProperty( opacityHide, new PropertyPath( Button.OpacityProperty ) );
            Hide.Children.Add( opacityHide );

            Storyboard.SetTarget( widthHide, this );
            Storyboard.SetTargetProperty( widthHide, new PropertyPath( Button.WidthProperty ) );
            Hide.Children.Add( widthHide );
        }
    }
}
