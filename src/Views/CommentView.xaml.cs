/*
 * Page that shows a story and its comment tree, bound to the CommentViewModel set as the main
 * list's DataContext. The story loads once, from the "page" query parameter, on the first
 * navigation to the page. The up and down vote buttons follow the view model's Loading and vote
 * flags and the shared login state. The page listens to the static LoggedInChanged only between
 * Loaded and Unloaded. App-bar handlers pass their work to the view model, and expand buttons add
 * or remove nested comment controls in the visual tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using WPReddit.Models;
using WPReddit.ViewModels;
using WPControls;


namespace WPReddit
{
    public partial class CommentView : PhoneApplicationPage
    {
        /// <summary>
        /// Guards OnNavigatedTo so the story loads once; coming back to the page, e.g. from a web
        /// link, does not reload it.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// One delegate instance is kept so that Unloaded removes exactly the handler that Loaded
        /// added.
        /// </summary>
        EventHandler onchange;

        public CommentView()
        {
            this.InitializeComponent();
            this.Loaded += CommentView_Loaded;
            this.Unloaded += CommentView_Unloaded;
            onchange = (s, e) => { SetButtonState(); };

            if (AdFactory.ShowAds)
            {
                var ad = AdFactory.CreateAd(AdFactory.Size.Full);
                Grid.SetRow(ad, 1);
                MainLayout.Children.Add(ad);
            }
        }

        void CommentView_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = this.ViewModel;
            LoginStateViewModel.LoggedInChanged += onchange;

            if (vm != null)
            {
                // Removing first keeps the handler from being attached twice when Loaded fires
                // again.
                vm.PropertyChanged -= new PropertyChangedEventHandler(vm_PropertyChanged);
                vm.PropertyChanged += new PropertyChangedEventHandler(vm_PropertyChanged);
            }

            // The menu item at index 1 is enabled when an Instapaper username is stored; nothing
            // here disables it again.
            if (!string.IsNullOrEmpty(RedditsViewModel.GetIPUsername()))
            {
                var item = ApplicationBar.MenuItems[1] as Microsoft.Phone.Shell.ApplicationBarMenuItem;
                if (item != null)
                {
                    item.IsEnabled = true;
                }
            }
        }

        // The static event would keep a page that has been left alive, so the page follows it
        // only while it is shown.
        void CommentView_Unloaded(object sender, RoutedEventArgs e)
        {
            LoginStateViewModel.LoggedInChanged -= onchange;
        }

        internal void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Loading" || e.PropertyName == "ShowUpVote" || e.PropertyName == "ShowDownVote")
                this.SetButtonState();
        }

        void SetButtonState()
        {
            // Buttons 1 and 2 are enabled only when loading is done and the user is logged in;
            // each is also disabled while its ShowUpVote or ShowDownVote flag is true, e.g.
            // ShowUpVote true disables up but leaves down enabled.
            var isEnabled = !ViewModel.Loading && LoginStateViewModel.Instance.LoggedIn;

            var voteUp = ApplicationBar.Buttons[1] as Microsoft.Phone.Shell.ApplicationBarIconButton;
            voteUp.IsEnabled = (isEnabled && ViewModel != null && !ViewModel.ShowUpVote);
            var voteDown = ApplicationBar.Buttons[2] as Microsoft.Phone.Shell.ApplicationBarIconButton;
            voteDown.IsEnabled = (isEnabled && ViewModel != null && !ViewModel.ShowDownVote);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (!loaded)
            {
                this.loaded = true;
                base.OnNavigatedTo(e);

                var vm = this.MainListBox.DataContext as CommentViewModel;
                // Without a "page" parameter nothing is loaded.
                if (this.NavigationContext.QueryString.ContainsKey("page"))
                {
                    var page = this.NavigationContext.QueryString["page"];
                    vm.Load(page);
                }
            }
        }

        CommentViewModel ViewModel
        {
            get
            {
                return this.MainListBox.DataContext as CommentViewModel;
            }
        }

        private void Reload(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.Reload();
            }
        }

        private void VoteUp(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.Vote(true);
            }
        }

        private void VoteDown(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.Vote(false);
            }
        }

        private void OpenInIE(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.OpenInIE();
            }
        }

        private void Instapaper(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.Instapaper();
            }
        }

        private void Email(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.EmailLink();
            }
        }

        private void SMS(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                vm.SMSLink();
            }
        }

        private void LoadStory(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            // Stories flagged IsSelf are not opened in the browser; only the others navigate to
            // their Url.
            if (vm != null && !vm.StoryListing.Data.IsSelf)
            {
                string uri = vm.StoryListing.Data.Url;
                Navigation.LoadWebUri(NavigationService, uri);
            }
        }

        /// <summary>
        /// Returns null when the sender is not a FrameworkElement or its DataContext is not a
        /// CommentEntryViewModel.
        /// </summary>
        CommentEntryViewModel GetVm(object sender)
        {
            var fe = sender as FrameworkElement;
            if (fe != null)
            {
                return fe.DataContext as CommentEntryViewModel;
            }
            return null;
        }

        /// <summary>
        /// Toggles the reply controls under a comment. The button must sit in a Grid inside a
        /// StackPanel; any other layout returns unchanged. If the panel already has
        /// CommentControls, all of them are removed and the button goes to "Down". Otherwise one is
        /// added for the button's comment and the button goes to "Up".
        /// </summary>
        private void ExpandComment(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;
            var g = button.Parent as Grid;
            if (g == null)
                return;
            var p = g.Parent as StackPanel;
            if (p == null)
                return;

            var cs = p.Children.OfType<CommentControls>();
            if (cs.Any())
            {
                //remove
                foreach (var c in cs.ToArray())
                {
                    p.Children.Remove(c);
                }
                VisualStateManager.GoToState(button, "Down", true);
                return;
            }

            var com = new CommentControls
            {
                ViewModel = button.DataContext as CommentEntryViewModel,
            };

            p.Children.Add(com);

            VisualStateManager.GoToState(button, "Up", true);
        }

        private void SelfTextLinks_LinkClick(object sender, LinkClickEventArgs e)
        {
            if (e != null && e.NavigateUri != null)
            {
                Navigation.LoadWebUri(NavigationService, e.NavigateUri.ToString());
            }
        }

        private void SubmitMainComment(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                // The story's view model comes from the button's Tag; a Tag of any other type does
                // nothing.
                var vm = button.Tag as StoryEntryCommentViewModel;
                if (vm != null)
                {
                    vm.PostReply(null);
                }
            }
        }

    }
}
