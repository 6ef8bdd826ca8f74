/*
 * Sends HTTP requests and turns their JSON responses into typed models. Execute creates the
 * request with a cookie container shared by every request and writes a form-encoded body for POST.
 * It then begins the response and starts a dispatcher timer that aborts the request after Timeout.
 * CompletedCallback deserializes the body, stops the timer and hands the model to CompletedAction.
 * Failures go through ErrorAction, which decides whether CompletedAction still runs, and a timeout
 * calls TimeoutAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;

namespace WPReddit.Models
{
	public class RawString
	{
		public string String { get; set; }
	}
	
	public class CookieHolder
	{
		/// <summary>
		/// The container is created on first access and kept for the life of the process, so
		/// cookies set by one response are sent with later requests.
		/// </summary>
		private static CookieContainer cookies;
		
		public static CookieContainer Cookies {
			get {
				if (cookies == null) {
					cookies = new CookieContainer ();
				}
				return cookies;
			}
		}
	}
	
    public class RedditWebRequest<T> where T : class
    {
        private Dictionary<string, string> data;
        private bool isPost;
        private HttpWebRequest request;
        private TimeSpan defaultTimeout = TimeSpan.FromSeconds (30);
        private System.Windows.Threading.DispatcherTimer timer;

        public RedditWebRequest (bool post, Dictionary<string, string> data)
        {
            this.isPost = post;
            this.data = data;
            // Timeout starts at 30 seconds. Callers can change it before Execute, and it is read
            // when MakeRequest creates the timer.
            Timeout = DefaultTimeout;
        }

        private static CookieContainer Cookies {
            get { return CookieHolder.Cookies; }
        }

        public TimeSpan DefaultTimeout {
            get { return defaultTimeout; }
        }

        public TimeSpan Timeout { get; set; }

        public Uri RequestUri { get; set; }

        public void Execute ()
        {
            this.request = (HttpWebRequest)WebRequest.Create (RequestUri);
            this.request.CookieContainer = Cookies;

            try {
                if (isPost) {
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";

                    // Body writing continues in GetRequestStreamCallback, which then calls
                    // MakeRequest.
                    IAsyncResult result = request.BeginGetRequestStream (r => { if (!r.CompletedSynchronously) GetRequestStreamCallback (r); }, null);
                    // When the begin call completed synchronously, the callback is invoked here
                    // instead, so it runs once.
                    if (result.CompletedSynchronously) {
                        GetRequestStreamCallback (result);
                    }
                }
                else {
                    MakeRequest ();
                }
            }
            catch (Exception e) {
                HandleException (e);
            }
        }

        private void MakeRequest ()
        {
            var result = request.BeginGetResponse (r => { if (!r.CompletedSynchronously) CompletedCallback (r); }, null);
            // This uses the same once-only pattern as Execute. On the synchronous path it returns
            // before any timeout timer is created.
            if (result.CompletedSynchronously) {
                CompletedCallback (result);
                return;
            }

            // The DispatcherTimer is created on the UI thread, because MakeRequest may run on a
            // background callback thread.
            Deployment.Current.Dispatcher.BeginInvoke (() =>
            {
                timer = new System.Windows.Threading.DispatcherTimer () { Interval = Timeout };
                timer.Tick += (object s, EventArgs e) =>
                {
                    timer.Stop ();
                    request.Abort ();
                    HandleTimeout ();
                };
                timer.Start ();
            });
        }


        private void GetRequestStreamCallback (IAsyncResult asyncResult)
        {
            try
            {
                Stream stream = request.EndGetRequestStream (asyncResult);

                using (StreamWriter writer = new StreamWriter (stream))
                {
                    if (data != null)
                    {
                       // Pairs are joined as key=value with "&" in dictionary enumeration order;
                       // for example, {a:1, b:2} becomes "a=1&b=2". Keys and values are written
                       // exactly as given, and null data writes an empty body.
                       var pairs = data.Select (pair => pair.Key + "=" + pair.Value);

                        string body = string.Join ("&", pairs.ToArray ());

                        writer.Write (body);
                    }
                }
                MakeRequest ();
            }
            catch (Exception e)
            {
                HandleException (e);
            }
        }

        private void CompletedCallback (IAsyncResult asyncResult)
        {
            bool executeSuccessAction = true;
            T model = null;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse (asyncResult))
                {
                    using (StreamReader reader = new StreamReader (response.GetResponseStream ()))
                    {
                        // For T = object the non-generic overload is used, which returns the
                        // loosely typed Json.NET result instead of a specific model.
                        if (typeof(T) == typeof(System.Object)) {
                            model = (T)Newtonsoft.Json.JsonConvert.DeserializeObject (reader.ReadToEnd ());
                        }
                        else {
                            model = Newtonsoft.Json.JsonConvert.DeserializeObject<T> (reader.ReadToEnd ());
                        }
                    }
                    // A body that deserializes to null, such as the JSON literal null, is treated
                    // as a failure and passed to HandleException.
                    if (model == null) {
                        throw new Exception ("Failed to convert json data.");
                    }
                }
            }
            catch (Exception e)
            {
                executeSuccessAction = HandleException (e);
            }
            finally {
                // Stopping the timer is marshalled to the dispatcher because the timer belongs to
                // the UI thread; this runs on both success and failure.
                Deployment.Current.Dispatcher.BeginInvoke (() =>
                {
                    if (timer != null) {
                        timer.Stop ();
                    }
                });
            }

            // CompletedAction runs on the response callback's thread, not the dispatcher. When
            // ErrorAction lets an error through, it receives a null model.
            if (executeSuccessAction && CompletedAction != null)
            {
                CompletedAction (model);
            }
        }
		
		private bool HandleException (Exception e)
		{
			// Returns true when no ErrorAction is set, so CompletedAction still runs with null. An
			// ErrorAction that returns false suppresses it.
			return ErrorAction == null || ErrorAction (e);
		}
		
		private void HandleTimeout ()
		{
			if (TimeoutAction != null) {
				TimeoutAction ();
			}
		}

        public Action<T> CompletedAction { get; set; }

        public Func<Exception, bool> ErrorAction { get; set; }

        public Action TimeoutAction { get; set; }


    }

    public class RedditPostWebRequest<T> : RedditWebRequest<T> where T : class {
        /// <summary>
        /// Issues a POST carrying the given form fields as its body.
        /// </summary>
        public RedditPostWebRequest (Dictionary<string, string> data) : base(true, data) { }
    }

    public class RedditGetWebRequest<T> : RedditWebRequest<T> where T : class {
        /// <summary>
        /// Issues a GET with no body data.
        /// </summary>
        public RedditGetWebRequest () : base(false, null) { }
    }
}
