using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WPReddit.Models.Data
{
    /// <summary>
    /// One thing in a listing: a story (t3), comment (t1), subreddit (t5) or "more" placeholder.
    /// </summary>
    public class Child
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("data")]
        public ChildData Data { get; set; }
    }

    public class ChildData
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("permalink")]
        public string Permalink { get; set; }

        [JsonProperty("is_self")]
        public bool IsSelf { get; set; }

        [JsonProperty("selftext")]
        public string SelfText { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("subreddit")]
        public string Subreddit { get; set; }

        [JsonProperty("author")]
        public string Author { get; set; }

        [JsonProperty("score")]
        public int Score { get; set; }

        [JsonProperty("ups")]
        public int Ups { get; set; }

        [JsonProperty("downs")]
        public int Downs { get; set; }

        /// <summary>
        /// The user's vote: true up, false down, null none.
        /// </summary>
        [JsonProperty("likes")]
        public bool? Likes { get; set; }

        /// <summary>
        /// Unix seconds, as CommentViewModel.TimeAgo parses them.
        /// </summary>
        [JsonProperty("created_utc")]
        public string CreatedUtc { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// reddit sends "" instead of a listing when a comment has no replies.
        /// </summary>
        [JsonProperty("replies")]
        private JToken RepliesToken
        {
            set { Replies = value is JObject ? value.ToObject<Listing>() : null; }
        }

        [JsonIgnore]
        public Listing Replies { get; set; }
    }
}
