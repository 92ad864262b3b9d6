/*
 * Holds the user's settings as one shared object, which XmlSerializer loads from settings.xml the
 * first time Instance is read. Every property setter writes the whole object back through Save,
 * which does nothing for any object other than the loaded instance. Load and save failures are
 * swallowed, so the program falls back to defaults and keeps running.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Branevan.Managers
{
    /// <summary>
    /// The user's settings, kept in settings.xml under AppDataFolder; each change is saved.
    /// </summary>
    public class UserSettingsManager
    {
        /// <summary>
        /// Static, so XmlSerializer neither writes nor reads it; only the public read-write
        /// properties go into the file.
        /// </summary>
        public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branevan");
        private static readonly string settingsPath = Path.Combine(AppDataFolder, "settings.xml");
        private static UserSettingsManager instance;

        /// <summary>
        /// Defaults for a missing file or a missing element. Deserialization starts from these
        /// field values and overwrites only those present in the file.
        /// </summary>
        private string storeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Branevan");
        private string homeFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        private bool rememberMe;
        private string username = string.Empty;
        private bool autoAccept;
        private bool tutorialCompleted;
        private string supernode = "203.0.113.10:80";

        public static UserSettingsManager Instance
        {
            get
            {
                // Loaded on the first read only; later reads return the same object.
                if (instance == null)
                {
                    try
                    {
                        using (FileStream stream = File.OpenRead(settingsPath))
                            instance = (UserSettingsManager)new XmlSerializer(typeof(UserSettingsManager)).Deserialize(stream);
                    }
                    catch
                    {
                        // A missing, unreadable or malformed file gives default settings. Nothing
                        // is written until a property is set.
                        instance = new UserSettingsManager();
                    }
                }
                return instance;
            }
        }

        public string StoreFolder { get { return storeFolder; } set { storeFolder = value; Save(); } }
        public string HomeFolder { get { return homeFolder; } set { homeFolder = value; Save(); } }
        public bool RememberMe { get { return rememberMe; } set { rememberMe = value; Save(); } }
        public string Username { get { return username; } set { username = value; Save(); } }
        public bool AutoAccept { get { return autoAccept; } set { autoAccept = value; Save(); } }
        public bool TutorialCompleted { get { return tutorialCompleted; } set { tutorialCompleted = value; Save(); } }

        /// <summary>
        /// The supernode the programs open their sessions with, as address:port.
        /// </summary>
        public string Supernode { get { return supernode; } set { supernode = value; Save(); } }

        private void Save()
        {
            // Deserialize calls the setters before instance is assigned. This check stops those
            // calls from rewriting the file while it is still being read.
            if (instance != this)
                return;

            try
            {
                // Creates the folder on the first save, and File.Create then replaces any earlier
                // file. A failed write is ignored, so the new value lives only in memory until a
                // later save succeeds.
                Directory.CreateDirectory(AppDataFolder);
                using (FileStream stream = File.Create(settingsPath))
                    new XmlSerializer(typeof(UserSettingsManager)).Serialize(stream, this);
            }
            catch
            {
            }
        }
    }
}
