/*
 * Checks the subreddit page: which listing requests it sends, how sections, paging, search and
 * reloads fill its story lists, and what happens when a load fails. Each test opens a page from
 * the main list with a tap, then compares the server log, the printed page text and the
 * RedditViewModel bound to the page. ServerLog is sometimes called on its own to throw away
 * earlier requests, so that the next check sees only the steps after it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WPReddit.ViewModels;
using Xunit;

namespace WPReddit.Tests
{
    public class RedditViewTests : PhoneTest
    {
        public RedditViewTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Valid only once a subreddit page is showing, since it reads the data context of the
        /// current page's LayoutRoot.
        /// </summary>
        RedditViewModel Reddit
        {
            get { return ViewModel<RedditViewModel>(); }
        }

        static string[] Titles(System.Collections.Generic.IEnumerable<StoryViewModel> stories)
        {
            // Story titles in list order, for comparing whole lists.
            return stories.Select(s => s.Child.Data.Title).ToArray();
        }

        [Fact]
        public void FrontPageLoadsTheRootHotListing()
        {
            var page = Run("tap front page", "show");

            Assert.Contains("Pivot MainPivot: front page", page);
            // The front page asks for the root listing, with no /r/ prefix.
            Assert.Contains("GET /hot/.json", ServerLog());
            Assert.Equal(25, Reddit.Items.Count);
            Assert.Contains("Button: Cats & dogs sharing a bed", page);
            Assert.Contains("Button: comments", page);
        }

        [Fact]
        public void SectionsLoadOnceAndReloadReplaces()
        {
            Run("tap pics");
            // Discards the hot request made on opening, so the log below covers only the pivot
            // changes.
            ServerLog();

            Run("pivot new", "pivot hot", "pivot new", "pivot top", "pivot controversial");
            var log = ServerLog();
            // New is visited twice yet requested once, and returning to hot requests nothing,
            // because loaded sections are kept.
            Assert.Single(log.Split('\n'), l => l.Contains("GET /r/pics/new/.json"));
            Assert.DoesNotContain("/r/pics/hot/", log);
            Assert.Equal("What camera do you use?", Reddit.NewItems.First().Child.Data.Title);
            Assert.Equal("Cats & dogs sharing a bed", Reddit.TopItems.First().Child.Data.Title);
            Assert.Equal("Mountain lake at dawn", Reddit.CItems.First().Child.Data.Title);

            var before = Titles(Reddit.CItems);
            // Reload asks again for the section on show; equal titles afterwards show the list was
            // replaced rather than appended to.
            Run("tap reload");
            Assert.Contains("GET /r/pics/controversial/.json", ServerLog());
            Assert.Equal(before, Titles(Reddit.CItems));
        }

        [Fact]
        public void MoreAppendsTheNextPage()
        {
            Run("tap programming");
            Assert.Equal(25, Reddit.Items.Count);
            var last = Reddit.Items[24].Child.Data.Name;

            Run("tap more");

            // The next-page request carries the count already shown and the name of the last
            // story: count=25 with the 25th story's name.
            Assert.Contains("GET /r/programming/hot/.json?count=25&after=" + last, ServerLog());
            Assert.Equal(27, Reddit.Items.Count);
            // 25 + 2 stories, all with distinct titles, so nothing was added twice.
            Assert.Equal(27, Titles(Reddit.Items).Distinct().Count());

            // The last page has no next-page token, so there is nothing more to ask for.
            Run("tap more");
            Assert.Equal(27, Reddit.Items.Count);
        }

        [Fact]
        public void SearchWithSortAndRestrictThenPage()
        {
            Run("tap programming", "tap search");
            var panel = Named<StackPanel>("SearchUI");
            Assert.Equal(Visibility.Visible, panel.Visibility);
            ServerLog();

            // With the search box empty the button sends nothing and the panel stays open.
            Run("tap ExecuteSearchButton");
            Assert.DoesNotContain("search.json", ServerLog());
            Assert.Equal(Visibility.Visible, panel.Visibility);

            Run("type SearchText compiler", "check SortTop", "check RestrictSearch", "tap ExecuteSearchButton");
            // The query string keeps this order: sort, then restrict_sr when the restrict box is
            // checked, then q.
            Assert.Contains("GET /r/programming/search.json?sort=top&restrict_sr=on&q=compiler", ServerLog());
            Assert.Equal(new[] { "The compiler as a teacher", "Writing a compiler in a weekend" }, Titles(Reddit.SearchItems));
            Assert.Equal(Visibility.Collapsed, panel.Visibility);

            Run("tap search", "tap clear");
            // Clear empties the text box but keeps the restrict check, which the next request
            // still carries.
            Assert.Equal(string.Empty, Named<TextBox>("SearchText").Text);
            Run("type SearchText e", "check SortNew", "tap ExecuteSearchButton");
            Assert.Contains("search.json?sort=new&restrict_sr=on&q=e", ServerLog());
            Assert.Equal(25, Reddit.SearchItems.Count);
            Run("tap more");
            // Paging a search adds the last result's name as after, and the new results are
            // appended.
            Assert.Contains("q=e&after=" + Reddit.SearchItems[24].Child.Data.Name, ServerLog());
            Assert.True(Reddit.SearchItems.Count > 25);

            Run("tap search", "tap close");
            Assert.Equal(Visibility.Collapsed, panel.Visibility);
        }

        [Fact]
        public void StoryTitlesOpenTheirPage()
        {
            Run("tap pics");

            // An image link opens in the page's own browser control; \r is stripped so the
            // expected text matches on either line ending.
            Assert.Contains("WebBrowser Browser: http://i.example.com/sunset.jpg?w=800&h=600\n", Run("tap Sunset over the bay", "show").Replace("\r", ""));
            // A video link is handed to an external browser task, while the third title goes to
            // its comments view.
            Assert.Contains("task: WebBrowserTask URL=http://www.youtube.com/watch?v=harbour1", Run("back", "tap Time-lapse of the harbour"));
            Assert.Contains("navigated: /Views/CommentView.xaml?page=/r/pics/comments/p4/what_camera_do_you_use/", Run("tap What camera do you use?"));
            // "comments 1" taps the comments button of the first story.
            Assert.Contains("navigated: /Views/CommentView.xaml?page=/r/pics/comments/p1/sunset_over_the_bay/", Run("back", "tap comments 1"));
        }

        [Fact]
        public void FailedLoadShowsTheErrorPanelAndStopsMore()
        {
            Run("tap pics");
            // Points the host at a free port where nothing listens, so the next load fails.
            PhoneHost.Host.MapServer(ServerFixture.FreeAddress());
            Assert.DoesNotContain("ErrorUI", Run("show"));
            var failed = Run("tap reload", "show");
            Assert.True(Reddit.Error);
            Assert.False(Reddit.Loading);
            Assert.Empty(Reddit.Items);
            // The error panel takes the list's place, naming the subreddit and offering a reload
            // button.
            Assert.Contains("StackPanel ErrorUI\n      TextBlock: error loading pics\n      Button ReloadButton: reload", failed.Replace("\r", ""));

            PhoneHost.Host.MapServer(ServerAddress);
            ServerLog();
            // While in error, more sends no request, even though the server is reachable again.
            Run("tap more");
            Assert.Equal(string.Empty, ServerLog());

            var reloaded = Run("tap ReloadButton", "show");
            Assert.False(Reddit.Error);
            // The pics hot listing holds five stories, so a successful reload fills the list
            // again.
            Assert.Equal(5, Reddit.Items.Count);
            Assert.DoesNotContain("ErrorUI", reloaded);
        }
    }
}
