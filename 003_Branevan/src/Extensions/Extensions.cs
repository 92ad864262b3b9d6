/*
 * String, resource, hashing, date and time helpers, written as extension methods for the windows
 * and dialogs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Branevan.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// The localized text of a key of Localization/Messages.xaml; the key itself when it is missing.
        /// </summary>
        public static string FindString(this FrameworkElement element, string key)
        {
            // TryFindResource gives null for a missing key, and a resource that is not a string
            // fails the cast. Both cases return the key.
            return element.TryFindResource(key) as string ?? key;
        }

        public static string FindString(this Application application, string key)
        {
            return application.TryFindResource(key) as string ?? key;
        }

        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string ReplaceLastOccurrence(this string source, string find, string replace)
        {
            int index = source.LastIndexOf(find, StringComparison.Ordinal);
            // The search is ordinal. For example, ("a.jpg.jpg", ".jpg", ".png") gives "a.jpg.png".
            // If find is absent, source is returned unchanged.
            return index < 0 ? source : source.Remove(index, find.Length).Insert(index, replace);
        }

        public static string ToSHA256(this string text)
        {
            // Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, 64
            // characters in all.
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        public static DateTime ParseExactOrDefault(this string text, string format, IFormatProvider provider, DateTime defaultValue)
        {
            DateTime result;
            // Null text, or text that does not match format exactly, returns defaultValue instead
            // of throwing.
            return text != null && DateTime.TryParseExact(text, format, provider, DateTimeStyles.None, out result) ? result : defaultValue;
        }

        public static string GetTimeString(this TimeSpan time)
        {
            // For example, 3725 seconds gives "1:02:05" and 125 seconds gives "02:05".
            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
        }
    }
}
