using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using WPReddit.ViewModels;
using Xunit;

namespace WPReddit.Tests
{
    public class CommentViewTests : PhoneTest
    {
        public CommentViewTests(ServerFixture server) : base(server)
        {
        }

        CommentViewModel Story
        {
            get { return ViewModel<CommentViewModel>("MainLayout"); }
        }

        // From the main page, as a user gets there.
        void Open(string subreddit, string title)
        {
            Run("tap " + subreddit);
            var stories = ViewModel<RedditViewModel>().Items.Select(s => s.Child.Data.Title).ToList();
            // Commands number stories from 1, so the list index gets one added; a title that is
            // not in the list gives "tap comments 0".
            Run("tap comments " + (stories.IndexOf(title) + 1));
        }

        [Fact]
        public void StoryAndFlattenedCommentsLoadAndReload()
        {
            Open("pics", "Sunset over the bay");
            var page = Run("show");

            Assert.Contains("Button TitleButton: Sunset over the bay", page);
            Assert.Contains("TextBlock: (i.example.com) by bob 5 hours ago", page);
            var expected = new[] { "carol 0  23 points", "dave 1  8 points", "bob 2  6 points", "carol 3  3 points", "dave 4  2 points", "erin 1  3 points", "frank 0  -3 points" };
            // The summary starts with the score, as in " 23 points", so the text before its first
            // 'p' is " 23 " and the row reads "carol 0  23 points".
            Func<string[]> comments = () => Story.Comments.Select(c => c.Child.Data.Author + " " + c.Indentation + " " + c.CommentSummary.Split('p')[0] + "points").ToArray();
            Assert.Equal(expected, comments());
            Assert.False(Story.Error);

            Run("tap reload");
            // A reload must give the same rows, neither appended nor reordered.
            Assert.Equal(expected, comments());
            // The page view gets the story URL escaped, so its '&' and '=' stay inside the
            // loadpage value.
            Assert.Contains("navigated: /Views/WebPageView.xaml?loadpage=" + Uri.EscapeDataString("http://i.example.com/sunset.jpg?w=800&h=600"), Run("tap TitleButton"));
        }

        [Fact]
        public void SelfTextLinksOpenInThePageView()
        {
            Open("pics", "What camera do you use?");
            Assert.Contains("LinkLabel SelfTextLinks: Looking for advice. My notes so far: http://photo.example.com/guide", Run("show"));

            // A self post's title opens nothing; only the links in its text do.
            Assert.DoesNotContain("navigated", Run("tap TitleButton"));
            Assert.Contains("navigated: /Views/WebPageView.xaml?loadpage=" + Uri.EscapeDataString("http://photo.example.com/guide"), Run("tap http://photo.example.com/guide"));
        }

        [Fact]
        public void VoteOnTheStoryMarksItHereAndInItsList()
        {
            LogIn("alice", "wonderland");
            Open("pics", "Cats & dogs sharing a bed");
            Assert.Contains("app bar: reload | vote up | vote down", Run("show"));

            var clock = Stopwatch.StartNew();
            Run("tap vote up");
            // The vote must take at least two seconds; a quicker run fails this check.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2));
            Assert.Contains("vote alice t3_p2 1", ServerLog());
            Assert.True(Story.ShowUpVote);
            Assert.Contains("app bar: reload | vote up (disabled) | vote down", Run("show"));

            Run("back");
            // The vote also shows on the same story in the list page.
            Assert.True(ViewModel<RedditViewModel>().Items.Single(s => s.Child.Data.Name == "t3_p2").ShowUpVote);
        }

        [Fact]
        public void CommentControlsVoteAndReply()
        {
            LogIn("alice", "wonderland");
            Open("askreddit", "What book changed your mind?");
            var erin = Story.Comments[0];

            // "+" opens the controls of the first comment.
            Assert.Contains("Button UpButton: up", Run("tap +", "show"));
            Run("tap up");
            Assert.StartsWith(" 28 points", erin.CommentSummary);
            Run("tap down");
            // Going from up to down moves the score by two, from 28 to 26.
            Assert.StartsWith(" 26 points", erin.CommentSummary);
            Assert.Contains("vote alice t1_c", ServerLog());

            Run("type ReplyText me too", "tap submit");
            Assert.Contains("comment alice", ServerLog());
            // A reply is inserted right under its parent, one level deeper.
            Assert.Equal("alice 1 me too", Entry(1));

            // The controls of alice's new reply offer no vote button.
            Assert.DoesNotContain("UpButton", Run("tap + 1", "show"));

            Run("type MainReplyText first!", "tap reply");
            // A reply to the story goes first, at level 0, so the count is the one earlier comment
            // plus the two new ones.
            Assert.Equal("alice 0 first!", Entry(0));
            Assert.Equal(3, Story.Comments.Count);
        }

        string Entry(int index)
        {
            var c = Story.Comments[index];
            return c.Child.Data.Author + " " + c.Indentation + " " + c.Child.Data.Body;
        }

        [Fact]
        public void LoggedOutControlsStayDisabledAndRefusedRepliesShowTheirError()
        {
            LogIn("alice", "wrong");
            Open("pics", "What camera do you use?");
            var page = Run("tap +", "show");
            Assert.Contains("Button UpButton: up (disabled)", page);
            Assert.Contains("Button SubmitButton: submit (disabled)", page);
            Assert.Contains("vote up (disabled) | vote down (disabled)", page);

            Run("back", "back");
            LogIn("alice", "wonderland");
            Open("pics", "What camera do you use?");
            // Drains the log so the next check sees only the empty reply.
            ServerLog();
            Run("tap reply");
            Assert.DoesNotContain("/api/comment", ServerLog());

            // A second server on a fresh address does not know this login, so it refuses the reply
            // and the vote.
            var expired = ServerFixture.FreeAddress();
            var log = new StringWriter();
            var other = ServerFixture.Start(expired, log);
            try
            {
                PhoneHost.Host.MapServer(expired);
                Run("type MainReplyText hello", "tap reply", "tap vote up");
            }
            finally
            {
                other.Stop();
                // Restored in finally, because later tests need the fixture's server even if a
                // step above throws.
                PhoneHost.Host.MapServer(ServerAddress);
            }
            Assert.Equal("please login to do that", Story.StoryEntryCommentViewModel.ErrorMessage);
            // A refused reply adds no comment.
            Assert.Single(Story.Comments);
            Assert.Contains("refused /api/vote", log.ToString());
        }

        [Fact]
        public void ShareByBrowserEmailSmsAndInstapaper()
        {
            // An empty Instapaper user name leaves the instapaper button disabled.
            IsolatedStorageSettings.ApplicationSettings["ipusername"] = string.Empty;
            Open("pics", "Mountain lake at dawn");
            var shared = Run("show", "tap open in browser", "tap email", "tap sms");

            Assert.Contains("instapaper (disabled)", shared);
            Assert.Contains("task: WebBrowserTask URL=http://i.example.com/lake.jpg", shared);
            Assert.Contains("Subject=A link from Reddit", shared);
            // The host prints line breaks as the two characters backslash and n.
            Assert.Contains("shared this link with you:\\nMountain lake at dawn\\nhttp://i.example.com/lake.jpg", shared);
            Assert.Contains("task: SmsComposeTask Body=Mountain lake at dawn\\nhttp://i.example.com/lake.jpg", shared);

            Run("back", "back", "pivot settings", "pick AccountPicker instapaper", "type IPUserNameText alice@example.com", "type IPPasswordText tea", "tap save", "pivot reddits");
            Open("pics", "Mountain lake at dawn");
            Run("tap instapaper");
            Assert.Contains("instapaper add alice@example.com http://i.example.com/lake.jpg", ServerLog());
        }

        [Fact]
        public void TimeAgoNamesTheLargestUnit()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A time in the future gives 0 minutes, never a negative count.
            Assert.Equal(" 0 minutes ago", CommentViewModel.TimeAgo((now + 600).ToString()));
            Assert.Equal(" 10 minutes ago", CommentViewModel.TimeAgo((now - 600).ToString()));
            Assert.Equal(" 3 hours ago", CommentViewModel.TimeAgo((now - 3 * 3600).ToString()));
            // 49 hours is two whole days; the remaining hour is dropped.
            Assert.Equal(" 2 days ago", CommentViewModel.TimeAgo((now - 49 * 3600).ToString()));
            // A time that does not parse gives an empty string.
            Assert.Equal(string.Empty, CommentViewModel.TimeAgo("soon"));
        }
    }
}
