/*
 * Both dialogs go through Run, which asks for one password and applies the given transform
 * (ProtectedFile.Encrypt or ProtectedFile.Decrypt) to each file in turn. Afterwards it forces the
 * main window to read its folder again.
 */
using System;
using System.Collections.Generic;
using Branevan.Cryptography;
using Branevan.Extensions;
using Branevan.Localization;
using Branevan.Models;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Asks a password and protects the photos with it.
    /// </summary>
    public static class EncryptionDialog
    {
        public static void EncryptFiles(IEnumerable<FileData> files)
        {
            Run(files, ProtectedFile.Encrypt);
        }

        internal static void Run(IEnumerable<FileData> files, Func<string, string, string> transform)
        {
            string password = PasswordDialog.Show();
            // If the password dialog returns null or empty text, no file is touched and the grid
            // is not redrawn.
            if (string.IsNullOrEmpty(password))
                return;

            try
            {
                // The first failure stops the loop. Files handled before it stay transformed,
                // later ones are left as they were, and the error text is shown.
                foreach (FileData file in files)
                    transform(file.Path, password);
                // Reached only when every file succeeded, so Global.Password keeps its earlier
                // value after any failure.
                Global.SetPassword(password);
            }
            catch (Exception e)
            {
                MessageDialog.ShowError(App.Instance.FindString(LocalMessages.Error), e.Message);
            }
            // Runs after both success and failure, so the grid shows whichever files exist now.
            Global.MainWindow.ForceRedraw = true;
            Global.MainWindow.RedrawPhotosGrid();
        }
    }

    /// <summary>
    /// Asks the password and turns protected photos back into photos.
    /// </summary>
    public static class DecryptionDialog
    {
        public static void DecryptFiles(IEnumerable<FileData> files)
        {
            EncryptionDialog.Run(files, ProtectedFile.Decrypt);
        }
    }
}
