/*
 * Before the base startup runs, creates the app-data folder and hooks the dorroTix logger so each
 * entry is appended to a log file there.
 */
using System.IO;
using System.Windows;
using Branevan.Managers;

namespace Branevan.FileSender
{
    /// <summary>
    /// Starts Branevan.FileSender: Branevan's texts and brushes, the log, and the main window.
    /// </summary>
    public partial class App : Application
    {
        private readonly string logPath = Path.Combine(UserSettingsManager.AppDataFolder, "Branevan.FileSender.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            Directory.CreateDirectory(UserSettingsManager.AppDataFolder);
            dorroTix.Logger.onLoggerWrite += entry =>
            {
                try
                {
                    // Locking on the readonly path string serializes appends from concurrent
                    // logger calls. Write failures are swallowed so logging never throws back into
                    // the logger.
                    lock (logPath)
                        File.AppendAllText(logPath, entry);
                }
                catch
                {
                }
            };
            base.OnStartup(e);
        }
    }
}
