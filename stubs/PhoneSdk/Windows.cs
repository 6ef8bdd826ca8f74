// Stand-in for Silverlight for Windows Phone's System.Windows: the element tree with its data context,
// names and Loaded event, the application, visual states and storyboards. Only the members that
// WPReddit's code and XAML use, and the few the start program (stubs/PhoneHost) drives.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class PropertyMetadata
    {
    }

    public class DependencyProperty
    {
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            // The name, types and metadata are ignored and each call gives a new object;
            // Silverlight records them and takes the property's default value from the metadata.
            return new DependencyProperty();
        }
    }

    public class DependencyObject
    {
        // Dependency property values, and attached ones under "Owner.Property".
        internal readonly Dictionary<object, object> Values = new Dictionary<object, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            // An unset property reads as null here; Silverlight returns the property's default
            // value.
            return Values.TryGetValue(dp, out value) ? value : null;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            Values[dp] = value;
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class FrameworkElement : UIElement
    {
        object dataContext;
        bool hasDataContext;
        internal FrameworkElement parent;
        // Names of a loaded component or of one generated template item.
        internal Dictionary<string, object> NameScope;
        internal readonly List<BindingExpression> Bindings = new List<BindingExpression>();

        public FrameworkElement()
        {
            Resources = new ResourceDictionary();
        }

        public string Name { get; set; }

        public object Tag { get; set; }

        public ResourceDictionary Resources { get; private set; }

        public DependencyObject Parent
        {
            get { return parent; }
        }

        public object DataContext
        {
            get { return hasDataContext ? dataContext : parent != null ? parent.DataContext : null; }
            set
            {
                if (!hasDataContext || dataContext != value)
                {
                    dataContext = value;
                    hasDataContext = true;
                    Refresh();
                }
            }
        }

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public object FindName(string name)
        {
            for (var e = this; e != null; e = e.parent)
            {
                object found;
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        // The elements below this one; attached ones, such as a context menu, among them.
        internal virtual IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Values.Values.OfType<FrameworkElement>(); }
        }

        internal IEnumerable<FrameworkElement> Descendants()
        {
            return LogicalChildren.SelectMany(c => new[] { c }.Concat(c.Descendants()));
        }

        internal void SetParent(FrameworkElement newParent)
        {
            parent = newParent;
            Refresh();
        }

        // Re-reads the bindings here and below, after the inherited data context may have changed.
        internal void Refresh()
        {
            foreach (var b in Bindings.ToArray())
            {
                b.Update();
            }
            foreach (var c in LogicalChildren.ToArray())
            {
                c.Refresh();
            }
        }

        // A two-way binding on the property writes the user's change back to its source.
        internal void WriteBack(string property, object value)
        {
            foreach (var b in Bindings.Where(b => b.Property.Name == property))
            {
                b.WriteBack(value);
            }
        }

        internal virtual void OnLoaded()
        {
        }

        // Raised only for the page that leaves the frame.
        internal void RaiseUnloaded()
        {
            if (Unloaded != null)
            {
                Unloaded(this, new RoutedEventArgs());
            }
        }

        internal void RaiseLoaded()
        {
            OnLoaded();
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
            foreach (var c in LogicalChildren.ToArray())
            {
                c.RaiseLoaded();
            }
        }
    }

    // A collection of child elements: adding one makes its owner its parent.
    public class ElementCollection<T> : Collection<T>
    {
        readonly FrameworkElement owner;

        internal ElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            var fe = item as FrameworkElement;
            if (fe != null)
            {
                fe.SetParent(owner);
            }
        }

        protected override void RemoveItem(int index)
        {
            var fe = this[index] as FrameworkElement;
            base.RemoveItem(index);
            if (fe != null)
            {
                fe.parent = null;
            }
        }
    }

    public class DataTemplate
    {
        internal Func<FrameworkElement> Factory;

        public DependencyObject LoadContent()
        {
            return Factory();
        }
    }

    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);

        void StopService();
    }

    public class ApplicationServiceContext
    {
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        public IList ApplicationLifetimeObjects { get; private set; }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }
    }

    public class Deployment
    {
        static readonly Deployment current = new Deployment();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class VisualStateGroup : DependencyObject
    {
        public VisualStateGroup()
        {
            States = new List<VisualState>();
        }

        public IList States { get; private set; }
    }

    public class VisualState : DependencyObject
    {
        public string Name { get; set; }

        public Storyboard Storyboard { get; set; }
    }

    public class VisualStateManager
    {
        public static IList GetVisualStateGroups(FrameworkElement obj)
        {
            object groups;
            if (!obj.Values.TryGetValue("VisualStateManager.VisualStateGroups", out groups))
            {
                obj.Values["VisualStateManager.VisualStateGroups"] = groups = new List<VisualStateGroup>();
            }
            return (IList)groups;
        }

        // Looks for the state in the groups on the control's root element and sets its storyboard's
        // key-frame values on their targets.
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            var uc = control as UserControl;
            var root = uc != null ? uc.Content as FrameworkElement : null;
            var state = root == null ? null : GetVisualStateGroups(root).Cast<VisualStateGroup>()
                .SelectMany(g => g.States.Cast<VisualState>()).FirstOrDefault(s => s.Name == stateName);
            if (state == null)
            {
                return false;
            }
            // Only ObjectAnimationUsingKeyFrames children take effect, and each is set at once to
            // its last key frame's value; other animations such as DoubleAnimation and the
            // useTransitions flag are ignored, whereas Silverlight runs the storyboard over time.
            foreach (var animation in state.Storyboard.Children.OfType<ObjectAnimationUsingKeyFrames>())
            {
                var target = root.FindName(Storyboard.GetTargetName(animation));
                var name = Storyboard.GetTargetProperty(animation).Trim('(', ')');
                var property = target.GetType().GetProperty(name.Substring(name.LastIndexOf('.') + 1));
                property.SetValue(target, XamlLoader.ConvertTo(animation.KeyFrames.Cast<ObjectKeyFrame>().Last().Value, property.PropertyType));
            }
            return true;
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
    }

    public class Storyboard : Timeline
    {
        public Storyboard()
        {
            Children = new List<Timeline>();
        }

        public IList Children { get; private set; }

        public static void SetTargetName(Timeline element, string name)
        {
            element.Values["Storyboard.TargetName"] = name;
        }

        public static string GetTargetName(Timeline element)
        {
            return (string)element.Values["Storyboard.TargetName"];
        }

        public static void SetTargetProperty(Timeline element, string path)
        {
            element.Values["Storyboard.TargetProperty"] = path;
        }

        public static string GetTargetProperty(Timeline element)
        {
            return (string)element.Values["Storyboard.TargetProperty"];
        }
    }

    public class DoubleAnimation : Timeline
    {
    }

    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        public ObjectAnimationUsingKeyFrames()
        {
            KeyFrames = new List<ObjectKeyFrame>();
        }

        public IList KeyFrames { get; private set; }
    }

    public class ObjectKeyFrame : DependencyObject
    {
        public object Value { get; set; }
    }

    public class DiscreteObjectKeyFrame : ObjectKeyFrame
    {
    }
}
