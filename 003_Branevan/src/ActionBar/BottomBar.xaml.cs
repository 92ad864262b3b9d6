/*
 * Acts as the bottom action bar of the main window, showing or hiding its buttons to match the
 * current selection and turning clicks into file operations. The constructor subscribes to the
 * shared SelectionManager. Each change then starts the Show or Hide animation of the Copy, Cut,
 * Delete, Rename, Encrypt and Decrypt buttons, based on the counts in the event and on the
 * manager's own checks. Click handlers read SelectionManager.Instance and pass the items to
 * ClipboardManager, FileOperationDialog, the encryption dialogs or FileManager. Folder creation
 * and renames then refresh the main window's photo grid through forceRedraw. The button classes at
 * the end each pair a pack URI icon with a localized label.
 */
using Branevan.Cryptography;
using System.Reflection;
using Branevan.Extensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using Branevan.Models;
using Branevan.Managers;
using Branevan.Dialogs;
using Branevan.Localization;

namespace Branevan.ActionBar
{
    /// <summary>
    /// Interaction logic for BottomBar.xaml
    /// </summary>
    public partial class BottomBar: UserControl
    {
        public BottomBar()
        {
            InitializeComponent();
            // Every later selection change, from anywhere in the app, re-evaluates which buttons
            // are visible.
            SelectionManager.Instance.onChanged += SelectionManager_onChanged;
        }

        /// <summary>
        /// The whole update runs through Dispatcher.Invoke, so the animations start on this
        /// control's thread whatever thread raises the event, and the raiser waits until they have
        /// started.
        /// </summary>
        void SelectionManager_onChanged(object sender, SelectionManagerChangedArgs e)
        {
            var selection = sender as SelectionManager;
            Dispatcher.Invoke(
                new Action(() =>
                {
                    // With nothing selected the four selection-dependent buttons hide. Rename is
                    // hidden a second time below, since a count of 0 also fails the single-item
                    // test.
                    if (e.Count == 0)
                    {
                        Copy.Hide.Begin();
                        Cut.Hide.Begin();
                        Delete.Hide.Begin();
                        Rename.Hide.Begin();
                    }
                    else
                    {
                        Copy.Show.Begin();
                        Cut.Show.Begin();
                        Delete.Show.Begin();
                    }
                    // Rename needs exactly one item that is counted as a folder or a file. For
                    // example, Count 1 with FoldersSelected 1 swaps in the folder-rename icon
                    // before the button is shown, and Count 1 with FilesSelected 1 uses the
                    // file-rename icon.
                    if (e.Count == 1 && (e.FoldersSelected == 1 || e.FilesSelected == 1))
                    {
                        if (e.FoldersSelected == 1)
                            Rename._icon.Source = new BitmapImage(new Uri("../Media/ModernUI/folder.rename.png", UriKind.Relative));
                        else
                            Rename._icon.Source = new BitmapImage(new Uri("../Media/ModernUI/file.rename.png", UriKind.Relative));
                        Rename.Show.Begin();
                    }
                    else
                        Rename.Hide.Begin();
                    // Encrypt and Decrypt visibility depends only on the manager's own checks,
                    // independent of the count tests above.
                    if (selection.OnlyPicturesSelected())
                        Encrypt.Show.Begin();
                    else
                        Encrypt.Hide.Begin();
                    if (selection.OnlyProtectedSelected())
                        Decrypt.Show.Begin();
                    else
                        Decrypt.Hide.Begin();
                })
                );
        }

        [Obfuscation(Feature = "renaming")]
        private void Presentation_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Global.MainWindow.ShowSelectedPhotos(true, null);
            // Marking the event handled stops the click from bubbling to parent elements; every
            // handler here does the same.
            e.Handled = true;
        }

        [Obfuscation(Feature = "renaming")]
        private void Copy_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // On an empty selection the clipboard manager is left untouched, so an earlier copy or
            // cut is kept.
            if (SelectionManager.Instance.Count() > 0)
            {
                ClipboardManager.Instance.CopyIn(SelectionManager.Instance.GetAll());
            }
            e.Handled = true;
        }

        [Obfuscation(Feature = "renaming")]
        private void Cut_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (SelectionManager.Instance.Count() > 0)
            {
                ClipboardManager.Instance.CutIn(SelectionManager.Instance.GetAll());
            }
            e.Handled = true;
        }

        [Obfuscation(Feature = "renaming")]
        private void Paste_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The pending clipboard operation is retargeted at the folder currently shown before
            // the dialog runs it. There is no check here; the button is only shown when
            // ClipboardChanged finds a file drop list.
            var op = ClipboardManager.Instance.GetFileOperation();
            op.Destination = Global.CurrentPath;
            FileOperationDialog.HandleOperation(op);
            e.Handled = true;
        }
        [Obfuscation(Feature = "renaming")]
        private void Delete_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Global.MainWindow.HandleDeleteOperation();
            e.Handled = true;
        }

        [Obfuscation(Feature = "renaming")]
        private void Encrypt_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only ThumbControl items are passed on, each mapped to its MediaData; folders and any
            // other selected items are filtered out.
            EncryptionDialog.EncryptFiles(SelectionManager.Instance.GetAll().Where(r => r is ThumbControl).Select(r => (r as ThumbControl).MediaData));
            e.Handled = true;
        }
        [Obfuscation(Feature = "renaming")]
        private void Decrypt_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DecryptionDialog.DecryptFiles(SelectionManager.Instance.GetAll().Where(r => r is ThumbControl).Select(r => (r as ThumbControl).MediaData));
            e.Handled = true;
        }

        [Obfuscation(Feature = "renaming")]
        private void CreateFolder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string input = InputDialog.Show(this.FindString(LocalMessages.FolderName), this.FindString(LocalMessages.InputFolderName));
            // A null result is taken as cancel, so no folder is created and the grid is not
            // redrawn.
            if (input != null)
            {
                FileManager.Instance.CreateFolder(input);
                forceRedraw();
            }
            e.Handled = true;
        }

        [Obfuscation(Feature = "renaming")]
        private void Rename_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The event manager is notified before any dialog opens, so this call happens even if
            // the user then cancels.
            Managers.EventManager.Instance.Rename();
            // Item 0 is used because the button is shown only for a one-item selection. Items that
            // are neither Folder nor ThumbControl fall through both branches and nothing is
            // renamed.
            var selected = SelectionManager.Instance.Get(0);
            if (selected is Folder)
            {
                string input = InputDialog.Show(this.FindString(LocalMessages.RenameFolder), this.FindString(LocalMessages.NewFolderName));
                if (input != null)
                {
                    FileManager.Instance.RenameFolder(selected.Path, input);
                    forceRedraw();
                }
            }
            else if (selected is ThumbControl)
            {
                string input = InputDialog.Show(this.FindString(LocalMessages.RenameFile), this.FindString(LocalMessages.NewFileName));
                if (input != null)
                {
                    FileManager.Instance.RenameFile(selected.Path, input);
                    forceRedraw();
                }
            }
            e.Handled = true;
        }

        public void ClipboardChanged()
        {
            // Paste shows only when the system clipboard holds a file drop list and the main
            // window is in neither its ShowLatest nor its ShowDevicesList mode.
            if (Clipboard.ContainsFileDropList() && !Global.MainWindow.ShowLatest && !Global.MainWindow.ShowDevicesList)
                Paste.Show.Begin();
            else
                Paste.Hide.Begin();
        }

        private static void forceRedraw()
        {
            // ForceRedraw is set before RedrawPhotosGrid is called; create-folder and rename both
            // take this path after changing the file system.
            Global.MainWindow.ForceRedraw = true;
            Global.MainWindow.RedrawPhotosGrid();
        }
    }

    #region Buttons
    
    /// <summary>
    /// Each button passes a fixed English name and a pack URI icon to BarButton, then replaces its
    /// label with the localized string. FindResource throws if the key is missing from the merged
    /// dictionaries.
    /// </summary>
    class DeleteButton : BarButton
    {
        public DeleteButton()
            : base("Delete", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/delete.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.Delete);
        }
    }
    class CopyButton : BarButton
    {
        public CopyButton()
            : base("Copy", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/copy.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.Copy);
        }
    }
    class CutButton : BarButton
    {
        public CutButton()
            : base("Cut", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/cut.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.Cut);
        }
    }
    class PasteButton : BarButton
    {
        public PasteButton()
            : base("Paste", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/paste.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.Paste);
        }
    }
    class PresentationButton : BarButton
    {
        public PresentationButton()
            : base("Start presentation", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/presentation.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.StartPresentation);
        }
    }
    class EncryptButton : BarButton
    {
        public EncryptButton()
            : base("Encrypt selection", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/lock.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.EncryptSelection);
        }
    }
    class DecryptButton : BarButton
    {
        public DecryptButton()
            : base("Decrypt selection", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/unlock.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.DecryptSelection);
        }
    }
    class CreateFolderButton : BarButton
    {
        public CreateFolderButton()
            : base("New folder", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/folder.create.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.NewFolder);
        }
    }
    class RenameButton : BarButton
    {
        /// <summary>
        /// The default icon is folder.rename.png; the selection handler swaps it for
        /// file.rename.png when the single selected item is a file.
        /// </summary>
        public RenameButton()
            : base("Rename", new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/folder.rename.png"))
        {
            _text.Text = (string)this.FindResource(LocalMessages.Rename);
        }
    }


    #endregion
}
