/*
 * Represents a subreddit entry, holding only the name shown and stored in lists.
 */
namespace WPReddit.ViewModels
{
    public class Reddit
    {
        public string Name { get; set; }
    }
}
