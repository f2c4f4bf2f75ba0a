// Stand-in for the Blend SDK's System.Windows.Interactivity (Silverlight 5): behaviors attached
// to an element through the Interaction.Behaviors collection. A behavior's bindings read the
// DataContext of the element it is attached to.
using System.Collections.ObjectModel;

namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        private readonly Type _associatedType;

        internal Behavior(Type associatedType) { _associatedType = associatedType; }

        protected DependencyObject AssociatedObject { get; private set; }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        internal override object BindingContext => (AssociatedObject as FrameworkElement)?.DataContext;

        internal void Attach(DependencyObject target)
        {
            if (ReferenceEquals(target, AssociatedObject)) return;
            if (AssociatedObject != null) throw new InvalidOperationException("The behavior is already attached to another object.");
            if (!_associatedType.IsInstanceOfType(target))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");
            AssociatedObject = target;
            RefreshContextBindings();
            OnAttached();
        }

        internal void Detach()
        {
            if (AssociatedObject == null) return;
            OnDetaching();
            AssociatedObject = null;
            RefreshContextBindings();
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }

        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>Adding a behavior attaches it to the collection's owner; removing it detaches it.</summary>
    public sealed class BehaviorCollection : Collection<Behavior>
    {
        private readonly DependencyObject _owner;

        internal BehaviorCollection(DependencyObject owner) { _owner = owner; }

        protected override void InsertItem(int index, Behavior item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            base.InsertItem(index, item);
            item.Attach(_owner);
        }

        protected override void SetItem(int index, Behavior item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var behavior in this) behavior.Detach();
            base.ClearItems();
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), null);

        /// <summary>The element's behaviors (the Interaction.Behaviors attached property), created on first use.</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null) obj.SetValue(BehaviorsProperty, behaviors = new BehaviorCollection(obj));
            return behaviors;
        }

        internal static void RefreshBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(BehaviorsProperty) is BehaviorCollection behaviors)
                foreach (var behavior in behaviors) behavior.RefreshContextBindings();
        }
    }
}
