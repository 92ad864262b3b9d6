/*
 * A tour window that moves through its screens by chaining XAML storyboards: each screen's
 * Completed handler hides it and begins the next screen's reveal. The order is logo, start screen,
 * how-to screen, logo again, what-is screen, and a closing share screen, with
 * EventManager.Instance.Tutorial1 through Tutorial4 raised as each stage is reached.
 * StartScreenShowed tells the two passes through ShowLogo_Completed apart, and Done decides
 * whether closing asks for confirmation. Any close that goes through marks the tutorial completed
 * in user settings.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Branevan.Utils;
using Branevan.Localization;
using Branevan.Managers;
using Branevan.Extensions;
using Branevan.Dialogs;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using EventManager = Branevan.Managers.EventManager;


namespace Branevan.WelcomeTour
{
    /// <summary>
    /// Interaction logic for WelcomeTour.xaml
    /// </summary>
    public partial class WelcomeTour : Window
    {
        /// <summary>
        /// False on the first logo reveal, which leads to the start screen; it is set true there,
        /// so the second reveal, after the how-to screen, leads to the what-is screen instead.
        /// </summary>
        private bool StartScreenShowed = false;
        /// <summary>
        /// Set only by the skip and finish actions, so Escape or any other close still prompts
        /// before leaving.
        /// </summary>
        private bool Done = false;

        public WelcomeTour()
        {
            InitializeComponent();
            EventManager.Instance.Tutorial1();
        }

        private void Window_KeyDown( object sender, System.Windows.Input.KeyEventArgs e )
        {
            switch ( e.Key )
            {
                case Key.Escape :
                    this.Close();
                    break;
            }
        }

        private void SkipTour_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            Done = true;
            this.Close();
        }

        private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            if ( !Done )
            {
                // Any result other than YES cancels the close and leaves TutorialCompleted
                // unchanged.
                ResultType ExitSure = YesNoDialog.Show( this.FindString( LocalMessages.CloseTour ), this.FindString( LocalMessages.CloseBranevanTour ) );
                if ( ExitSure != ResultType.YES )
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Reached on skip, on finish, or on a confirmed exit, so the tour counts as completed
            // in every case where the window actually closes.
            UserSettingsManager.Instance.TutorialCompleted = true;
        }

        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            // The delay runs on a separate thread so the UI thread stays free, and the storyboard
            // is then started through Dispatcher.Invoke because it must begin on the window's
            // thread.
            Thread thr = new Thread(() => 
            {
                Thread.Sleep(500);
                this.Dispatcher.Invoke(new Action(() => 
                {
                    ShowLogoAnimation();
                }));
            });
            thr.Start();
        }

        private void ShowLogoAnimation()
        {
            this.BeginStoryboard((Storyboard)this.FindResource("ShowLogo"));
        }

        private void HideLogoAnimation()
        {
            this.BeginStoryboard((Storyboard)this.FindResource("HideLogo"));
        }

        private void ShowLogo_Completed( object sender, EventArgs e )
        {
            if ( StartScreenShowed == false )
            {
                this.BeginStoryboard((Storyboard)this.FindResource("ShowStart"));
                StartScreenShowed = true;
            }
            else
            {
                EventManager.Instance.Tutorial3();
                HowBranevanWorks.Visibility = Visibility.Visible;
                this.BeginStoryboard((Storyboard)this.FindResource("ShowWhatIs"));
            }
        }

        private void HideLogo_Completed( object sender, EventArgs e )
        {
            EventManager.Instance.Tutorial2();
            StartScreen.Visibility = Visibility.Hidden;
            HowToUseBranevan.Visibility = Visibility.Visible;

            this.BeginStoryboard((Storyboard)this.FindResource("ShowHowTo"));
        }

        private void StartScreen_MouseDown( object sender, MouseButtonEventArgs e )
        {
            // Clicks are ignored while the continue prompt is still fully transparent, that is,
            // before the start screen's reveal has begun to show it; a click at Opacity 0.3
            // proceeds. The start screen and logo are hidden together, and HideLogo_Completed then
            // moves on to the how-to screen.
            if ( StartContinue.Opacity != 0.0 )
            {
                this.BeginStoryboard((Storyboard)this.FindResource("HideStart"));
                HideLogoAnimation();
            }
        }

        private void HowToContinue_MouseDown( object sender, MouseButtonEventArgs e )
        {
            if ( HowToContinue.Opacity != 0.0 )
            {
                this.BeginStoryboard((Storyboard)this.FindResource("HideHowTo"));
            }
        }

        private void HideHowTo_Completed( object sender, EventArgs e )
        {
            // Showing the logo again fires ShowLogo_Completed a second time, which now takes the
            // what-is branch because StartScreenShowed is already true.
            HowToUseBranevan.Visibility = Visibility.Hidden;
            ShowLogoAnimation();
        }

        private void GetBranevanMobile_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            try
            {
                // The address is opened through the shell's default handler; a failure is reported
                // to EventManager with a label, and the tour carries on.
                System.Diagnostics.Process.Start( @"https://play.google.com/store/apps/details?id=com.application.branevan&referrer=utm_source%3Dgoogle%26utm_medium%3Dcpc%26utm_term%3Dtransfer%26utm_content%3Dsimple%26utm_campaign%3DCampaign%2520Branevan%2520SIMPLE%2520%25232" );
            }
            catch ( Exception exc )
            {
                EventManager.Instance.Error( "Get Branevan", exc );
            }
        }

        private void HowBranevanContinue_MouseDown( object sender, MouseButtonEventArgs e )
        {
            if ( HowBranevanContinue.Opacity != 0.0 )
            {
                this.BeginStoryboard((Storyboard)this.FindResource("HideWhatIs"));
            }
        }

        private void HideWhatIs_Completed( object sender, EventArgs e )
        {
            EventManager.Instance.Tutorial4();
            HowBranevanWorks.Visibility = Visibility.Hidden;
            CompleteScreen.Visibility = Visibility.Visible;
            this.BeginStoryboard((Storyboard)this.FindResource("ShowShare"));
        }

        private void YouAreReady_MouseDown( object sender, MouseButtonEventArgs e )
        {
            if ( YouAreReady.Opacity != 0.0 )
            {
                // Marks the click as handled so elements further up the route do not react to it
                // as the window closes.
                e.Handled = true;
                Done = true;
                this.Close();
            }
        }

        private void Facebook_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            try
            {
                System.Diagnostics.Process.Start( @"http://links.example/facebook" );
            }
            catch ( Exception exc )
            {
                EventManager.Instance.Error( "Tour Facebook", exc );
            }
        }

        private void Twitter_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            try
            {
                System.Diagnostics.Process.Start( @"http://links.example/twitter" );
            }
            catch ( Exception exc )
            {
                EventManager.Instance.Error( "Tour Twitter", exc );
            }
        }

        private void YouTube_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            try
            {
                System.Diagnostics.Process.Start( @"http://links.example/youtube" );
            }
            catch ( Exception exc )
            {
                EventManager.Instance.Error( "Tour YouTube", exc );
            }
        }

        private void Email_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            try
            {
                // The mailto address goes to the default mail client the same way, and the label
                // tells which link failed.
                System.Diagnostics.Process.Start( @"mailto:?subject=I%20use%20Branevan.%20Try%20it%20yourself%20%23desktop&body=Hi,%20I%20use%20Branevan%20to%20simply%20and%20privately%20transfer%20my%20photos%20between%20phone%20and%20computer.%20You%20can%20too.%20Get%20it%20here%20http%3A%2F%2Ftransfer-app.example%2Ftry.html" );
            }
            catch ( Exception exc )
            {
                EventManager.Instance.Error( "Tour Email", exc );
            }
        }
    }
}
