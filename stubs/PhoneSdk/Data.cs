// Stand-in for Silverlight's System.Windows.Data: {Binding Path[, Mode=TwoWay]} from the element's
// data context, following INotifyPropertyChanged along a dotted path.
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Resources;

namespace System.Windows.Data
{
    /// <summary>
    /// This enum has no OneTime mode, unlike Silverlight's BindingMode.
    /// </summary>
    public enum BindingMode
    {
        OneWay,
        TwoWay
    }

    public class Binding
    {
        public Binding()
        {
            Path = string.Empty;
        }

        public string Path { get; set; }

        public BindingMode Mode { get; set; }
    }

    internal class BindingExpression
    {
        readonly FrameworkElement element;
        readonly Binding binding;
        readonly List<INotifyPropertyChanged> sources = new List<INotifyPropertyChanged>();
        object leaf;
        bool applying;

        internal BindingExpression(FrameworkElement element, PropertyInfo property, Binding binding)
        {
            this.element = element;
            Property = property;
            this.binding = binding;
        }

        internal PropertyInfo Property { get; private set; }

        string[] Parts
        {
            get { return binding.Path.Length == 0 ? new string[0] : binding.Path.Split('.'); }
        }

        internal void Update()
        {
            foreach (var s in sources)
            {
                s.PropertyChanged -= SourceChanged;
            }
            sources.Clear();
            // A bound DataContext comes from the parent's.
            object value = Property.Name == "DataContext" ? (element.parent != null ? element.parent.DataContext : null) : element.DataContext;
            var parts = Parts;
            leaf = null;
            for (int i = 0; i < parts.Length && value != null; i++)
            {
                if (i == parts.Length - 1)
                {
                    leaf = value;
                }
                var source = value as INotifyPropertyChanged;
                if (source != null)
                {
                    source.PropertyChanged += SourceChanged;
                    sources.Add(source);
                }
                value = Get(value, parts[i]);
            }
            applying = true;
            try
            {
                Property.SetValue(element, XamlLoader.ConvertTo(value, Property.PropertyType));
            }
            finally
            {
                applying = false;
            }
        }

        /// <summary>
        /// Each set of a bound property writes back at once, so a TwoWay TextBox updates its source
        /// on every change. Silverlight's default for TextBox.Text waits until the box loses focus.
        /// </summary>
        internal void WriteBack(object value)
        {
            var parts = Parts;
            if (applying || binding.Mode != BindingMode.TwoWay || parts.Length == 0 || leaf == null)
            {
                return;
            }
            var property = leaf.GetType().GetProperty(parts[parts.Length - 1]);
            property.SetValue(leaf, XamlLoader.ConvertTo(value, property.PropertyType));
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            Update();
        }

        // A getter that throws reads as null, as a failed binding does.
        static object Get(object source, string name)
        {
            try
            {
                var property = source.GetType().GetProperty(name);
                return property != null ? property.GetValue(source) : null;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }
    }
}
