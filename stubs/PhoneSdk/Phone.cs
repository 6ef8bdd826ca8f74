// Stand-in for the Windows Phone SDK (Microsoft.Phone.Controls, .Shell, .Tasks, .Marketplace,
// System.Windows.Navigation) and the Silverlight for Windows Phone toolkit (ListPicker, ContextMenu):
// pages and their frame, the pivot, the application bar, launchers handed to the host, and a
// marketplace that always answers trial. Only the members WPReddit's code and XAML use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    public class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return frame.CanGoBack; }
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UserControl
    {
        public ApplicationBar ApplicationBar { get; set; }

        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void BackKeyPress(CancelEventArgs e)
        {
            OnBackKeyPress(e);
        }
    }

    // Finds the page's XAML at the path, creates its x:Class, hands it its query string (decoded)
    // and navigation service, calls OnNavigatedTo and raises Loaded, and Unloaded on the page it
    // leaves. Going back returns to the same page instance.
    public class PhoneApplicationFrame : ContentControl
    {
        readonly Stack<KeyValuePair<Uri, PhoneApplicationPage>> backStack = new Stack<KeyValuePair<Uri, PhoneApplicationPage>>();

        public event EventHandler<NavigationEventArgs> Navigated;

        public Uri CurrentSource { get; private set; }

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        /// <summary>
        /// The new page is created and shown before this returns, and the result is always true;
        /// the phone's frame navigates asynchronously and raises Navigated later.
        /// </summary>
        public bool Navigate(Uri source)
        {
            var s = source.OriginalString;
            int q = s.IndexOf('?');
            var assembly = Application.Current.GetType().Assembly;
            var root = XamlLoader.Read(assembly, (q < 0 ? s : s.Substring(0, q)).TrimStart('/'));
            var page = (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType((string)root.Attribute(System.Xml.Linq.XName.Get("Class", XamlLoader.Xaml)), true));
            var query = q < 0 ? new string[0] : s.Substring(q + 1).Split('&');
            page.NavigationContext = new NavigationContext(query.Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : string.Empty));
            page.NavigationService = new NavigationService(this);
            if (Content != null)
            {
                backStack.Push(new KeyValuePair<Uri, PhoneApplicationPage>(CurrentSource, (PhoneApplicationPage)Content));
            }
            Show(source, page);
            return true;
        }

        public void GoBack()
        {
            var previous = backStack.Pop();
            Show(previous.Key, previous.Value);
        }

        // The hardware back key: false when there is no page to go back to, and the app closes.
        internal bool BackKey()
        {
            var e = new CancelEventArgs();
            ((PhoneApplicationPage)Content).BackKeyPress(e);
            if (!e.Cancel)
            {
                if (!CanGoBack)
                {
                    return false;
                }
                GoBack();
            }
            return true;
        }

        void Show(Uri source, PhoneApplicationPage page)
        {
            var left = Content as PhoneApplicationPage;
            Content = page;
            if (left != null)
            {
                left.RaiseUnloaded();
            }
            CurrentSource = source;
            var e = new NavigationEventArgs(source);
            page.NavigatedTo(e);
            if (Navigated != null)
            {
                Navigated(this, e);
            }
            page.RaiseLoaded();
        }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class PivotItemEventArgs : EventArgs
    {
        public PivotItemEventArgs(PivotItem item)
        {
            Item = item;
        }

        public PivotItem Item { get; private set; }
    }

    // Shows its selected item; raises LoadingPivotItem for it when loaded and when the selection changes.
    public class Pivot : ItemsControl
    {
        object selectedItem;
        bool loaded;

        public object Title { get; set; }

        public object SelectedItem
        {
            get { return selectedItem ?? Items.FirstOrDefault(); }
            set
            {
                if (SelectedItem != value)
                {
                    selectedItem = value;
                    if (loaded)
                    {
                        RaiseLoadingPivotItem();
                    }
                }
            }
        }

        public event EventHandler<PivotItemEventArgs> LoadingPivotItem;

        internal override void OnLoaded()
        {
            loaded = true;
            RaiseLoadingPivotItem();
        }

        void RaiseLoadingPivotItem()
        {
            var item = SelectedItem as PivotItem;
            if (item != null && LoadingPivotItem != null)
            {
                LoadingPivotItem(this, new PivotItemEventArgs(item));
            }
        }
    }

    public class ListPickerItem : ContentControl
    {
    }

    public class ListPicker : ItemsControl
    {
        object selectedItem;

        public object SelectedItem
        {
            get { return selectedItem ?? Items.FirstOrDefault(); }
            set
            {
                var old = SelectedItem;
                if (old != value)
                {
                    selectedItem = value;
                    if (SelectionChanged != null)
                    {
                        SelectionChanged(this, new SelectionChangedEventArgs(new[] { old }, new[] { value }));
                    }
                }
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class ContextMenu : ItemsControl
    {
    }

    public class MenuItem : ButtonBase
    {
        public object Header { get; set; }
    }

    public static class ContextMenuService
    {
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.Values["ContextMenuService.ContextMenu"] = value;
            value.SetParent(element as FrameworkElement);
        }

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            object menu;
            return element.Values.TryGetValue("ContextMenuService.ContextMenu", out menu) ? (ContextMenu)menu : null;
        }
    }

    // The phone's browser control: it shows the page at Source; the renderer is not part of the stand-in.
    public class WebBrowser : Control
    {
        public Uri Source { get; set; }

        public void Navigate(Uri uri)
        {
            Source = uri;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class ApplicationBar
    {
        public ApplicationBar()
        {
            // These lists take any number and kind of item; on the phone the bar holds at most
            // four icon buttons and throws when a fifth is added.
            Buttons = new List<object>();
            MenuItems = new List<object>();
        }

        public IList Buttons { get; private set; }

        public IList MenuItems { get; private set; }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            IsEnabled = true;
        }

        public string Text { get; set; }

        public bool IsEnabled { get; set; }

        public event EventHandler Click;

        internal void OnClick()
        {
            // Click is raised here even when IsEnabled is false; on the phone a disabled item
            // cannot be tapped, so its Click is not raised.
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
    }
}

namespace Microsoft.Phone.Tasks
{
    // The host's side of the launchers: Show() hands the task to it, where the phone would open
    // another app.
    public abstract class TaskHost
    {
        public static event Action<object> Launched;

        public void Show()
        {
            if (Launched != null)
            {
                Launched(this);
            }
        }
    }

    public class WebBrowserTask : TaskHost
    {
        public string URL { get; set; }
    }

    public class EmailComposeTask : TaskHost
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }
    }

    public class SmsComposeTask : TaskHost
    {
        public string Body { get; set; }
    }

    public class MarketplaceDetailTask : TaskHost
    {
        public string ContentIdentifier { get; set; }
    }

    public class MarketplaceReviewTask : TaskHost
    {
    }
}

namespace Microsoft.Phone.Marketplace
{
    // The marketplace stand-in: the app is never bought here, so it always answers trial.
    public class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    public enum AdModel
    {
        Contextual
    }

    // The ad SDK's control, as a plain element: no ads are fetched or shown.
    public class AdControl : Control
    {
        public AdControl(string applicationId, string adUnitId, AdModel adModel, bool isAutoRefreshEnabled)
        {
        }

        public static bool TestMode { get; set; }
    }
}

namespace WPControls
{
    public class LinkClickEventArgs : EventArgs
    {
        public Uri NavigateUri { get; set; }
    }

    // Stand-in for the WPControls link label: it shows its Text, and each http(s) link in it can be
    // tapped, raising LinkClick.
    public class LinkLabel : Control
    {
        public string Text { get; set; }

        public event EventHandler<LinkClickEventArgs> LinkClick;

        internal IEnumerable<string> Links
        {
            get { return Text == null ? new string[0] : Text.Split(' ', '\n', '\r', '\t').Where(w => w.StartsWith("http://") || w.StartsWith("https://")); }
        }

        internal void OnLinkClick(string link)
        {
            if (LinkClick != null)
            {
                LinkClick(this, new LinkClickEventArgs { NavigateUri = new Uri(link) });
            }
        }
    }
}
