// Stand-in for Silverlight 5's runtime (System.Windows, System.Windows.Controls,
// System.Windows.Media): the element tree (parents, children, content, grid rows and columns),
// DataContext inheritance, templates applied once, visual states remembered per control and
// mouse events bubbling to ancestors. There is no layout and nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows
{
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    /// <summary>Never raised: the stand-in does no layout, so sizes never change.</summary>
    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        private SizeChangedEventArgs() { }
    }

    public abstract class UIElement : DependencyObject
    {
        private static readonly UIElement[] NoChildren = new UIElement[0];

        /// <summary>
        /// This is a plain property, not a dependency property as in Silverlight
        /// (UIElement.VisibilityProperty), so it cannot be bound and changing it raises nothing.
        /// </summary>
        public Visibility Visibility { get; set; }

        /// <summary>
        /// Silverlight's UIElement also has AddHandler with handledEventsToo. This stub has no such
        /// method, so once an earlier element on the route sets Handled, no later handler is
        /// reached.
        /// </summary>
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;

        internal UIElement VisualParent { get; private set; }

        internal virtual IReadOnlyList<UIElement> VisualChildren => NoChildren;

        internal override DependencyObject InheritanceParent => VisualParent;

        internal virtual void SetParent(UIElement parent)
        {
            if (parent != null && VisualParent != null)
                throw new InvalidOperationException("Element is already the child of another element.");
            VisualParent = parent;
        }

        /// <summary>Raises the event on this element, then on each ancestor, until a handler sets Handled.</summary>
        internal void RaiseMouseLeftButton(bool down, MouseButtonEventArgs e)
        {
            var route = new List<UIElement>();
            for (var element = this; element != null; element = element.VisualParent) route.Add(element);
            foreach (var element in route)
            {
                if (e.Handled) return;
                element.OnMouseLeftButton(down, e);
                if (!e.Handled) (down ? element.MouseLeftButtonDown : element.MouseLeftButtonUp)?.Invoke(element, e);
            }
        }

        /// <summary>The element's own handling, before the handlers added to its events.</summary>
        internal virtual void OnMouseLeftButton(bool down, MouseButtonEventArgs e) { }
    }

    public abstract class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.RegisterInherited(
            "DataContext", typeof(object), typeof(FrameworkElement),
            new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).OnDataContextChanged()));

        private bool _templateApplied;

        /// <summary>Inherited from the parent unless set here.</summary>
        public object DataContext
        {
            get => GetValue(DataContextProperty);
            set => SetValue(DataContextProperty, value);
        }

        /// <summary>
        /// Name, Style and both alignments are dependency properties in Silverlight, but plain
        /// properties here, so no binding can target them.
        /// </summary>
        public string Name { get; set; }
        public Style Style { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public DependencyObject Parent => VisualParent;

#pragma warning disable CS0067 // there is no layout, so no size ever changes
        public event SizeChangedEventHandler SizeChanged;
#pragma warning restore CS0067

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding) => SetBindingCore(dp, binding);

        /// <summary>Called once, when a control is first added to a parent (or shown as a window or root).</summary>
        public virtual void OnApplyTemplate() { }

        internal override object BindingContext => DataContext;

        internal override void SetParent(UIElement parent)
        {
            var before = DataContext;
            base.SetParent(parent);
            if (!Equals(before, DataContext)) OnDataContextChanged();
            if (parent != null) ApplyTemplateOnce();
        }

        internal void ApplyTemplateOnce()
        {
            if (_templateApplied || !(this is Control)) return;
            _templateApplied = true;
            OnApplyTemplate();
        }

        /// <summary>Re-reads the bindings here, in attached behaviors and in children that inherit the context.</summary>
        private void OnDataContextChanged()
        {
            RefreshContextBindings();
            Interaction.RefreshBehaviors(this);
            foreach (var child in VisualChildren.OfType<FrameworkElement>().ToList())
                if (!child.HasLocalValue(DataContextProperty)) child.OnDataContextChanged();
        }
    }

    /// <summary>Remembers the state each control was last sent to; there are no templates to animate.</summary>
    public static class VisualStateManager
    {
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (stateName == null) throw new ArgumentNullException(nameof(stateName));
            control.CurrentState = stateName;
            // This always returns true, whatever the name. Silverlight returns false when the
            // control's template has no state of that name.
            return true;
        }

        /// <summary>Stand-in only: the state last given to GoToState for this control, or null.</summary>
        public static string GetCurrentState(Control control) => control?.CurrentState;
    }
}

namespace System.Windows.Controls
{
    public abstract class Control : FrameworkElement
    {
        public Brush Foreground { get; set; } = new SolidColorBrush(Colors.Black);
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public FontStyle FontStyle { get; set; } = FontStyles.Normal;
        public HorizontalAlignment HorizontalContentAlignment { get; set; } = HorizontalAlignment.Center;
        public VerticalAlignment VerticalContentAlignment { get; set; } = VerticalAlignment.Center;

        internal string CurrentState { get; set; }

        /// <summary>Keyboard input is not simulated, so the stand-in never calls this.</summary>
        protected virtual void OnKeyDown(KeyEventArgs e) { }
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get => _content;
            set => Reparent(this, ref _content, value);
        }

        internal override IReadOnlyList<UIElement> VisualChildren =>
            _content is UIElement element ? new[] { element } : base.VisualChildren;

        /// <summary>Stores new content; an element given as content gets the owner as its parent.</summary>
        internal static void Reparent<T>(UIElement owner, ref T content, T value) where T : class
        {
            if (ReferenceEquals(content, value)) return;
            if (value is UIElement { VisualParent: not null })
                throw new InvalidOperationException("Element is already the child of another element.");
            var old = content;
            content = value;
            (old as UIElement)?.SetParent(null);
            (value as UIElement)?.SetParent(owner);
        }
    }

    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
        {
            get => _content;
            set => ContentControl.Reparent(this, ref _content, value);
        }

        internal override IReadOnlyList<UIElement> VisualChildren =>
            _content != null ? new[] { _content } : base.VisualChildren;

        /// <summary>Stand-in only: loads this class's XAML (the embedded resource whose x:Class names it).</summary>
        protected void InitializeComponent() => XamlReader.LoadComponent(this);
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel() { Children = new UIElementCollection(this); }

        public UIElementCollection Children { get; }

        internal override IReadOnlyList<UIElement> VisualChildren => Children;
    }

    /// <summary>Adding an element makes the panel its parent; removing it clears the parent.</summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement _owner;

        internal UIElementCollection(UIElement owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            Check(item);
            base.InsertItem(index, item);
            item.SetParent(_owner);
        }

        protected override void SetItem(int index, UIElement item)
        {
            Check(item);
            var old = this[index];
            base.SetItem(index, item);
            old.SetParent(null);
            item.SetParent(_owner);
        }

        protected override void RemoveItem(int index)
        {
            var old = this[index];
            base.RemoveItem(index);
            old.SetParent(null);
        }

        protected override void ClearItems()
        {
            var old = this.ToList();
            base.ClearItems();
            foreach (var element in old) element.SetParent(null);
        }

        private static void Check(UIElement item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (item.VisualParent != null) throw new InvalidOperationException("Element is already the child of another element.");
        }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty RowSpanProperty =
            DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty =
            DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        /// <summary>
        /// Silverlight also has SetRow and the Get and Set pairs for Column, RowSpan and
        /// ColumnSpan. Only GetRow exists here, so the other attached values are reached through
        /// GetValue and SetValue.
        /// </summary>
        public static int GetRow(FrameworkElement element) => (int)element.GetValue(RowProperty);
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition>
    {
        internal RowDefinitionCollection() { }
    }

    public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition>
    {
        internal ColumnDefinitionCollection() { }
    }

    /// <summary>Stacks its children; with no layout it only holds them in order.</summary>
    public class StackPanel : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(""));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }

    /// <summary>Raises Click when the left button is released on it after being pressed on it.</summary>
    public class Button : ContentControl
    {
        private bool _pressed;

        public event RoutedEventHandler Click;

        /// <summary>
        /// Click always comes on release, as with Silverlight's default ClickMode.Release. There is
        /// no ClickMode, IsEnabled or Command here to change or stop it.
        /// </summary>
        internal override void OnMouseLeftButton(bool down, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (down) { _pressed = true; return; }
            if (!_pressed) return;
            _pressed = false;
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }
}

namespace System.Windows.Media
{
    /// <summary>The children of a panel, or the content of a content control or user control.</summary>
    public static class VisualTreeHelper
    {
        /// <summary>
        /// The children counted here are the panel children or the content. In Silverlight a
        /// templated control's visual child is its template root, with the content further down, so
        /// a real tree has more levels.
        /// </summary>
        public static int GetChildrenCount(DependencyObject reference) => Visual(reference).VisualChildren.Count;

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => Visual(reference).VisualChildren[childIndex];

        private static UIElement Visual(DependencyObject reference) =>
            reference as UIElement ?? throw new InvalidOperationException("Reference is not a visual element.");
    }
}
