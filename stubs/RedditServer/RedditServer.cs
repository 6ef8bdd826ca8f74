// Stand-in for reddit.com and instapaper.com: HTTP on the loopback address that REDDIT_SERVER names,
// with its state in memory, seeded from seed.json (users, subreddits, stories, comment trees,
// Instapaper accounts). Every answer is computed from that state; each request and change is logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RedditServer
{
    public class Thing
    {
        public string Id;
        public string Subreddit;
        public string Author;
        public string Title;
        public string Url;
        public string SelfText;
        public string Body;
        public int Ups;
        public int Downs;
        public double Hours;
        public List<Thing> Comments = new List<Thing>();
        [JsonIgnore] public string Kind;
        [JsonIgnore] public long Created;
        [JsonIgnore] public Thing Story;

        public string Name
        {
            get { return Kind + "_" + Id; }
        }

        public int Score
        {
            get { return Ups - Downs; }
        }
    }

    public class User
    {
        public string Password;
        public List<string> Subscriptions = new List<string>();
    }

    public class Seed
    {
        public Dictionary<string, User> Users;
        public Dictionary<string, string> Instapaper;
        public List<Thing> Stories;
    }

    public class Server
    {
        const int PageSize = 25;
        const int MaxDepth = 5;
        readonly HttpListener listener = new HttpListener();
        readonly TextWriter log;
        readonly Seed seed;
        readonly Dictionary<string, Thing> things = new Dictionary<string, Thing>();
        readonly Dictionary<string, string[]> sessions = new Dictionary<string, string[]>();
        readonly Dictionary<string, int> likes = new Dictionary<string, int>();
        readonly long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int nextId;

        public Server(string prefix, string seedPath, TextWriter log)
        {
            this.log = TextWriter.Synchronized(log);
            listener.Prefixes.Add(prefix);
            seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedPath));
            foreach (var story in seed.Stories)
            {
                Add(story, "t3", story);
            }
        }

        public static void Main()
        {
            var prefix = Environment.GetEnvironmentVariable("REDDIT_SERVER") ?? "http://127.0.0.1:8765/";
            new Server(prefix, Path.Combine(AppContext.BaseDirectory, "seed.json"), Console.Out).Start();
            Console.WriteLine("listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Add(Thing thing, string kind, Thing story)
        {
            thing.Kind = kind;
            thing.Story = story;
            thing.Id = thing.Id ?? (kind == "t3" ? "s" : "c") + ++nextId;
            thing.Created = now - (long)(thing.Hours * 3600);
            things[thing.Name] = thing;
            foreach (var c in thing.Comments)
            {
                Add(c, "t1", story);
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            string body;
            lock (things)
            {
                var form = request.HttpMethod == "POST" ? Form(new StreamReader(request.InputStream).ReadToEnd()) : new Dictionary<string, string>();
                var cookie = request.Cookies["reddit_session"];
                string[] session;
                sessions.TryGetValue(cookie != null ? cookie.Value : string.Empty, out session);
                var user = session != null ? session[0] : null;
                var path = request.Url.AbsolutePath;
                var query = request.QueryString;
                Match m;
                if ((m = Regex.Match(path, @"^(?:/r/([^/]+))?/(hot|new|controversial|top)/\.json$")).Success)
                {
                    body = Page(Sorted(Stories(m.Groups[1].Value), m.Groups[2].Value), query["after"], user);
                }
                else if ((m = Regex.Match(path, @"^(?:/r/([^/]+))?/search\.json$")).Success)
                {
                    body = Page(Search(query["q"] ?? string.Empty, query["restrict_sr"] == "on" ? m.Groups[1].Value : string.Empty, query["sort"]), query["after"], user);
                }
                else if ((m = Regex.Match(path, @"^/r/[^/]+/comments/([^/]+)/.*\.json$")).Success && things.ContainsKey("t3_" + m.Groups[1].Value))
                {
                    var story = things["t3_" + m.Groups[1].Value];
                    body = new JArray(Listing(new[] { story }, user, session != null ? session[1] : string.Empty, null),
                        Listing(Sorted(story.Comments, query["sort"]), user, null, null, 0)).ToString();
                }
                else if (path == "/api/login")
                {
                    body = Login(form, context.Response);
                }
                else if (path == "/reddits/mine.json")
                {
                    var mine = user != null ? seed.Users[user].Subscriptions : new List<string>();
                    body = Wrap(new JObject { ["modhash"] = session != null ? session[1] : string.Empty, ["children"] = new JArray(mine.Select(s =>
                        new JObject { ["kind"] = "t5", ["data"] = new JObject { ["display_name"] = s, ["name"] = "t5_" + s, ["url"] = "/r/" + s + "/" } })) }).ToString();
                }
                else if ((path == "/api/vote" || path == "/api/comment") && (session == null || Value(form, "uh") != session[1]))
                {
                    log.WriteLine("refused " + path + ": no session or wrong modhash");
                    status = path == "/api/vote" ? 403 : 200;
                    body = "{\"json\":{\"errors\":[[\"USER_REQUIRED\",\"please login to do that\",null]]}}";
                }
                else if (path == "/api/vote" && things.ContainsKey(Value(form, "id")))
                {
                    Vote(user, things[form["id"]], int.Parse(Value(form, "dir")));
                    body = "{}";
                }
                else if (path == "/api/comment" && things.ContainsKey(Value(form, "thing_id")))
                {
                    body = Comment(user, things[form["thing_id"]], Value(form, "text"));
                }
                else if (path == "/api/authenticate" || path == "/api/add")
                {
                    string password;
                    var ok = seed.Instapaper.TryGetValue(Value(form, "username"), out password) && password == Value(form, "password");
                    status = !ok ? 403 : path == "/api/add" ? 201 : 200;
                    if (ok && path == "/api/add")
                    {
                        log.WriteLine("instapaper add " + form["username"] + " " + Value(form, "url"));
                    }
                    body = status.ToString();
                }
                else
                {
                    status = 404;
                    body = "{\"error\": 404}";
                }
            }
            log.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static Dictionary<string, string> Form(string body)
        {
            return body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => WebUtility.UrlDecode(g.First()[1]));
        }

        static string Value(Dictionary<string, string> form, string key)
        {
            string value;
            return form.TryGetValue(key, out value) ? value : string.Empty;
        }

        static string Random()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        }

        string Login(Dictionary<string, string> form, HttpListenerResponse response)
        {
            User user;
            var name = Value(form, "user");
            if (!seed.Users.TryGetValue(name, out user) || user.Password != Value(form, "passwd"))
            {
                log.WriteLine("login " + name + ": wrong password");
                return "{\"json\":{\"errors\":[[\"WRONG_PASSWORD\",\"invalid password\",\"passwd\"]]}}";
            }
            var cookie = Random();
            var modhash = Random();
            sessions[cookie] = new[] { name, modhash };
            response.AddHeader("Set-Cookie", "reddit_session=" + cookie + "; Path=/");
            log.WriteLine("login " + name + ": session started");
            return new JObject { ["json"] = new JObject { ["errors"] = new JArray(), ["data"] = new JObject { ["modhash"] = modhash, ["cookie"] = cookie } } }.ToString();
        }

        void Vote(string user, Thing thing, int dir)
        {
            int previous;
            likes.TryGetValue(user + " " + thing.Name, out previous);
            thing.Ups += (dir == 1 ? 1 : 0) - (previous == 1 ? 1 : 0);
            thing.Downs += (dir == -1 ? 1 : 0) - (previous == -1 ? 1 : 0);
            likes[user + " " + thing.Name] = dir;
            log.WriteLine("vote " + user + " " + thing.Name + " " + dir + ": " + thing.Ups + " up, " + thing.Downs + " down");
        }

        string Comment(string user, Thing parent, string text)
        {
            var comment = new Thing { Author = user, Body = text, Ups = 1 };
            Add(comment, "t1", parent.Story ?? parent);
            parent.Comments.Insert(0, comment);
            likes[user + " " + comment.Name] = 1;
            log.WriteLine("comment " + user + " " + comment.Name + " on " + parent.Name + ": " + text);
            var things = new JArray(new JObject { ["kind"] = "t1", ["data"] = Data(comment, user, 0) });
            return new JObject { ["json"] = new JObject { ["errors"] = new JArray(), ["data"] = new JObject { ["things"] = things } } }.ToString();
        }

        IEnumerable<Thing> Stories(string subreddit)
        {
            return seed.Stories.Where(s => subreddit.Length == 0 || string.Equals(s.Subreddit, subreddit, StringComparison.OrdinalIgnoreCase));
        }

        List<Thing> Search(string q, string subreddit, string sort)
        {
            var found = Stories(subreddit).Where(s => s.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            return sort == "relevance" || sort == null
                ? found.OrderBy(s => s.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase)).ThenByDescending(s => s.Score).ToList()
                : Sorted(found, sort);
        }

        // hot: score decayed by age; new: newest first; top: score; controversial: many votes, evenly split.
        static List<Thing> Sorted(IEnumerable<Thing> items, string sort)
        {
            switch (sort)
            {
                case "hot":
                    return items.OrderByDescending(s => s.Score / Math.Pow(s.Hours + 2, 1.5)).ToList();
                case "new":
                    return items.OrderByDescending(s => s.Created).ToList();
                case "controversial":
                    return items.OrderByDescending(s => Math.Pow(s.Ups + s.Downs, Math.Min(s.Ups, s.Downs) / (double)Math.Max(1, Math.Max(s.Ups, s.Downs)))).ToList();
                default:
                    return items.OrderByDescending(s => s.Score).ToList();
            }
        }

        string Page(List<Thing> stories, string after, string user)
        {
            int start = after != null ? stories.FindIndex(s => s.Name == after) + 1 : 0;
            var page = stories.Skip(start).Take(PageSize).ToList();
            return Listing(page, user, null, start + PageSize < stories.Count ? page.Last().Name : null).ToString();
        }

        JObject Listing(IEnumerable<Thing> children, string user, string modhash, string after, int depth = 0)
        {
            var items = children.Select(c => depth >= MaxDepth
                ? new JObject { ["kind"] = "more", ["data"] = new JObject { ["name"] = c.Name, ["id"] = c.Id, ["count"] = 1, ["children"] = new JArray(c.Id) } }
                : new JObject { ["kind"] = c.Kind, ["data"] = Data(c, user, depth) });
            return Wrap(new JObject { ["modhash"] = modhash ?? string.Empty, ["children"] = new JArray(items), ["after"] = after, ["before"] = null });
        }

        static JObject Wrap(JObject data)
        {
            return new JObject { ["kind"] = "Listing", ["data"] = data };
        }

        JObject Data(Thing t, string user, int depth)
        {
            int like;
            var data = new JObject
            {
                ["id"] = t.Id, ["name"] = t.Name, ["author"] = t.Author, ["ups"] = t.Ups, ["downs"] = t.Downs, ["score"] = t.Score,
                ["created_utc"] = t.Created, ["subreddit"] = t.Story.Subreddit,
                ["likes"] = user != null && likes.TryGetValue(user + " " + t.Name, out like) && like != 0 ? like == 1 : (bool?)null,
            };
            if (t.Kind == "t1")
            {
                data["body"] = WebUtility.HtmlEncode(t.Body);
                data["replies"] = t.Comments.Count == 0 ? (JToken)string.Empty : Listing(Sorted(t.Comments, "top"), user, null, null, depth + 1);
                return data;
            }
            var permalink = "/r/" + t.Subreddit + "/comments/" + t.Id + "/" + Regex.Replace(t.Title.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_') + "/";
            data["title"] = WebUtility.HtmlEncode(t.Title);
            data["permalink"] = permalink;
            data["is_self"] = t.Url == null;
            data["url"] = t.Url ?? "http://www.reddit.com" + permalink;
            data["domain"] = t.Url == null ? "self." + t.Subreddit : new Uri(t.Url).Host;
            data["selftext"] = WebUtility.HtmlEncode(t.SelfText ?? string.Empty);
            data["num_comments"] = things.Values.Count(c => c.Kind == "t1" && c.Story == t);
            return data;
        }
    }
}
