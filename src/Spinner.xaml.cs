/*
 * Code-behind for a user control; its constructor only loads the control's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WPReddit
{
	public partial class Spinner : UserControl
	{
		public Spinner()
		{
			InitializeComponent();
		}
	}
}
