/*
 * Sends a queued list of files to one connected peer over its socket on a background thread,
 * showing per-file progress, a live speed readout and a done or error state. AddFiles creates a
 * FileStatus row for each path and records the path under that row. StartTransfer then empties
 * that dictionary one entry at a time. For each file the socket carries a one-byte name length,
 * the UTF-8 name, an 8-byte size and the raw content, and the sender then blocks until the peer
 * answers. A one-second timer takes the byte counter the sending thread adds to and turns it into
 * a smoothed rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using dorroTix;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using Timer = System.Timers.Timer;
using EventManager = Branevan.Managers.EventManager;
using Branevan.Localization;
using Branevan.Extensions;
using Branevan.FileSender.Utils;
using Branevan.Managers;

namespace Branevan.FileSender
{
	/// <summary>
	/// Interaction logic for TransferWindow.xaml
	/// </summary>
	public partial class TransferWindow : Window
	{
		/// <summary>
		/// Maps each row shown in FileList to the full path it was created from. The sending thread
		/// removes each entry once its file has been handled, so the transfer loop ends when this
		/// is empty.
		/// </summary>
		private Dictionary<FileStatus, string> FilePaths = new Dictionary<FileStatus,string>();

		public string Code { get; set; }

		public Peer Peer;
		public Boolean IsCompleted;

		private Timer speedTimer = new Timer(1000);
		/// <summary>
		/// Bytes sent since the last timer tick. The sending thread adds to it and the timer swaps
		/// it back to zero, both through Interlocked, so no count is lost between them.
		/// </summary>
		long TransferSum = 0;
		Avarage TransferAvarage = new Avarage(5); // 5 sec
		Thread sendingThread;

		public TransferWindow(string code)
		{
			InitializeComponent();

			Code = code;
			CodeText.Text = code;
			
			Title = this.FindString(LocalMessages.SENDING_TO).FormatWith(code);

			speedTimer.Elapsed += speedTimer_Elapsed;
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove throws InvalidOperationException if the left button is no longer pressed,
			// hence the empty catch.
			try { DragMove(); }	catch { }
		}

		private void Minimize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			base.Close();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The confirmation is asked only while the sending thread has started and not yet
			// stopped, and the status is not the localized done text. Answering anything but Yes
			// cancels the close.
			bool ask = true;

			if (Status.Text == this.FindString(LocalMessages.DONE))
				ask = false;

			if (sendingThread == null)
				ask = false;

			if (sendingThread != null)
			{
				if (sendingThread.ThreadState == ThreadState.Stopped || sendingThread.ThreadState == ThreadState.Unstarted)
					ask = false;
			}

			if (ask)
			{
				var result = MessageBox.Show(this.FindString(LocalMessages.REALLY_CANCEL_SENDING_TO).FormatWith(Code), this.FindString(LocalMessages.CANCEL_SENDING), MessageBoxButton.YesNo, MessageBoxImage.Question);

				if (result != MessageBoxResult.Yes)
				{
					e.Cancel = true;
					return;
				}
			}

			try
			{
				// When no transfer was ever started, sendingThread is null and the resulting
				// exception is swallowed by the catch.
				sendingThread.Abort();
			}
			catch { }
		}

		public void SetStatus(String text)
		{
			// Invoke runs the change on the UI thread and waits for it, so this can be called from
			// the sending thread.
			Dispatcher.Invoke(new Action(() => {
				Status.Text = text;
			}));
		}

		internal void SetError(string p)
		{
			SetStatus(p);

			Dispatcher.Invoke(new Action(() =>
			{
				Background = new SolidColorBrush(((SolidColorBrush)this.FindResource("WindowBackground")).Color);
				this.BeginStoryboard((Storyboard)this.FindResource("ErrorStory"));
				IsCompleted = true;
			}));
		}

		public void SetFiles(String[] files)
		{
			AddFiles(files);
		}

		public void AddFiles(String[] files)
		{
			FileStatus status;

			foreach (var file in files)
			{
				// FileInfo.Length throws FileNotFoundException for a missing file, which stops the
				// loop with the earlier files already listed.
				status = new FileStatus(Path.GetFileName(file), (new FileInfo(file)).Length);
				FileList.Children.Add(status);
				FilePaths.Add(status, file);
			}
		}

		/// <summary>
		/// Reports the file count to EventManager, then starts a thread that sends whatever the
		/// dictionary holds. Peer.Socket must already be connected and AddFiles already called.
		/// </summary>
		public void StartTransfer(Peer Peer)
		{
			this.Peer = Peer;
			EventManager.Instance.SendFiles(Peer["PeerCode"].ToString(), FilePaths.Count);

			sendingThread = new Thread(() =>
			{
				speedTimer.Start();
				ShowSpeed();

				// This 64 KiB buffer is reused both for file chunks and for the peer's reply.
				byte[] buffer = new byte[65536];
				bool error = false;

				FileStream fs = null;

				try
				{
					// Send n files
					while (FilePaths.Count > 0)
					{
						// Send file
						var fil = FilePaths.First();
						var filename = fil.Value.Trim().Split(Path.DirectorySeparatorChar).Last();

						try
						{
							// A name with no dot makes LastIndexOf return -1 and Substring throw,
							// so the type is reported as "unknown". For example, "photo.jpg"
							// reports ".jpg".
							var ext = filename.Substring(filename.LastIndexOf('.'));
							EventManager.Instance.FileType(ext);
						}
						catch
						{
							EventManager.Instance.FileType("unknown");
						}

						// send filename
						var filenamebyte = Encoding.UTF8.GetBytes(filename);
						while (filenamebyte.Length > 255) // its length goes in one byte: a longer name is shortened before its extension
							filenamebyte = Encoding.UTF8.GetBytes(filename = filename.Remove(filename.Length - Path.GetExtension(filename).Length - 1, 1));
						// Length prefix: for example, "a.txt" goes out as the byte 5 followed by
						// its 5 UTF-8 bytes.
						Peer.Socket.Send(new byte[] { (byte)filenamebyte.Length });
						Peer.Socket.Send(filenamebyte);

						// send filesize
						int length = 0;
						long progress = 0;

						try
						{
							fs = File.OpenRead(fil.Value);

							// BitConverter writes the 8-byte long in this machine's byte order, so
							// the receiver must read it the same way.
							Peer.Socket.Send(BitConverter.GetBytes(fs.Length));
							EventManager.Instance.SendingFile(fs.Length);

							// send content of file
							while ((length = fs.Read(buffer, 0, buffer.Length)) > 0)
							{
								Peer.Socket.Send(buffer, 0, length, SocketFlags.None);

								// progress counts this file only, for its row, while TransferSum
								// counts every byte for the speed display.
								Interlocked.Add(ref TransferSum, length);
								progress += length;
								fil.Key.SetProgress(progress);
							}
						}
						catch (Exception ex)
						{
							EventManager.Instance.Error("SendFilesForEach", ex);
							SetStatus(ex.Message + " " + this.FindString(LocalMessages.X_TO_CLOSE_AND_TRY_AGAIN));
							error = true;
							break; // its name is sent already: the receiver would read what follows as this file
						}
						finally
						{
							// This finally also runs before the break in the catch, so on failure
							// the stream is still closed and the entry still removed.
							if(fs != null)
								fs.Close();
							fs = null;
							FilePaths.Remove(fil.Key);
						}

						// wait for remote peer response
						length = Peer.Socket.Receive(buffer);
						if(length > 0)
							fil.Key.SetCompleted();
					}
				}
				catch (Exception ex)
				{
					// Reached by socket failures outside the per-file catch, such as sending the
					// name or waiting for the reply.
					EventManager.Instance.Error("SendFiles", ex);
					SetStatus(ex.Message + " " + this.FindString(LocalMessages.X_TO_CLOSE_AND_TRY_AGAIN));
					error = true;

					this.Dispatcher.Invoke(new Action(() =>
					{
						this.Background = new SolidColorBrush(((SolidColorBrush)this.FindResource("WindowBackground")).Color);
						this.BeginStoryboard((Storyboard)this.FindResource("ErrorStory"));
					}));
				}
				finally
				{
					// The socket is closed on every exit path. The completed animation plays only
					// when no error was flagged.
					Peer.Socket.Close();

					if (!error)
					{
						SetStatus("Done");
						Dispatcher.Invoke(new Action(() =>
						{
							this.Background = new SolidColorBrush(((SolidColorBrush)this.FindResource("WindowBackground")).Color);
							this.BeginStoryboard((Storyboard)this.FindResource("CompletedStory"));
						}));
					}

					speedTimer.Stop();
					HideSpeed();
				}

				IsCompleted = true;
			});
			sendingThread.Start();
		}

		private void ShowSpeed()
		{
			this.Dispatcher.Invoke(new Action(() => { SpeedBlock.Visibility = Visibility.Visible; }));
		}

		private void HideSpeed()
		{
			this.Dispatcher.Invoke(new Action(() => { SpeedBlock.Visibility = Visibility.Collapsed; }));
		}

		private void speedTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Exchange reads the bytes sent during the last tick and resets the counter in one
			// step.
			TransferAvarage.Add(Interlocked.Exchange(ref TransferSum, 0));

			// Avg is bytes per tick; dividing by the interval in seconds (1) and by 1024 gives
			// kB/s. For example, an average of 614400 bytes gives 600 kB/s, which is above 500, so
			// 600/1024 ≈ 0.59 MB/s is shown.
			double speed = TransferAvarage.Avg / (speedTimer.Interval / 1000) / 1024;

			if (speed > 500)
			{
				speed /= 1024;
				SpeedUnit.Dispatcher.Invoke(new Action(() =>
				{
					SpeedUnit.Text = "MB/s";
				}));
			}
			else
			{
				SpeedUnit.Dispatcher.Invoke(new Action(() =>
				{
					SpeedUnit.Text = "kB/s";
				}));
			}

			SpeedValue.Dispatcher.Invoke(new Action(() => { SpeedValue.Text = Math.Round(speed, 2).ToString(); }));
		}
	}
}
