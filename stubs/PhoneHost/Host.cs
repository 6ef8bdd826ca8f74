// The start: it does the phone's part for WPReddit and no more. It points the app's reddit.com and
// instapaper.com URLs at the stand-in server that REDDIT_SERVER names, creates App, starts its
// lifetime objects, opens the manifest's start page on the UI thread, and reads typed commands, one
// a line: show, tap TEXT-OR-NAME [N], type NAME TEXT, check NAME, pick NAME ITEM, pivot HEADER,
// back, quit. After each it waits until the dispatcher and the thread pool have stayed idle for a
// moment. Navigations, launched tasks and analytics events are printed as they happen; settings are
// saved on close.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Google.WebAnalytics;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.WebAnalytics;
using WPControls;

namespace PhoneHost
{
    public class Host
    {
        static Uri server;
        readonly TextWriter output;
        readonly Dispatcher dispatcher = Deployment.Current.Dispatcher;
        Application app;
        PhoneApplicationFrame frame;

        public Host(TextWriter output)
        {
            this.output = TextWriter.Synchronized(output);
        }

        public PhoneApplicationPage Page
        {
            get { return (PhoneApplicationPage)frame.Content; }
        }

        public static int Main()
        {
            MapServer(new Uri(Environment.GetEnvironmentVariable("REDDIT_SERVER") ?? "http://127.0.0.1:8765/"));
            var host = new Host(Console.Out);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null && host.Run(line))
            {
            }
            host.Close();
            return 0;
        }

        // The app's own URLs stay as written; their requests go to the server.
        public static void MapServer(Uri address)
        {
            if (server == null)
            {
                // On the phone these requests go to the sites themselves. Here any request under
                // these three prefixes goes to the REDDIT_SERVER address, keeping only its path
                // and query. For example, /r/pics.json?limit=25 is asked of that server whatever
                // the original scheme and host were.
                foreach (var prefix in new[] { "http://www.reddit.com/", "https://www.reddit.com/", "https://www.instapaper.com/" })
                {
                    WebRequest.RegisterPrefix(prefix, new ServerRequests());
                }
            }
            server = address;
        }

        class ServerRequests : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(new Uri(server, uri.PathAndQuery));
            }
        }

        public void Start()
        {
            TaskHost.Launched += Launched;
            GoogleAnalytics.Logged += Logged;
            dispatcher.UnhandledException = e => output.WriteLine("error: " + e);
            dispatcher.Invoke(() =>
            {
                app = new WPReddit.App();
                foreach (var service in app.ApplicationLifetimeObjects.OfType<IApplicationService>())
                {
                    // Only StartService is called, with an empty context, and StopService at
                    // close. The phone also calls Starting, Started, Exiting and Exited on
                    // services that implement IApplicationLifetimeAware, which this host never
                    // does.
                    service.StartService(new ApplicationServiceContext());
                }
                frame = (PhoneApplicationFrame)app.RootVisual;
                frame.Navigated += (s, e) => output.WriteLine("navigated: " + e.Uri.OriginalString);
                var manifest = XElement.Load(app.GetType().Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"));
                var start = manifest.Descendants().First(d => d.Name.LocalName == "DefaultTask");
                frame.Navigate(new Uri("/" + (string)start.Attribute("NavigationPage"), UriKind.Relative));
            });
            Settle();
        }

        public void Close()
        {
            dispatcher.Invoke(() =>
            {
                foreach (var service in app.ApplicationLifetimeObjects.OfType<IApplicationService>())
                {
                    service.StopService();
                }
                IsolatedStorageSettings.ApplicationSettings.Save();
            });
            TaskHost.Launched -= Launched;
            GoogleAnalytics.Logged -= Logged;
        }

        // Runs one typed command; false once the app has closed.
        public bool Run(string line)
        {
            output.WriteLine("> " + line);
            var words = line.Trim().Split(new[] { ' ' }, 2);
            bool open = true;
            try
            {
                dispatcher.Invoke(() => open = Execute(words[0], words.Length > 1 ? words[1] : string.Empty));
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
            }
            Settle();
            return open;
        }

        // Waits until nothing is queued or running on the UI thread, no timer is pending and no
        // background callback (a web request's, say) waits for a thread.
        public void Settle()
        {
            var quiet = Stopwatch.StartNew();
            var all = Stopwatch.StartNew();
            while (all.Elapsed < TimeSpan.FromSeconds(40) && quiet.ElapsedMilliseconds < 200)
            {
                Thread.Sleep(20);
                if (!dispatcher.IsIdle || ThreadPool.PendingWorkItemCount > 0)
                {
                    quiet.Restart();
                }
            }
        }

        bool Execute(string command, string rest)
        {
            var pair = rest.Split(new[] { ' ' }, 2);
            var text = pair.Length > 1 ? pair[1] : string.Empty;
            switch (command)
            {
                case "show":
                    Show();
                    break;
                case "tap":
                    Tap(rest);
                    break;
                case "type":
                    var box = Find<Control>(pair[0]);
                    if (box is PasswordBox)
                    {
                        ((PasswordBox)box).Password = text;
                    }
                    else
                    {
                        ((TextBox)box).Text = text;
                    }
                    break;
                case "check":
                    var toggle = Find<ToggleButton>(rest);
                    if (toggle is RadioButton)
                    {
                        ((RadioButton)toggle).Check();
                    }
                    else
                    {
                        toggle.IsChecked = toggle.IsChecked != true;
                    }
                    break;
                case "pick":
                    var picker = Find<ListPicker>(pair[0]);
                    picker.SelectedItem = picker.Items.OfType<ContentControl>().First(i => Equals(i.Content, text));
                    break;
                case "pivot":
                    var pivot = Visible(Page).OfType<Pivot>().First(p => p.Items.OfType<PivotItem>().Any(i => Equals(i.Header, rest)));
                    pivot.SelectedItem = pivot.Items.OfType<PivotItem>().First(i => Equals(i.Header, rest));
                    break;
                case "back":
                    if (!frame.BackKey())
                    {
                        output.WriteLine("app closed");
                        return false;
                    }
                    break;
                case "quit":
                    return false;
                case "":
                    break;
                default:
                    output.WriteLine("unknown command: " + command);
                    break;
            }
            return true;
        }

        T Find<T>(string name) where T : FrameworkElement
        {
            var found = Visible(Page).OfType<T>().FirstOrDefault(e => e.Name == name);
            if (found == null)
            {
                throw new InvalidOperationException("no " + typeof(T).Name + " " + name + " on this page");
            }
            return found;
        }

        /// <summary>
        /// An element counts as shown unless it or an ancestor is Collapsed. Opacity, clipping and
        /// scroll position are not considered, so an item a phone user would first have to scroll
        /// to can be tapped or typed into here.
        /// </summary>
        static IEnumerable<FrameworkElement> Visible(FrameworkElement e)
        {
            if (e.Visibility == Visibility.Collapsed)
            {
                return Enumerable.Empty<FrameworkElement>();
            }
            return new[] { e }.Concat(Shown(e).SelectMany(Visible));
        }

        // A pivot shows only its selected item; a context menu is not shown until it is opened.
        static IEnumerable<FrameworkElement> Shown(FrameworkElement e)
        {
            var pivot = e as Pivot;
            return pivot != null ? new[] { pivot.SelectedItem }.OfType<FrameworkElement>() : e.LogicalChildren.Where(c => !(c is ContextMenu));
        }

        class Tappable
        {
            public string Text;
            public string Name;
            public bool Enabled;
            public Action Click;
        }

        IEnumerable<Tappable> Tappables()
        {
            foreach (var e in Visible(Page))
            {
                if (e is ButtonBase)
                {
                    yield return new Tappable { Text = Text(e), Name = e.Name, Enabled = ((ButtonBase)e).IsEnabled, Click = ((ButtonBase)e).OnClick };
                }
                var menu = ContextMenuService.GetContextMenu(e);
                foreach (var item in menu != null ? menu.Items.OfType<MenuItem>() : Enumerable.Empty<MenuItem>())
                {
                    yield return new Tappable { Text = Text(item), Name = item.Name, Enabled = item.IsEnabled, Click = item.OnClick };
                }
                var label = e as LinkLabel;
                foreach (var link in label != null ? label.Links : Enumerable.Empty<string>())
                {
                    yield return new Tappable { Text = link, Enabled = label.IsEnabled, Click = () => label.OnLinkClick(link) };
                }
            }
            foreach (var item in AppBar(b => b.Buttons).Concat(AppBar(b => b.MenuItems)))
            {
                yield return new Tappable { Text = item.Text, Enabled = item.IsEnabled, Click = item.OnClick };
            }
        }

        IEnumerable<ApplicationBarMenuItem> AppBar(Func<ApplicationBar, System.Collections.IList> items)
        {
            return Page.ApplicationBar == null ? Enumerable.Empty<ApplicationBarMenuItem>() : items(Page.ApplicationBar).Cast<ApplicationBarMenuItem>();
        }

        void Tap(string rest)
        {
            var m = Regex.Match(rest, @"^(.*?)(?:\s+(\d+))?$");
            var target = m.Groups[1].Value;
            int n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
            var found = Tappables().Where(t => t.Text == target || t.Name == target).Skip(n - 1).FirstOrDefault();
            if (found == null)
            {
                output.WriteLine("nothing to tap: " + rest);
            }
            else if (!found.Enabled)
            {
                output.WriteLine("disabled: " + rest);
            }
            else
            {
                // The handler runs directly, with no touch input. No pressed state, focus change
                // or manipulation events happen, as they would for a finger on the phone.
                found.Click();
            }
        }

        static string Text(FrameworkElement e)
        {
            switch (e)
            {
                case TextBlock t: return t.Text;
                case TextBox t: return t.Text;
                case PasswordBox p: return new string('*', (p.Password ?? string.Empty).Length);
                case LinkLabel l: return l.Text;
                case WebBrowser b: return Convert.ToString(b.Source);
                case Pivot p: return Convert.ToString(p.Title);
                case PivotItem i: return Convert.ToString(i.Header);
                case MenuItem i: return Convert.ToString(i.Header);
                case ListPicker p: return Convert.ToString(((ContentControl)p.SelectedItem).Content);
                case ContentControl c: return c.Content is TextBlock ? ((TextBlock)c.Content).Text : c.Content as string;
                default: return null;
            }
        }

        void Show()
        {
            output.WriteLine("page " + frame.CurrentSource.OriginalString);
            Print(Page, "  ", null);
            if (Page.ApplicationBar != null)
            {
                foreach (var bar in new[] { "app bar: " + string.Join(" | ", AppBar(b => b.Buttons).Select(Describe)), "app menu: " + string.Join(" | ", AppBar(b => b.MenuItems).Select(Describe)) })
                {
                    if (!bar.EndsWith(": "))
                    {
                        output.WriteLine("  " + bar);
                    }
                }
            }
        }

        static string Describe(ApplicationBarMenuItem item)
        {
            return item.Text + (item.IsEnabled ? string.Empty : " (disabled)");
        }

        // One line an element that has a name, a text or is a control; list items numbered.
        void Print(FrameworkElement e, string indent, string number)
        {
            if (e.Visibility == Visibility.Collapsed)
            {
                return;
            }
            var text = Text(e);
            if (!(e.Parent is ButtonBase) && !(e is PhoneApplicationPage) && (number != null || text != null || e.Name != null || e is Control))
            {
                var line = indent + number + e.GetType().Name + (e.Name != null ? " " + e.Name : string.Empty) + (text != null ? ": " + text.Replace("\n", "\\n") : string.Empty);
                var toggle = e as ToggleButton;
                if (toggle != null && toggle.IsChecked == true)
                {
                    line += " [checked]";
                }
                if (e is Control && !((Control)e).IsEnabled)
                {
                    line += " (disabled)";
                }
                var pivot = e as Pivot;
                if (pivot != null)
                {
                    line += " | " + string.Join(" ", pivot.Items.OfType<PivotItem>().Select(i => i == pivot.SelectedItem ? "[" + i.Header + "]" : i.Header));
                }
                output.WriteLine(line);
                var menu = ContextMenuService.GetContextMenu(e);
                if (menu != null)
                {
                    output.WriteLine(indent + "  menu: " + string.Join(", ", menu.Items.OfType<MenuItem>().Select(i => i.Header)));
                }
                indent += "  ";
            }
            var items = e as ItemsControl;
            int n = 0;
            foreach (var child in Shown(e).ToArray())
            {
                Print(child, indent, items != null && items.ItemsSource != null ? ++n + ". " : null);
            }
        }

        void Launched(object task)
        {
            output.WriteLine("task: " + task.GetType().Name + string.Concat(task.GetType().GetProperties()
                .Select(p => " " + p.Name + "=" + Convert.ToString(p.GetValue(task)).Replace("\r", string.Empty).Replace("\n", "\\n"))));
        }

        void Logged(AnalyticsEvent e)
        {
            output.WriteLine("analytics: " + e.Category + " " + e.Name);
        }
    }
}
