// Stand-in for the Microsoft Silverlight Analytics Framework's event type (Microsoft.WebAnalytics):
// only the members that WPReddit uses.
namespace Microsoft.WebAnalytics
{
    public class AnalyticsEvent
    {
        public string Category { get; set; }

        public string Name { get; set; }
    }
}
