/*
 * Tracks the reddit login and an Instapaper credential test as bindable state, shared through the
 * static Instance. Building Instance starts a login with the stored credentials at once. Login and
 * IPTest post to their services and hand every result to the UI dispatcher. There the property
 * setters raise PropertyChanged for each flag and its status strings, plus the static
 * LoggedInChanged and LoggingInChanged events. A successful login then fetches the user's
 * subscribed subreddits into UserItems, and a failed one clears that list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WPReddit.Models;
using WPReddit.Models.Data;
using WPReddit.ViewModels;

namespace WPReddit
{
    public class LoginStateViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static so pages can listen without holding the instance; both events are raised with a
        /// null sender and carry no state, so handlers read Instance.
        /// </summary>
        public static event EventHandler LoggedInChanged;
        public static event EventHandler LoggingInChanged;

        bool loggedIn = false;
        bool iploggedIn = false;
        bool loggingIn = false;
        bool ipTriedLogin = false;
        bool iploggingIn = false;


        static void OnLoggedInChanged()
        {
            if (LoggedInChanged != null)
                LoggedInChanged(null, EventArgs.Empty);
        }

        static void OnLoggingInChanged()
        {
            if (LoggingInChanged != null)
                LoggingInChanged(null, EventArgs.Empty);
        }
        /// <summary>
        /// Private, so the static Instance field is the only instance.
        /// </summary>
        private LoginStateViewModel()
        {
            Login();
            UserItems = new ObservableCollection<WPReddit.ViewModels.Reddit>();
        }

        public ObservableCollection<WPReddit.ViewModels.Reddit> UserItems { get; set; }

        public bool LoggedIn
        {
            get
            {
                return loggedIn;
            }
            set
            {
                if (loggedIn != value)
                {
                    loggedIn = value;
                    OnPropertyChanged("LoggedIn");
                    OnPropertyChanged("LoggedInString");
                    OnPropertyChanged("LoginStatusString");
                }
                // Raised on every assignment, even when the value is unchanged, so listeners also
                // hear a repeated false after a failed retry.
                OnLoggedInChanged();
            }
        }

        public bool IPLoggedIn
        {
            get
            {
                return iploggedIn;
            }
            set
            {
                if (iploggedIn != value)
                {
                    iploggedIn = value;
                    OnPropertyChanged("IPLoggedIn");
                    OnPropertyChanged("IPLoggedInString");
                    OnPropertyChanged("IPLoginStatusString");
                }
                // IP changes raise the same static LoggedInChanged as the reddit login, so its
                // listeners cannot tell the two apart.
                OnLoggedInChanged();
            }
        }

        public bool LoggingIn
        {
            get
            {
                return loggingIn;
            }
            set
            {
                if (loggingIn != value)
                {
                    loggingIn = value;
                    OnPropertyChanged("LoggingIn");
                    OnPropertyChanged("LoginStatusString");
                }
                OnLoggingInChanged();
            }
        }

        public bool IPLoggingIn
        {
            get
            {
                return iploggingIn;
            }
            set
            {
                if (iploggingIn != value)
                {
                    // Only a switch to true marks that a test has run; the mark is never reset, so
                    // the status text stays non-empty from then on.
                    if (value)
                        ipTriedLogin = true;

                    iploggingIn = value;
                    OnPropertyChanged("IPLoggingIn");
                    OnPropertyChanged("IPLoginStatusString");
                }
                OnLoggingInChanged();
            }
        }

        /// <summary>
        /// Before any test this is empty; while a test runs it is "testing..."; afterwards
        /// IPLoggedIn picks "succeeded" or "failed".
        /// </summary>
        public string IPLoginStatusString
        {
            get
            {
                if (!ipTriedLogin)
                    return string.Empty;

                if (IPLoggingIn)
                    return "testing...";
                else if (IPLoggedIn)
                    return "succeeded";
                return "failed";
            }
        }

        public string LoggedInString
        {
            get
            {
                return LoggedIn ? "logged in" : "not logged in";
            }
        }

        public string LoginStatusString
        {
            get
            {
                if (LoggingIn)
                    return "logging in...";
                else if (LoggedIn)
                    return "login successful";
                // Also returned before any attempt has been made, since LoggingIn and LoggedIn
                // both start false.
                return "login failed";
            }
        }

        /// <summary>
        /// Reads the credentials from storage, not from the edited properties of RedditsViewModel,
        /// so they must be saved before this is called.
        /// </summary>
        public void IPTest()
        {
            string username = RedditsViewModel.GetIPUsername();
            string password = RedditsViewModel.GetIPPassword();
            IPLoggingIn = true;

            var webRequest = new RedditPostWebRequest<object>(
                new Dictionary<string, string>
                {
                        {"username", username},
                        {"password", password}
                })
            {
                RequestUri = new Uri("https://www.instapaper.com/api/authenticate"),
            };
            // Any completion counts as success; the response body is not inspected.
            webRequest.CompletedAction += o =>
                {
                    // Bound properties are set through the dispatcher so their change
                    // notifications are raised on the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            IPLoggedIn = true;
                            IPLoggingIn = false;
                        });
                };
            webRequest.ErrorAction += o =>
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        IPLoggedIn = false;
                        IPLoggingIn = false;
                    });
                return false;
            };
            webRequest.Execute();
        }

        public void Login()
        {
            Login(false);
        }

        /// <summary>
        /// With force set, the empty-credential check is skipped, so an attempt runs even with a
        /// blank username or password.
        /// </summary>
        public void Login(bool force)
        {
            string username = RedditsViewModel.GetUsername();
            string password = RedditsViewModel.GetPassword();

            if (force || (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password)))
            {
                LoggingIn = true;

                RedditPostWebRequest<object> webRequest;

                webRequest = new RedditPostWebRequest<object>(
                    new Dictionary<string, string>
                        {
                            {"user", username},
                            {"passwd", password}
                        })
                {
                    RequestUri = new UriBuilder(RedditsViewModel.RedditUri + "/api/login") { Scheme = "https", Port = -1 }.Uri,
                };

                webRequest.CompletedAction += o =>
                {
                    // A response that is not a JObject leaves LoggedIn as it was, but LoggingIn is
                    // still cleared below.
                    var result = o as JObject;
                    if (result != null)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            var data = result.ToString();
                            // The whole serialized response is searched for the text "invalid
                            // password"; any other JSON counts as a successful login.
                            if (data.Contains("invalid password"))
                            {
                                LoggedIn = false;
                                ClearUserItems();
                            }
                            else
                            {
                                LoggedIn = true;
                                LoadUserReddits();
                            }
                        });
                    }
                    // Queued after the result block, so LoggedIn is already updated when LoggingIn
                    // turns false and LoginStatusString is re-read.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            LoggingIn = false;
                        });
                };
                webRequest.ErrorAction += o =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            LoggedIn = false;
                            LoggingIn = false;
                            ClearUserItems();
                        });
                    return false;
                };

                webRequest.Execute();
            }
        }

        private void ClearUserItems()
        {
            UserItems.Clear();
        }

        private void LoadUserReddits()
        {
            // Only a listing with non-null data and children replaces UserItems; an error or an
            // empty response leaves the current list unchanged.
            var webRequest = new RedditGetWebRequest<Listing>()
            {
                RequestUri = new Uri("http://www.reddit.com/reddits/mine.json"),
                CompletedAction = l =>
                {
                    if (l.ListingData != null && l.ListingData.Children != null)
                    {
                        var ch = l.ListingData.Children;
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            // Replaces the list, so logging in again does not list the subreddits twice.
                            ClearUserItems();
                            foreach (var t in ch.OfType<Child>())
                            {
                                // Entries with no display name are skipped.
                                if (t.Data != null && !string.IsNullOrEmpty(t.Data.DisplayName))
                                {
                                    UserItems.Add(new Reddit { Name = t.Data.DisplayName });
                                }
                            }
                        });
                    }
                },
                ErrorAction = e =>
                    {
                        return false;
                    }
            };
            webRequest.Execute();
        }



        #region INotifyPropertyChanged Members

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Set when the type is initialized, so the first access to the class also starts a login.
        /// </summary>
        public static LoginStateViewModel Instance = new LoginStateViewModel();
    }
}
