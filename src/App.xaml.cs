/*
 * Sets up the application shell and the analytics plumbing. App creates the page frame and makes
 * it the root visual. AnalyticsService configures the MEF composition host with the app assembly
 * and the analytics assemblies when the application service starts. AnalyticsHelper then pulls its
 * "Log" action from that host and sends category/name events through it.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Windows;
using Microsoft.WebAnalytics;
using Google.WebAnalytics;
using Microsoft.Phone.Controls;

namespace WPReddit
{
    public partial class App : Application
    {
        /// <summary>
        /// The frame that holds the app's pages.
        /// </summary>
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            InitializeComponent();

            RootFrame = new PhoneApplicationFrame();
            // Assigning RootVisual is what puts the frame on screen; pages are then navigated
            // inside RootFrame.
            RootVisual = RootFrame;
        }
    }

    public class AnalyticsService : IApplicationService
    {
        public void StartService(ApplicationServiceContext context)
        {
            // Three catalogs go in: this app's assembly plus the assemblies that hold
            // AnalyticsEvent and GoogleAnalytics, so imports resolved later can find exports in
            // any of them.
            CompositionHost.Initialize(new ComposablePartCatalog[] {
								new AssemblyCatalog(Application.Current.GetType().Assembly),
								new AssemblyCatalog(typeof(AnalyticsEvent).Assembly),
								new AssemblyCatalog(typeof(GoogleAnalytics).Assembly),
                           });
        }

        public void StopService() { }
    }
	
	public class AnalyticsHelper
	{
		[System.ComponentModel.Composition.Import("Log")]
		public System.Action<AnalyticsEvent> Log { get; set; }
		
		public AnalyticsHelper ()
		{
			// Resolves the "Log" import against the composition host that StartService configured.
			System.ComponentModel.Composition.CompositionInitializer.SatisfyImports (this);
		}
		
		public void Track (string category, string name)
		{
			Log (new AnalyticsEvent {
					Category = category,
					Name = name
				});
		}
	}
	
    public enum Dock {
        Left,
        Top,
        Right,
        Bottom
    }
}
