/*
 * A modal account-creation window that collects an email address, a password and its confirmation.
 * The constructor randomly chooses one of two user icons and seeds the auto-sign-in box from
 * UserSettingsManager. The OK handler validates in a fixed order and closes with Result OK only
 * when every check passes. The static GetSignUpData overloads show the window and convert its
 * entries into UserCredentials; one overload prefills the username and password. SignInDialog
 * derives from this class and overrides the OK handler.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

#endregion
using Branevan.Extensions;

namespace Branevan.Dialogs
{
    public partial class SignUpDialog : Window
    {
        /// <summary>
        /// Protected, so instances come from the static GetSignUpData methods or from SignInDialog.
        /// </summary>
        protected SignUpDialog()
            : base()
        {
            InitializeComponent();
            
            // NextDouble returns a value in [0, 1), so each icon is chosen about half the time.
            if (Global.Random.NextDouble() < 0.5)
            {
                _icon.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/user_50.png")); 
            }
            else
            {
                _icon.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/user2_50.png"));
            }
            _okButton.Text = this.FindString(Branevan.Localization.LocalMessages.Create);
            // Callers may move the focus afterwards: SignInDialog moves it to the password field,
            // and the prefilled overload moves it to the confirmation field.
            _email.Focus();
            _autoSignIn.IsChecked = Managers.UserSettingsManager.Instance.RememberMe;
        }

        // Events (3) 

        [Obfuscation(Feature = "renaming")]
        private void window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape always cancels. Space acts only on a focused button. Return submits unless
            // Cancel has focus, so pressing Enter inside a text field runs the OK handler, which
            // is the derived override in SignInDialog.
            switch (e.Key)
            {
                case Key.Escape:
                    CancelButton_Clicked(sender, null);
                    break;
                case Key.Space:
                    if (_okButton.IsFocused)
                        _okButton_MouseUp(sender, null);
                    if (_cancelButton.IsFocused)
                        CancelButton_Clicked(sender, null);
                    break;
                case Key.Return:
                    if (_cancelButton.IsFocused)
                        CancelButton_Clicked(sender, null);
                    else
                        _okButton_MouseUp(sender, null);                    
                    break;                
                default:
                    break;                
            }
        }

        [Obfuscation(Feature = "renaming")]
        private void CancelButton_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Setting CANCEL explicitly makes the static helpers return empty credentials.
            Result = ResultType.CANCEL;
            Close();
            return;
        }

        [Obfuscation(Feature = "renaming")]
        protected virtual void _okButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The checks stop at the first failure, so the user sees one error at a time: email
            // first, then an empty password, then a mismatch.
            if (!DataChecks.CheckEmail(this.Username))
            {
                MessageDialog.ShowError(
                    this.FindString(Branevan.Localization.LocalMessages.EmailIncorrectTitle),
                    this.FindString(Branevan.Localization.LocalMessages.EmailIncorrect));
                return;
            }

            if (!DataChecks.CheckPassword(_password.Password))
            {
                MessageDialog.ShowError(
                    this.FindString(Branevan.Localization.LocalMessages.PasswordIsEmptyTitle),
                    this.FindString(Branevan.Localization.LocalMessages.PasswordIsEmpty));
                return;
            }

            // This two-argument overload is called with the confirmation field; its failure shows
            // the passwords-do-not-match message.
            if (!DataChecks.CheckPassword(_password.Password, _confirmPassword.Password))
            {
                MessageDialog.ShowError(
                    this.FindString(Branevan.Localization.LocalMessages.PasswordsDoNotMatchTitle),
                    this.FindString(Branevan.Localization.LocalMessages.PasswordsDoNotMatch));
                return;
            }

            Result = ResultType.OK;
            Close();
            return;
        }

        #region Fields (1)

        private ResultType _result;

        #endregion

        #region Properties (3)

        /// <summary>
        /// Unlike SettingsDialog, the setter here is public.
        /// </summary>
        public ResultType Result
        {
            get { return _result; }
            set { _result = value; }
        }

        /// <summary>
        /// Read live from the controls, so these still return the entered text after the window has
        /// closed.
        /// </summary>
        public string Username
        {
            get { return _email.Text; }
        }

        public string Password
        {
            get { return _password.Password; }
        }

        #endregion

        #region Methods (2)

        // Public Methods (2) 

        public static UserCredentials GetSignUpData()
        {
            SignUpDialog signup = new SignUpDialog();

            signup.ShowDialog();

            UserCredentials data = null;
            // Any result other than OK yields empty username and password strings, with RememberMe
            // left false.
            if (signup.Result == ResultType.OK)
            {
                data = new UserCredentials()
                {
                    Username = signup.Username,
                    Password = signup.Password,
                    RememberMe = signup._autoSignIn.IsChecked.Value,
                    Result = signup.Result,
                };
            }
            else
            {
                data = new UserCredentials()
                {
                    Username = "",
                    Password = "",
                    Result = signup.Result,
                };
            }

            return data;
        }

        /// <summary>
        /// The same flow as the parameterless overload, except that the email and password fields
        /// are prefilled first.
        /// </summary>
        public static UserCredentials GetSignUpData(string username, string password)
        {
            SignUpDialog signup = new SignUpDialog();
            signup._email.Text = username;
            signup._password.Password = password;
            // The first two fields are already filled, so focus goes to the confirmation, the only
            // field left to type.
            signup._confirmPassword.Focus();

            signup.ShowDialog();

            UserCredentials data = null;
            if (signup.Result == ResultType.OK)
            {
                data = new UserCredentials()
                {
                    Username = signup.Username,
                    Password = signup.Password,
                    RememberMe = signup._autoSignIn.IsChecked.Value,
                    Result = signup.Result,
                };
            }
            else
            {
                data = new UserCredentials()
                {
                    Username = "",
                    Password = "",
                    Result = signup.Result,
                };
            }

            return data;
        }

        #endregion
    }
}
