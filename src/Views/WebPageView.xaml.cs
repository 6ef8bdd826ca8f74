/*
 * Points the Browser control at the absolute URI given as the loadpage query value each time the
 * page is navigated to.
 */
using System;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace WPReddit
{
    /// <summary>
    /// Shows the web page that Navigation.LoadWebUri passes in as loadpage.
    /// </summary>
    public partial class WebPageView : PhoneApplicationPage
    {
        public WebPageView()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string page;
            // No loadpage leaves the browser as it was, and a relative value makes the Uri
            // constructor throw.
            if (NavigationContext.QueryString.TryGetValue("loadpage", out page))
            {
                Browser.Navigate(new Uri(page, UriKind.Absolute));
            }
        }
    }
}
