/*
 * The main window's PhotosGrid shows one of three views: the drives, the subfolders and media of
 * Global.CurrentPath, or the pictures listed by LatestTransferredManager. RedrawPhotosGrid
 * rebuilds the tiles. Navigation, the latest toggle and the presentation change
 * Global.CurrentPath, ShowLatest or ForceRedraw and then call it. SelectionManager holds the
 * selected tiles, which delete and the presentation read, and every rebuild clears it. Loading
 * also opens the notification window and starts the ZALVETORManager session on a pool thread;
 * closing shuts the whole application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Branevan.Dialogs;
using Branevan.Extensions;
using Branevan.Localization;
using Branevan.Managers;
using Branevan.Models;
using Branevan.Notifications;

namespace Branevan
{
    /// <summary>
    /// The photo browser: the drives, then the folders, photos and videos of Global.CurrentPath.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The folder the grid was last built for. It is compared with Global.CurrentPath to skip
        /// rebuilds when nothing changed.
        /// </summary>
        private string shownPath;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When set, the next RedrawPhotosGrid reads the folder again even if it did not change.
        /// </summary>
        public bool ForceRedraw { get; set; }

        /// <summary>
        /// True while the window shows the latest photos received from devices.
        /// </summary>
        public bool ShowLatest { get; private set; }

        /// <summary>
        /// True while the window shows the paired devices.
        /// </summary>
        public bool ShowDevicesList { get; private set; }

        public void RedrawPhotosGrid()
        {
            // Skips the rebuild only when nothing forced it, the folder is unchanged and the
            // latest view is off. The latest view always rebuilds, because its list can grow while
            // the path stays the same.
            if (!ForceRedraw && shownPath == Global.CurrentPath && !ShowLatest)
                return;

            // ForceRedraw works once: it is reset here, so later calls skip again until it is set
            // anew.
            ForceRedraw = false;
            shownPath = Global.CurrentPath;
            // The selection is cleared before the tiles are removed, so it holds no tile that is
            // gone from the grid.
            SelectionManager.Instance.Clear();
            PhotosGrid.Children.Clear();

            if (ShowLatest)
            {
                PathText.Text = LatestButton.Content as string;
                // Paths whose files have since been moved or deleted are left out. Tiles appear
                // newest first.
                foreach (string path in LatestTransferredManager.Instance.GetPictures().Where(File.Exists))
                    PhotosGrid.Children.Add(new ThumbControl(new FileData(path)));
            }
            else if (string.IsNullOrEmpty(Global.CurrentPath))
            {
                PathText.Text = string.Empty;
                // An empty path means the top level, where the tiles are the drives.
                foreach (DriveInfo drive in FileManager.Instance.GetDrives())
                    PhotosGrid.Children.Add(new Drive(drive));
            }
            else
            {
                PathText.Text = Global.CurrentPath;
                foreach (DirectoryData directory in FileManager.Instance.GetDirectories())
                    PhotosGrid.Children.Add(new Folder(directory));
                foreach (FileData file in FileManager.Instance.GetMedia())
                    PhotosGrid.Children.Add(new ThumbControl(file));
            }
            // Up is disabled in the latest view and at the drives level. Window_KeyDown checks
            // this, so Backspace does nothing there either.
            UpButton.IsEnabled = !ShowLatest && !string.IsNullOrEmpty(Global.CurrentPath);
            BottomBar.ClipboardChanged();
        }

        /// <summary>
        /// Opens the presentation on the photos and videos of the selection, or of the folder when the selection has none;
        /// from a start photo, on those of the folder at that photo.
        /// </summary>
        public void ShowSelectedPhotos(bool presenting, FileData start)
        {
            // With a start photo the selection is ignored: the empty list falls through to every
            // media tile in the grid.
            List<FileData> media = start != null ? new List<FileData>() : FileManager.Instance.GetMediaFromSelection(SelectionManager.Instance.GetAll());
            // The fallback takes all photo and video tiles in grid order.
            if (media.Count == 0)
                media = PhotosGrid.Children.OfType<ThumbControl>().Select(x => x.MediaData).ToList();
            if (media.Count == 0)
            {
                MessageDialog.ShowError(this.FindString(LocalMessages.Error), this.FindString(LocalMessages.NoPhotosInSelection));
                return;
            }

            // The start path tells the presentation which photo to open first.
            PresentationWindow presentation = start == null ? new PresentationWindow(media) : new PresentationWindow(start.Path, media);
            presentation.IsPresenting = presenting;
            ShowInTaskbar = false;
            // ShowDialog blocks until the presentation closes. The forced redraw after it reads
            // the folder again even though the path did not change.
            presentation.ShowDialog();
            ForceRedraw = true;
            RedrawPhotosGrid();
        }

        /// <summary>
        /// Asks, then deletes the selection.
        /// </summary>
        public void HandleDeleteOperation()
        {
            List<ISelectable> selection = SelectionManager.Instance.GetAll();
            if (selection.Count == 0)
                return;

            // Builds the names for the confirmation text, for example "a.jpg, b.jpg".
            string names = string.Join(", ", selection.Select(x => System.IO.Path.GetFileName(x.Path)));
            // Any answer other than YES, including closing the dialog, deletes nothing.
            if (YesNoDialog.Show(this.FindString(LocalMessages.DeleteFilesTitle), this.FindString(LocalMessages.DeleteFile).FormatWith(names)) != ResultType.YES)
                return;

            // FileOperationDialog does the deletion, given the selected paths and the current
            // folder.
            FileOperationDialog.HandleOperation(new FileOperation { Mode = FileOperationMode.DELETE, Paths = selection.Select(x => x.Path).ToArray(), Destination = Global.CurrentPath });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The notification window is created before the first redraw and kept in Global, where
            // other code can reach it.
            Global.NotificationWindow = new NotificationWindow();
            Global.NotificationWindow.Show();
            RedrawPhotosGrid();
            // The tour is modal, so the session work below is queued only after it closes.
            if (!UserSettingsManager.Instance.TutorialCompleted)
                new WelcomeTour.WelcomeTour().ShowDialog();
            // The session is opened off the UI thread so the window stays responsive. Any
            // exception there is caught and logged under "Session" rather than escaping the pool
            // thread.
            System.Threading.ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    ZALVETORManager.Open();
                }
                catch (Exception ex)
                {
                    Managers.EventManager.Instance.Error("Session", ex);
                }
            });
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closes the session and logs the exit. Shutdown then ends the application, including
            // the notification window that is still open.
            ZALVETORManager.Close();
            Managers.EventManager.Instance.Exit();
            Application.Current.Shutdown();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // The clipboard can change while the window is inactive, so the bottom bar's clipboard
            // state is refreshed on every activation.
            BottomBar.ClipboardChanged();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Backspace goes up only while the Up button is enabled; Delete asks first, then
            // deletes the selection.
            if (e.Key == Key.Back && UpButton.IsEnabled)
                UpButton_Click(sender, e);
            else if (e.Key == Key.Delete)
                HandleDeleteOperation();
        }

        /// <summary>
        /// Goes to the parent folder; from a drive's root to the drives.
        /// </summary>
        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            // The added backslash makes GetParent return the folder itself, and Parent then gives
            // its parent. "C:\Photos\2020" gives "C:\Photos", "C:\Photos" gives "C:\", and "C:\"
            // gives null, which leads to the drives.
            DirectoryInfo parent = Directory.GetParent(Global.CurrentPath.TrimEnd('\\') + "\\");
            parent = parent == null ? null : parent.Parent;
            Global.CurrentPath = parent == null ? string.Empty : parent.FullName;
            RedrawPhotosGrid();
        }

        private void LatestButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only a true check turns the latest view on.
            ShowLatest = LatestButton.IsChecked == true;
            ForceRedraw = true;
            RedrawPhotosGrid();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Managers.EventManager.Instance.Settings();
            SettingsDialog.Show();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A left click on the grid clears the selection and raises the change event.
            SelectionManager.Instance.Clear();
        }
    }
}
