/*
 * Drives the main page of a started app through text commands and checks both the printed screen
 * text and the view models behind it. Each test gets a fresh host from PhoneTest, and Run returns
 * only what was printed since its previous call. The settings store and the server are shared by
 * all tests in the process, so counts are read before a change rather than fixed. Start runs a
 * separate host process against a chosen store folder to show that settings survive a restart.
 * Tests that alter static state, such as the login event or the saved list, put it back in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Google.WebAnalytics;
using Microsoft.Advertising.Mobile.UI;
using WPReddit.ViewModels;
using Xunit;

namespace WPReddit.Tests
{
    public class MainPageTests : PhoneTest
    {
        public MainPageTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Reads the view model bound to the current page's LayoutRoot, so it reflects whichever
        /// page is showing when it is called.
        /// </summary>
        RedditsViewModel Reddits
        {
            get { return ViewModel<RedditsViewModel>(); }
        }

        [Fact]
        public void StartShowsTheSubredditsAndOpensOne()
        {
            var main = Run("show");
            // The printed list numbers its buttons from one; the front page comes first and
            // bestofreddit tenth in the list a fresh store starts with.
            Assert.Contains("1. Button: front page", main);
            Assert.Contains("10. Button: bestofreddit", main);

            var pics = Run("tap pics", "show");
            Assert.Contains("navigated: /Views/RedditView.xaml?reddit=pics", pics);
            Assert.Contains("Pivot MainPivot: pics | [hot]", pics);
            Assert.Contains("Button: Sunset over the bay", pics);
            // Opening a subreddit requests its hot listing, which supplies the story titles
            // checked above.
            Assert.Contains("GET /r/pics/hot/.json", ServerLog());

            Assert.Contains("Button: front page", Run("back", "show"));
        }

        [Fact]
        public void AddTakesANewNameOnceAndSaves()
        {
            Run("tap add", "type NewNameText aww", "tap confirm");
            Assert.Equal("aww", Reddits.Items.Last().Name);
            // Assert.Same checks that the settings hold the very collection the view model edits,
            // so every change to Items is what gets saved.
            Assert.Same(Reddits.Items, IsolatedStorageSettings.ApplicationSettings["reddits"]);
            // The count is taken after the add because other tests may already have changed the
            // shared list.
            int count = Reddits.Items.Count;

            // A repeated name and then an empty name are both confirmed; neither may add an item,
            // and the add panel must be closed afterwards.
            Run("tap add", "type NewNameText aww", "tap confirm", "tap add", "tap confirm");
            Assert.Equal(count, Reddits.Items.Count);
            Assert.False(Reddits.Adding);

            // Cancel must drop the typed text, which leaves the confirm button disabled because
            // the name box is empty.
            Run("tap add", "type NewNameText nope", "tap cancel");
            Assert.Equal(string.Empty, Reddits.NewName);
            Assert.Contains("Button AddConfirmButton: confirm (disabled)", Run("show"));
            Assert.Equal(count, Reddits.Items.Count);
        }

        [Fact]
        public void RemoveFromTheContextMenu()
        {
            Run("tap add", "type NewNameText leaving", "tap confirm");
            int index = Reddits.Items.IndexOf(Reddits.Items.Single(r => r.Name == "leaving"));

            // The context menu command counts items from one, so the zero-based index is shifted
            // by one.
            Run("tap remove " + (index + 1));

            Assert.DoesNotContain(Reddits.Items, r => r.Name == "leaving");
            Assert.Same(Reddits.Items, IsolatedStorageSettings.ApplicationSettings["reddits"]);
        }

        [Fact]
        public void SavedSubredditsAndAccountsOutliveAStart()
        {
            // A new temporary folder keeps these two runs apart from the store that the in-process
            // tests share.
            var store = Directory.CreateTempSubdirectory("wpreddit").FullName;
            Start(store, "tap add", "type NewNameText aww", "tap confirm",
                "pivot settings", "type UserNameText alice", "type PasswordText wonderland", "tap save",
                "pick AccountPicker instapaper", "type IPUserNameText alice@example.com", "type IPPasswordText tea", "tap save", "quit");

            // The second process sees only what the first one saved; "quit" ends each run so that
            // Start's read of the output can finish.
            var next = Start(store, "show", "pivot mine", "show", "pivot settings", "show", "pick AccountPicker instapaper", "show", "quit");

            // In a fresh store the added name lands eleventh, after the ten starting entries.
            Assert.Contains("11. Button: aww", next);
            Assert.Contains("TextBlock: logged in", next);
            // On the mine pivot the user's own list is pics, programming, aww, so aww is third.
            Assert.Contains("3. Button: aww", next);
            Assert.Contains("TextBox UserNameText: alice", next);
            // Passwords print one asterisk per character: wonderland has ten letters, tea has
            // three.
            Assert.Contains("PasswordBox PasswordText: **********", next);
            Assert.Contains("TextBox IPUserNameText: alice@example.com", next);
            Assert.Contains("PasswordBox IPPasswordText: ***", next);
        }

        // The start as a user runs it, in a process of its own.
        string Start(string store, params string[] commands)
        {
            // PhoneHost.dll is started from the test output folder; the two variables point the
            // child process at the given store and at the fixture's server.
            var info = new ProcessStartInfo("dotnet", "PhoneHost.dll") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            info.Environment["WPREDDIT_STORE"] = store;
            info.Environment["REDDIT_SERVER"] = ServerAddress.ToString();
            using (var process = Process.Start(info))
            {
                // All commands go in at once, one per line, and closing the input marks the end of
                // them.
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                process.StandardInput.Close();
                // Output is read to the end before waiting, so the child never blocks on a full
                // output pipe while the test waits for it to exit.
                var text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text;
            }
        }

        [Fact]
        public void RedditLoginShowsItsStatusAndListsTheUsersSubreddits()
        {
            var panel = Named<StackPanel>("StatusPanel");
            var shown = new List<Visibility>();
            // Records the panel's visibility each time the login state flips, catching the moment
            // the status panel is shown mid-login.
            EventHandler loggingIn = (s, e) => shown.Add(panel.Visibility);
            // The event is static, so the handler must be removed in finally, or it would keep
            // firing into later tests with this page's panel.
            LoginStateViewModel.LoggingInChanged += loggingIn;
            try
            {
                LogIn("alice", "wonderland");
                // Logging in a second time with the same account must still end logged in with the
                // status panel hidden.
                LogIn("alice", "wonderland");
                Assert.Contains(Visibility.Visible, shown);
                Assert.Equal(Visibility.Collapsed, panel.Visibility);
                Assert.Equal("logged in", Reddits.LoginModel.LoggedInString);
                // The user's subreddits come from the server in this order.
                Assert.Equal(new[] { "pics", "programming", "aww" }, Reddits.LoginModel.UserItems.Select(r => r.Name));
                Assert.Contains("navigated: /Views/RedditView.xaml?reddit=aww", Run("pivot mine", "tap aww", "back"));

                // A failed login sets the status and also clears the logged-in state and the
                // user's list.
                LogIn("alice", "wrong");
                Assert.Equal("login failed", Reddits.LoginModel.LoginStatusString);
                Assert.Equal("not logged in", Reddits.LoginModel.LoggedInString);
                Assert.Empty(Reddits.LoginModel.UserItems);
            }
            finally
            {
                LoginStateViewModel.LoggingInChanged -= loggingIn;
            }
        }

        [Fact]
        public void InstapaperAccountIsTested()
        {
            var statuses = new List<string>();
            // Each property change records the status at that moment, so the passing testing state
            // is caught even though the final status differs.
            Reddits.LoginModel.PropertyChanged += (s, e) => statuses.Add(Reddits.LoginModel.IPLoginStatusString);

            Run("pivot settings", "pick AccountPicker instapaper", "type IPUserNameText alice@example.com", "type IPPasswordText wrong", "tap save");
            Assert.Contains("testing...", statuses);
            Assert.Contains("TextBlock: failed", Run("show"));

            // Retyping the right password and saving again replaces the failed result.
            Assert.Contains("TextBlock: succeeded", Run("type IPPasswordText tea", "tap save", "show"));
        }

        [Fact]
        public void AccountPickerSwitchesTheSettingsPanel()
        {
            Run("pivot settings", "pick AccountPicker instapaper");
            Assert.Equal(Visibility.Collapsed, Named<StackPanel>("RedditSettings").Visibility);
            Assert.Equal(Visibility.Visible, Named<StackPanel>("InstapaperSettings").Visibility);

            Run("pick AccountPicker reddit");
            Assert.Equal(Visibility.Visible, Named<StackPanel>("RedditSettings").Visibility);
            Assert.Equal(Visibility.Collapsed, Named<StackPanel>("InstapaperSettings").Visibility);
        }

        [Fact]
        public void AboutShowsTheVersionAndLaunchesTasks()
        {
            // Each about button writes a task line to the output instead of opening anything, so
            // one Run captures them all.
            var about = Run("pivot about", "show", "tap website", "tap email the developer", "tap upgrade", "tap review");

            Assert.Contains("TextBlock: alien news", about);
            Assert.Contains("TextBlock: version 1.8", about);
            Assert.Contains("task: WebBrowserTask URL=http://apps.example/reddit", about);
            Assert.Contains("task: EmailComposeTask To=developer@apps.example", about);
            // Only the prefix is checked for the marketplace task, leaving its identifier out of
            // the match.
            Assert.Contains("task: MarketplaceDetailTask ContentIdentifier=", about);
            Assert.Contains("task: MarketplaceReviewTask", about);
        }

        [Fact]
        public void EachPageHoldsAnAdInRowOneWhileTrial()
        {
            // The main page and the subreddit page use LayoutRoot as their root grid, while the
            // comment page uses MainLayout.
            AssertAd("LayoutRoot");
            Run("tap pics");
            AssertAd("LayoutRoot");
            Run("tap comments 1");
            AssertAd("MainLayout");
        }

        void AssertAd(string root)
        {
            // Single fails if there is no ad, or more than one, among the root's direct children.
            var ad = Named<Grid>(root).Children.OfType<AdControl>().Single();
            Assert.Equal(1, Grid.GetRow(ad));
        }

        [Fact]
        public void TrackReachesTheAnalyticsLog()
        {
            new AnalyticsHelper().Track("test", "tracked");

            Assert.Contains(GoogleAnalytics.Events, e => e.Category == "test" && e.Name == "tracked");
            // Run with no commands just returns what was printed since the previous call, here the
            // analytics line.
            Assert.Contains("analytics: test tracked", Run());
        }

        [Fact]
        public void SavedListWithoutTheFrontPageGetsItFirst()
        {
            var saved = IsolatedStorageSettings.ApplicationSettings["reddits"];
            // Replaces the saved list with one that lacks the front page; a new view model must
            // put the front page back at the start.
            IsolatedStorageSettings.ApplicationSettings["reddits"] = new ObservableCollection<Reddit> { new Reddit { Name = "pics" } };
            try
            {
                Assert.Equal(new[] { "front page", "pics" }, new RedditsViewModel().Items.Select(r => r.Name));
            }
            finally
            {
                // The saved list is shared with the other tests, so it is put back whatever the
                // outcome.
                IsolatedStorageSettings.ApplicationSettings["reddits"] = saved;
            }
        }
    }
}
