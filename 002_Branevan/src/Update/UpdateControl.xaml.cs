/*
 * Checks a web server at intervals for a newer application version. When one exists, it downloads
 * and verifies an updater executable and an update package, then lets the user restart into the
 * updater. One WebClient serves every request, and its two completion handlers decide what each
 * result means from the shared State field, which each step sets around starting the next request.
 * The chain compares Branevan.version, then BranevanUpdater.version, downloads the updater only if
 * it is newer, then downloads Branevan.update. Both downloads must pass
 * UpdateChecks.CheckSignature before they are written to the install folder, and any failure goes
 * to ShowError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Timer = System.Timers.Timer;
using EventManager = Branevan.Managers.EventManager;
using Branevan.Extensions;
using Branevan.Localization;
using Branevan.Managers;

namespace Branevan.Update
{
	/// <summary>
	/// Interaction logic for UpdateControl.xaml
	/// </summary>
	public partial class UpdateControl : UserControl, IDisposable
	{
		public const string UpdateServer = "http://updates.example/ffs/d/update";

		/// <summary>
		/// Folder holding the local version files and the RSA key file, and the place where
		/// verified downloads are written.
		/// </summary>
		public static string INSTALL_LOCATION = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Server version text saved when an update is found, and reported once the package has
		/// been saved.
		/// </summary>
		private string newVersion = "";

		private Timer updateCheckTimer;
		private WebClient webClient;

		public UpdateState State;

		/// <summary>
		/// The first check runs 3 seconds after construction and checkForUpdate then lengthens the
		/// interval. The timer keeps repeating until a package is saved.
		/// </summary>
		public UpdateControl()
		{
			InitializeComponent();

			updateCheckTimer = new Timer(TimeSpan.FromSeconds(3).TotalMilliseconds);
			updateCheckTimer.Elapsed += checkForUpdate;

			webClient = new WebClient();
			webClient.DownloadStringCompleted += VersionDownloaded;
			webClient.DownloadDataCompleted += DownloadCompleted;
			webClient.DownloadProgressChanged += DownloadProgress;

			updateCheckTimer.Start();
		}

		/// <summary>
		/// Loads and compares version at server
		/// </summary>
		private void checkForUpdate(object sender, ElapsedEventArgs eargs)
		{
			// The timer fires on a pool thread, so UI changes go through the Dispatcher.
			this.Dispatcher.Invoke(new Action(() =>
			{
				ErrorContainer.Visibility = Visibility.Hidden;
			}));

			// check back after 30 minutes
			updateCheckTimer.Interval = TimeSpan.FromMinutes(30).TotalMilliseconds;

			webClient.DownloadStringAsync(new Uri(Path.Combine(UpdateServer, "Branevan.version")));
			// VersionDownloaded reads this State to know that the returned string is the
			// application's version.
			State = UpdateState.CHECKING;
		}

		/// <summary>
		/// Fires if version is loaded from a server
		/// </summary>
		private void VersionDownloaded(object sender, DownloadStringCompletedEventArgs e)
		{
			// Cancel() leads here with Cancelled set, and nothing changes.
			if (e.Cancelled)
				return;

			if (e.Error != null)
			{
				ShowError(e.Error.Message);
				return;
			}

			var result = e.Result;

			try
			{
				switch (State)
				{
					// Check if new update is available
					case UpdateState.CHECKING:
						// A newer server version expands the panel and starts the updater check.
						// Otherwise State goes back to NONE until the next tick.
						if (NeedsUpdate(File.ReadAllText(Path.Combine(INSTALL_LOCATION, "Branevan.version")), result))
						{
							this.Dispatcher.Invoke(new Action(() =>
							{
								this.BeginStoryboard((Storyboard)this.FindResource("expand"));
							}));

							DoUpdate();
							newVersion = result;
						}
						else
							State = UpdateState.NONE;

						break;

					// Check if updater exists
					case UpdateState.CHECKING_UPDATER:
						// An updater on the server newer than the local one is fetched first, and
						// DownloadCompleted continues with the package afterwards.
						if (NeedsUpdate(File.ReadAllText(Path.Combine(INSTALL_LOCATION, "BranevanUpdater.version")), result))
							DownloadUpdater();
						else
							DownloadUpdate();

						break;
				}
			}
			catch (Exception ex)
			{
				ShowError(ex.Message);
			}
		}

		/// <summary>
		/// Checks if there's an update available
		/// </summary>
		private bool NeedsUpdate(string currentVersion, string newVersion)
		{
			// Example: local "1.2.0" against server "1.3.0" gives -1, so true; equal versions give
			// false. Text that Version cannot parse throws, and the caller's catch reports it
			// through ShowError.
			return new Version(currentVersion).CompareTo(new Version(newVersion)) < 0;
		}

		/// <summary>
		/// Do application update actions
		/// </summary>
		private void DoUpdate()
		{
			UpdateInfoGrid.Dispatcher.Invoke(new Action(() =>
			{
				UpdateInfoGrid.Visibility = Visibility.Visible;
			}));

			CheckUpdater();
		}

		/// <summary>
		/// Checks if updater has a new version
		/// </summary>
		private void CheckUpdater()
		{
			State = UpdateState.CHECKING_UPDATER;
			_updateText.Dispatcher.Invoke(new Action(() =>
			{
				_updateText.Content = this.FindString(LocalMessages.CheckingUpdater);
			}));
			webClient.DownloadStringAsync(new Uri(Path.Combine(UpdateServer, "BranevanUpdater.version")));
		}

		/// <summary>
		/// Download updater file
		/// </summary>
		private void DownloadUpdater()
		{
			State = UpdateState.DOWNLOADING_UPDATER;
			_updateText.Dispatcher.Invoke(new Action(() =>
			{
				_updateText.Content = this.FindString(LocalMessages.DownloadingUpdater);
			}));
			webClient.DownloadDataAsync(new Uri(Path.Combine(UpdateServer, "BranevanUpdater.exe")));
		}

		/// <summary>
		/// Download actual update
		/// </summary>
		private void DownloadUpdate()
		{
			State = UpdateState.DOWNLOADING_UPDATE;
			_updateText.Dispatcher.Invoke(new Action(() =>
			{
				_updateText.Content = this.FindString(LocalMessages.DownloadingUpdate);
			}));
			webClient.DownloadDataAsync(new Uri(Path.Combine(UpdateServer, "Branevan.update")));
		}

		/// <summary>
		/// Fires when download file is completed
		/// </summary>
		private void DownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
		{
			if (e.Cancelled)
				return;

			try
			{
				switch (State)
				{
					// write new update to disk
					case UpdateState.DOWNLOADING_UPDATE:
						// The signature is checked before anything is written, so a package that
						// fails verification never reaches disk.
						State = UpdateState.VERIFYING_UPDATE_PACKAGE;

						_updateText.Dispatcher.Invoke(new Action(() =>
						{
							_updateText.Content = this.FindString(LocalMessages.CheckingUpdate);
						}));

						if (UpdateChecks.CheckSignature(e.Result))
						{
							this.Dispatcher.Invoke(new Action(() =>
							{
								UpdateInfoGrid.Visibility = Visibility.Hidden;
								CompletedContainer.Visibility = Visibility.Visible;
							}));

							File.WriteAllBytes(Path.Combine(INSTALL_LOCATION, "Branevan.update"), e.Result);
							// Stopping the timer here means no later check replaces the
							// NEED_RESTART state.
							updateCheckTimer.Stop();
							State = UpdateState.NEED_RESTART;

							EventManager.Instance.UpdateDownloaded(newVersion);
						}
						else
							ShowError(this.FindString(LocalMessages.UpdateIncorrect));

						break;

					// write new updater to disk
					case UpdateState.DOWNLOADING_UPDATER:
						State = UpdateState.VERIFYING_UPDATER;

						_updateText.Dispatcher.Invoke(new Action(() =>
						{
							_updateText.Content = this.FindString(LocalMessages.CheckingUpdater);
						}));

						if (UpdateChecks.CheckSignature(e.Result))
						{
							// The verified updater replaces the local exe, then the package
							// download starts on the same WebClient.
							File.WriteAllBytes(Path.Combine(INSTALL_LOCATION, "BranevanUpdater.exe"), e.Result);
							DownloadUpdate();
						}
						else
							ShowError(this.FindString(LocalMessages.UpdaterIncorrect));

						break;
				}
			}
			catch (Exception ex)
			{
				ShowError(ex.Message);
			}
		}

		private void DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
		{
			Progress.Dispatcher.Invoke(new Action(() =>
			{
				// Only the two data downloads move the bar; version text requests leave it
				// unchanged.
				switch (State)
				{
					case UpdateState.DOWNLOADING_UPDATER:
					case UpdateState.DOWNLOADING_UPDATE:
						Progress.Value = e.ProgressPercentage;
						break;
				}
			}));
		}

		private void ShowError(string message)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				this.BeginStoryboard((Storyboard)this.FindResource("expand"));
			}));

			EventManager.Instance.Error("Update", new Exception("Update: " + message));

			this.Dispatcher.Invoke(new Action(() =>
			{
				UpdateInfoGrid.Visibility = System.Windows.Visibility.Hidden;
				CompletedContainer.Visibility = System.Windows.Visibility.Hidden;
				ErrorDescription.Text = message;
				ErrorContainer.Visibility = System.Windows.Visibility.Visible;
			}));

			// check back after 5 minutes
			updateCheckTimer.Interval = TimeSpan.FromMinutes(5).TotalMilliseconds;
		}

		private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Clicks do nothing until the package has been saved. After that the updater is
			// started and the main window is closed with ForceClose set first.
			if (State == UpdateState.NEED_RESTART)
			{
				EventManager.Instance.UpdateRestart();
				StartUpdater();
				
				Branevan.FileSender.Global.MainWindow.ForceClose = true;
				Branevan.FileSender.Global.MainWindow.Close();
			}
		}

		private void StartUpdater()
		{
			try
			{
				// Runs BranevanUpdater.exe from the install folder with the application's exe name
				// as its argument. If it cannot start, the user is asked to restart by hand and
				// the error is logged.
				var p =new ProcessStartInfo(Path.Combine(INSTALL_LOCATION, "BranevanUpdater.exe"))
				{
					WorkingDirectory = INSTALL_LOCATION,
					Arguments = "Branevan.FileSender.exe",
					UseShellExecute = false
				};
				Process.Start(p);
			}
			catch (Exception e)
			{
				this.Dispatcher.Invoke(new Action(()=>
				{
					MessageBox.Show(this.FindString(LocalMessages.PleaseRestartToUpdate), this.FindString(LocalMessages.PleaseRestart));
					EventManager.Instance.Error("Update:StartUpdater", e);
				}));
			}
		}

		public void Cancel()
		{
			// Stops any request in flight; its completion handler then sees Cancelled and returns.
			webClient.CancelAsync();
		}

		protected virtual void Dispose(bool disposing)
		{
			// Both the timer and the client are disposed whatever the value of disposing.
			updateCheckTimer.Dispose();
			webClient.Dispose();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
