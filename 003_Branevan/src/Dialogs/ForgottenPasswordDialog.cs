/*
 * A modal password-reset wizard whose steps run in the order username, then validation code or new
 * password, then completed; the State field records the current step. Next passes the field values
 * to a background thread for the current step. That thread queries the user index or posts to the
 * reset service, then marshals back through Dispatcher.Invoke to move to the next step. ShowError
 * re-enables the inputs after any failure. The user found in the username step is kept in a field
 * and reused when the password is changed.
 */
namespace Branevan.Dialogs
{
	using System;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media.Animation;
	using Branevan.Localization;
	using Branevan.Managers;
	using Branevan.Models;
	using global::Branevan.Extensions;
	using dorroTix;

	public partial class ForgottenPasswordDialog : Window
	{
		private enum PasswordChangeState
		{
			ENTER_USERNAME,
			ENTER_VALIDATION,
			ENTER_PASSWORD,
			COMPLETED
		}

		private const string SERVER_REQUEST_EMAIL = @"https://reset-service.example/pwr/request.php";
		private const string SERVER_CHECK_VALIDATION = @"https://reset-service.example/pwr/check.php";

		public string Password
		{
			get
			{
				return "";
			}
		}

		private ResultType _result = ResultType.CANCEL;
		public ResultType Result
		{
			get { return _result; }
			set { _result = value; }
		}

		/// <summary>
		/// Read and written only on the UI thread: in the button handlers and inside the
		/// Dispatcher.Invoke callbacks.
		/// </summary>
		PasswordChangeState State = PasswordChangeState.ENTER_USERNAME;

		/// <summary>
		/// Set by CheckEnterUsername on a worker thread; CheckPasswords needs it, so a password
		/// change can only follow a successful username step.
		/// </summary>
		VUser user;

		private ForgottenPasswordDialog()
		{
			InitializeComponent();
			_email.Focus();
		}

		[Obfuscation(Feature = "renaming")]
		private void window_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				// Each key honors IsEnabled, so the keyboard cannot start a second request while
				// DisableAllButtons has locked the dialog.
				case Key.Return: if (NextButton.IsEnabled) NextButton_MouseLeftButtonUp(this, null); break;
				case Key.Escape: if (CancelButton.IsEnabled) CancelButton_MouseLeftButtonUp(this, null); break;
				// Backspace goes back only when focus is outside a TextBox or PasswordBox, so it
				// still deletes characters while typing.
				case Key.Back: if (BackButton.IsEnabled && !(e.OriginalSource is TextBox || e.OriginalSource is PasswordBox)) BackButton_MouseLeftButtonUp(this, null); break;
			}
		}

		[Obfuscation(Feature = "renaming")]
		private void NextButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			switch (State)
			{
				case PasswordChangeState.ENTER_USERNAME:
					{
						DisableAllButtons();
						Loading.Visibility = Visibility.Visible;
						Thread t = new Thread(CheckEnterUsername);
						t.IsBackground = true;
						// The values are copied into ThreadData here because WPF controls can only
						// be read on the UI thread.
						t.Start(new ThreadData() { Email = _email.Text.ToLower().Trim() });
						break;
					}
				case PasswordChangeState.ENTER_PASSWORD:
					{
						DisableAllButtons();
						Loading.Visibility = Visibility.Visible;
						Thread t = new Thread(CheckPasswords);
						t.IsBackground = true;
						t.Start(new ThreadData() { Email = _email.Text.ToLower().Trim(), Password = _password.Password, Confirm = _confirm.Password });
						break;
					}
				case PasswordChangeState.ENTER_VALIDATION:
					{
						DisableAllButtons();
						Loading.Visibility = Visibility.Visible;
						Thread t = new Thread(CheckWithValidation);
						t.IsBackground = true;
						// The validation step also sends the two password fields, because
						// CheckWithValidation goes straight on to CheckPasswords once the code is
						// accepted.
						t.Start(new ThreadData() { Email = _email.Text.ToLower().Trim(), Password = _password.Password, Confirm = _confirm.Password, Validation = _validation.Text.Trim() });
						break;
					}
				case PasswordChangeState.COMPLETED:
					{
						Result = ResultType.OK;
						Close();
						break;
					}
			}
		}

		[Obfuscation(Feature = "renaming")]
		private void BackButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			switch (State)
			{
				// Both cases return to the username step; any other state ignores Back.
				case PasswordChangeState.ENTER_PASSWORD:
					{
						State = PasswordChangeState.ENTER_USERNAME;
						BackButton.Visibility = Visibility.Hidden;
						EnterNewPassword.Visibility = Visibility.Collapsed;
						Error.Visibility = Visibility.Collapsed;
						EnterUsername.Visibility = Visibility.Visible;
						break;
					}
				case PasswordChangeState.ENTER_VALIDATION:
					{
						State = PasswordChangeState.ENTER_USERNAME;
						BackButton.Visibility = Visibility.Hidden;
						EnterValidation.Visibility = Visibility.Collapsed;
						EnterNewPassword.Visibility = Visibility.Collapsed;
						Error.Visibility = Visibility.Collapsed;
						EnterUsername.Visibility = Visibility.Visible;
						break;
					}
			}
		}

		[Obfuscation(Feature = "renaming")]
		private void CancelButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Result = ResultType.CANCEL;
			Close();
		}

		private void CheckEnterUsername(Object data)
		{
			ThreadData d = data as ThreadData;

			if (!DataChecks.CheckEmail(d.Email))
			{
				ShowError(this.FindString(LocalMessages.EmailIncorrect));
				return;
			}
			string username = "\"Properties.Username\":/^" + Regex.Escape(d.Email).Replace("/", "\\/") + "$/i";
			user = ZALVETORManager.Instance.VNIndexManager.QueryUsers(username, 0, 0, null, null).FirstOrDefault();
			if (user == null)
			{
				ShowError(this.FindString(LocalMessages.UserNotFoundTitle));
				return;
			}

			// A stored object that pairs this device's HostUID with the same username means the
			// device is already known, so the emailed code is skipped.
			VObject deviceO = ZALVETORManager.Instance.VNIndexManager.QueryObjects("\"Properties.device_uuid\":\"" + Device.HostUID + "\"," + username, 0, 0, null, null).FirstOrDefault();

			// Because && short-circuits, the code is emailed only when the device is unknown.
			bool codeSent = deviceO == null && SendCodeToEmail(d);

			Dispatcher.Invoke(new Action(() =>
			{
				if (deviceO == null)
				{
					if (!codeSent)
					{
						ShowError(this.FindString(LocalMessages.CannotResetPassword));
						return;
					}
					else
					{
						State = PasswordChangeState.ENTER_VALIDATION;
						EnterValidation.Visibility = Visibility.Visible;
					}
				}
				else
				{
					State = PasswordChangeState.ENTER_PASSWORD;
					EnterValidation.Visibility = Visibility.Collapsed;
				}
				// This is reached only when the next step is ready. In both branches the
				// new-password panel is shown, and the validation panel is added when a code was
				// sent.
				EnableAllButtons();
				Error.Visibility = Visibility.Collapsed;
				EnterUsername.Visibility = Visibility.Collapsed;
				BackButton.Visibility = Visibility.Visible;
				EnterNewPassword.Visibility = Visibility.Visible;
				Loading.Visibility = Visibility.Hidden;
				if (deviceO == null)
					_validation.Focus();
				else
					_password.Focus();
			}));
		}

		/// <summary>
		/// Posts the email to the request service, trying at most 5 times. A reply of "0" succeeds.
		/// The replies "-1", "-3", "-4" and any unknown text are retried after a 2 s pause, and
		/// that pause also follows the fifth failed try. A reply of "-2" or an exception stops at
		/// once. It returns true only if the last reply was "0": for example, "-1", "-1", "0"
		/// succeeds on the third try.
		/// </summary>
		private bool SendCodeToEmail(ThreadData d)
		{
			string res = "";
			int attempts = 0;
			bool completed = false;
			bool badChecking = false;
			while (!completed && attempts < 5)
			{
				badChecking = false;
				try
				{
					using (var client = new WebClient())
					{
						client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
						String postData = "e={0}".FormatWith(d.Email);
						res = client.UploadString(SERVER_REQUEST_EMAIL, "POST", postData);
					}
				}
				catch(Exception e)
				{
					ShowError(e.Message);
					completed = true;
					badChecking = true;
				}
				// After an exception, res still holds the previous reply (or ""), which falls to
				// default and leaves badChecking true.
				switch (res)
				{
					case "0":
						completed = true;
						break;
					case "-4":
					case "-1":
					case "-3":
						badChecking = true;
						break;
					case "-2":
						ShowError(this.FindString(LocalMessages.CannotResetPassword));
						completed = true;
						badChecking = true;
						break;
					default:
						badChecking = true;
						break;
				}
				attempts++;
				if (!completed)
					Thread.Sleep(2000);
			}
			return !badChecking;
		}

		private void CheckPasswords(Object data)
		{
			ThreadData d = data as ThreadData;

			if (!DataChecks.CheckPassword(d.Password))
			{
				ShowError(this.FindString(LocalMessages.PasswordIsEmpty));
				return;
			}
			if (!DataChecks.CheckPassword(d.Password, d.Confirm))
			{
				ShowError(this.FindString(LocalMessages.PasswordsDoNotMatch));
				return;
			}

			// The authorization string joins the local peer UID, the application UID and the user
			// UID, then lowercases the result.
			Guid UID = ZALVETORManager.Instance.LocalPeer.UID;
			var applicationAuth = (UID.ToString() + ZALVETORManager.APPLICATION_UID.ToString() + user.UID.ToString()).ToLower();
			// The email here has already been lowercased and trimmed in the Next handler, so the
			// value passed to ToSHA256 depends only on the typed password and the normalized
			// email.
			var pwd = (d.Email + d.Password).ToSHA256();
			ZALVETORManager.Instance.VNIndexManager.ChangeUserPassword(user.UID, applicationAuth, pwd);

			Dispatcher.Invoke(new Action(() =>
			{
				State = PasswordChangeState.COMPLETED;
				EnableAllButtons();
				Loading.Visibility = Visibility.Hidden;
				EnterNewPassword.Visibility = Visibility.Collapsed;
				Error.Visibility = Visibility.Collapsed;
				Completed.Visibility = Visibility.Visible;
				BackButton.Visibility = Visibility.Hidden;
				// Once completed, Next shows OK and closes with Result OK, and Cancel is relabeled
				// Close.
				NextButton.Text = this.FindString(LocalMessages.OK);
				CancelButton.Text = this.FindString(LocalMessages.Close);
			}));
		}

		/// <summary>
		/// Checks the emailed code with the same retry loop as SendCodeToEmail, with two
		/// differences: "-4" means a wrong code and stops with its own message, and an exception is
		/// retried instead of ending the loop.
		/// </summary>
		private void CheckWithValidation(Object obj)
		{
			ThreadData d = obj as ThreadData;
			string res = "";
			int attempts = 0;
			bool completed = false;
			bool badChecking = false;
			while (!completed && attempts < 5)
			{
				badChecking = false;
				try
				{
					using (var client = new WebClient())
					{
						client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
						String postData = "e={0}&a={1}".FormatWith(d.Email, d.Validation);
						res = client.UploadString(SERVER_CHECK_VALIDATION, "POST", postData);
					}
				}
				catch (Exception e)
				{
					ShowError(e.Message);
					badChecking = true;
				}
				switch (res)
				{
					case "0":
						completed = true;
						break;
					case "-1":
					case "-3":
						badChecking = true;
						break;
					case "-2":
						ShowError(this.FindString(LocalMessages.CannotResetPassword));
						completed = true;
						badChecking = true;
						break;
					case "-4":
						ShowError(this.FindString(LocalMessages.ValidationCodeIncorrect));
						completed = true;
						badChecking = true;
						break;
					default:
						badChecking = true;
						break;
				}

				attempts++;
				if (!completed)
					Thread.Sleep(2000);
			}

			// On success the password change runs on this same worker thread. A "-4" reply has
			// already shown its specific message, so only other failures add the generic one.
			if (!badChecking)
				CheckPasswords(obj);
			else if (res != "-4")
				ShowError(this.FindString(LocalMessages.CannotResetPassword));
		}

		/// <summary>
		/// Covers the input boxes as well as the buttons, so nothing can be edited while a worker
		/// thread is using the snapshot of the values.
		/// </summary>
		private void EnableAllButtons()
		{
			_email.IsEnabled = true;
			_password.IsEnabled = true;
			_confirm.IsEnabled = true;
			_validation.IsEnabled = true;
			NextButton.IsEnabled = true;
			BackButton.IsEnabled = true;
			CancelButton.IsEnabled = true;
		}
		private void DisableAllButtons()
		{
			_email.IsEnabled = false;
			_password.IsEnabled = false;
			_confirm.IsEnabled = false;
			_validation.IsEnabled = false;
			NextButton.IsEnabled = false;
			BackButton.IsEnabled = false;
			CancelButton.IsEnabled = false;
		}

		public static String Show()
		{
			ForgottenPasswordDialog d = new ForgottenPasswordDialog();
			d.ShowDialog();
			// A null return means the dialog was cancelled; on OK the Password property is
			// returned.
			if (d.Result == ResultType.OK)
				return d.Password;
			else
				return null;
		}

		public static ResultType Show(String email)
		{
			ForgottenPasswordDialog d = new ForgottenPasswordDialog();
			d._email.Text = email;
			// Selecting the prefilled address lets typing replace it.
			d._email.SelectAll();
			d.ShowDialog();
			return d.Result;
		}

		/// <summary>
		/// Safe to call from worker threads, since it marshals through Dispatcher.Invoke. It also
		/// clears the loading indicator and unlocks the inputs, so the user can retry the current
		/// step.
		/// </summary>
		private void ShowError(string e)
		{
			Dispatcher.Invoke(new Action(() =>
			{
				_ErrorMessage.Text = e;
				Error.Visibility = Visibility.Visible;
				Loading.Visibility = Visibility.Hidden;
				EnableAllButtons();
			}));
		}

		private class ThreadData
		{
			public string Email { get; set; }
			public string Password { get; set; }
			public string Confirm { get; set; }
			public string Validation { get; set; }
		}
	}

}
