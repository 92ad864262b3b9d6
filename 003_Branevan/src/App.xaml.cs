/*
 * Starts the WPF application and runs startup as a fixed sequence. OnStartup first hooks crash
 * reporting and log file writes. Next, a pending update hands control to an external updater and
 * exits, and leftover update files are copied in the background. A language dictionary is merged,
 * and a named mutex keeps a second argument-less instance from starting. RunApp finally opens
 * either a presentation window for a file argument or the main window. With explicit shutdown
 * mode, the app ends only through the Shutdown calls made along these paths.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Branevan.Dialogs;
using Branevan.Managers;
using Branevan.Extensions;

namespace Branevan
{
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static App Instance;
        /// <summary>
        /// Folder of the executing assembly, used below as the updater's working directory.
        /// </summary>
        public static string BaseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Held in a field so the mutex object stays referenced while the app runs.
        /// </summary>
        private System.Threading.Mutex instanceMutex;
        string logPath = Path.Combine(UserSettingsManager.AppDataFolder, "Branevan.log");
        
        /// <summary>
        /// Serializes appends to the log file when entries arrive from several threads.
        /// </summary>
        object LoggerLock = new object();
        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before anything else so exceptions in the remaining startup steps reach the
            // error report.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            Instance = this;
            // The folder must exist before logging starts, because the log path lies inside it;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(UserSettingsManager.AppDataFolder);
            dorroTix.Logger.onLoggerWrite += Logger_onLoggerWrite;
            base.OnStartup(e);
            // Closing windows no longer ends the app, so every exit path here calls Shutdown
            // itself, including the presentation-only path in RunApp.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // When the updater has been launched, startup stops here, before any window or mutex
            // is created.
            if (CheckUpdateWaiting())
                return;
            CheckUpdateLeftovers();

            SetLanguageDictionary();

            //Only one istance
            if (e.Args.Length == 0 && !CheckForSingleInstance())
                return;

            
            RunApp(e);
        }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            
        }
        /// <summary>
        /// Write errors are swallowed so a failing log write never breaks the code that logged.
        /// </summary>
        internal void Logger_onLoggerWrite(string newEntry)
        {
            try
            {
                lock (LoggerLock)
                {
                    File.AppendAllText(logPath, newEntry);
                }
            }
            catch
            {

            }
        }

        private void SetLanguageDictionary()
        {
            ResourceDictionary dict = new ResourceDictionary();
            // The culture name picks the dictionary: "it", "it-IT" and "it-CH" load
            // Messages.it-IT.xaml, and anything else, for example "de-DE", loads Messages.xaml.
            switch (System.Threading.Thread.CurrentThread.CurrentCulture.ToString())
            {
                case "it":
                case "it-IT":
                case "it-CH":
                    dict.Source = new Uri("Localization\\Messages.it-IT.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri("Localization\\Messages.xaml", UriKind.Relative);
                    break;
            }
            this.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Reports the exception and calls ZALVETORManager.Close, then shows the error report. Any
        /// failure while showing it is ignored, so Shutdown is still reached.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Managers.EventManager.Instance.UnhandledException(e.Exception);
            ZALVETORManager.Close();

            //Show error report window.
            try
            {
                ErrorReport error = new ErrorReport(e.Exception);
                error.ShowDialog();
                
            }
            catch { }
            this.Shutdown();
        }

        /// <summary>
        /// A "Branevan.update" marker in the base directory launches BranevanUpdater.exe and shuts
        /// down, returning true. If starting the process throws, it returns false and normal
        /// startup continues.
        /// </summary>
        private bool CheckUpdateWaiting()
        {
            if(File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Branevan.update")))
            {
                try
                {
                    System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo( System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranevanUpdater.exe"))
                    {
                        WorkingDirectory=BaseDirectory,
                        UseShellExecute = false
                    });
                    Shutdown();
                    return true;
                }
                catch { }
            }
            return false;
        }

        private void CheckUpdateLeftovers()
        {
            if (File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.Copy.Todo")))
            {
                var files = File.ReadAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.Copy.Todo"));
                System.Threading.Thread t = new System.Threading.Thread(new ThreadStart(() =>
                    {
                        try
                        {
                            DateTime t1 = DateTime.Now;
                            bool failed = false;
                            // failed is set on each pass, so the loop breaks on the first pass
                            // where copying and cleanup all succeed.
                            while (DateTime.Now < t1.AddMinutes(1))
                            {
                                try
                                {
                                    UpdateCopyFiles(files);
                                    File.Delete(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.Copy.Todo"));
                                    if (Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp")))
                                        Directory.Delete(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp"), true);
                                    failed = false;
                                }
                                catch
                                {
                                    failed = true;
                                }
                                if (!failed)
                                    break;
                            }
                            if (failed)
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    MessageDialog.Show("Error updating", "We were unable to finilize update. If this problem occurs more than once, please contact support.");
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            Managers.EventManager.Instance.Error("Update leftovers", ex);
                        }
                    }));
                t.Start();
            }
        }

        /// <summary>
        /// Files that no longer exist are skipped silently. Each existing one is copied,
        /// overwriting, to the path ReplaceLastOccurrence returns for "\\Temp" and an empty
        /// replacement.
        /// </summary>
        private void UpdateCopyFiles(string[] files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    File.Copy(file, file.ReplaceLastOccurrence("\\Temp", ""), true);
                }
            }
        }

        private void RunApp(StartupEventArgs e)
        {

            // A directory argument becomes the current path. A file argument opens a presentation
            // over its folder's photos and shuts down when that closes, never starting the event
            // manager or the main window. Any exception, for example from GetAttributes on a
            // missing path, falls back to the home folder.
            if (e.Args.Length > 0)
            {
                var pathOrFile = e.Args[0];
                try
                {
                    FileAttributes attr = File.GetAttributes(pathOrFile);

                    if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        Global.CurrentPath = pathOrFile;
                    else
                    {
                        Global.CurrentPath = Path.GetDirectoryName(pathOrFile);
                        var pw = new PresentationWindow(pathOrFile, FileManager.GetFileManager().GetPhotos() );
                        pw.ShowDialog();
                        Shutdown();
                        return;
                    }
                }
                catch { Global.CurrentPath = UserSettingsManager.Instance.HomeFolder; }
            }
            else
                Global.CurrentPath = UserSettingsManager.Instance.HomeFolder;
            // The event manager is started before the main window is created.
            Managers.EventManager.Instance.Start();
            
            Global.MainWindow = new MainWindow();
            Global.MainWindow.Show();
        }

        private bool CheckForSingleInstance()
        {
            bool createdNew = false;
            // Requests initial ownership of the named mutex; createdNew is false when another
            // process already holds "Branevan.Application".
            instanceMutex = new System.Threading.Mutex(true, "Branevan.Application", out createdNew);
            if (!createdNew)
            {
                MessageDialog.ShowError("Already running", "Another instance is already running!");
                Shutdown();
                return false;
            }
            return true;
        }

    }
}
