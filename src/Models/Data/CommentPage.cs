using System.Collections.Generic;

namespace WPReddit.Models.Data
{
    /// <summary>
    /// What a comments URL returns: [0] the story's listing, [1] the comment tree's.
    /// </summary>
    public class CommentPage : List<Listing>
    {
    }
}
