/*
 * Hosts the per-comment vote and reply buttons. Each click handler reads the CommentEntryViewModel
 * from the clicked element's DataContext and forwards the action to it. The ViewModel dependency
 * property also pushes its value into a CommentControlsViewModel when that is the control's
 * DataContext. That wrapper holds the comment view model and raises change notifications for it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WPReddit
{
    public class CommentControlsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private ViewModels.CommentEntryViewModel vm;
        private System.ComponentModel.PropertyChangedEventHandler propertyChanged;

        public CommentControlsViewModel ()
        {
        }
		
		public ViewModels.CommentEntryViewModel VM
        {
            get
            {
                return vm;
            }
            set
            {
                // This is a reference comparison, so assigning the same instance again raises no
                // PropertyChanged.
                if (vm != value) {
                    vm = value;
                    OnPropertyChanged ("VM");
                }
            }
        }
		
		private void OnPropertyChanged(string name)
        {
            if (propertyChanged != null) {
                propertyChanged(this,new System.ComponentModel.PropertyChangedEventArgs (name));
            }
        }

        /// <summary>
        /// Handlers are kept in the private delegate field, which OnPropertyChanged invokes; the
        /// field stays null while nobody is subscribed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add { this.propertyChanged += value; }
            remove { this.propertyChanged -= value; }
        }
    }

    public partial class CommentControls : UserControl
    {
        public CommentControls()
        {
            InitializeComponent();
        }
		
		public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register ("ViewModel",typeof(ViewModels.CommentEntryViewModel),typeof(CommentControls), null);
		
        public ViewModels.CommentEntryViewModel ViewModel {
            get {
                return (ViewModels.CommentEntryViewModel)GetValue (ViewModelProperty);
            }
            set {
                this.SetValue (ViewModelProperty, value);
                // Only this setter forwards the value. The wrapper is updated only when
                // DataContext is a CommentControlsViewModel; otherwise the value just stays in the
                // dependency property.
                CommentControlsViewModel vm = this.DataContext as CommentControlsViewModel;
                if (vm != null) {
                    vm.VM = value;
                }
            }
        }
		
		private ViewModels.CommentEntryViewModel GetVm (object sender)
		{
			// The sender's own DataContext is used, so each button acts on the comment it is bound
			// to. A sender that is not a FrameworkElement, or a different DataContext, yields
			// null, and the handlers then do nothing.
			FrameworkElement fe = sender as FrameworkElement;
			if (fe != null) {
				return fe.DataContext as ViewModels.CommentEntryViewModel;
			}
			
			return null;
		}
		
        private void UpVoteComment (object sender, RoutedEventArgs e)
		{
			var vm = GetVm (sender);
			if (vm != null) {
				vm.VoteComment (true);
			}
		}
		
        private void DownVoteComment (object sender, RoutedEventArgs e)
		{
			var vm = GetVm (sender);
			if (vm != null) {
				vm.VoteComment (false);
			}
        }
		
        private void SubmitReply (object sender, RoutedEventArgs e)
        {
			var vm = GetVm (sender);
			if (vm != null) {
				// RemoveAction is passed through as it is and is null if it was never assigned.
				vm.PostReply (RemoveAction);
			}
        }
		
		public Action RemoveAction { get; set; }
		
    }
}
