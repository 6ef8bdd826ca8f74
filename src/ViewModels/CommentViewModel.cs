/*
 * Loads one reddit comments page as JSON and turns it into bindable state: the story goes into
 * StoryListing, and the comment tree is flattened depth-first into Comments, using depth as
 * indentation. The page's modhash is copied into every entry so that replies and votes can post.
 * Network callbacks run off the UI thread and hand their work to the dispatcher. Vote posts a
 * story vote and keeps Loading true until both the response and a two-second timer have arrived.
 * Reload repeats the last Load, and the remaining methods share or open the story through phone
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Phone.Tasks;
using WPReddit.Models;
using WPReddit.Models.Data;

namespace WPReddit.ViewModels
{
    public class CommentViewModel : INotifyPropertyChanged
    {
        private Child storyListing;
        /// <summary>
        /// Starts true, so the view shows loading before the first Load finishes.
        /// </summary>
        private bool loading = true;
        private bool error = true;
        private StoryEntryCommentViewModel storyEntryCommentViewModel;
        /// <summary>
        /// The path passed to the last Load; Reload reuses it.
        /// </summary>
        private string lastPage;
        /// <summary>
        /// Vote starts this timer, whose interval the constructor sets to two seconds. Loading
        /// clears only when both timerExpired and doneVoting are true, whichever comes last.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        private bool timerExpired;
        private bool doneVoting;
        /// <summary>
        /// When set, Vote copies the new like onto it so the story list reflects a vote made here.
        /// </summary>
        public static StoryViewModel CurrentStory { get; set; }

        public bool Loading
        {
            get { return loading; }
            set
            {
                if (loading != value)
                {
                    loading = value;
                    OnPropertyChanged("Loading");
                }
            }
        }

        public ObservableCollection<CommentEntryViewModel> Comments { get; set; }

        public CommentViewModel()
        {
            timer.Interval = TimeSpan.FromSeconds(2);
            timer.Tick += new EventHandler(timer_Tick);
            Comments = new ObservableCollection<CommentEntryViewModel>();
            LoginModel = LoginStateViewModel.Instance;
        }

        public LoginStateViewModel LoginModel { get; set; }

        public Child StoryListing
        {
            get { return storyListing; }
            // Every property derived from the story is announced, so the bound header refreshes.
            set
            {
                if (value != storyListing)
                {
                    storyListing = value;
                    OnPropertyChanged("StoryListing");
                    OnPropertyChanged("TitleUri");
                    OnPropertyChanged("ByLine");
                    OnPropertyChanged("ShowUpVote");
                    OnPropertyChanged("ShowDownVote");
                }
            }
        }

        public string ModHash { get; set; }

        public Uri TitleUri
        {
            // StoryListing and its Data must be set. Self posts have no outside link and give
            // null.
            get { return this.StoryListing.Data.IsSelf ? null : new Uri(this.StoryListing.Data.Url); }
        }

        public string ByLine
        {
            // Example: domain example.com, author someone, posted 3 hours ago gives "(example.com)
            // by someone 3 hours ago". Before a story is loaded, this is empty.
            get { return (this.StoryListing != null ? "(" + this.StoryListing.Data.Domain + ") by " + this.StoryListing.Data.Author + TimeAgo(this.StoryListing.Data.CreatedUtc) : string.Empty); }
        }

        public bool ShowUpVote
        {
            // Likes has three states: true shows the up arrow, false shows the down arrow, and
            // null shows neither.
            get { return StoryListing != null && StoryListing.Data != null && StoryListing.Data.Likes.HasValue && StoryListing.Data.Likes.Value; }
        }

        public bool ShowDownVote
        {
            get { return StoryListing != null && StoryListing.Data != null && StoryListing.Data.Likes.HasValue && !StoryListing.Data.Likes.Value; }
        }

        public StoryEntryCommentViewModel StoryEntryCommentViewModel
        {
            get
            {
                return storyEntryCommentViewModel;
            }

            set
            {
                if (storyEntryCommentViewModel != value)
                {
                    storyEntryCommentViewModel = value;
                    OnPropertyChanged("StoryEntryCommentViewModel");
                }
            }
        }

        /// <summary>
        /// Parses Unix seconds given as text and returns a phrase with a leading space, or an empty
        /// string when the text is not a number.
        /// </summary>
        public static string TimeAgo(string utcString)
        {
            long seconds;
            string result = "";
            // Unix seconds become .NET ticks (100 ns each) counted from 1970-01-01.
            if (long.TryParse(utcString, out seconds))
            {
                long createdTicks = seconds * TimeSpan.TicksPerSecond + DateTime.UnixEpoch.Ticks;
                DateTime created = new DateTime(createdTicks, DateTimeKind.Utc);

                // Each value is rounded with Math.Round's default round-half-to-even. Example: 90
                // minutes is past the 60-minute cut, so TotalHours 1.5 becomes " 2 hours ago".
                // Exactly 60 minutes still reads " 60 minutes ago", and future times read " 0
                // minutes ago".
                TimeSpan delta = DateTime.Now - created.ToLocalTime();
                if (delta.TotalSeconds <= 0)
                {
                    result = " 0 minutes ago";
                }
                else if (delta.TotalMinutes <= 60)
                {
                    result = " " + ((int)Math.Round(delta.TotalMinutes)) + " minutes ago";
                }
                else if (delta.TotalHours <= 24)
                {
                    result = " " + ((int)Math.Round(delta.TotalHours)) + " hours ago";
                }
                else
                {
                    result = " " + ((int)Math.Round(delta.TotalDays)) + " days ago";
                }
            }
            return result;
        }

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
        /// Walks the tree in pre-order, so each reply follows its parent. A with reply B, which has
        /// reply C, followed by D, yields A(0), B(1), C(2), D(0). Entries of kind more get no row,
        /// but any replies in their data are still walked at depth + 1. Other children must have
        /// Data, and their Body is HTML-decoded in place.
        /// </summary>
        private void AddChild(Child child, int depth)
        {
            if (child != null)
            {
                if (child.Kind != "more")
                {
                    child.Data.Body = System.Net.HttpUtility.HtmlDecode(child.Data.Body);
                    Comments.Add(new CommentEntryViewModel(this) { Child = child, Indentation = depth, ModHash = ModHash});
                }

                if (child.Data != null && child.Data.Replies != null && child.Data.Replies.ListingData != null)
                {
                    foreach (Child reply in child.Data.Replies.ListingData.Children)
                    {
                        AddChild(reply, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the list and shows loading first. It then requests the page path plus .json,
        /// asking for up to 100 comments sorted by top. The page must be a path beginning with a
        /// slash, such as a story's permalink.
        /// </summary>
        internal void Load(string page)
        {
            this.lastPage = page;

            this.Comments.Clear();

            this.Loading = true;

            var webReq = new RedditGetWebRequest<CommentPage>()
            {
                RequestUri = new Uri(@"https://www.reddit.com" + page + ".json?limit=100&sort=top"),
                CompletedAction = (cp) =>
                {
                    // The response must hold two listings, the story first and the comments
                    // second. Otherwise nothing is applied, and Loading stays true.
                    if (cp != null && cp.Count > 1 && cp[0] != null && cp[1] != null)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var storyChild = cp[0].ListingData.Children.FirstOrDefault();
                            // ModHash is read before the story entry and the comment entries are
                            // built, because each of them copies it when created.
                            this.ModHash = cp[0].ListingData.ModHash;

                            if (storyChild != null && storyChild.Data != null && storyChild.Data.Title != null)
                            {
                                storyChild.Data.Title = System.Net.HttpUtility.HtmlDecode(storyChild.Data.Title);

                            }
                            if (storyChild != null && storyChild.Data != null && storyChild.Data.SelfText != null)
                            {
                                storyChild.Data.SelfText = System.Net.HttpUtility.HtmlDecode(storyChild.Data.SelfText);

                            }

                            this.StoryListing = storyChild;

                            // A fresh story entry is built on each load, so replies to the story
                            // use the new modhash and the new story name.
                            this.StoryEntryCommentViewModel = new StoryEntryCommentViewModel(this) { ModHash = ModHash };

                            var commentListing = cp[1];

                            if (commentListing != null && commentListing.ListingData != null && commentListing.ListingData.Children != null)
                            {
                                foreach (var child in commentListing.ListingData.Children)
                                {
                                    this.AddChild(child, 0);
                                }
                            }

                            this.Error = false;
                            this.Loading = false;
                            
                        }));
                    }
                },
                ErrorAction = (e) =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Error starts out true; a successful load sets it back to false.
                        this.Error = true;
                        this.Loading = false;
                    }));

                    return false;
                }
            };

            webReq.Execute();
        }

        #region INotifyPropertyChanged Members

        void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        internal void Reload()
        {
            // Needs an earlier Load to have set lastPage; like Load, it clears the current list
            // before fetching.
            Load(lastPage);
        }

        /// <summary>
        /// Only the story is voted on here; the comment list is not reloaded.
        /// </summary>
        public void Vote(bool up)
        {
            if (StoryListing != null && StoryListing.Data != null)
            {
                var req = new RedditPostWebRequest<object>(new Dictionary<string, string>() { { "api_type", "json" }, { "dir", up ? "1" : "-1" }, { "id", StoryListing.Data.Name }, { "uh", ModHash } });

                req.RequestUri = new Uri("https://www.reddit.com/api/vote");
                Loading = true;
                timerExpired = false;
                doneVoting = false;
                timer.Start();
                
                // Both callbacks apply the same local update, so the arrow shows the chosen
                // direction even when the request fails. Each also sets doneVoting for
                // SetLoadingStatus.
                req.CompletedAction += (o) =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        doneVoting = true;
                        SetLoadingStatus();
                        if (StoryListing != null && StoryListing.Data != null)
                        {
                            StoryListing.Data.Likes = up;
                            OnPropertyChanged("ShowUpVote");
                            OnPropertyChanged("ShowDownVote");
                            if (CurrentStory != null)
                            {
                                CurrentStory.SetLike(up);
                            }
                        }
                    }));
                };
                req.ErrorAction += (e) =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        doneVoting = true;
                        SetLoadingStatus();
                        if (StoryListing != null && StoryListing.Data != null)
                        {
                            StoryListing.Data.Likes = up;
                            OnPropertyChanged("ShowUpVote");
                            OnPropertyChanged("ShowDownVote");
                            if (CurrentStory != null)
                            {
                                CurrentStory.SetLike(up);
                            }
                        }
                    }));
                    return false;
                };
                req.Execute();
            }
        }

        /// <summary>
        /// Example: a response at 0.5 s leaves Loading true until the tick at 2 s. A response at 3
        /// s clears it at once, because the tick has already come.
        /// </summary>
        private void SetLoadingStatus()
        {
            if (doneVoting && timerExpired)
            {
                Loading = false;
            }
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Stopped on the first tick so it fires once per vote; the next Vote starts it again.
            timer.Stop();
            timerExpired = true;
            SetLoadingStatus();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds a mail that names the sender when logged in, followed by the title and the URL on
        /// separate lines. Errors from the phone task are ignored.
        /// </summary>
        internal void EmailLink()
        {
            if (StoryListing != null && StoryListing.Data != null)
            {
                try
                {
                    EmailComposeTask ect = new EmailComposeTask();
                    var isLoggedIn = LoginStateViewModel.Instance.LoggedIn;
                    var userName = RedditsViewModel.GetUsername();

                    ect.Subject = "A link from Reddit" + (isLoggedIn ? " user " + userName : string.Empty);
                    ect.Body = (isLoggedIn ? "Reddit user " + userName : "A Reddit user") + " shared this link with you:" + System.Environment.NewLine;

                    ect.Body += StoryListing.Data.Title + System.Environment.NewLine;

                    ect.Body += StoryListing.Data.Url + System.Environment.NewLine;

                    ect.Show();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The message is the title, the URL and a fixed signature line. Errors from the task are
        /// ignored.
        /// </summary>
        internal void SMSLink()
        {
            if (StoryListing != null && StoryListing.Data != null)
            {
                try
                {
                    SmsComposeTask sct = new SmsComposeTask();

                    sct.Body = StoryListing.Data.Title + System.Environment.NewLine;

                    sct.Body += StoryListing.Data.Url + System.Environment.NewLine;

                    sct.Body += "Sent from Alien News for WP7";

                    sct.Show();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Opens the story's Url in the phone's browser. Errors from the task are ignored.
        /// </summary>
        internal void OpenInIE()
        {
            if (StoryListing != null && StoryListing.Data != null)
            {
                try
                {
                    WebBrowserTask wbt = new WebBrowserTask();

                    wbt.URL = StoryListing.Data.Url;

                    wbt.Show();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Posts the saved read-later credentials and the URL-encoded story link to the add
        /// endpoint. No completion or error handler is attached, so the outcome is never reported.
        /// </summary>
        internal void Instapaper()
        {
            if (StoryListing != null && StoryListing.Data != null)
            {
                //  Send to instapaper
                string user = RedditsViewModel.GetIPUsername();
                string pass = RedditsViewModel.GetIPPassword();

                var reqIP = new RedditPostWebRequest<object>(new Dictionary<string, string>() { { "username" , user}, { "password", pass }, { "url" , System.Net.HttpUtility.UrlEncode(StoryListing.Data.Url)} });
                reqIP.RequestUri = new Uri("https://www.instapaper.com/api/add");
                reqIP.Execute();
            }
        }
    }
}
