/*
 * Wraps one story from a listing for binding. It HTML-decodes the title once at construction and
 * builds the by-line and link strings from the story data. The vote arrows come from the
 * three-state Likes flag. SetLike lets other code, such as the comments view after a vote, change
 * that flag and refresh both arrows.
 */
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using WPReddit.Models.Data;

namespace WPReddit.ViewModels
{
    public class StoryViewModel : INotifyPropertyChanged
    {
        private Child child;
        public Child Child
        {
            get { return child; }
            set
            {
                if (child != value)
                {
                    child = value;
                    OnPropertyChanged("Child");
                }
            }
        }

        public StoryViewModel(Child child)
        {
            this.Child = child;
            if (this.Child != null && this.Child.Data != null && this.Child.Data.Title != null)
            {
                // Decoding in place means every later read of Child.Data.Title gets plain text.
                this.Child.Data.Title = System.Net.HttpUtility.HtmlDecode(this.Child.Data.Title);

            }
        }

        public string ByLine
        {
            get
            {
                // Example: score 42 in the subreddit pics by someone gives "42 points in pics by
                // someone".
                return Child.Data.Score + " points in " + Child.Data.Subreddit + " by " + Child.Data.Author;
            }
        }

        public string CommentsUri
        {
            get { return @"http://www.reddit.com" + Child.Data.Permalink; }
        }

        public string StoryUri
        {
            // Self posts have no outside link, so they point at their own comments page.
            get { return Child.Data.IsSelf ? CommentsUri : Child.Data.Url; }
        }

        public bool ShowUpVote
        {
            get { return Child != null && Child.Data != null && Child.Data.Likes.HasValue && Child.Data.Likes.Value; }
        }

        public bool ShowDownVote
        {
            get { return Child != null && Child.Data != null && Child.Data.Likes.HasValue && !Child.Data.Likes.Value; }
        }

        /// <summary>
        /// Passing null clears both arrows. Either way, both are announced, because they depend on
        /// the same flag.
        /// </summary>
        public void SetLike(bool? like)
        {
            if (Child != null && Child.Data != null)
            {
                Child.Data.Likes = like;
                OnPropertyChanged("ShowUpVote");
                OnPropertyChanged("ShowDownVote");
            }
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

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
