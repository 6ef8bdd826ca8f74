/*
 * Holds the app's subreddit list and the reddit and Instapaper credentials, all kept in
 * IsolatedStorageSettings. Load fills Items from the stored "reddits" collection or from a
 * built-in default list, and copies stored credentials into the editable properties. Save writes
 * the list back. When asked, it also writes the credentials and then starts a login or an
 * Instapaper test on LoginStateViewModel.Instance, which reads them back from storage through the
 * static getters. AddReddit and RemoveReddit change Items and save at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;

namespace WPReddit.ViewModels
{
    public class RedditsViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<Reddit> Items { get; set; }
        /// <summary>
        /// Plain http base address; Login rewrites its scheme to https.
        /// </summary>
        public const string RedditUri = "http://www.reddit.com";
        /// <summary>
        /// Name of the entry for the front page, which Load keeps at the top of a stored list.
        /// </summary>
        public const string FrontPageKey = "front page";

        public RedditsViewModel()
        {
            Items = new ObservableCollection<Reddit>();
            Load();
        }

        public LoginStateViewModel LoginModel
        {
            get
            {
                return LoginStateViewModel.Instance;
            }
        }

        /// <summary>
        /// The upgrade button is shown exactly when ads are shown.
        /// </summary>
        public Visibility ShowUpgradeButton
        {
            get
            {
                return AdFactory.ShowAds ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        string username;

        public string UserName
        {
            get
            {
                return username;
            }
            set
            {
                if (username != value)
                {
                    username = value;
                    OnPropertyChanged("UserName");
                }
            }
        }


        public string AppTitle
        {
            get
            {
                return "alien news";
            }
        }

        public string AppVersion
        {
            get
            {
                return "version " + "1.8";
            }
        }

        string password;

        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                if (password != value)
                {
                    password = value;
                    OnPropertyChanged("Password");
                }
            }
        }

        string ipusername;

        public string IPUserName
        {
            get
            {
                return ipusername;
            }
            set
            {
                if (ipusername != value)
                {
                    ipusername = value;
                    OnPropertyChanged("IPUserName");
                }
            }
        }

        string ippassword;

        public string IPPassword
        {
            get
            {
                return ippassword;
            }
            set
            {
                if (ippassword != value)
                {
                    ippassword = value;
                    OnPropertyChanged("IPPassword");
                }
            }
        }

        bool adding;

        public bool Adding
        {
            get
            {
                return adding;
            }
            set
            {
                if (adding != value)
                {
                    adding = value;
                    OnPropertyChanged("Adding");
                }
            }
        }

        string newName;

        public string NewName
        {
            get
            {
                return newName;
            }
            set
            {
                if (value != newName)
                {
                    newName = value;
                    OnPropertyChanged("NewName");
                }
            }
        }

        public void Load()
        {
            Items.Clear();

            // Both the key and the collection type must match; a missing key or a value of another
            // type falls through to the default list.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("reddits") &&
                IsolatedStorageSettings.ApplicationSettings["reddits"] is ObservableCollection<Reddit>)
            {
                var settings = IsolatedStorageSettings.ApplicationSettings;
                // Items becomes the stored collection object itself, so later edits to Items
                // change what Save writes back.
                Items = settings["reddits"] as ObservableCollection<Reddit>;

                // The front page is inserted at index 0 only when absent, so it is never
                // duplicated.
                if (!Items.Any(reddit => FrontPageKey == reddit.Name))
                    Items.Insert(0, new Reddit() { Name = FrontPageKey });
            }
            else
            {
                // Default list used when nothing is stored, with the front page first.
                var items = new[] { FrontPageKey, "pics", "reddit.com", "funny", "politics", "askreddit", "programming", "technology", "worldnews", "bestofreddit" };


                var reddits = items.Select(item => new Reddit() { Name = item });

                foreach (var r in reddits)
                    Items.Add(r);
            }

            UserName = GetUsername();
            Password = GetPassword();

            IPUserName = GetIPUsername();
            IPPassword = GetIPPassword();
        }

        /// <summary>
        /// In the designer, storage is not read and the default is returned. Outside it, a missing
        /// key, a stored null or a value of another type also yields the default, e.g. an int
        /// stored under "username" gives the empty string.
        /// </summary>
        static T GetSettingOrDefault<T>(string settingName, T defaultValue)
        {
            if (!System.ComponentModel.DesignerProperties.IsInDesignTool)
            {
                if (IsolatedStorageSettings.ApplicationSettings.Contains(settingName) &&
                    IsolatedStorageSettings.ApplicationSettings[settingName] is T)
                {
                    return (T)IsolatedStorageSettings.ApplicationSettings[settingName];
                }
            }
            return defaultValue;
        }

        public static string GetUsername()
        {
            return GetSettingOrDefault("username", string.Empty);
        }

        public static string GetPassword()
        {
            return GetSettingOrDefault("password", string.Empty);
        }

        public static string GetIPUsername()
        {
            return GetSettingOrDefault("ipusername", string.Empty);
        }

        public static string GetIPPassword()
        {
            return GetSettingOrDefault("ippassword", string.Empty);
        }

        void SaveSetting(string settingName, object value)
        {
            IsolatedStorageSettings.ApplicationSettings[settingName] = value;
        }

        /// <summary>
        /// Credentials are written before Login or IPTest runs, because those read them back from
        /// storage rather than from these properties.
        /// </summary>
        public void Save(bool savePassword, bool saveIPPassword = false)
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            settings["reddits"] = Items;

            if (savePassword)
            {
                SaveSetting("username", UserName);
                SaveSetting("password", Password);
                // force is true, so an attempt runs even when the new username or password is
                // empty.
                LoginStateViewModel.Instance.Login(true);
            }
            if (saveIPPassword)
            {
                SaveSetting("ipusername", IPUserName);
                SaveSetting("ippassword", IPPassword);
                LoginStateViewModel.Instance.IPTest();
            }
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
        /// A null entry is ignored; Reddit does not override Equals, so removal matches the same
        /// object, not an equal name.
        /// </summary>
        internal void RemoveReddit(Reddit reddit)
        {
            if (reddit != null)
            {
                Items.Remove(reddit);
                // Saves only the list; false, false leaves credentials and login state untouched.
                this.Save(false, false);
            }
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively, so "Pics" is added beside "pics"; an
        /// empty name is ignored.
        /// </summary>
        internal void AddReddit(string name)
        {
            if (!string.IsNullOrEmpty(name))
                if (!Items.Any(r => name == r.Name))
                {
                    Items.Add(new Reddit { Name = name });
                    this.Save(false, false);
                }
        }
    }
}
