using System.Text.RegularExpressions;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Checks of what the user types in the sign-in, sign-up and password dialogs.
    /// </summary>
    public static class DataChecks
    {
        public static bool CheckEmail(string email)
        {
            return email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static bool CheckPassword(string password)
        {
            return !string.IsNullOrEmpty(password);
        }

        public static bool CheckPassword(string password, string confirm)
        {
            return CheckPassword(password) && password == confirm;
        }
    }
}
