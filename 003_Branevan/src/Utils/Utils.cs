/*
 * File helpers: picture and media tests by extension, in-place photo rotation, reading a file's
 * first bytes, and keyboard modifier checks. The picture test looks through a protected file to
 * the path ProtectedFile reports as its original. Rotation leaves protected files untouched.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Branevan.Cryptography;
using Branevan.Models;

namespace Branevan.Utils
{
    public static class ImageUtils
    {
        private static readonly string[] extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>
        /// A photo by its extension; a protected photo by the extension it had.
        /// </summary>
        public static bool IsPicture(string path)
        {
            if (ProtectedFile.IsProtected(path))
                path = ProtectedFile.OriginalPath(path);
            return IsPictureExtension(Path.GetExtension(path));
        }

        public static bool IsPictureExtension(string extension)
        {
            // A null extension becomes empty and matches nothing. Lower-casing lets ".JPG" match
            // ".jpg".
            return extensions.Contains((extension ?? string.Empty).ToLowerInvariant());
        }

        public static void RotateLeft(string path)
        {
            // RotateFlipType turns clockwise, so 270 degrees is a quarter turn left.
            Rotate(path, RotateFlipType.Rotate270FlipNone);
        }

        public static void RotateRight(string path)
        {
            Rotate(path, RotateFlipType.Rotate90FlipNone);
        }

        /// <summary>
        /// Rewrites the photo turned by a quarter, in its own format; a protected photo stays as it is.
        /// </summary>
        private static void Rotate(string path, RotateFlipType rotation)
        {
            if (ProtectedFile.IsProtected(path))
                return;

            // The bytes are read into memory first so the image is not tied to the file, and
            // saving back to the same path can succeed.
            byte[] data = File.ReadAllBytes(path);
            using (Image image = Image.FromStream(new MemoryStream(data)))
            {
                ImageFormat format = image.RawFormat;
                image.RotateFlip(rotation);
                // JPEG is re-encoded at quality 95. Other formats are saved with their own
                // encoder's defaults.
                if (format.Equals(ImageFormat.Jpeg))
                    SaveJpeg(path, image, 95);
                else
                    image.Save(path, format);
            }
        }

        public static void SaveJpeg(string path, Image image, long quality)
        {
            // First throws if no JPEG encoder is installed. Quality is the GDI+ 0 to 100 scale.
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                image.Save(path, jpeg, parameters);
            }
        }
    }

    public static class MediaUtils
    {
        public static bool IsMedia(string path)
        {
            return ImageUtils.IsPicture(path) || VideoUtils.IsVideo(path);
        }

        public static bool IsMediaExtension(string extension)
        {
            // Video extensions are listed inline and matched with the same null and case handling
            // as pictures.
            return ImageUtils.IsPictureExtension(extension)
                || new[] { ".avi", ".mpg", ".mpeg", ".vob", ".webm", ".mkv", ".mov", ".wmv", ".rm", ".mp4", ".m4v", ".3gp" }.Contains((extension ?? string.Empty).ToLowerInvariant());
        }
    }

    public static class FileUtils
    {
        /// <summary>
        /// The first bytes of a file, at most count.
        /// </summary>
        public static byte[] GetHeader(string path, int count)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // The array takes the smaller of count and the file length, so a 10-byte file
                // asked for 64 bytes gives 10.
                byte[] header = new byte[Math.Min(count, stream.Length)];
                int read = 0;
                // Read may return fewer bytes than asked, so the loop continues until the array is
                // full.
                while (read < header.Length)
                    read += stream.Read(header, read, header.Length - read);
                return header;
            }
        }

        public static byte[] GetHeader(FileData file, int count)
        {
            return GetHeader(file.Path, count);
        }
    }

    public static class KeyboardUtils
    {
        public static bool IsCtrlDown()
        {
            // Either Ctrl key counts.
            return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        }

        public static bool IsAltCtrlShift(Key key)
        {
            // Key.System is what WPF reports for a key pressed together with Alt.
            return key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftShift || key == Key.RightShift || key == Key.System;
        }
    }
}
