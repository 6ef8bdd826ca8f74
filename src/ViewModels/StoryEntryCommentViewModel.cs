/*
 * Replies to the story itself rather than to a comment. GetThingId returns the story's name, or an
 * empty string before a story is loaded. New replies go to index 0 (-1 + 1) at top-level
 * indentation.
 */
using WPReddit.Models.Data;

namespace WPReddit.ViewModels
{
    public class StoryEntryCommentViewModel : CommentEntryViewModel
    {
        public StoryEntryCommentViewModel(CommentViewModel cvm) : base(cvm)
        {
        }

        public override string GetThingId()
        {
            return CommentViewModel != null && CommentViewModel.StoryListing != null && CommentViewModel.StoryListing.Data != null ?
           CommentViewModel.StoryListing.Data.Name : string.Empty;
        }

        public override int GetInsertIndex()
        {
            return -1;
        }

        public override int GetInsertOffset()
        {
            return 0;
        }
    }
}
