using System;
using System.Collections.Generic;
using System.Windows;

namespace Branevan.Managers
{
    public class SystemManager
    {
        public static readonly SystemManager Instance = new SystemManager();

        public int GetPrimaryScreenWidth()
        {
            return (int)SystemParameters.PrimaryScreenWidth;
        }
    }

    /// <summary>
    /// Width of the tiles of the main window: as many columns of about 180 pixels as the screen holds.
    /// </summary>
    public class PhotoLineManager
    {
        private static readonly PhotoLineManager instance = new PhotoLineManager();

        public static PhotoLineManager GetScreenManager()
        {
            return instance;
        }

        public int GetColumnWidth()
        {
            int width = SystemManager.Instance.GetPrimaryScreenWidth();
            return width / Math.Max(1, (int)Math.Round(width / 180.0));
        }
    }

    /// <summary>
    /// The photos received from devices since the program started, newest first.
    /// </summary>
    public class LatestTransferredManager
    {
        public static readonly LatestTransferredManager Instance = new LatestTransferredManager();

        private readonly List<string> pictures = new List<string>();

        public void AddPicture(string path)
        {
            lock (pictures)
                pictures.Insert(0, path);
        }

        public List<string> GetPictures()
        {
            lock (pictures)
                return new List<string>(pictures);
        }
    }
}
