/*
 * Phone page hosting the subreddit pivot, which drives the RedditViewModel found in LayoutRoot's
 * DataContext. On navigation it sets the view model's Name from the "reddit" query value, or to
 * "front page". Its reload, more and pivot-loading handlers pass the selected pivot item's header
 * as the section key. Story buttons carry their StoryViewModel in Tag and open either the comments
 * page or the linked web page. It mirrors Error onto the error panel and can add an ad row.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using WPReddit.ViewModels;


namespace WPReddit
{
    public partial class RedditView : PhoneApplicationPage
    {
       

		public RedditView()
        {
            InitializeComponent();

			if (AdFactory.ShowAds)
			{
				// The ad goes into row 1 of LayoutRoot.
				var ad = AdFactory.CreateAd(AdFactory.Size.Full);
				Grid.SetRow(ad, 1);
				LayoutRoot.Children.Add(ad);
			}

			// If the DataContext is not a RedditViewModel, no handler is attached and the page's
			// actions do nothing.
			var vm = LayoutRoot.DataContext as RedditViewModel;
			if (vm != null)
			{
				vm.PropertyChanged += new PropertyChangedEventHandler(vm_PropertyChanged);
			}
        }

		// The error panel shows after a section fails to load and is collapsed when a load starts.
		void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var vm = sender as RedditViewModel;
			if (e.PropertyName == "Error" && vm != null)
			{
				ErrorUI.Visibility = vm.Error ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);

			RedditViewModel vm = LayoutRoot.DataContext as RedditViewModel;

			// Setting Name does not load anything by itself; loading starts when a pivot item
			// loads.
			if (NavigationContext.QueryString.ContainsKey("reddit"))
			{
				string name = NavigationContext.QueryString["reddit"];
				if (vm != null)
				{
					vm.Name = name;
				}
			}
			else
			{
				if (vm != null)
				{
					vm.Name = "front page";
				}
			}
		}

		private void LoadCommentsPage(object sender, RoutedEventArgs e)
		{
			Button b = sender as Button;
			if (b != null)
			{
				// The button's Tag carries the story it was rendered for.
				StoryViewModel m = b.Tag as StoryViewModel;
				if (m != null)
				{
					LoadCommentpage(m);
				}
			}
		}

		private void LoadStory(object sender, RoutedEventArgs e)
		{
			Button b = sender as Button;
			if (b != null)
			{
				StoryViewModel m = b.Tag as StoryViewModel;
				if (m != null)
				{
					// Self posts have no external page, so they open the comments page instead.
					if (m.Child.Data.IsSelf)
					{
						LoadCommentpage(m);
					}
					else
					{
						LoadWebpage(m.Child.Data.Url);
					}
				}
			}
		}

		private void LoadWebpage(string uri)
		{
			Navigation.LoadWebUri(this.NavigationService, uri);
		}

		private void LoadCommentpage(StoryViewModel vm)
		{
			string link = vm.Child.Data.Permalink;
			// The story is put in the static CurrentStory before navigating, so the comments page
			// can read it.
			CommentViewModel.CurrentStory = vm;
			NavigationService.Navigate(new Uri("/Views/CommentView.xaml?page=" + link, UriKind.Relative));
		}


		private void ReloadButtonClick(object sender, RoutedEventArgs e)
		{
			var vm = LayoutRoot.DataContext as RedditViewModel;
			if (vm != null)
			{
				PivotItem item = MainPivot.SelectedItem as PivotItem;
				if (item != null)
				{
					// The header text doubles as the section key, so it must match the keys the
					// view model switches on.
					vm.Reload(item.Header as string);
				}
			}
		}

		/// <summary>
		/// Same as ReloadButtonClick, with an EventArgs signature.
		/// </summary>
		private void Reload(object sender, EventArgs e)
		{
			var vm = LayoutRoot.DataContext as RedditViewModel;
			if (vm != null)
			{
				PivotItem item = MainPivot.SelectedItem as PivotItem;
				if (item != null)
				{
					vm.Reload(item.Header as string);
				}
			}
		}

		private void GetMore(object sender, EventArgs e)
		{
			var vm = LayoutRoot.DataContext as RedditViewModel;
			if (vm != null)
			{
				PivotItem item = MainPivot.SelectedItem as PivotItem;
				if (item != null)
				{
					// Appends the next page of the selected section, if the view model still has a
					// token for it.
					vm.More(item.Header as string);
				}
			}			
		}

		private void LoadingPivotItem(object sender, PivotItemEventArgs e)
		{
			var vm = LayoutRoot.DataContext as ViewModels.RedditViewModel;
			if (vm != null)
			{
				// Triggers the one-time first load per section; the "search" header matches no
				// case in LoadSection.
				vm.LoadSection(e.Item.Header as string);
				
			}
		}

		private void DoSearch(object sender, EventArgs e)
		{
			// Only selects the search pivot item and shows the panel; the query runs in
			// ExecuteSearch.
			MainPivot.SelectedItem = Search;
			SearchUI.Visibility = System.Windows.Visibility.Visible;
		}

		private void ExecuteSearch(object sender, RoutedEventArgs e)
		{
			// Empty text does nothing and leaves the panel open.
			if (!string.IsNullOrEmpty(SearchText.Text))
			{
				SearchUI.Visibility = System.Windows.Visibility.Collapsed;

				var vm = LayoutRoot.DataContext as RedditViewModel;
				if (vm != null)
				{
					//check for toggles

					bool restrict = (RestrictSearch.IsChecked.HasValue) ? RestrictSearch.IsChecked.Value : false;
					// An undetermined RestrictSearch state counts as unchecked.
					SearchSortMode mode = GetSortOrder();

					vm.Search(SearchText.Text, restrict,mode );
				}
			}
		}

		/// <summary>
		/// Returns the first checked option in the order relevance, new, top, and Relevance when
		/// none is checked.
		/// </summary>
		private SearchSortMode GetSortOrder()
		{
			if (SortRelevance.IsChecked.HasValue && SortRelevance.IsChecked.Value)
			{
				return SearchSortMode.Relevance;
			}

			if(SortNew.IsChecked.HasValue && SortNew.IsChecked.Value)
			{
				return SearchSortMode.New;
			}

			if(SortTop.IsChecked.HasValue && SortTop.IsChecked.Value)
			{
				return SearchSortMode.Top;
			}

			return SearchSortMode.Relevance;
		}

		private void CloseSearch(object sender, RoutedEventArgs e)
		{
			SearchUI.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void ClearSearchText(object sender, RoutedEventArgs e)
		{
			SearchText.Text = string.Empty;
		}

      
    }
}
