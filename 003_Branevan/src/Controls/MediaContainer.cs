/*
 * Stacks an Image and a MediaElement in a black grid and reloads both whenever MediaFile changes.
 * An existing video file is opened paused; any other existing file is read as a picture, decrypted
 * first when protected. Play, Pause, Stop and Seek act only on videos, and a 250 ms timer reports
 * the position while playing. The events are static, so subscribers hear from every container and
 * tell them apart by sender.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Branevan.Cryptography;
using Branevan.Models;
using Branevan.Utils;

namespace Branevan.Controls
{
    public class VideoPositionChangedArgs : EventArgs
    {
        public TimeSpan Time { get; set; }
    }

    /// <summary>
    /// Shows one photo or video of the presentation. A protected photo is opened with Global's password.
    /// </summary>
    public class MediaContainer : Grid
    {
        public delegate void VideoPositionChangedHandler(object sender, VideoPositionChangedArgs e);

        public static event EventHandler PasswordError;
        public static event EventHandler VideoLoaded;
        public static event EventHandler VideoEnded;
        public static event VideoPositionChangedHandler VideoPositionChanged;

        private readonly Image picture = new Image { Stretch = Stretch.Uniform };
        private readonly DispatcherTimer positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private FileData mediaFile;

        public MediaContainer()
        {
            // Manual loading lets Play, Pause and Stop control the video from code. Scrubbing
            // shows the frame at a new position while paused.
            Video = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, ScrubbingEnabled = true, Stretch = Stretch.Uniform };
            Video.MediaOpened += (s, e) => { if (VideoLoaded != null) VideoLoaded(this, EventArgs.Empty); };
            // The timer stops at the end, so position reports stop too.
            Video.MediaEnded += (s, e) => { positionTimer.Stop(); if (VideoEnded != null) VideoEnded(this, EventArgs.Empty); };
            positionTimer.Tick += (s, e) =>
            {
                if (VideoPositionChanged != null)
                    VideoPositionChanged(this, new VideoPositionChangedArgs { Time = Video.Position });
            };
            Background = Brushes.Black;
            Children.Add(picture);
            // Added after the picture, the video draws above it. It is collapsed whenever the file
            // isn't a video.
            Children.Add(Video);
        }

        public MediaContainer(FileData file)
            : this()
        {
            MediaFile = file;
        }

        public MediaElement Video { get; private set; }

        public bool IsVideo { get; private set; }

        public FileData MediaFile
        {
            get { return mediaFile; }
            set
            {
                mediaFile = value;
                Reload();
            }
        }

        public void Reload()
        {
            // Stop runs while IsVideo still describes the previous file, so a playing video is
            // stopped before its source is cleared.
            Stop();
            picture.Source = null;
            Video.Source = null;
            IsVideo = mediaFile != null && File.Exists(mediaFile.Path) && VideoUtils.IsVideo(mediaFile.Path);
            Video.Visibility = IsVideo ? Visibility.Visible : Visibility.Collapsed;
            // A null or missing file leaves both views empty.
            if (mediaFile == null || !File.Exists(mediaFile.Path))
                return;

            if (IsVideo)
            {
                Video.Source = new Uri(mediaFile.Path);
                // Pausing right after setting the source opens the video at its first frame
                // without playing it.
                Video.Pause();
                return;
            }

            try
            {
                byte[] data = File.ReadAllBytes(mediaFile.Path);
                if (ProtectedFile.IsProtected(mediaFile.Path))
                    data = ProtectedFile.Open(data, Global.Password);

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the memory stream isn't read
                // afterwards. The file was read into memory earlier and isn't held open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                picture.Source = image;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A CryptographicException, such as one from opening a protected file, raises
                // PasswordError and leaves the picture empty. Other errors are only logged.
                if (PasswordError != null)
                    PasswordError(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Managers.EventManager.Instance.Error("MediaContainer", e);
            }
        }

        public void Play()
        {
            if (!IsVideo) return;
            Video.Play();
            positionTimer.Start();
        }

        public void Pause()
        {
            if (!IsVideo) return;
            Video.Pause();
            positionTimer.Stop();
        }

        public void Stop()
        {
            // The timer is stopped before the IsVideo check, so this runs even for pictures.
            positionTimer.Stop();
            if (!IsVideo) return;
            Video.Stop();
        }

        /// <param name="milliseconds">position from the start</param>
        public void Seek(double milliseconds)
        {
            if (!IsVideo) return;
            Video.Position = TimeSpan.FromMilliseconds(milliseconds);
        }
    }
}
