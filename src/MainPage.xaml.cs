/*
 * Code-behind for the main page. It manages the saved reddit list (open, remove, and add with a
 * confirm/cancel step), the login progress indicator and settings saves. It also handles
 * account-type switching and the launchers for the website, the feedback email and the
 * marketplace. The list handlers read RedditsViewModel from LayoutRoot.DataContext and do nothing
 * when it is not set. Login feedback is driven by static LoginStateViewModel events together with
 * a three-second timer that hides the indicator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using WPReddit.ViewModels;

namespace WPReddit
{
    public partial class MainPage : PhoneApplicationPage
    {
        private System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
		
        public MainPage ()
        {
            InitializeComponent();

			// When shown, the ad is placed in grid row 1 of LayoutRoot.
			if (AdFactory.ShowAds) {
				var ad = AdFactory.CreateAd(AdFactory.Size.Full);
				Grid.SetRow(ad, 1);
				LayoutRoot.Children.Add(ad);
			}

            // These are static events on LoginStateViewModel, and each page instance subscribes
            // once in its constructor.
            LoginStateViewModel.LoggedInChanged += LoginStateViewModel_LoggedInChanged;
            LoginStateViewModel.LoggingInChanged += LoginStateViewModel_LoggingInChanged;

            // Three seconds is how long the indicator stays visible after the logged-in state
            // changes, before timer_Tick hides it.
            timer.Interval = System.TimeSpan.FromSeconds(3);
            timer.Tick += timer_Tick;

            Loaded += MainPage_Loaded;

        }

		void MainPage_Loaded (object sender, RoutedEventArgs e)
		{
            // A login already under way when the page is constructed raises no LoggingInChanged on
            // this page, so the current flag is checked here as well.
            if (LoginStateViewModel.Instance.LoggingIn) {
                VisualStateManager.GoToState(this, "Show", true);
            }
		}
		
        void timer_Tick(object sender, System.EventArgs e)
        {
            // Stopping first makes the timer fire once: each LoggedInChanged starts a single
            // three-second delay that ends in "Hide".
            timer.Stop();
            VisualStateManager.GoToState(this, "Hide", true);
        }

        void LoginStateViewModel_LoggingInChanged(object sender, System.EventArgs e)
        {
            // Only the change into logging in is handled here; the "Hide" state comes from the
            // timer after LoggedInChanged.
            if (LoginStateViewModel.Instance.LoggingIn)
            {
                VisualStateManager.GoToState(this, "Show", true);
               
            }
        }

        void LoginStateViewModel_LoggedInChanged(object sender, System.EventArgs e)
        {
            timer.Start();
        }

        private void LoadReddit(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button != null) {
                var reddit = button.Tag as Reddit;
                if (reddit != null) {
                    // The Reddit's Name is appended to the query string; for example, "pics" gives
                    // "/Views/RedditView.xaml?reddit=pics".
                    NavigationService.Navigate (new System.Uri ("/Views/RedditView.xaml?reddit=" + reddit.Name, UriKind.Relative));
                }
            }
        }

        private void Save (object sender, RoutedEventArgs e)
        {
            RedditsViewModel vm = LayoutRoot.DataContext as RedditsViewModel;
            if (vm != null) {
                // Save and IPSave call the same method with the two flags swapped: this handler
                // passes (true, false) and IPSave passes (false, true).
                vm.Save (true, false);
            }
        }
		
        private void IPSave (object sender, RoutedEventArgs e)
        {
            RedditsViewModel vm = LayoutRoot.DataContext as RedditsViewModel;
            if (vm != null) {
                vm.Save (false, true);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var vm = LayoutRoot.DataContext as RedditsViewModel;
            if (vm != null) {
                var fe = sender as FrameworkElement;
                // The Tag carries the Reddit to remove; tags of any other type are ignored.
                if (fe != null && fe.Tag != null && fe.Tag is Reddit) {
                    vm.RemoveReddit (fe.Tag as Reddit);
                }
            }
        }

        private void AddRedditButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = LayoutRoot.DataContext as RedditsViewModel;
            if (vm != null) {
                // The guard keeps a second tap while already adding from wiping the text the user
                // has typed.
                if (!vm.Adding) {
                    vm.NewName = string.Empty;
                    vm.Adding = true;
                }
            }
        }
		
        private void AddConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = LayoutRoot.DataContext as RedditsViewModel;
            if (vm != null) {
                // Adds whatever NewName holds, then leaves adding mode and clears the text for the
                // next add.
                vm.AddReddit (vm.NewName);
                vm.Adding = false;
                vm.NewName = string.Empty;
            }
        }
		
        private void CancelAddButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = LayoutRoot.DataContext as RedditsViewModel;
            if (vm != null) {
                vm.NewName = string.Empty;
                vm.Adding = false;
            }
        }

        private void LaunchWebsite (object sender, RoutedEventArgs e)
        {
            try
            {
                var task = new Microsoft.Phone.Tasks.WebBrowserTask();
                task.URL = "http://apps.example/reddit";
                task.Show();
            }
            catch { }
        }
		
        private void EmailDev (object sender, RoutedEventArgs e)
        {
            try
            {
                var task = new Microsoft.Phone.Tasks.EmailComposeTask();
                task.Subject = "Reddit for Windows Phone 7 feedback";
                task.To = "developer@apps.example";
                task.Show ();
            }
            catch { }
        }
		
        private void Upgrade (object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Phone.Tasks.MarketplaceDetailTask mktdet = new
                Microsoft.Phone.Tasks.MarketplaceDetailTask();
                mktdet.ContentIdentifier = "00000000-0000-0000-0000-000000000000";
                mktdet.Show ();
            }
            catch { }
        }
		
        private void ReviewApp (object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Phone.Tasks.MarketplaceReviewTask task = new
                Microsoft.Phone.Tasks.MarketplaceReviewTask();
                task.Show ();
            }
            catch { }
        }

        private void AccountTypeSelectionChanged (object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Takes the first newly selected item. Cast throws InvalidCastException if an added
            // item is not a ListPickerItem.
            var item = e.AddedItems.Cast<Microsoft.Phone.Controls.ListPickerItem>().FirstOrDefault();
            if (item != null)
            {
                var text = item.Content as string;

                // Content "reddit" or "instapaper" picks the matching visual state; any other text
                // leaves the state unchanged.
                switch (text)
                {
                    case "reddit":
                        VisualStateManager.GoToState(this, "Reddit", true);
                        break;
                    case "instapaper":
                        VisualStateManager.GoToState(this, "Instapaper", true);
                        break;
                }
            }
        }
    }
}
