using System.Collections.Generic;
using Newtonsoft.Json;

namespace WPReddit.Models.Data
{
    /// <summary>
    /// A reddit listing: {"kind": "Listing", "data": {...}}.
    /// </summary>
    public class Listing
    {
        [JsonProperty("data")]
        public ListingData ListingData { get; set; }
    }

    public class ListingData
    {
        [JsonProperty("children")]
        public List<Child> Children { get; set; }

        /// <summary>
        /// The name of the last child while more pages remain, else null.
        /// </summary>
        [JsonProperty("after")]
        public string After { get; set; }

        [JsonProperty("modhash")]
        public string ModHash { get; set; }
    }
}
