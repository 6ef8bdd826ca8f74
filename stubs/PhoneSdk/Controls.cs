// Stand-in for Silverlight for Windows Phone's System.Windows.Controls and System.Windows.Shapes:
// the controls WPReddit's XAML names, with the members its code and bindings use. Rendering and
// layout are the phone's and are left out.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public Control()
        {
            IsEnabled = true;
        }

        /// <summary>
        /// This is a plain flag here. It does not follow a disabled parent, as Silverlight's
        /// IsEnabled does for the controls inside a disabled control.
        /// </summary>
        public bool IsEnabled { get; set; }
    }

    public class ContentControl : Control
    {
        object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                var fe = value as FrameworkElement;
                if (fe != null)
                {
                    fe.SetParent(this);
                }
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(new[] { content }.OfType<FrameworkElement>()); }
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal virtual void OnClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class Button : ButtonBase
    {
    }

    /// <summary>
    /// Silverlight's ToggleButton flips IsChecked on a click before raising Click. This one only
    /// raises Click when tapped, so just the host's check command changes IsChecked.
    /// </summary>
    public class ToggleButton : ButtonBase
    {
        bool? isChecked = false;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                WriteBack("IsChecked", value);
            }
        }
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        // Checking one option unchecks the others of its group on the page.
        internal void Check()
        {
            FrameworkElement root = this;
            while (root.Parent != null)
            {
                root = (FrameworkElement)root.Parent;
            }
            // A radio button without a GroupName is grouped here with every other ungrouped one in
            // the tree. Silverlight groups such buttons by their parent panel instead.
            foreach (var other in root.Descendants().OfType<RadioButton>().Where(r => r.GroupName == GroupName))
            {
                other.IsChecked = other == this;
            }
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class TextBox : Control
    {
        string text;

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                WriteBack("Text", value);
            }
        }
    }

    public class PasswordBox : Control
    {
        string password;

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                WriteBack("Password", value);
            }
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new ElementCollection<UIElement>(this);
        }

        public ElementCollection<UIElement> Children { get; private set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(Children.OfType<FrameworkElement>()); }
        }
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
        public static void SetRow(FrameworkElement element, int value)
        {
            element.Values["Grid.Row"] = value;
        }

        public static int GetRow(FrameworkElement element)
        {
            object row;
            return element.Values.TryGetValue("Grid.Row", out row) ? (int)row : 0;
        }
    }

    // Items come from Items, or one element a data item from ItemsSource through ItemTemplate,
    // following the collection's changes.
    public class ItemsControl : Control
    {
        IEnumerable itemsSource;
        DataTemplate itemTemplate;
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            Items = new ElementCollection<object>(this);
        }

        public ElementCollection<object> Items { get; private set; }

        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set
            {
                itemTemplate = value;
                Generate();
            }
        }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource == value)
                {
                    return;
                }
                var old = itemsSource as INotifyCollectionChanged;
                if (old != null)
                {
                    old.CollectionChanged -= ItemsChanged;
                }
                itemsSource = value;
                var changing = value as INotifyCollectionChanged;
                if (changing != null)
                {
                    changing.CollectionChanged += ItemsChanged;
                }
                Generate();
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(itemsSource != null ? Containers : Items.OfType<FrameworkElement>()); }
        }

        void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    Containers.Insert(e.NewStartingIndex + i, Container(e.NewItems[i]));
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                Containers.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
            }
            else
            {
                Generate();
            }
        }

        void Generate()
        {
            Containers.Clear();
            if (itemsSource != null)
            {
                foreach (var item in itemsSource)
                {
                    Containers.Add(Container(item));
                }
            }
        }

        FrameworkElement Container(object item)
        {
            var element = itemTemplate != null ? (FrameworkElement)itemTemplate.LoadContent() : new ContentControl { Content = Convert.ToString(item) };
            element.parent = this;
            element.DataContext = item;
            return element;
        }
    }

    /// <summary>
    /// This is a plain ItemsControl here, with no SelectedItem, no SelectionChanged and no
    /// ListBoxItem containers. Silverlight's ListBox wraps each item in a ListBoxItem and tracks
    /// the selection.
    /// </summary>
    public class ListBox : ItemsControl
    {
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }

        public IList RemovedItems { get; private set; }
    }
}

namespace System.Windows.Shapes
{
    public class Ellipse : FrameworkElement
    {
    }
}
