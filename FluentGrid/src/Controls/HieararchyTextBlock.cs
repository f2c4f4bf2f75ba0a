/*
 * A content control with the same Text, TooltipText and Mar dependency properties as the bordered
 * text block, plus a nullable IsExpanded flag that defaults to true. Each change of IsExpanded
 * goes through a static callback to the instance, which calls the OnStateChanged subscribers with
 * true only when the new value is true. Subscribers are kept in a private delegate through
 * explicit add and remove accessors. Applying the template chooses the "Valid" or "Invalid" visual
 * state from TooltipText.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FluentGrid.Controls
{
    public class HieararchyTextBlock : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text",
            typeof (string),
            typeof (HieararchyTextBlock),
            new PropertyMetadata(null));

        public static readonly DependencyProperty TooltipTextProperty = DependencyProperty.Register("TooltipText",
            typeof (string), typeof (HieararchyTextBlock),
            new PropertyMetadata(null));

        public static readonly DependencyProperty MarProperty = DependencyProperty.Register("Mar", typeof (Thickness),
            typeof (HieararchyTextBlock),
            new PropertyMetadata(new Thickness()));

        /// <summary>
        /// WPF runs the callback only when the value actually changes, so the default of true
        /// raises nothing until IsExpanded is set to something else.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded",
            typeof (bool?), typeof (HieararchyTextBlock),
            new PropertyMetadata(true, PropertyChangedCallback));

        /// <summary>
        /// Holds the combined OnStateChanged handlers; it is null while none are subscribed, which
        /// the raise method checks.
        /// </summary>
        private Action<bool> _onStateChanged;

        /// <summary>
        /// The new value is read as a nullable bool; null counts as collapsed.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs) {
            ((HieararchyTextBlock) dependencyObject).RaiseCheckedStateChanged((bool?) dependencyPropertyChangedEventArgs.NewValue == true);
        }

        /// <summary>
        /// Handlers run synchronously, in subscription order, on the thread that set IsExpanded.
        /// </summary>
        private void RaiseCheckedStateChanged(bool state) {
            if (_onStateChanged != null)
                _onStateChanged(state);
        }

        public bool? IsExpanded
        {
            get { return (bool?) GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Delegate.Remove returns the list unchanged when the handler was never added, so removing
        /// twice does no harm.
        /// </summary>
        public event Action<bool> OnStateChanged
        {
            add
            {
                _onStateChanged = (Action<bool>) Delegate.Combine(_onStateChanged, value);
            }
            remove
            {
                _onStateChanged = (Action<bool>) Delegate.Remove(_onStateChanged, value);
            }
        }

        public string Text
        {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string TooltipText
        {
            get { return (string) GetValue(TooltipTextProperty); }
            set { SetValue(TooltipTextProperty, value); }
        }

        public Thickness Mar
        {
            get { return (Thickness) GetValue(MarProperty); }
            set { SetValue(MarProperty, value); }
        }

        /// <summary>
        /// As in the bordered text block, later TooltipText changes do not move the state.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            VisualStateManager.GoToState(this, string.IsNullOrEmpty(TooltipText) ? "Valid" : "Invalid", true);
        }
    }
}
