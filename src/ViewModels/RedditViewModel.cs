/*
 * Holds five story lists for one subreddit (hot, new, controversial, top and search), each with
 * its own loading flag and next-page token. LoadData clears a section's list and fetches its first
 * page. More appends the next page using the token saved by the previous completion. Search builds
 * a query URI, keeps it for paging, and loads it into the search list. LoadStoriesByUri executes
 * the request and, on the UI dispatcher, appends stories and calls the per-section completion from
 * MakeCompletedAction, which saves the new token and clears the loading flag; a failure sets Error
 * and completes with an empty token.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;


namespace WPReddit.ViewModels
{
	public class RedditViewModel  : INotifyPropertyChanged
    {
		/// <summary>
		/// Loading flag for the "hot" section; the setter raises only on a real change and also
		/// raises ShowLoading, because that property is computed from all five flags.
		/// </summary>
		bool loading;
		public bool Loading
		{
			get { return loading; }
			set
			{
				if (loading != value)
				{
					loading = value;
					OnPropertyChanged("Loading");
					OnPropertyChanged("ShowLoading");
				}
			}
		}

		/// <summary>
		/// Loading flag for the "new" section, with the same notification pattern as Loading.
		/// </summary>
		bool newloading;
		public bool NewLoading
		{			
			get { return newloading; }
			set
			{
				if (newloading != value)
				{
					newloading = value;
					OnPropertyChanged("NewLoading");
					OnPropertyChanged("ShowLoading");
				}
			}			
		}

		/// <summary>
		/// Loading flag for the "controversial" section.
		/// </summary>
		bool cloading;
		public bool CLoading
		{
			get { return cloading; }
			set
			{
				if (cloading != value)
				{
					cloading = value;
					OnPropertyChanged("CLoading");
					OnPropertyChanged("ShowLoading");
				}
			}
		}

		/// <summary>
		/// Loading flag for the "top" section.
		/// </summary>
		bool toploading;
		public bool TopLoading
		{
			get { return toploading; }
			set
			{
				if(toploading !=value)
				{
					toploading = value;
					OnPropertyChanged("TopLoading");
					OnPropertyChanged("ShowLoading");
				}
			}
		}

		/// <summary>
		/// Loading flag for the "search" section.
		/// </summary>
		bool searchLoading;
		public bool SearchLoading
		{
			get { return searchLoading; }
			set
			{
				if (searchLoading != value)
				{
					searchLoading = value;
					OnPropertyChanged("SearchLoading");
					OnPropertyChanged("ShowLoading");
				}
			}
		}

		/// <summary>
		/// Next-page tokens, one per section, written only by the completion actions; a null or
		/// empty token makes More skip that section.
		/// </summary>
		string currentAfterLink;
	
		string topcurrentAfterLink;
		string searchcurrentAfterLink;
		string ccurrentAfterLink;
		string newcurrentAfterLink;

		public RedditViewModel()
		{
			Items = new ObservableCollection<StoryViewModel>();
			NewItems = new ObservableCollection<StoryViewModel>();
			CItems = new ObservableCollection<StoryViewModel>();
			TopItems = new ObservableCollection<StoryViewModel>();
			SearchItems = new ObservableCollection<StoryViewModel>();
			LoginModel = LoginStateViewModel.Instance;

		}


		public ObservableCollection<StoryViewModel> Items
		{
			get;
			private set;
			
		}

		public ObservableCollection<StoryViewModel> NewItems
		{
			get;
			private set;			
		}

		public ObservableCollection<StoryViewModel> CItems
		{
			get;
			private set;
		}

		public ObservableCollection<StoryViewModel> TopItems
		{
			get;
			private set;
		}

		public ObservableCollection<StoryViewModel> SearchItems
		{
			get;
			private set;
		}

		/// <summary>
		/// Starts as true, so More does nothing until a LoadData call has reset it to false.
		/// </summary>
		bool error = true;
		public bool Error
		{
			get { return error; }
			set 
			{
				if (error != value)
				{
					error = value;
					OnPropertyChanged("Error");
				}
			}
		}

		/// <summary>
		/// The value "front page" is special: every URI builder then omits the "r/&lt;name&gt;/"
		/// segment. ErrorMessage and SearchText are raised too because both are derived from Name.
		/// </summary>
		string name = "reddit name";
		public string Name
		{			
			get { return name; }
			set
			{
				if (name != value)
				{
					name = value;
					OnPropertyChanged("Name");
					OnPropertyChanged("ErrorMessage");
                    OnPropertyChanged("SearchText");
				}
			}
		}

        public string SearchText
        {
            get
            {
                return "limit search to /r/" + Name;
            }
        }

		public LoginStateViewModel LoginModel
		{
			get;
			set;
		}

		public string ErrorMessage
		{
			get
			{
				return "error loading " + Name;
			}
		}

		public bool ShowLoading
		{
			get
			{
				return Loading || NewLoading || CLoading || TopLoading || SearchLoading;
			}
		}

		public void LoadData(string which,string uri = null)
		{
			SetLoading(which);
			Error = false;

		
			if (string.IsNullOrEmpty(uri))
			{
				uri = "http://www.reddit.com/" + ((Name =="front page") ? string.Empty : "r/" + Name +"/") + which + "/.json";
			}

			ObservableCollection<StoryViewModel> targetItems = GetTargetItemsCollection(which);
			// The list is cleared before the request, so a reload replaces the stories instead of
			// appending to them.
			targetItems.Clear();
			LoadStoriesByUri(uri, targetItems, MakeCompletedAction(which));

		}

		internal void More(string which)
		{
			string afterString = GetAfterString(which);
			// Paging is skipped after a failed load until LoadData resets Error, and once the
			// section has no next-page token: its last page is loaded, or it was never loaded.
			if (!Error && !string.IsNullOrEmpty(afterString))
			{
				SetLoading(which);

				// The after token is the one saved by the previous completion for this section.
				string uri = "http://www.reddit.com/" + ((Name == "front page") ? string.Empty : "r/" + Name + "/") + which + "/.json?count=25&after=" + afterString;
				// Search pages reuse the stored search URI, which already has a query string, so
				// the token is added with "&".
				if (which == "search")
				{
					if (string.IsNullOrEmpty(lastSearchUri))
					{
						return;
					}
					uri = lastSearchUri + "&after=" + afterString;
				}
				ObservableCollection<StoryViewModel> targetItems = GetTargetItemsCollection(which);
				LoadStoriesByUri(uri, targetItems, MakeCompletedAction(which));
			}
		}

		/// <summary>
		/// An unknown key sets no flag, so ShowLoading is unaffected.
		/// </summary>
		private void SetLoading(string which)
		{
			switch (which)
			{
				case "hot":
					Loading = true;
					break;
				case "new":
					NewLoading = true;
					break;
				case "controversial":
					CLoading = true;
					break;
				case "top":
					TopLoading = true;
					break;
                case "search":
                    SearchLoading = true;
                    break;
				
			}
		}

		/// <summary>
		/// An unknown key falls back to the hot list.
		/// </summary>
		private ObservableCollection<StoryViewModel> GetTargetItemsCollection(string which)
		{
			switch (which)
			{
				case "hot":
					return Items;
				case "new":
					return NewItems;
				case "controversial":
					return CItems;
				case "top":
					return TopItems;
				case "search":
					return SearchItems;
			}
			return Items;
		}

		/// <summary>
		/// An unknown key yields an empty token, so More does nothing for it.
		/// </summary>
		private string GetAfterString(string which)
		{
			switch (which)
			{
				case "hot":
					return currentAfterLink;
				case "new":
					return newcurrentAfterLink;
				case "controversial":
					return ccurrentAfterLink;
				case "top":
					return topcurrentAfterLink;
                case "search":
                    return searchcurrentAfterLink;
			}

			return string.Empty;
		}

		/// <summary>
		/// The closure captures the section key. Both callers in LoadStoriesByUri invoke it through
		/// the dispatcher, so the token and flag are updated on the UI thread. The last page passes
		/// a null or empty token, which ends paging for that section.
		/// </summary>
		private Action<string> MakeCompletedAction(string which)
		{
			return (currentAfterString) =>
			{
				switch (which)
				{
					case "hot":
						currentAfterLink = currentAfterString;
						Loading = false;
						break;
					case "new":
						newcurrentAfterLink = currentAfterString;
						NewLoading = false;
						break;
					case "controversial":
						ccurrentAfterLink = currentAfterString;
						CLoading = false;
						break;
					case "top":
						topcurrentAfterLink = currentAfterString;
						TopLoading = false;
						break;
					case "search":
						searchcurrentAfterLink = currentAfterString;
						SearchLoading = false;
						break;
				}

			};
		}

		/// <summary>
		/// Every outcome is marshalled through Deployment.Current.Dispatcher, so the bound
		/// collection and the notified properties change only on the UI thread.
		/// </summary>
		private void LoadStoriesByUri(string uri, ObservableCollection<StoryViewModel> items, Action<string> complete)
		{
			// Completing with an empty token still clears the section's loading flag and also
			// stops further paging for it.
			Action fail = () =>
			{
				Error = true;
				if (complete != null)
				{
					complete(string.Empty);
				}
			};
			var request = new Models.RedditGetWebRequest<Models.Data.Listing>()
			{
				RequestUri = new Uri(uri),
				CompletedAction = (l) =>
				{
					if ((l.ListingData != null) && (l.ListingData.Children != null))
					{
						var children = l.ListingData.Children;
						System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
						{
							// OfType keeps only Child entries, so other kinds of listing children
							// are skipped.
							foreach (var child in children.OfType<Models.Data.Child>())
							{
								items.Add(new StoryViewModel(child));
							}

							if (complete != null)
							{
								complete(l.ListingData.After);
							}

						});
					}
					else
					{
						// A reply without a listing, such as an error object, fails the load.
						System.Windows.Deployment.Current.Dispatcher.BeginInvoke(fail);
					}
				},
				ErrorAction = (e) =>
				{
					System.Windows.Deployment.Current.Dispatcher.BeginInvoke(fail);
					return false;
				}
			};

			request.Execute();

			
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised with no listeners attached is a no-op because of the null check.
		/// </summary>
		private void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Unlike LoadSection, this always refetches and clears the section.
		/// </summary>
		internal void Reload(string which)
		{
			LoadData(which);
		}

		/// <summary>
		/// One-time flags for the four browsing sections; "search" has none because it loads only
		/// through Search.
		/// </summary>
		bool loaded;
		bool newloaded;
		bool cloaded;
		bool toploaded;
		/// <summary>
		/// Each flag is set before loading, so a repeated call for the same section does not
		/// refetch it. A failed load still counts as loaded, so only Reload tries again.
		/// </summary>
		internal void LoadSection(string which)
		{
			switch (which)
			{
				case "hot":
					if (!loaded)
					{
						loaded = true;
						LoadData(which);
					}
					break;
				case "new":
					if (!newloaded)
					{
						newloaded = true;
						LoadData(which);
					}
					break;
				case "controversial":
					if (!cloaded)
					{
						cloaded = true;
						LoadData(which);
					}
					break;
				case "top":
					if (!toploaded)
					{
						toploaded = true;
						LoadData(which);
					}
					break;
			}
		}

		internal void Search(string text, bool restrict, SearchSortMode mode = SearchSortMode.Relevance)
		{
			string requestUri = "http://www.reddit.com/" + ((Name == "front page") ? string.Empty : "r/" + Name + "/") +
					"search.json?sort=" + GetSearchSortString(mode) + ((restrict) ? "&restrict_sr=on" : string.Empty) +
					"&q=" + System.Net.HttpUtility.UrlEncode(text);

			// Stored so that More can page through the same query.
			lastSearchUri = requestUri;

			LoadData("search", requestUri);
		}

		string lastSearchUri;
		private string GetSearchSortString(SearchSortMode mode)
		{
			switch (mode)
			{
				case SearchSortMode.New:
					return "new";
				case SearchSortMode.Relevance:
					return "relevance";
				case SearchSortMode.Top:
					return "top";
			}

			//default fallback of relevance
			return "relevance";
		}
	}
}
