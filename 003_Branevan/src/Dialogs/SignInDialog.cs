/*
 * Turns the sign-up window into a sign-in window. It hides the password-confirmation panel,
 * relabels the title and OK button, and fills the email field with the stored username. Its OK
 * override checks only the email and a non-empty password. GetSignInData shows the window modally
 * and packs what was entered into UserCredentials.
 */
#region Using Directives

using System.Diagnostics.CodeAnalysis;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Branevan.Extensions;

#endregion

namespace Branevan.Dialogs
{
    public class SignInDialog : SignUpDialog
    {
        public SignInDialog()
            : base()
        {
            // The confirmation field is hidden because the overridden OK handler never compares
            // it.
            _confirmPanel.Visibility = System.Windows.Visibility.Collapsed;
            _title.Text = this.FindString(Branevan.Localization.LocalMessages.SignIn);
            _okButton.Text = this.FindString(Branevan.Localization.LocalMessages.SignIn);

            // The work waits for Loaded so that the stored username is filled in after the base
            // constructor has already put focus on the email field.
            this.Loaded += new RoutedEventHandler(SignInDialog_Loaded);
        }

        // Methods (1)

        private void SignInDialog_Loaded(object sender, RoutedEventArgs e)
        {
            _email.Text = Managers.UserSettingsManager.Instance.Username;
            // When no username is stored, focus stays on the empty email field; otherwise it moves
            // to the password.
            if (_email.Text != "")
            {
                _password.Focus();
            }
        }

        // Events (1)

        [Obfuscation(Feature = "renaming")]
        protected override void _okButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // These are the base class checks without the password-match step. The first failure
            // shows an error and keeps the window open.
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

            Result = ResultType.OK;
            Close();
            return;
        }

        // Public Methods (1)

        public static UserCredentials GetSignInData()
        {
            // Declared as SignUpDialog, but the virtual OK handler still runs this class's
            // override.
            SignUpDialog signin = new SignInDialog();
            signin.ShowDialog();

            UserCredentials data = null;
            if (signin.Result == ResultType.OK)
            {
                // The checkbox state is read only on OK. On cancel, RememberMe keeps its default
                // of false and both strings are empty rather than null.
                data = new UserCredentials()
                {
                    Username = signin.Username,
                    Password = signin.Password,
                    RememberMe = signin._autoSignIn.IsChecked.Value,
                    Result = signin.Result,
                };
            }
            else
            {
                data = new UserCredentials()
                {
                    Username = "",
                    Password = "",
                    Result = signin.Result,
                };
            }

            return data;
        }
    }

    /// <summary>
    /// A plain carrier for dialog results. On a non-OK result, callers should test Result before
    /// using the other fields.
    /// </summary>
    public class UserCredentials
    {
        # region Properties (4)

        public string Username { get; set; }

        public string Password { get; set; }

        public bool RememberMe { get; set; }

        public ResultType Result { get; set; }

        #endregion
    }
}
