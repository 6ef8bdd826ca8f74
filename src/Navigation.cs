/*
 * Routes web links. Absolute links whose host ends in youtube.com open in the phone's browser
 * through one lazily created WebBrowserTask. Every other link opens inside the app's web page
 * view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;

namespace WPReddit
{
    public static class Navigation
    {
        /// <summary>
        /// Created on first use by the WebTask getter and then reused for every later browser
        /// launch.
        /// </summary>
        private static WebBrowserTask webTask;
        private static WebBrowserTask WebTask
        {
            get
            {
                if (webTask == null)
                {
                    webTask = new WebBrowserTask();
                }

                return webTask;
            }
        }


        public static void LoadWebUri(this NavigationService navService, string uri)
        {
            Uri newUri;
            // The host check ignores case and matches any host ending in youtube.com, so
            // m.youtube.com qualifies. Relative links fail TryCreate and go to the in-app view.
            // Exceptions from the browser task are swallowed, and the method returns without
            // navigating.
            if (Uri.TryCreate(uri, UriKind.Absolute, out newUri) && newUri.Host.ToUpper().EndsWith("YOUTUBE.COM"))
            {
                try
                {
                    WebTask.URL = newUri.ToString();
                    WebTask.Show();
                }
                catch (Exception)
                {
                }
                return;
            }

            // The uri is encoded, so its own query string and fragment reach the page view whole.
            navService.Navigate(new Uri("/Views/WebPageView.xaml?loadpage=" + Uri.EscapeDataString(uri), UriKind.Relative));
        }
    }
}
