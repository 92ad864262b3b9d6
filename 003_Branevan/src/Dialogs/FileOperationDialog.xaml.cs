/*
 * Runs a copy, move or delete of several paths behind a modal progress window. HandleOperation
 * builds the dialog, and the dialog hooks the FileManager singleton's progress events. Once the
 * window has loaded, it picks the action from the operation's mode, asks about overwriting when
 * the target conflicts, and starts the work on a thread returned by FileManager. Progress reports
 * update the bar on the UI thread, and the completion report closes the window, which ends
 * ShowDialog so HandleOperation can unhook the handlers, redraw the main window and return Result.
 * Cancel aborts that thread, and a failure to start shows an error and closes.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Branevan.Extensions;
using Branevan.Localization;
using Branevan.Managers;
using Branevan.Models;

namespace Branevan.Dialogs
{
    /// <summary>
    /// Interaction logic for FileOperationDialog.xaml
    /// </summary>
    public partial class FileOperationDialog : Window
    {
        /// <summary>
        /// Set only to CANCEL or ERROR by this dialog. A normal completion, or a cancel in the
        /// overwrite prompt, closes the window without setting it, so it keeps ResultType's default
        /// value.
        /// </summary>
        public ResultType Result { get; set; }
        private FileOperation operation;
        /// <summary>
        /// Worker returned by the FileManager async call. It stays null until an operation has been
        /// started, which the cancel handler checks before aborting.
        /// </summary>
        private Thread operationThread;

        /// <summary>
        /// Private, so dialogs are made only through HandleOperation, which also unhooks the events
        /// afterwards. Destination is required for every mode, DELETE included, even though
        /// tryDelete never reads it.
        /// </summary>
        private FileOperationDialog(FileOperation operation)
        {
            if (operation.Destination == null)
            {
                throw new ArgumentNullException("Destination must not be null");
            }

            this.operation = operation;
            InitializeComponent();

            // Only the icon is chosen here; the title and the actual work wait for the Loaded
            // event.
            switch (operation.Mode)
            {
                case FileOperationMode.COPY:
                    {
                        _icon.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/copy.png"));
                        break;
                    }
                case FileOperationMode.MOVE:
                    {
                        _icon.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/move.png"));
                        break;
                    }
                case FileOperationMode.DELETE:
                    {
                        _icon.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/delete.png"));
                        break;
                    }
            }

            // Removing before adding keeps each handler attached at most once. HandleOperation
            // removes them again after the window closes, because the singleton's events would
            // otherwise keep referencing and calling into this dialog.
            FileManager.Instance.onProgressChanged -= FileManager_onProgressChanged;
            FileManager.Instance.onProgressCompleted -= FileManager_onProgressCompleted;
            FileManager.Instance.onProgressChanged += FileManager_onProgressChanged;
            FileManager.Instance.onProgressCompleted += FileManager_onProgressCompleted;

        }

        private void FileManager_onProgressChanged(object sender, FileOperationArgs e)
        {
            // Invoke runs the update on the progress bar's dispatcher thread, so the handler works
            // whichever thread raises the event.
            Progress.Dispatcher.Invoke(new System.Action(() =>
            {

                // The indeterminate state follows the value shown before this report. With Value
                // at 0, a report of 40 leaves the bar indeterminate while setting 40, and the next
                // report makes it determinate.
                if (Progress.Value == 0)
                {
                    Progress.IsIndeterminate = true;
                }
                else
                {

                    Progress.IsIndeterminate = false;
                }
                Progress.Value = e.Progress;

            }), new object[] { });
        }

        private void FileManager_onProgressCompleted(object sender, FileOperationArgs e)
        {


            // Shows the final value and closes the window on the UI thread, which returns control
            // to the ShowDialog call in HandleOperation.
            Progress.Dispatcher.Invoke(new System.Action(() =>
            {
                Progress.Value = e.Progress;
                this.Close();
            }), new object[] { });


        }

        /// <summary>
        /// Starting the work only after loading means this window is already on screen when the
        /// overwrite prompt or an error dialog opens over it.
        /// </summary>
        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            var paths = operation.Paths;
            var destination = operation.Destination;

            switch (operation.Mode)
            {
                case FileOperationMode.COPY:
                    {
                        _title.Text = this.FindString(LocalMessages.CopyInProgress);
                        tryCopy(paths, destination);
                        break;
                    }
                case FileOperationMode.MOVE:
                    {
                        _title.Text = this.FindString(LocalMessages.MoveInProgress);
                        tryMove(paths, destination);
                        break;
                    }
                case FileOperationMode.DELETE:
                    {
                        _title.Text = this.FindString(LocalMessages.DeleteInProgress);
                        tryDelete(paths);
                        break;
                    }
            }
        }

        /// <summary>
        /// If CanCopy reports a conflict, the overwrite prompt decides. OVERWRITE copies with
        /// overwrite true, RENAME copies with it false, and CANCEL or any other answer closes this
        /// dialog without starting anything.
        /// </summary>
        private void tryCopy(String[] paths, String destination)
        {
            bool overwrite = false;

            if (!FileManager.Instance.CanCopy(paths, destination, false))
            {
                var result = FileOverwriteDialog.Show();

                if (result == ResultType.CANCEL)
                {
                    Close();
                    return;
                }
                else if (result == ResultType.OVERWRITE)
                {
                    overwrite = true;
                }
                else if (result == ResultType.RENAME)
                {
                    overwrite = false;
                }
                else
                {
                    Close();
                    return;
                }
            }

            copy(paths, destination, overwrite);
        }
        /// <summary>
        /// Paste is given the item count before the copy thread is created. An exception while
        /// starting either one goes to showError, which closes the dialog.
        /// </summary>
        private void copy(String[] paths, String destination, bool overwrite)
        {
            try
            {
                Branevan.Managers.EventManager.Instance.Paste(paths.Length);
                operationThread = FileManager.Instance.CopyAsync(paths, destination, overwrite);
            }
            catch (Exception ex)
            {
                showError(ex.Message);
            }
        }

        /// <summary>
        /// Same conflict check and prompt as tryCopy, followed by MoveAsync instead of CopyAsync.
        /// </summary>
        private void tryMove(String[] paths, String destination)
        {
            bool overwrite = false;

            if (!FileManager.Instance.CanCopy(paths, destination, false))
            {
                var result = FileOverwriteDialog.Show();
                if (result == ResultType.CANCEL)
                {
                    Close();
                    return;
                }
                else if (result == ResultType.OVERWRITE)
                {
                    overwrite = true;
                }
                else if (result == ResultType.RENAME)
                {
                    overwrite = false;
                }
                else
                {
                    Close();
                    return;
                }
            }


            try
            {
                Branevan.Managers.EventManager.Instance.Paste(paths.Length);
                operationThread = FileManager.Instance.MoveAsync(paths, destination, overwrite);
            }
            catch (Exception ex)
            {
                showError(ex.Message);
            }

            // Reached after the move has been started or has failed to start. The cancel paths
            // above return before this line and leave the clipboard as it was.
            Clipboard.Clear();
        }

        /// <summary>
        /// Deletion has no conflict check and no Paste call; a failure to start goes to showError.
        /// </summary>
        private void tryDelete(String[] paths)
        {
            try
            {
                operationThread = FileManager.Instance.DeleteAsync(paths);
            }
            catch (Exception ex)
            {
                showError(ex.Message);
            }
        }

        [Obfuscation(Feature = "renaming")]
        private void CancelButton_Clicked(object sender, MouseButtonEventArgs e)
        {
            // The worker is aborted only if one was started and is not already stopped. The window
            // then closes, and HandleOperation returns CANCEL.
            Result = ResultType.CANCEL;
            if (operationThread != null && operationThread.ThreadState != ThreadState.Stopped)
            {
                operationThread.Abort();
            }
            Close();
            return;
        }

        [Obfuscation(Feature = "renaming")]
        private void window_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// The error dialog is modal, so this window closes only after the user dismisses it, and
        /// HandleOperation returns ERROR.
        /// </summary>
        private void showError(string msg)
        {
            Result = ResultType.ERROR;
            MessageDialog.ShowError(this.FindString(LocalMessages.Error), msg);
            Close();
        }

        /// <summary>
        /// Blocks until the dialog closes, then detaches its progress handlers from the singleton.
        /// If a main window exists, it then sets ForceRedraw and calls RedrawPhotosGrid on it
        /// before returning the dialog's result.
        /// </summary>
        public static ResultType HandleOperation(FileOperation operation)
        {
            var dialog = new FileOperationDialog(operation);
            dialog.ShowDialog();
            FileManager.Instance.onProgressChanged -= dialog.FileManager_onProgressChanged;
            FileManager.Instance.onProgressCompleted -= dialog.FileManager_onProgressCompleted;

            if (Global.MainWindow != null)
            {
                Global.MainWindow.ForceRedraw = true;
                Global.MainWindow.RedrawPhotosGrid();
            }

            return dialog.Result;
        }
    }
}
