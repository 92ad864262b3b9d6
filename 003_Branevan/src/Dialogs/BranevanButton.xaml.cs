/*
 * A button control that swaps its background and text brushes while the mouse is over it and puts
 * them back when the mouse leaves. Two subclasses preset warning colors and localized captions.
 * The constructor takes the starting brushes from the XAML template, so hovering inverts the
 * colors unless a brush property is set later.
 */
namespace Branevan.Dialogs
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	public partial class BranevanButton : UserControl
	{
		private Brush backgroundBrush = null;
		private Brush hoverBackgroundBrush = null;
		private Brush borderBrush = null;
		private Brush textBrush = null;
		private Brush hoverTextBrush = null;
		/// <summary>
		/// The setter also applies the brush at once, so a new value shows before the next
		/// mouse-leave would restore it.
		/// </summary>
		public Brush BackgroundBrush { get { return backgroundBrush; } set { backgroundBrush = value; Background = value; } }
		public Brush HoverBackgroundBrush { get { return hoverBackgroundBrush; } set { hoverBackgroundBrush = value; } }
		public Brush BorderBrush2 { get { return borderBrush; } set { borderBrush = value; BorderBrush = value; } }
		public Brush TextBrush { get { return textBrush; } set { textBrush = value; _buttonText.Foreground = value; } }
		public Brush HoverTextBrush { get { return hoverTextBrush; } set { hoverTextBrush = value; } }
		public string Text { get { return _buttonText.Content as string; } set { _buttonText.Content = value; } }
		public BranevanButton()
		{
			InitializeComponent();
			// The resting background comes from the ButtonBackground resource, not from the
			// template's Background.
			backgroundBrush = (Brush)this.FindResource("ButtonBackground");
			textBrush = _buttonText.Foreground;
			// The template's Background becomes the hover text color and its BorderBrush the hover
			// background, which inverts the colors on hover.
			hoverTextBrush = this.Background;
			hoverBackgroundBrush = this.BorderBrush;
		}

		private void Button_MouseEnter(object sender, MouseEventArgs e)
		{
			this.Background = hoverBackgroundBrush;
			_buttonText.Foreground = hoverTextBrush;
		}

		private void Button_MouseLeave(object sender, MouseEventArgs e)
		{
			this.Background = backgroundBrush;
			_buttonText.Foreground = textBrush;
		}
	}

	class HideButton : BranevanButton
	{
		public HideButton()
		{
			_buttonText.Content = this.FindResource(Branevan.Localization.LocalMessages.Hide);
			// Hover and border share the warning brush; BackButton inherits this and only replaces
			// the caption.
			this.HoverBackgroundBrush = (Brush)this.FindResource("WarningButton");
			this.BorderBrush2 = (Brush)this.FindResource("WarningButton");
		}
	}
	class BackButton : HideButton
	{
		public BackButton()
		{
			_buttonText.Content = this.FindResource(Branevan.Localization.LocalMessages.Back);
		}
	}

}
