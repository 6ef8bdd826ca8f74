// Stand-ins for the phone's isolated storage settings, Silverlight's designer flag, Silverlight's MEF
// host (CompositionHost, CompositionInitializer, over the real System.ComponentModel.Composition) and
// Silverlight's System.Net.HttpUtility (handing on to System.Net.WebUtility).
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using Newtonsoft.Json;

namespace System.IO.IsolatedStorage
{
    // A dictionary kept as JSON with type names, in the folder that WPREDDIT_STORE names (default
    // ./IsolatedStore); read on first use, written by Save() and by the host when the app closes.
    public sealed class IsolatedStorageSettings
    {
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
        static IsolatedStorageSettings applicationSettings;
        readonly Dictionary<string, object> values;

        IsolatedStorageSettings()
        {
            values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath), Json)
                : new Dictionary<string, object>();
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ?? (applicationSettings = new IsolatedStorageSettings()); }
        }

        static string FilePath
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("WPREDDIT_STORE") ?? "IsolatedStore", "ApplicationSettings.json"); }
        }

        public object this[string key]
        {
            // A missing key gives null here; the phone's settings throw KeyNotFoundException
            // instead.
            get
            {
                object value;
                values.TryGetValue(key, out value);
                return value;
            }
            set { values[key] = value; }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented, Json));
        }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool IsInDesignTool
        {
            // Always false here; in Silverlight it is true while the code runs inside a design
            // tool.
            get { return false; }
        }
    }
}

namespace System.ComponentModel.Composition.Hosting
{
    public static class CompositionHost
    {
        internal static CompositionContainer Container;

        public static void Initialize(params ComposablePartCatalog[] catalogs)
        {
            Container = new CompositionContainer(new AggregateCatalog(catalogs));
        }
    }
}

namespace System.ComponentModel.Composition
{
    public static class CompositionInitializer
    {
        public static void SatisfyImports(object attributedPart)
        {
            // Without an earlier Initialize, Container is null and this throws; Silverlight's
            // CompositionInitializer builds a default container from the application package
            // instead.
            CompositionHost.Container.SatisfyImportsOnce(attributedPart);
        }
    }
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }

        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}
