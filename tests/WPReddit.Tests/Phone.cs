/*
 * Sets up what every UI test shares: one in-process server on a loopback port that logs each
 * request to a StringWriter, and a temporary settings folder named through an environment
 * variable, both created once for the phone collection. PhoneTest then starts a fresh Host for
 * each test, mapping it to that server first. It hands out only the new part of the host's output
 * and of the server log, through offsets that it keeps. Parallel runs are switched off because the
 * host mapping, the environment variable and the settings are process-wide.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using PhoneHost;
using RedditServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WPReddit.Tests
{
    // The stand-in server, in-process on a free loopback port, and a fresh settings folder.
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Every request the server handles is written here; tests read slices of it through
        /// PhoneTest.ServerLog.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();
        public readonly Uri Address = FreeAddress();
        readonly Server server;

        public ServerFixture()
        {
            // The store variable is set before any host starts, so every host in this process uses
            // the same fresh folder.
            Environment.SetEnvironmentVariable("WPREDDIT_STORE", Directory.CreateTempSubdirectory("wpreddit").FullName);
            server = Start(Address, Log);
        }

        public static Uri FreeAddress()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once, so the
            // address can be given to the server, or used as one that nothing answers on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri("http://127.0.0.1:" + port + "/");
        }

        public static Server Start(Uri address, TextWriter log)
        {
            // The server's content comes from seed.json beside the test assemblies.
            var server = new Server(address.ToString(), Path.Combine(AppContext.BaseDirectory, "seed.json"), log);
            server.Start();
            return server;
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Every class in the "phone" collection shares one ServerFixture, created before the first
    /// such test and disposed after the last.
    /// </summary>
    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<ServerFixture>
    {
    }

    // One started app a test, driven through the start's own commands.
    [Collection("phone")]
    public abstract class PhoneTest : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly ServerFixture server;
        int printed;
        int logged;

        protected PhoneTest(ServerFixture server)
        {
            this.server = server;
            // The mapping is set before the host is built so that its first page loads from the
            // fixture's server.
            Host.MapServer(server.Address);
            Phone = new Host(output);
            Phone.Start();
            // Taken after Start, this offset hides requests from earlier tests and from this
            // host's startup.
            logged = server.Log.ToString().Length;
        }

        protected Host Phone { get; private set; }

        protected Uri ServerAddress
        {
            get { return server.Address; }
        }

        // Runs the commands; returns what the start printed meanwhile.
        protected string Run(params string[] commands)
        {
            foreach (var command in commands)
            {
                Phone.Run(command);
            }
            var all = output.ToString();
            // printed marks how far earlier calls have read; only the text after it is returned,
            // then the mark moves to the end.
            var text = all.Substring(printed);
            printed = all.Length;
            return text;
        }

        // What the server logged since the last call.
        protected string ServerLog()
        {
            var all = server.Log.ToString();
            var text = all.Substring(logged);
            logged = all.Length;
            return text;
        }

        protected T Named<T>(string name)
        {
            // Names are looked up on the page currently shown, so the result changes after
            // navigation.
            return (T)Phone.Page.FindName(name);
        }

        protected T ViewModel<T>(string root = "LayoutRoot")
        {
            return (T)Named<FrameworkElement>(root).DataContext;
        }

        // From the main page, through its settings.
        protected void LogIn(string user, string password)
        {
            // Ends back on the reddits pivot so that a test can go on from the main list.
            Run("pivot settings", "pick AccountPicker reddit", "type UserNameText " + user, "type PasswordText " + password, "tap save", "pivot reddits");
        }

        public void Dispose()
        {
            Phone.Close();
            // Puts the mapping back in case the test pointed the host at another address.
            Host.MapServer(server.Address);
        }
    }
}
