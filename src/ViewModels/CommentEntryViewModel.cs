/*
 * Backs one comment row for binding: its vote flags, indentation, reply draft, busy flag and error
 * text. Each setter raises PropertyChanged only when the value actually changes. VoteComment and
 * PostReply send POST requests to reddit, and their callbacks pass work to the UI thread through
 * the dispatcher before touching bound state. A posted reply is added to the owning
 * CommentViewModel's Comments list. Its target, position and indentation come from the virtual
 * hooks GetThingId, GetInsertIndex and GetInsertOffset, which StoryEntryCommentViewModel overrides
 * so it can reply to the story itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WPReddit.Models;
using WPReddit.Models.Data;

namespace WPReddit.ViewModels
{
    public class CommentEntryViewModel : INotifyPropertyChanged
    {
        private bool upVoted = false;
        private bool downVoted = false;
        private bool busy;
        private bool editing;
        private int indentation;
        private Child child;
        /// <summary>
        /// This is only the stored flag; the ControlsEnabled getter also requires the user to be
        /// logged in.
        /// </summary>
        private bool controlsEnabled = true;
        private string reply;
        private string errorMessage;

        public CommentEntryViewModel(CommentViewModel cvm)
        {
            CommentViewModel = cvm;
            LoginModel = LoginStateViewModel.Instance;
        }

        public LoginStateViewModel LoginModel { get; set; }

        public CommentViewModel CommentViewModel { get; set; }

        public bool UpVoted
        {
            get
            {
                return upVoted;
            }
            set
            {
                if (upVoted != value)
                {
                    upVoted = value;
                    OnPropertyChanged("UpVoted");
                }
            }
        }

        public bool DownVoted
        {
            get
            {
                return downVoted;
            }
            set
            {
                if (downVoted != value)
                {
                    downVoted = value;
                    OnPropertyChanged("DownVoted");
                }
            }
        }

        public bool ControlsEnabled
        {
            // A change in login state alone raises no notification from here; the setter notifies
            // only when the stored flag changes.
            get { return controlsEnabled && LoginModel.LoggedIn; }
            set
            {
                if (controlsEnabled != value)
                {
                    controlsEnabled = value;
                    OnPropertyChanged("ControlsEnabled");
                }
            }
        }

        public bool Busy
        {
            get
            {
                return busy;
            }
            set
            {
                if (busy != value)
                {
                    busy = value;
                    OnPropertyChanged("Busy");
                }
            }
        }

        public bool Editing
        {
            get { return editing; }
            set
            {
                if (editing != value)
                {
                    editing = value;
                    OnPropertyChanged("Editing");
                }
            }
        }

        public int Indentation
        {
            get { return indentation; }
            set
            {
                if (value != indentation)
                {
                    indentation = value;
                    OnPropertyChanged("Indentation");
                }
            }
        }

        public Child Child
        {
            get { return child; }
            // CommentSummary is derived from Child, so it is announced as well.
            set
            {
                if (value != child)
                {
                    child = value;
                    OnPropertyChanged("Child");
                    OnPropertyChanged("CommentSummary");
                }
            }
        }

        /// <summary>
        /// Sent as the uh field with votes and replies; PostReply sends nothing when it is empty.
        /// </summary>
        public string ModHash { get; set; }

        public string Reply
        {
            get { return reply; }
            set
            {
                if (reply != value)
                {
                    reply = value;
                    OnPropertyChanged("Reply");
                }
            }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                if (errorMessage != value)
                {
                    errorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public string CommentSummary
        {
            get
            {
                // Child and its Data must be set before this is read. Example: 12 ups and 3 downs
                // posted 5 minutes ago give " 9 points 5 minutes ago", because TimeAgo supplies
                // its own leading space.
                var upPoints = Child.Data.Ups - Child.Data.Downs;

                return " " + upPoints.ToString() + " points" + CommentViewModel.TimeAgo(Child.Data.CreatedUtc);
            }
        }

        void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Updates the local tallies and flags at once, without waiting for the server, and does
        /// not roll them back if the request fails. Controls stay disabled until either callback
        /// re-enables them on the UI thread.
        /// </summary>
        internal void VoteComment(bool up)
        {
            if (Child != null && Child.Data != null)
            {
                // The request is sent only when this direction is not already active, so repeated
                // taps on the same arrow send nothing.
                if (((up && !UpVoted) || (!up && !DownVoted)))
                {
                    var req = new RedditPostWebRequest<string>(new Dictionary<string, string>() { { "api_type", "json" }, { "dir", up ? "1" : "-1" }, { "id", Child.Data.Name }, { "uh", ModHash } });

                    req.RequestUri = new Uri("https://www.reddit.com/api/vote");
                    ControlsEnabled = false;
                    req.CompletedAction = (o) =>
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ControlsEnabled = true;
                        }));
                    };
                    req.ErrorAction = (e) =>
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ControlsEnabled = true;
                        }));
                        return false;
                    };
                    req.Execute();
                }

                // Trace: from no vote, voting down adds 1 to Downs. Voting up next removes that 1
                // from Downs and adds 1 to Ups. Voting up again changes neither count, because
                // UpVoted is already true.
                if (up)
                {
                    Child.Data.Downs -= DownVoted ? 1 : 0;
                    Child.Data.Ups += UpVoted ? 0 : 1;
                }
                else
                {
                    Child.Data.Ups -= UpVoted ? 1 : 0;
                    Child.Data.Downs += DownVoted ? 0 : 1;
                }
                DownVoted = !up;
                UpVoted = up;
                OnPropertyChanged("CommentSummary");
            }
        }

        /// <summary>
        /// Does nothing unless there is reply text and a ModHash. The request carries the
        /// URL-encoded text and the id chosen by GetThingId. Controls are disabled and Busy is set
        /// until one of the callbacks runs on the UI thread.
        /// </summary>
        internal void PostReply(Action remove)
        {
            string text = Reply;
            if (!string.IsNullOrEmpty(text) &&
                !string.IsNullOrEmpty(ModHash))
            {
                //  Clean up line endings
                text = text.Replace("\r", "\r\n");

                //  Encode
                text = System.Net.HttpUtility.UrlEncode(text);

                var req = new RedditPostWebRequest<object>(new Dictionary<string, string>() { { "api_type", "json" }, { "text", text }, { "thing_id", GetThingId() }, { "uh", ModHash} });
                req.RequestUri = new Uri("https://www.reddit.com/api/comment");
                ControlsEnabled = false;
                Busy = true;
                ErrorMessage = string.Empty;
                req.CompletedAction = (o) =>
                {
                    // This callback runs off the UI thread, so it sets only locals; the result is
                    // applied inside the dispatcher call below. A null or non-JObject result
                    // counts as success.
                    JObject result = o as JObject;
                    bool error = false;
                    string errStr = "error posting comment";
                    if (result != null)
                    {
                        try
                        {
                            // Any mention of errors starts an attempt to read the first message
                            // from json.errors[0][1]. If that read throws, for example on an empty
                            // errors array, the catch leaves error false and the reply is treated
                            // as posted.
                            if (result.ToString().ToUpperInvariant().Contains("ERRORS"))
                            {
                                    errStr = ((JArray)(result["json"]["errors"]))[0][1].ToString();
                                    errStr = errStr.Trim('\"');
                                    error = true;
                            }
                        }
                        catch (Exception)
                        {
                            //  swallow...
                        }
                    }
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (error)
                        {
                            ErrorMessage = errStr;
                        }
                        else
                        {
                            if (CommentViewModel != null)
                            {
                                if (CommentViewModel.Comments != null)
                                {
                                    // The new entry shows the unencoded Reply text and the current
                                    // time. Example: a comment at index 4 with indentation 2 gets
                                    // its reply at index 5 with indentation 3, directly beneath it
                                    // and ahead of its older replies.
                                    CommentViewModel.Comments.Insert(GetInsertIndex() + 1, new CommentEntryViewModel(CommentViewModel) { Indentation = Indentation + GetInsertOffset(), Child = new Child() { Data = new ChildData() { Author = RedditsViewModel.GetUsername(), Body = Reply, CreatedUtc = CurrentUtcTime } } });
                                }
                            }
                            // The draft is cleared, and remove is called, only on success, so a
                            // failed post keeps the text for another try.
                            Reply = string.Empty;
                            if (remove != null)
                            {
                                remove();
                            }
                        }
                        ControlsEnabled = true;
                        Busy = false;
                    }));
                };
                req.ErrorAction = (e) =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ErrorMessage = "network error";
                        ControlsEnabled = true;
                        Busy = false;
                    }));
                    return false;
                };
                req.Execute();
            }
        }

        /// <summary>
        /// These three hooks place a reply. IndexOf plus 1 puts it right after this entry, and an
        /// offset of 1 indents it one level deeper. If this entry is not in Comments, IndexOf gives
        /// -1 and the reply lands at index 0.
        /// </summary>
        public virtual int GetInsertOffset()
        {
            return 1;
        }

        public virtual int GetInsertIndex()
        {
            return CommentViewModel.Comments.IndexOf(this);
        }

        public virtual string GetThingId()
        {
            // An ordinary comment replies to its own name.
            return Child.Data.Name;
        }

        public static string CurrentUtcTime
        {
            get
            {
                //  Convert current UTC to Reddit UTC
                // Integer division drops the fraction of a second.
                var seconds = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
                // The result is a whole-seconds string, the same form CommentViewModel.TimeAgo
                // parses, so a reply posted just now reads " 0 minutes ago".
                return seconds.ToString();
            }
        }
    }
}
