// Stand-in for Silverlight 5's runtime (System.Windows): the dependency property system. Each
// object keeps its own values over the registered defaults, raises change callbacks when the
// effective value changes, and inherits DataContext from its parent; no plug-in, no drawing.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            Callback = propertyChangedCallback;
        }

        internal object DefaultValue { get; }
        internal PropertyChangedCallback Callback { get; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }

        internal string Path { get; }
    }

    public sealed class DependencyProperty
    {
        private readonly object _defaultValue;

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            Name = name;
            PropertyType = propertyType ?? throw new ArgumentNullException(nameof(propertyType));
            OwnerType = ownerType ?? throw new ArgumentNullException(nameof(ownerType));
            Callback = metadata?.Callback;
            _defaultValue = metadata?.DefaultValue;
            if (_defaultValue == null && propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null)
                _defaultValue = Activator.CreateInstance(propertyType);
            if (!Accepts(_defaultValue))
                throw new ArgumentException($"Default value {_defaultValue} does not fit {this} of type {propertyType.Name}.");
        }

        internal string Name { get; }
        internal Type PropertyType { get; }
        internal Type OwnerType { get; }
        internal PropertyChangedCallback Callback { get; }
        internal bool Inherits { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
            => new DependencyProperty(name, propertyType, ownerType, typeMetadata);

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
            => new DependencyProperty(name, propertyType, ownerType, defaultMetadata);

        /// <summary>A property whose unset value is read from the parent element (DataContext).</summary>
        internal static DependencyProperty RegisterInherited(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
            => new DependencyProperty(name, propertyType, ownerType, metadata) { Inherits = true };

        internal object DefaultValue => _defaultValue;

        internal bool Accepts(object value) => value == null
            ? !PropertyType.IsValueType || Nullable.GetUnderlyingType(PropertyType) != null
            : PropertyType.IsInstanceOfType(value);

        public override string ToString() => OwnerType.Name + "." + Name;
    }

    /// <summary>
    /// Silverlight's DependencyObject also has CheckAccess, ReadLocalValue and
    /// GetAnimationBaseValue, which this stub lacks. Here the only way to see a local value is the
    /// internal HasLocalValue.
    /// </summary>
    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();
        private readonly Dictionary<DependencyProperty, BindingExpression> _bindings = new Dictionary<DependencyProperty, BindingExpression>();

        protected DependencyObject()
        {
            Dispatcher = Dispatcher.ForCurrentThread;
        }

        /// <summary>The dispatcher of the thread that created this object (its UI thread).</summary>
        public Dispatcher Dispatcher { get; }

        /// <summary>
        /// There is no thread check. Silverlight throws UnauthorizedAccessException when a
        /// dependency object's values are read or set off its UI thread, but this stub's GetValue,
        /// SetValue and ClearValue work from any thread.
        /// </summary>
        public object GetValue(DependencyProperty dp)
        {
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            if (_values.TryGetValue(dp, out var value)) return value;
            var parent = dp.Inherits ? InheritanceParent : null;
            return parent != null ? parent.GetValue(dp) : dp.DefaultValue;
        }

        /// <summary>
        /// Sets a local value. A OneWay binding on the property is replaced by it; a TwoWay binding
        /// stays and passes the new value to its source. An exception thrown by the property's
        /// change callback reaches the caller.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            _bindings.TryGetValue(dp, out var binding);
            if (binding != null && !binding.IsTwoWay) RemoveBinding(dp);
            Store(dp, value);
            if (binding != null && binding.IsTwoWay) binding.UpdateSource(GetValue(dp));
        }

        public void ClearValue(DependencyProperty dp)
        {
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            RemoveBinding(dp);
            var old = GetValue(dp);
            if (_values.Remove(dp)) Changed(dp, old);
        }

        internal bool HasLocalValue(DependencyProperty dp) => _values.ContainsKey(dp);

        /// <summary>Where bindings without a Source read their path from; null when there is none.</summary>
        internal virtual object BindingContext => null;

        internal virtual DependencyObject InheritanceParent => null;

        internal BindingExpression SetBindingCore(DependencyProperty dp, Binding binding)
        {
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            RemoveBinding(dp);
            var expression = new BindingExpression(this, dp, binding);
            _bindings[dp] = expression;
            expression.Refresh();
            return expression;
        }

        internal void SetFromBinding(DependencyProperty dp, object value) => Store(dp, value);

        /// <summary>Re-reads every binding that has no Source, after the binding context changed.</summary>
        internal void RefreshContextBindings()
        {
            foreach (var binding in _bindings.Values.Where(b => b.UsesContext).ToList())
                if (_bindings.ContainsValue(binding)) binding.Refresh();
        }

        private void RemoveBinding(DependencyProperty dp)
        {
            if (_bindings.Remove(dp, out var old)) old.Detach();
        }

        private void Store(DependencyProperty dp, object value)
        {
            if (!dp.Accepts(value))
                throw new ArgumentException($"{value ?? "null"} is not a valid value for {dp} of type {dp.PropertyType.Name}.");
            var old = GetValue(dp);
            _values[dp] = value;
            Changed(dp, old);
        }

        private void Changed(DependencyProperty dp, object old)
        {
            var now = GetValue(dp);
            if (!Equals(old, now)) dp.Callback?.Invoke(this, new DependencyPropertyChangedEventArgs(dp, old, now));
        }
    }
}
