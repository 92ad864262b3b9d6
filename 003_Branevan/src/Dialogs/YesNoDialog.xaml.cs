/*
 * Two modal confirmation windows: one offers Yes, No and Hide, the other only Yes and No. Each
 * static Show builds the window and blocks in ShowDialog. A button handler stores the Result and
 * closes the window, and Show then returns that Result. Escape counts as No, and Return fires
 * whichever button has focus; Yes gets focus in the constructor, so pressing Return straight away
 * answers Yes.
 */
namespace Branevan.Dialogs
{
	using System;
	using System.Reflection;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media.Animation;

	public partial class YesNoHideDialog : Window
	{
		public ResultType Result
		{
			get { return _result; }
			set { _result = value; }
		}

		/// <summary>
		/// Stays CANCEL if the window closes by any route other than the three button handlers.
		/// </summary>
		ResultType _result = ResultType.CANCEL;
		
		private YesNoHideDialog(string title, string message)
		{
			InitializeComponent();
			Message.Text = message;
			_title.Text = title;
			_yesButton.Focus();
		}

		[Obfuscation(Feature = "renaming")]
		private void YesButton_Clicked(object sender, MouseButtonEventArgs e)
		{
			Result = ResultType.YES;
			Close();
		}

		[Obfuscation(Feature = "renaming")]
		private void HideButton_Clicked(object sender, MouseButtonEventArgs e)
		{
			Result = ResultType.HIDE;
			Close();
		}

		[Obfuscation(Feature = "renaming")]
		private void NoButton_Clicked(object sender, MouseButtonEventArgs e)
		{
			Result = ResultType.NO;
			Close();
		}

		[Obfuscation(Feature = "renaming")]
		private void window_KeyDown(object sender, KeyEventArgs e)
		{
			// The handlers are called with a null event argument, which they never read.
			if (e.Key == Key.Escape)
			{
				NoButton_Clicked(sender, null);
			}

			if (e.Key == Key.Return)
			{
				// If focus is on none of the three buttons, Return does nothing.
				if (_yesButton.IsFocused)
				{
					YesButton_Clicked(sender, null);
					return;
				}
				if (_noButton.IsFocused)
				{
					NoButton_Clicked(sender, null);
					return;
				}
				if (_hideButton.IsFocused)
				{
					HideButton_Clicked(sender, null);
					return;
				}
			}
		}

        public static ResultType Show(String title, String message)
        {
            YesNoHideDialog dialog = new YesNoHideDialog(title, message);
            dialog.ShowDialog();
            return dialog.Result;
        }
	}

    public partial class YesNoDialog : Window
    {
        /// <summary>
        /// Holds the enum's default until Yes or No is chosen, so closing the window any other way
        /// returns that default.
        /// </summary>
        private ResultType _result;

        public ResultType Result
        {
            get { return _result; }
            set { _result = value; }
        }

        private YesNoDialog(string title, string message)
        {
            InitializeComponent();
            Message.Text = message;
            _title.Text = title;
            _yesButton.Focus();
        }

        [Obfuscation(Feature = "renaming")]
        private void YesButton_Clicked(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.YES;
            Close();
        }

        [Obfuscation(Feature = "renaming")]
        private void NoButton_Clicked(object sender, MouseButtonEventArgs e)
        {
            Result = ResultType.NO;
            Close();
        }

        [Obfuscation(Feature = "renaming")]
        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) NoButton_Clicked(sender, null);
            if (e.Key == Key.Return)
            {
                // Return acts only when one of the two buttons has focus.
                if (_yesButton.IsFocused) YesButton_Clicked(sender, null);
                else if (_noButton.IsFocused) NoButton_Clicked(sender, null);
            }
        }

        public static ResultType Show(string title, string message)
        {
            var diag = new YesNoDialog(title,message);
            diag.ShowDialog();
            return diag.Result;
        }
    }
}
