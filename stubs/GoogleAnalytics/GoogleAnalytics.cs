// Stand-in for the analytics framework's Google Analytics provider (Google.WebAnalytics): it exports
// "Log" to MEF, keeps each event it is given and tells the host of it instead of sending it anywhere.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.WebAnalytics;

namespace Google.WebAnalytics
{
    public class GoogleAnalytics
    {
        public static readonly List<AnalyticsEvent> Events = new List<AnalyticsEvent>();

        public static event Action<AnalyticsEvent> Logged;

        [Export("Log")]
        public void Log(AnalyticsEvent e)
        {
            lock (Events)
            {
                Events.Add(e);
            }
            if (Logged != null)
            {
                Logged(e);
            }
        }
    }
}
