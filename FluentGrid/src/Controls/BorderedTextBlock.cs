/*
 * A content control that exposes Text, TooltipText and a Thickness named Mar as dependency
 * properties for its template to bind. When the template is applied, it enters the visual state
 * "Valid" if TooltipText is null or empty, and "Invalid" otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace FluentGrid.Controls
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
    [SuppressMessage("ReSharper", "RedundantOverriddenMember")]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    public class BorderedTextBlock : ContentControl
    {
        public BorderedTextBlock()
        {
        }

        public string Text
        {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text",
            typeof (string),
            typeof (BorderedTextBlock),
            new PropertyMetadata(null));

        public string TooltipText
        {
            get { return (string) GetValue(TooltipTextProperty); }
            set { SetValue(TooltipTextProperty, value); }
        }

        public static readonly DependencyProperty TooltipTextProperty = DependencyProperty.Register(
            "TooltipText",
            typeof (string),
            typeof (BorderedTextBlock),
            new PropertyMetadata(null));

        public Thickness Mar
        {
            get { return (Thickness) GetValue(MarProperty); }
            set { SetValue(MarProperty, value); }
        }

        /// <summary>
        /// The default is a zero Thickness on all four sides.
        /// </summary>
        public static readonly DependencyProperty MarProperty = DependencyProperty.Register("Mar",
            typeof (Thickness), typeof (BorderedTextBlock), new PropertyMetadata(new Thickness()));

        /// <summary>
        /// The state is chosen only here, once per template application. TooltipText has no change
        /// callback, so setting it afterwards does not switch the state. For example, a tooltip set
        /// after the template loads leaves the control in "Valid".
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            VisualStateManager.GoToState(this, string.IsNullOrEmpty(TooltipText) ? "Valid" : "Invalid", true);
        }
    }
}
