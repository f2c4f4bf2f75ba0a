// Stand-in for Silverlight 5's data binding (System.Windows.Data): a binding reads a dotted
// property path from its Source (or from the target's DataContext when it has none), follows
// INotifyPropertyChanged at every step, converts to the target property's type and, when
// TwoWay, writes target changes back into the source.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;

namespace System.Windows.Data
{
    /// <summary>
    /// Silverlight's BindingMode also has OneTime, but this stub has only OneWay and TwoWay.
    /// </summary>
    public enum BindingMode
    {
        OneWay,
        TwoWay
    }

    /// <summary>
    /// Only Source, Path and Mode exist here, and there is no constructor that takes a path.
    /// Silverlight's Binding has that constructor, plus Converter, ElementName, RelativeSource,
    /// StringFormat and more.
    /// </summary>
    public class Binding
    {
        public object Source { get; set; }
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; } = BindingMode.OneWay;
    }

    public sealed class BindingExpression
    {
        private readonly DependencyObject _target;
        private readonly DependencyProperty _property;
        private readonly Binding _binding;
        private readonly string[] _steps;
        private readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _listeners =
            new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        private object _leafOwner;
        private PropertyInfo _leafProperty;
        private bool _updatingSource;

        internal BindingExpression(DependencyObject target, DependencyProperty property, Binding binding)
        {
            _target = target;
            _property = property;
            _binding = binding;
            var path = binding.Path?.Path?.Trim();
            // The path is split only at dots. Indexer steps such as Items[0] and parenthesized
            // attached-property steps, which Silverlight's property paths accept, find no property
            // here, so the target gets its default value.
            _steps = string.IsNullOrEmpty(path) || path == "." ? new string[0] : path.Split('.');
        }

        internal bool IsTwoWay => _binding.Mode == BindingMode.TwoWay;
        internal bool UsesContext => _binding.Source == null;

        /// <summary>Walks the path again, listening at every step, and gives the target the value found.</summary>
        internal void Refresh()
        {
            Detach();
            object value = UsesContext ? _target.BindingContext : _binding.Source;
            var found = value != null;
            for (var i = 0; found && i < _steps.Length; i++)
            {
                var step = _steps[i];
                if (value is INotifyPropertyChanged notifier)
                {
                    PropertyChangedEventHandler handler = (s, e) =>
                    {
                        if (!_updatingSource && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == step)) Refresh();
                    };
                    notifier.PropertyChanged += handler;
                    _listeners.Add((notifier, handler));
                }
                var property = FindProperty(value.GetType(), step);
                if (property == null) { found = false; break; }
                if (i == _steps.Length - 1) { _leafOwner = value; _leafProperty = property; }
                value = property.GetValue(value, BindingFlags.DoNotWrapExceptions, null, null, null);
                found = value != null || i == _steps.Length - 1;
            }
            object result = _property.DefaultValue;
            if (found)
            {
                try { result = ConvertTo(value, _property.PropertyType); }
                catch (Exception e) when (IsConversionError(e)) { }
            }
            _target.SetFromBinding(_property, result);
        }

        internal void UpdateSource(object value)
        {
            if (_leafProperty == null || !_leafProperty.CanWrite) return;
            object converted;
            try { converted = ConvertTo(value, _leafProperty.PropertyType); }
            catch (Exception e) when (IsConversionError(e)) { return; } // the source keeps its value, as on a failed conversion
            _updatingSource = true;
            try { _leafProperty.SetValue(_leafOwner, converted, BindingFlags.DoNotWrapExceptions, null, null, null); }
            finally { _updatingSource = false; }
        }

        internal void Detach()
        {
            foreach (var (source, handler) in _listeners) source.PropertyChanged -= handler;
            _listeners.Clear();
            _leafOwner = null;
            _leafProperty = null;
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0) return property;
            }
            return null;
        }

        /// <summary>Numbers and other values become strings with the invariant culture, and strings parse back.</summary>
        private static object ConvertTo(object value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null) return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            type = underlying ?? type;
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum) return value is string text ? Enum.Parse(type, text, true) : Enum.ToObject(type, value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static bool IsConversionError(Exception e)
            => e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException;
    }
}
