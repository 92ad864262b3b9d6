/*
 * A tile that stands for one drive in the photo grid. It is square and sized to the screen
 * manager's column width, and its label shows the drive name and volume label. It lightens on
 * hover. A click sets Global.CurrentPath to the drive root and redraws the grid.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Branevan.Extensions;

namespace Branevan
{
    public partial class Drive : UserControl
    {
        /// <summary>
        /// The layout offsets in scaleControls assume a 150-pixel column. For example, a 300-pixel
        /// column gives a ratio of 2, which doubles the icon and puts the name 180 pixels down.
        /// </summary>
        private static int BASE_SIZE = 150;

        # region Methods 

        public Drive()
        {
            InitializeComponent();
            scaleControls();
        }

        public Drive(DriveInfo drive)
            : base()
        {
            InitializeComponent();
            this.DriveInfo = drive;
            scaleControls();
        }

        private void scaleControls()
        {
            int columnWidth = Managers.PhotoLineManager.GetScreenManager().GetColumnWidth();
            double ratio = (double)columnWidth / BASE_SIZE;
            this.Width = columnWidth;
            this.Height = columnWidth;
            _driveIcon.Width *= ratio;
            _driveIcon.Height *= ratio;
            _driveIcon.Margin = new Thickness(10 * ratio, 10 * ratio, 0, 0);
            DriveName.Margin = new Thickness(10 * ratio, 90 * ratio, 0, 0);
            // The font size is clamped to the range 12 to 14 whatever the ratio, so the text never
            // scales as far as the icon.
            DriveName.FontSize = Math.Max(12, Math.Min(14, DriveName.FontSize * ratio));
        }

        private void setDriveName()
        {
            // For example, "C:\" with the label "Data" becomes "C: (Data)"; without a label it
            // becomes "C:".
            if (_drive.VolumeLabel != "")
                DriveName.Text = string.Format("{0} ({1})", _drive.Name.Replace("\\", ""), _drive.VolumeLabel);
            else
                DriveName.Text = _drive.Name.Replace("\\", "");
        }

        private Brush BACKGROUND_HOVER = new SolidColorBrush(Colors.White) { Opacity = 0.1 };
        /// <summary>
        /// A fully transparent brush rather than none keeps the whole tile hit-testable in WPF.
        /// </summary>
        private Brush BACKGROUND = new SolidColorBrush(Colors.Black) { Opacity = 0.0 };

        private void UserControl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Background = BACKGROUND_HOVER;
        }

        private void UserControl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Background = BACKGROUND;
        }

        private void UserControl_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Managers.EventManager.Instance.FolderClicked('d');

            // The drive's Name is its root path, so the grid redraws with the root's contents.
            Global.CurrentPath = _drive.Name;
            Global.MainWindow.RedrawPhotosGrid();
        }

        #endregion

        #region Properties 

        private DriveInfo _drive;
        public DriveInfo DriveInfo
        {
            get { return _drive; }
            set
            {
                // Every assignment refreshes the label, so the value must not be null.
                _drive = value;
                this.setDriveName();
            }
        }

        #endregion


    }
}
