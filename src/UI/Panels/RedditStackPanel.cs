/*
 * A StackPanel subclass that adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace WPReddit.UI.Panels
{
    public class RedditStackPanel : StackPanel
    {
        public RedditStackPanel()
        {
        }
    }
}
