/*
 * A Grid subclass that adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace WPReddit.UI.Panels
{
    public class RedditGrid : Grid
    {
        public RedditGrid()
        {
        }
    }
}
