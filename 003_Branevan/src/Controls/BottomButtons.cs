/*
 * Lays out an icon above a centered white label. The Show and Hide storyboards fade the button's
 * opacity to 1 or 0 in 250 ms. The icon is 48 pixels by default, 64 in BigBottomButton and 32 in
 * SmallBottomButton.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Branevan.Controls
{
    /// <summary>
    /// A button of the presentation's bottom bar: an icon, an optional text, and Show/Hide storyboards.
    /// </summary>
    public class BottomButton : StackPanel
    {
        private readonly Image icon = new Image();
        private readonly TextBlock text = new TextBlock { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };

        public Storyboard Show = new Storyboard();
        public Storyboard Hide = new Storyboard();

        public BottomButton()
            : this(48)
        {
        }

        protected BottomButton(double size)
        {
            // A transparent background, unlike a null one, lets the whole panel respond to the
            // mouse, including areas outside the icon and text.
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            Margin = new Thickness(5, 0, 5, 0);
            icon.Width = size;
            icon.Height = size;
            Children.Add(icon);
            Children.Add(text);
            Show.Children.Add(Fade(1.0));
            Hide.Children.Add(Fade(0.0));
        }

        private DoubleAnimation Fade(double to)
        {
            // Only the target value is set, so a fade starts from the current opacity and an
            // interrupted Show or Hide carries on from there.
            DoubleAnimation fade = new DoubleAnimation(to, TimeSpan.FromMilliseconds(250));
            // The animation is bound to this button, so callers can begin a storyboard without
            // naming a target.
            Storyboard.SetTarget(fade, this);
            Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));
            return fade;
        }

        public ImageSource Icon
        {
            get { return icon.Source; }
            set { icon.Source = value; }
        }

        public string Text
        {
            get { return text.Text; }
            set { text.Text = value; }
        }
    }

    public class BigBottomButton : BottomButton
    {
        public BigBottomButton() : base(64) { }
    }

    public class SmallBottomButton : BottomButton
    {
        public SmallBottomButton() : base(32) { }
    }
}
