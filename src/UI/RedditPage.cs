/*
 * Phone page base class whose back-key override passes the event unchanged to the default
 * PhoneApplicationPage handling.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;




namespace WPReddit.UI
{
	public class RedditPage : PhoneApplicationPage
	{
		protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
		{
			base.OnBackKeyPress(e);
		}
	}
}
