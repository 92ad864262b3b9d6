/*
 * Runs a full-window slideshow over a list of FileData items, with keyboard, mouse and on-screen
 * controls for navigation, an automatic presentation mode, video playback, rotation, and copy, cut
 * or delete of the shown file. SlideShowContainer holds a strip of three MediaContainers:
 * previous, current and next. Child 1 is always the one on screen. Each move changes
 * CurrentPictureID first, then runs a slide storyboard, and its Completed handler rotates or trims
 * the children to restore the three-slot layout. Two thread-pool timers drive auto-hiding of the
 * controls and auto-advance, and both marshal back through the Dispatcher. MediaContainer raises
 * static events, which are filtered by comparing the sender's MediaFile with CurrentPicture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Branevan.Controls;
using Branevan.Dialogs;
using Branevan.Extensions;
using Branevan.Localization;
using Branevan.Managers;
using Branevan.Models;
using Branevan.Utils;
using EventManager = Branevan.Managers.EventManager;

namespace Branevan
{

	/// <summary>
	///  Finestra principale dell'slideshow
	/// </summary>
	public partial class PresentationWindow : Window, IDisposable
	{
		/// <summary>
		/// One-shot delay after the last mouse activity before hideControlls hides the cursor and
		/// fades the top and bottom bars.
		/// </summary>
		private const Int32	 HIDE_AFTER_MS              = 2000;
		/// <summary>
		/// Period of nextTimer while presenting. The first tick comes after the same interval, and
		/// each later tick repeats it.
		/// </summary>
		private const Int32	 SHOW_NEXT_IN               = 5000;
		/// <summary>
		/// A held key can trigger at most one action per this many milliseconds, because
		/// Window_KeyDown ignores keys that arrive within this window after the last action.
		/// </summary>
		private const Int32	 USER_KEY_DOWN_TIMEOUT      = 500;
		private const Double MIN_SCALE                  = 0.1;
		private const Double MAX_SCALE                  = 5;

		#region PROPERTIES
		/// <summary>
		/// Restituisce la foto corrente
		/// </summary>
		public FileData CurrentPicture
		{
			get
			{
				// With an empty list, the NullFileData sentinel is returned instead of indexing.
				// The label logic in CurrentPictureID and the file actions compare against this
				// sentinel.
				if (Pictures.Count == 0)
					return FileData.NullFileData;

				return Pictures[CurrentPictureID];
			}

			set
			{
				_currentPicture = value;
				// FindIndex matches on Path rather than on reference and returns -1 when nothing
				// matches. The ID setter then wraps -1 to the last index, so an unknown path in a
				// list of 5 selects index 4.
				CurrentPictureID = Pictures.FindIndex(p => p.Path == value.Path);
			}
		}

		/// <summary>
		/// Restituisce l'id(index) della foto corrente
		/// </summary>
		public Int32 CurrentPictureID
		{
			get { return _currentId; }

			private set
			{
				// Wraps out-of-range values instead of rejecting them. With 5 pictures, 5 becomes
				// 0 and -1 becomes 4. This is what makes setNext and setPrevious loop around the
				// list. With an empty list, any value ends up 0.
				if (value >= Pictures.Count)
					_currentId = 0;
				else if (value < 0)
					_currentId = Pictures.Count - 1;
				else
					_currentId = value;

				// The counter shows a 1-based position. Index 2 of 5 shows "3 / 5".
				Counter.Text = (_currentId + 1) + " / " + Pictures.Count;

				if (CurrentPicture == FileData.NullFileData)
				{
					Name.Text	= "";
					Album.Text = this.FindString(LocalMessages.NoFilesHere);
				}
				else
				{
					Name.Text   = CurrentPicture.Name;
					// The folder label is the path with the backslash and file name removed.
					// "C:\Photos\a.jpg" with name "a.jpg" becomes "C:\Photos". DeleteCurrentFile
					// later reuses this text as the operation's Destination.
					Album.Text  = CurrentPicture.Path.Replace(@"\" + CurrentPicture.Name, "");
				}
			}
		}

		public List<FileData> Pictures { get; private set; }

		/// <summary>
		/// Indica se è attiva la modalità Presentazione.
		/// </summary>
		public Boolean IsPresenting
		{
			// The presenting state lives only in the button's Tag string, so the setter below must
			// keep Tag in step with the icon and text.
			get { return PlayPause.Tag as String == "Playing"; }

			set
			{
				if (value)
				{
					EventManager.Instance.StartPresentation();

					//settiamo l'icona
					PlayPause.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/Branevan;component/Media/ModernUI/pause.png"));
					PlayPause.Tag = @"Playing";
					PlayPause.Text = this.FindString(LocalMessages.Pause);
					// Needs nextTimer, which is created in window_Initialized. Starts auto-advance
					// with a first tick after 5 s, then a tick every 5 s.
					nextTimer.Change(SHOW_NEXT_IN, SHOW_NEXT_IN);
				}
				else
				{
					EventManager.Instance.PausePresentation();

					//settiamo l'icona
					PlayPause.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/Branevan;component/Media/ModernUI/play.png"));
					PlayPause.Tag = @"Paused";
					PlayPause.Text = this.FindString(LocalMessages.Play);
					// A due time of -1 equals Timeout.Infinite, so the timer stops firing until it
					// is changed again.
					nextTimer.Change(-1, SHOW_NEXT_IN);
				}
			}
		}

		public MediaContainer CurrentMediaContainer
		{
			get
			{
				const int lastMediaContainerInListIndex = 1;

				// Child 1 is the slot in view. During a backward move, a fourth container is
				// briefly inserted at index 0. Index 1 then holds the picture that is sliding in,
				// which is already the new current one.
				return SlideShowContainer.Children[lastMediaContainerInListIndex] as MediaContainer;
			}
		}
		#endregion

		#region VARS
		private		FileData	 _currentPicture;
		private		Int32		 _currentId;
		#endregion

		#region OBJECTS
		private Timer				  hideTimer;
		private Timer				  nextTimer;
		private ScaleTransform        currentScale     = new ScaleTransform(1, 1);
		private TranslateTransform	  currentTranslate = new TranslateTransform(0, 0);
		private TranslateTransform    startTranslate   = new TranslateTransform(0, 0);
		private Point				  start			   = new Point(0, 0);
		private DoubleAnimation       fadeInPicture    = new DoubleAnimation(1, TimeSpan.FromMilliseconds(50));
		private DoubleAnimation       fadeOutPicture   = new DoubleAnimation(0, TimeSpan.FromMilliseconds(50));
		private DoubleAnimationUsingKeyFrames fadeInNextController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeOutNextController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeInPrevController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeOutPrevController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeInCounterController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeOutCounterController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeInTopController = new DoubleAnimationUsingKeyFrames();
		private DoubleAnimationUsingKeyFrames fadeOutTopController = new DoubleAnimationUsingKeyFrames();
		private Storyboard			  fadeInStory	   = new Storyboard();
		private Storyboard			  fadeOutStory	   = new Storyboard();
		private Storyboard			  fadeOutControllers   = new Storyboard();
		private Storyboard			  fadeInControllers    = new Storyboard();
		/// <summary>
		/// Set when a slide animation starts and cleared only in ShowNextStory_Completed or
		/// ShowPreviousStory_Completed. It blocks a second navigation from reshuffling the
		/// containers mid-animation.
		/// </summary>
		private Boolean				    IgnoreCommands	   = false;
		/// <summary>
		/// Time of the last non-modifier key press. DateTime.MinValue means no throttle is active.
		/// </summary>
		private DateTime              lastActionTime   = DateTime.MinValue;
		/// <summary>
		/// Marks a jump to the first picture. ShowPreviousStory_Completed then reloads the
		/// right-hand slot, because that slot still holds the neighbour of the old position.
		/// </summary>
		private Boolean				    GoToFirst	       = false;
		private Boolean				    GoToLast		     = false;
		/// <summary>
		/// Set by MediaContainer_PasswordError. The next click in the media area opens the password
		/// dialog.
		/// </summary>
		private Boolean             PasswordNeedsReset = false;
		#endregion

		#region COSTRUTTORI
		public PresentationWindow()
		{
			InitializeComponent();
			// The empty list makes InitSlideshow fall into its catch branch, which leaves all
			// three containers with a null file.
			Pictures = new List<FileData>();
      EventManager.Instance.ShowPictures(Pictures.Count);
			InitSlideshow();
		}

		public PresentationWindow(String imageUrl)
		{
			InitializeComponent();
			Pictures = new List<FileData>();

			var image = new FileData(imageUrl);
			Pictures.Add(image);
			// Pictures must be assigned before CurrentPicture, because the setter searches the
			// list. InitializeComponent must run first, because the ID setter writes to the
			// Counter, Name and Album controls.
			CurrentPicture = image;
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}

		public PresentationWindow(String imageUrl, FileData[] allPictures)
		{
			#region CHECKS
			if(allPictures.Length == 0)
			{
				MessageDialog.ShowError(this.FindString(LocalMessages.Error), this.FindString(LocalMessages.NoPhotosInSelection));
				Close();
				return;
			}
			#endregion

			InitializeComponent();
			// The array overloads copy into a new list. The List overloads keep the caller's list
			// itself, so a deletion here also removes the item from the caller's list.
			Pictures = new List<FileData>(allPictures);
			CurrentPicture = new FileData(imageUrl);
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}

		public PresentationWindow(String imageUrl, List<FileData> allPictures)
		{
			InitializeComponent();
			Pictures = allPictures;
			CurrentPicture = new FileData(imageUrl);
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}

		public PresentationWindow(List<FileData> allPictures)
		{
			#region CHECKS
			if(allPictures.Count == 0)
			{
				MessageDialog.ShowError(this.FindString(LocalMessages.Error), this.FindString(LocalMessages.NoPhotosInSelection));
				Close();
				return;
			}
			#endregion

			InitializeComponent();
			Pictures = allPictures;
			CurrentPicture = Pictures.First();
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}

		public PresentationWindow(FileData image)
		{
			InitializeComponent();
			Pictures = new List<FileData>();

			Pictures.Add(image);
			CurrentPicture = image;
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}

		public PresentationWindow(FileData image, FileData[] allPictures)
		{
			#region CHECKS
			if(allPictures.Length == 0)
			{
				MessageDialog.ShowError(this.FindString(LocalMessages.Error), this.FindString(LocalMessages.NoPhotosInSelection));
				Close();
				return;
			}
			#endregion

			InitializeComponent();
			Pictures = new List<FileData>(allPictures);
			CurrentPicture = image;
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}

		public PresentationWindow(FileData image, List<FileData> allPictures)
		{
			#region CHECKS
			if(allPictures.Count == 0)
			{
				MessageDialog.ShowError(this.FindString(LocalMessages.Error), this.FindString(LocalMessages.NoPhotosInSelection));
				Close();
				return;
			}
			#endregion

			InitializeComponent();
			Pictures = allPictures;
			CurrentPicture = image;
			InitSlideshow();
      EventManager.Instance.ShowPictures(Pictures.Count);
		}
		#endregion

		#region INITIALIZE FUNCTIONS
		/// <summary>
		/// Questa e' la funzione di inizializzazione orfana del costruttore. 
		/// Serve ad inizializzare immediatamente i controlli necessario alla visualizzazione della slideshow, 
		/// e viene richiamata negli overload del costruttore.
		/// </summary>
		private void InitSlideshow()
		{
			// Fills previous, current and next with modular indexing. With 5 pictures at index 0,
			// the slots get 4, 0 and 1. With one picture, all three show it. With an empty list,
			// the modulo by zero throws and the catch clears every slot.
			try
			{
				((this.SlideShowContainer.Children[0] as MediaContainer)).MediaFile = Pictures[(Pictures.Count + CurrentPictureID - 1) % Pictures.Count];
				((this.SlideShowContainer.Children[1] as MediaContainer)).MediaFile = Pictures[CurrentPictureID % Pictures.Count];
				((this.SlideShowContainer.Children[2] as MediaContainer)).MediaFile = Pictures[(CurrentPictureID + 1) % Pictures.Count];
			}
			catch
			{
				((this.SlideShowContainer.Children[0] as MediaContainer)).MediaFile = null;
				((this.SlideShowContainer.Children[1] as MediaContainer)).MediaFile = null;
				((this.SlideShowContainer.Children[2] as MediaContainer)).MediaFile = null;
			}

			// Refreshes the video controls for whatever ended up in the current slot.
			CheckForVideo();
		}
		#endregion

		#region AVENT HANDLERS
		/// <summary>
		/// Cattura l'evento di caricamento completato della finestra, per inizializzare i valori per l'animazione,
		/// oltre al timer di auto-presentazione.
		/// </summary>
		private void window_Initialized(object sender, EventArgs e)
		{
			setAnimations();

			MediaContainer.PasswordError      += MediaContainer_PasswordError;
			MediaContainer.VideoLoaded        += MediaContainer_VideoLoaded;
			MediaContainer.VideoEnded         += MediaContainer_VideoEnded;
			MediaContainer.VideoPositionChanged += MediaContainer_VideoPositionChanged;

			// Starts the hide countdown right away. Each mouse move or click pushes it back by
			// HIDE_AFTER_MS.
			hideTimer = new Timer(hideControlls, this, HIDE_AFTER_MS, Timeout.Infinite);
			nextTimer = new Timer(timerShowNext, this, Timeout.Infinite, Timeout.Infinite);

			// Shifts the strip left by one primary-screen width, so the first child is off screen
			// and child 1 is the one in view.
			this.SlideShowContainer.Margin = new Thickness(-SystemManager.Instance.GetPrimaryScreenWidth(), 0, 0, 0);
		}
		#endregion

		#region MOUSE/KEYBOARD EVENTS
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Throttles held keys, whose auto-repeat arrives faster than 500 ms. Window_KeyUp
			// resets lastActionTime, so separate presses are never delayed.
			if (DateTime.Now - lastActionTime < TimeSpan.FromMilliseconds(USER_KEY_DOWN_TIMEOUT))
				return;

			switch(e.Key)
			{
				case Key.C			: { if (KeyboardUtils.IsCtrlDown()) CopyCurrentFile(); break; }
				case Key.X			: { if (KeyboardUtils.IsCtrlDown()) CutCurrentFile(); break; }
				case Key.Delete		: { DeleteCurrentFile(); break; }
				case Key.Escape		: { Close(); break; }
				case Key.Home		: { setFirst(); break; }
				case Key.End		: { setLast(); break; }
				case Key.Left		: { if (KeyboardUtils.IsCtrlDown()) setFirst();	else setPrevious(); break; }
				case Key.Right		: { if (KeyboardUtils.IsCtrlDown()) setLast();	else setNext(); break; }
				case Key.Down		: { if (KeyboardUtils.IsCtrlDown()) IsPresenting = false; break; }
				case Key.Up		    : { if (KeyboardUtils.IsCtrlDown()) IsPresenting = true; break; }
			}

			// Any key press, handled or not, restarts the 5 s auto-advance countdown when
			// presenting.
			resetNextTimer();

			// Modifier keys do not start the throttle. Otherwise pressing Ctrl would swallow the
			// arrow key that follows it.
			if (!KeyboardUtils.IsAltCtrlShift(e.Key))
				lastActionTime = DateTime.Now;
		}

		private void Window_KeyUp(object sender, KeyEventArgs e) 
		{
			// Releasing any key lifts the throttle, so only keys that are held down are
			// rate-limited.
			lastActionTime = DateTime.MinValue;
		}

		private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			Cursor = Cursors.Arrow;
			showControlls(this);
			hideTimer.Change(HIDE_AFTER_MS, Timeout.Infinite);
		}

		private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			#region Navigation with Logitech Mouse and other mouses
			// XButton1 and XButton2 are the side back and forward buttons on many mice. They
			// navigate without showing the controls.
			if (e.XButton1 == MouseButtonState.Pressed)
			{
				setPrevious();
				resetNextTimer();
				return;
			}

			if (e.XButton2 == MouseButtonState.Pressed)
			{
				setNext();
				resetNextTimer();
				return;
			}

			#endregion

			Cursor = Cursors.Arrow;
			showControlls(this);
			hideTimer.Change(HIDE_AFTER_MS, Timeout.Infinite);

			// The password prompt opens only for clicks that fall between the top and bottom
			// control bars. Clicks on the bars themselves still act on their buttons.
			if (PasswordNeedsReset)
			{
				Point position = e.GetPosition(this);

				// Height is the window height. The check keeps only the vertical band left between
				// TopController and BottomController.
				if (position.Y > TopController.ActualHeight && position.Y < (Height - BottomController.ActualHeight))
				{
					MediaContainer_PasswordChangeClicked(sender, e);
				}

				// The flag is cleared on the first click after a password error, whether or not
				// that click opened the dialog.
				PasswordNeedsReset = false;
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (Global.MainWindow != null)
			{
				Global.MainWindow.ShowInTaskbar = true;
			}

			// These events are static on MediaContainer, so they are detached here. This stops a
			// closed window from still receiving events from other containers.
			MediaContainer.PasswordError      -= MediaContainer_PasswordError;
			MediaContainer.VideoLoaded        -= MediaContainer_VideoLoaded;
			MediaContainer.VideoEnded         -= MediaContainer_VideoEnded;
			MediaContainer.VideoPositionChanged -= MediaContainer_VideoPositionChanged;
		}

		#endregion

		#region FILE ACTIONS
		private void CutCurrentFile()
		{
			if(CurrentPicture != FileData.NullFileData)
			{
				ClipboardManager.Instance.CutIn(CurrentPicture);
			}
		}

		private void CopyCurrentFile()
		{
			if(CurrentPicture != FileData.NullFileData)
			{
				ClipboardManager.Instance.CopyIn(CurrentPicture);
			}
		}

		private void DeleteCurrentFile()
		{
			if(CurrentPicture == FileData.NullFileData)
				return;

			var result = YesNoDialog.Show(this.FindString(LocalMessages.DeleteFilesTitle), this.FindString(LocalMessages.DeleteFile).FormatWith(CurrentPicture.Path));
			if(result == ResultType.YES)
			{
				var fileDeletion = new FileOperation()
					{
						Mode = FileOperationMode.DELETE,
						Paths = new[] { CurrentPicture.Path },
						Destination = Album.Text
					};

				FileOperationDialog.HandleOperation(fileDeletion);

				// The delete request has already been handed to FileOperationDialog. Here the item
				// is only dropped from the list.
				Pictures.Remove(CurrentPicture);
				// Reassigning the same value re-runs the setter, which wraps and refreshes the
				// labels. With 3 pictures, deleting index 2 leaves Count 2, so 2 wraps to 0.
				CurrentPictureID = CurrentPictureID;

				// Reloads all three slots, because the neighbours of the current position have
				// changed.
				InitSlideshow();
			}
		}
		#endregion

		#region NAVIGATION
		private void setNext()
		{
			// Drops the request while a slide is still running. ShowNextStory_Completed clears the
			// flag.
			if (IgnoreCommands) return;
			IgnoreCommands = true;

			// The index changes before the animation starts, but child 1 still holds the old item.
			// That is why the video stopped below is the one leaving the screen.
			CurrentPictureID++;

			if(CurrentMediaContainer.IsVideo)
			{
				CurrentMediaContainer.Stop();
			}

			BeginStoryboard((Storyboard)(FindResource("ShowNextStory")));
		}

		private void setPrevious()
		{
			if (IgnoreCommands) return;
			IgnoreCommands = true;

			CurrentPictureID--;
			if(CurrentMediaContainer.IsVideo)
			{
				CurrentMediaContainer.Stop();
			}

			MediaContainer container;

			// Builds the new left neighbour of the new current picture. With 5 pictures, moving
			// back from 0 gives index 4, and this slot gets picture (5 + 4 - 1) % 5 = 3.
			try { container = new MediaContainer(Pictures[(Pictures.Count + CurrentPictureID - 1) % Pictures.Count]); }
			catch { container = new MediaContainer(null); }
			container.Width = 0;
			// Inserted at width 0, so the strip briefly has four children.
			// ShowPreviousStory_Completed removes the last one to return to three.
			SlideShowContainer.Children.Insert(0, container);
			Storyboard showPrevPicture = (Storyboard)(FindResource("ShowPreviousStory"));
			// The shared storyboard resource is re-targeted each time at the container that was
			// just inserted.
			Storyboard.SetTarget(showPrevPicture.Children[0], SlideShowContainer.Children[0]);

			this.BeginStoryboard(showPrevPicture);
		}

		//PrimoPulsante
		private void setFirst()
		{
			// Already on the first picture, so no animation runs and IgnoreCommands is not set.
			if (CurrentPictureID == 0) return;
			if (IgnoreCommands) return;
			IgnoreCommands = true;
			CurrentPictureID = 0;

			if(CurrentMediaContainer.IsVideo)
			{
				CurrentMediaContainer.Stop();
			}

			// Child 0 is overwritten with picture 0, so the backward slide lands on the first item
			// even from far away. The inserted container gets the last picture, since (Count + 0 -
			// 1) % Count = Count - 1.
			GoToFirst = true;

			//ci pensa la load del MediaContainer a gestire i null.
			try { ((this.SlideShowContainer.Children[0] as MediaContainer)).MediaFile = Pictures[0]; }
			catch { ((this.SlideShowContainer.Children[0] as MediaContainer)).MediaFile = null; }

			MediaContainer container;

			try { container = new MediaContainer(Pictures[(Pictures.Count + CurrentPictureID - 1) % Pictures.Count]); }
			catch { container = new MediaContainer(null); }
			container.Width = 0;
			SlideShowContainer.Children.Insert(0, container);
			Storyboard showPrevPicture = (Storyboard)(FindResource("ShowPreviousStory"));
			Storyboard.SetTarget(showPrevPicture.Children[0], SlideShowContainer.Children[0]);

			BeginStoryboard(showPrevPicture);
		}

		//UltimoPulsante
		private void setLast()
		{
			// Already on the last picture, so nothing happens.
			if (CurrentPictureID == Pictures.Count - 1) return;
			if (IgnoreCommands) return;
			IgnoreCommands = true;

			// Child 2 is loaded with the last picture before sliding forward.
			// ShowNextStory_Completed then repairs child 0, which would otherwise hold the old
			// position.
			GoToLast = true;
			CurrentPictureID = Pictures.Count-1;

			if(CurrentMediaContainer.IsVideo)
			{
				CurrentMediaContainer.Stop();
			}

			//ci pensa la load del MediaContainer a gestire i null.
			try { ((this.SlideShowContainer.Children[2] as MediaContainer)).MediaFile = Pictures[CurrentPictureID]; }
			catch { ((this.SlideShowContainer.Children[2] as MediaContainer)).MediaFile = null; }

			BeginStoryboard((Storyboard)(FindResource("ShowNextStory")));
		}

		private void ShowNextStory_Completed(object sender, EventArgs e)
		{
			// Recycles the container that slid off the left edge as the new right-hand neighbour,
			// instead of creating a new one.
			MediaContainer movedContainer = SlideShowContainer.Children[0] as MediaContainer;

			SlideShowContainer.Children.RemoveAt(0);

			//ci pensa la load del MediaContainer a gestire i null.
			try { movedContainer.MediaFile = Pictures[(CurrentPictureID + 1) % Pictures.Count]; }
			catch { movedContainer.MediaFile = null; }

			// The container is restored to full window width before it rejoins the strip.
			// setPrevious inserts containers at width 0.
			movedContainer.Width = ActualWidth;

			SlideShowContainer.Children.Add(movedContainer);
			Storyboard showNextPicture = (Storyboard)(FindResource("ShowNextStory"));
			// Re-targets the storyboard at the new first child for the next forward slide.
			Storyboard.SetTarget(showNextPicture.Children[0], SlideShowContainer.Children[0]);

			//ci pensa la load del MediaContainer a gestire i null.
			try
			{
				// After a jump to the end, the left slot still shows the item from before the
				// jump. It is reloaded with the one before the last: with 5 pictures that is (5 +
				// 4 - 1) % 5 = 3.
				if (GoToLast)
					((this.SlideShowContainer.Children[0] as MediaContainer)).MediaFile = Pictures[(Pictures.Count + CurrentPictureID - 1) % Pictures.Count];
			}
			catch
			{
				if (GoToLast)
					((this.SlideShowContainer.Children[0] as MediaContainer)).MediaFile = null;
			}

			CheckForVideo();

			IgnoreCommands = false;
		}

		private void ShowPreviousStory_Completed(object sender, EventArgs e)
		{
			// Drops the rightmost of the four children, which is the old next neighbour, restoring
			// the three-slot layout.
			SlideShowContainer.Children.RemoveAt(SlideShowContainer.Children.Count - 1);
			Storyboard showNextPicture = (Storyboard)(FindResource("ShowNextStory"));
			Storyboard.SetTarget(showNextPicture.Children[0], SlideShowContainer.Children[0]);

			//ci pensa la load del MediaContainer a gestire i null.
			try
			{
				// After a jump to the start, child 2 still holds the old position. It is reloaded
				// with picture 1 % Count, which is picture 0 when only one exists.
				if (GoToFirst)
					((this.SlideShowContainer.Children[2] as MediaContainer)).MediaFile = Pictures[(CurrentPictureID + 1) % Pictures.Count];
			}
			catch
			{
				if (GoToFirst)
					((this.SlideShowContainer.Children[2] as MediaContainer)).MediaFile = null;
			}

			CheckForVideo();

			IgnoreCommands = false;
			// Only GoToFirst is cleared here. ShowNextStory_Completed does not change GoToLast.
			GoToFirst = false;
		}

		private void CheckForVideo()
		{
			if(CurrentMediaContainer.IsVideo)
			{
				// For video, the stop button is shown and both rotate buttons are hidden. The else
				// branch reverses this for images.
				BeginStoryboard((Storyboard)FindResource("ShowStopStory"));
				RotateLeft.Hide.Begin();
				RotateRight.Hide.Begin();

				VideoTotalTime.Visibility = Visibility.Visible;
				VideoCurrentTime.Visibility = Visibility.Visible;

				#region Temporary workaround to show video duration for .avi files
				if(CurrentMediaContainer.IsVideo)
				{
					VideoCurrentTime.Text = TimeSpan.Zero.GetTimeString();
					VideoProgress.Value = 0;

					try
					{
						// Reading Duration.TimeSpan throws when the duration is not yet known, for
						// example before the media has opened. The catch falls back to the current
						// position and a 0 to 100 scale.
						VideoTotalTime.Text = CurrentMediaContainer.Video.NaturalDuration.TimeSpan.GetTimeString();
						VideoProgress.Maximum = CurrentMediaContainer.Video.NaturalDuration.TimeSpan.TotalMilliseconds;
					}
					catch
					{
						VideoTotalTime.Text = CurrentMediaContainer.Video.Position.GetTimeString();
						VideoProgress.Maximum = 100;
					}

					//Start the video for playback only after the background video loading has finished and the present button is pressed.
					if (IsPresenting && CurrentMediaContainer.Video.IsLoaded)
					{
						// If the video is not loaded yet, MediaContainer_VideoLoaded starts
						// playback later.
						CurrentMediaContainer.Play();
					}
				}

				VideoProgress.Visibility = Visibility.Visible;
				#endregion
			}
			else
			{
				BeginStoryboard((Storyboard)FindResource("HideStopStory"));
				RotateLeft.Show.Begin();
				RotateRight.Show.Begin();

				VideoTotalTime.Visibility = Visibility.Collapsed;
				VideoCurrentTime.Visibility = Visibility.Collapsed;

				VideoProgress.Visibility = Visibility.Collapsed;
			}
		}
		#endregion

		#region ANIMATIONS
		private void setAnimations()
		{
			//creo le animazioni legate allo scorrimento dei pulsanti, a differenza di Next sono desincronizzate.
			fadeInNextController.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
			// Fade-ins reach full opacity at 200 ms. Fade-outs reach zero at 1000 ms, so the bars
			// appear quickly and disappear slowly.
			fadeOutNextController.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));
			fadeInPrevController.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
			fadeOutPrevController.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));
			fadeInCounterController.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
			fadeOutCounterController.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));
			fadeInTopController.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
			fadeOutTopController.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));

			// Only the bottom bar and the top bar are attached to the show and hide storyboards.
			// Both animate Opacity.
			Storyboard.SetTarget(fadeOutCounterController, BottomController);
			Storyboard.SetTargetProperty(fadeOutCounterController, new PropertyPath(UIElement.OpacityProperty));
			this.fadeOutControllers.Children.Add(fadeOutCounterController);
			Storyboard.SetTarget(fadeOutTopController, TopController);
			Storyboard.SetTargetProperty(fadeOutTopController, new PropertyPath(UIElement.OpacityProperty));
			this.fadeOutControllers.Children.Add(fadeOutTopController);

			Storyboard.SetTarget(fadeInCounterController, BottomController);
			Storyboard.SetTargetProperty(fadeInCounterController, new PropertyPath(UIElement.OpacityProperty));
			this.fadeInControllers.Children.Add(fadeInCounterController);
			Storyboard.SetTarget(fadeInTopController, TopController);
			Storyboard.SetTargetProperty(fadeInTopController, new PropertyPath(UIElement.OpacityProperty));
			this.fadeInControllers.Children.Add(fadeInTopController);
		}

		private void animateFadeOut()
		{
			// Each method stops the opposite storyboard first, so the two never fight over the
			// same property.
			fadeInStory.Stop();
			fadeOutStory.Begin();
		}

		private void animateFadeIn()
		{
			fadeOutStory.Stop();
			fadeInStory.Begin();
		}
		#endregion

		#region MEDIACONTAINER EVENT HANDLERS
		private void MediaContainer_PasswordChangeClicked(object sender, MouseButtonEventArgs e)
		{
			// A null result means the dialog was cancelled, and nothing changes.
			string password = PasswordDialog.Show();
			if (password == null)
			{
				return;
			}

			Global.SetPassword(password);

			((SlideShowContainer.Children[1] as MediaContainer)).Reload();
		}
		#endregion

		#region BUTTON EVENT HANDLERS
		[Obfuscation(Feature = "renaming")]
		private void NextPictureController_MouseUp(object sender, MouseButtonEventArgs e)
		{
			EventManager.Instance.NextPicture();

			resetNextTimer();
			setNext();
		}

		[Obfuscation(Feature = "renaming")]
		private void PrevPictureController_MouseUp(object sender, MouseButtonEventArgs e)
		{
			EventManager.Instance.PrevPicture();

			resetNextTimer();
			setPrevious();
		}

		private static void hideControlls(object state)
		{
			var window = state as PresentationWindow;

			// Runs on a thread-pool thread from hideTimer, so UI access is marshalled through the
			// window's Dispatcher. The window arrives through the timer's state argument.
			window.Dispatcher.Invoke(new Action((() =>
			{
				window.Cursor = Cursors.None;
				window.fadeInControllers.Stop();
				// Stops the fade-in first, so a fade-out that starts mid-fade-in does not end up
				// fighting it.
				window.fadeOutControllers.Begin();
			})));
		}

		private static void showControlls(object state)
		{
			var window = state as PresentationWindow;

			window.Dispatcher.Invoke(new Action((() =>
			{
				window.fadeOutControllers.Stop();
				window.fadeInControllers.Begin();
			})));
		}

		[Obfuscation(Feature = "renaming")]
		private void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
		{
			this.Close();
		}

		private void resetNextTimer()
		{
			// Restarting the timer only when presenting keeps a paused slideshow from being
			// re-armed by key presses.
			if(IsPresenting)
				nextTimer.Change(SHOW_NEXT_IN, SHOW_NEXT_IN);
		}

		private void timerShowNext(object state)
		{
			this.Dispatcher.Invoke(new Action((() =>
			{
				// Images advance on the timer. A video is skipped here, and
				// MediaContainer_VideoEnded advances past it when it finishes.
				if(!((SlideShowContainer.Children[1] as MediaContainer)).IsVideo)
					setNext();
			})));
		}

		[Obfuscation(Feature = "renaming")]
		private void PlayPauseController_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if(CurrentMediaContainer.IsVideo)
			{
				// The Tag is read before IsPresenting is toggled below, so a paused state plays
				// the video and a playing state pauses it.
				if (PlayPause.Tag as String == "Paused")
					CurrentMediaContainer.Play();
				else
					CurrentMediaContainer.Pause();
			}

			// Toggling presentation also re-arms or disables nextTimer in the IsPresenting setter.
			IsPresenting = !IsPresenting;
		}

		[Obfuscation(Feature = "renaming")]
		private void Stop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (CurrentMediaContainer.IsVideo)
			{
				CurrentMediaContainer.Stop();
			}
		}

		[Obfuscation(Feature = "renaming")]
		private void RotateLeft_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (CurrentPicture == FileData.NullFileData) return;
			if (e.ChangedButton != MouseButton.Left) return;

			// Leaving presentation mode first stops auto-advance from moving away while the file
			// is being rewritten.
			IsPresenting = false;
			EventManager.Instance.Rotate(-90);

			// Rotates the file on disk. The current slot is then reloaded to show the rotated
			// image.
			ImageUtils.RotateLeft(CurrentPicture.Path);

			((SlideShowContainer.Children[1] as MediaContainer)).Reload();
		}

		[Obfuscation(Feature = "renaming")]
		private void RotateRight_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (CurrentPicture == FileData.NullFileData) return;
			if (e.ChangedButton != MouseButton.Left) return;

			IsPresenting = false;
			EventManager.Instance.Rotate(90);

			if (CurrentPicture != null)
			{
				ImageUtils.RotateRight(CurrentPicture.Path);
			}

			((SlideShowContainer.Children[1] as MediaContainer)).Reload();
		}
		#endregion

		#region DISPOSE
		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Both timers are created in window_Initialized, so either can still be null here.
				if (hideTimer != null) hideTimer.Dispose();
				if (nextTimer != null) nextTimer.Dispose();
			}
		}
		#endregion

		#region MediaContainer events

		private void MediaContainer_VideoLoaded(object sender, EventArgs e)
		{
			MediaContainer intendedMediaContainer = sender as MediaContainer;

			// Every container raises this static event, including preloaded neighbours. Only the
			// one holding the current file may autoplay or set the duration labels.
			if (intendedMediaContainer.MediaFile == CurrentPicture)
			{
				if (IsPresenting)
				{
					// This covers the case where CheckForVideo ran before the video finished
					// loading and therefore did not start it.
					intendedMediaContainer.Play();
				}

				try
				{
					// This uses the same duration fallback as CheckForVideo, for when
					// NaturalDuration has no TimeSpan.
					VideoTotalTime.Text = intendedMediaContainer.Video.NaturalDuration.TimeSpan.GetTimeString();
					VideoProgress.Maximum = intendedMediaContainer.Video.NaturalDuration.TimeSpan.TotalMilliseconds;
				}
				catch
				{
					VideoTotalTime.Text = intendedMediaContainer.Video.Position.GetTimeString();
					VideoProgress.Maximum = 100;
				}
			}
		}

		private void MediaContainer_VideoEnded(object sender, EventArgs e)
		{
			if (IsPresenting)
				setNext();
		}

		private void MediaContainer_PasswordError(object sender, EventArgs e)
		{
			PasswordNeedsReset = true;
		}

		private void MediaContainer_VideoPositionChanged(object sender, VideoPositionChangedArgs e)
		{
			MediaContainer container = sender as MediaContainer;
			// Position updates from containers that are not the current one are ignored, so a
			// neighbour cannot move the shown progress bar.
			if (container.MediaFile != CurrentPicture)
				return;

			VideoCurrentTime.Text = e.Time.GetTimeString();
			VideoProgress.Value = e.Time.TotalMilliseconds;
		}
		#endregion

		#region CONTROLLERS EVENT HANDLERS
		[Obfuscation(Feature = "renaming")]
		private void Copy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			CopyCurrentFile();
		}

		[Obfuscation(Feature = "renaming")]
		private void Cut_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			CutCurrentFile();
		}

		[Obfuscation(Feature = "renaming")]
		private void Delete_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DeleteCurrentFile();
		}

		private void VideoProgress_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double progressBarWidth = VideoProgress.ActualWidth;
			double clickOffset = e.GetPosition(VideoProgress).X;

			// Maps the click proportionally onto the bar's range. On a 400 px bar with Maximum
			// 60000 ms, a click at 100 px seeks to 15000. Under the 0 to 100 fallback scale, the
			// value passed to Seek is on that scale.
			double targetPoint = VideoProgress.Maximum * (clickOffset / progressBarWidth);

			VideoProgress.Value = targetPoint;
			CurrentMediaContainer.Seek(targetPoint);
		}
		#endregion
	}
}
