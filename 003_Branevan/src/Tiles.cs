/*
 * Square tiles for the main grid, built on a base class. The base sizes each tile to the screen
 * manager's column width and lays out a picture over a trimmed name. It also turns a click into
 * selection and a double click into Open. The folder subclass sets the global current path and
 * redraws the grid. The media subclass picks a lock icon, a play icon or a decoded thumbnail and
 * opens the presentation at its file. Selection is stored on the tile and drawn as a translucent
 * background.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Branevan.Cryptography;
using Branevan.Managers;
using Branevan.Models;
using Branevan.Utils;

namespace Branevan
{
    /// <summary>
    /// A selectable square tile of the main window: a picture above a name. A click selects it
    /// (Ctrl+click adds to the selection), a double click opens it.
    /// </summary>
    public abstract class Tile : Border, ISelectable
    {
        /// <summary>
        /// One static brush is shared by every tile: white at 25% opacity.
        /// </summary>
        private static readonly Brush SelectedBrush = new SolidColorBrush(Colors.White) { Opacity = 0.25 };
        private bool isSelected;

        protected readonly Image Picture = new Image { Stretch = Stretch.Uniform };

        protected Tile(string path, string name)
        {
            Path = path;
            // Width and height both take the column width, making the tile square. They are read
            // once here, so a tile keeps its size if the column width changes later.
            int size = PhotoLineManager.GetScreenManager().GetColumnWidth();
            Width = size;
            Height = size;
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            Padding = new Thickness(8);
            DockPanel panel = new DockPanel();
            TextBlock label = new TextBlock { Text = name, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
            // The label is docked to the bottom and added first, so the picture, as the panel's
            // last child, fills the remaining space.
            DockPanel.SetDock(label, Dock.Bottom);
            panel.Children.Add(label);
            panel.Children.Add(Picture);
            Child = panel;
        }

        public string Path { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                Background = value ? SelectedBrush : Brushes.Transparent;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A double click arrives as a second press with ClickCount 2, after the first press
            // has already selected the tile. The tile is therefore selected, then opened.
            if (e.ClickCount == 2)
                Open();
            else
                SelectionManager.Instance.Select(this, KeyboardUtils.IsCtrlDown());
            // Marking the event handled stops it bubbling to the containers around the tile.
            e.Handled = true;
        }

        protected abstract void Open();
    }

    /// <summary>
    /// A folder of the main window; opening it shows its content.
    /// </summary>
    public class Folder : Tile
    {
        public Folder(DirectoryData directory)
            : base(directory.Path, directory.Name)
        {
            Picture.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/folder.png"));
        }

        protected override void Open()
        {
            // The click event is raised first. Then the current path changes, and the redraw reads
            // the new path, so this order must hold.
            Managers.EventManager.Instance.FolderClicked('f');
            Global.CurrentPath = Path;
            Global.MainWindow.RedrawPhotosGrid();
        }
    }

    /// <summary>
    /// A photo or video of the main window with its thumbnail; opening it starts the presentation there.
    /// </summary>
    public class ThumbControl : Tile
    {
        public ThumbControl(FileData file)
            : base(file.Path, file.Name)
        {
            MediaData = file;
            try
            {
                // Protection is checked before video, so a protected video shows the lock.
                // Anything else is decoded as a picture. Any failure is reported under
                // "Thumbnail", and the tile stays without a picture.
                if (ProtectedFile.IsProtected(file.Path))
                    Picture.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/lock.png"));
                else if (VideoUtils.IsVideo(file.Path))
                    Picture.Source = new BitmapImage(new Uri("pack://application:,,,/Branevan;component/Media/ModernUI/play.png"));
                else
                {
                    BitmapImage thumbnail = new BitmapImage();
                    thumbnail.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                    // Width was set in the base constructor. A 4000-pixel photo on a 200-pixel
                    // tile is decoded only 200 pixels wide, which saves memory.
                    thumbnail.DecodePixelWidth = (int)Width;
                    thumbnail.UriSource = new Uri(file.Path);
                    thumbnail.EndInit();
                    Picture.Source = thumbnail;
                }
            }
            catch (Exception e)
            {
                Managers.EventManager.Instance.Error("Thumbnail", e);
            }
        }

        public FileData MediaData { get; private set; }

        protected override void Open()
        {
            Global.MainWindow.ShowSelectedPhotos(false, MediaData);
        }
    }
}
