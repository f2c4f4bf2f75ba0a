/*
 * Content control that exposes Text, TooltipText and a Thickness named Mar as dependency
 * properties for its template to use. When its template is applied, it picks a visual state from
 * the tooltip text.
 */
using System.Windows;
using System.Windows.Controls;

namespace FluentGrid.Controls
{
    public class RotateBorderedTextBlock : ContentControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof (string), typeof (RotateBorderedTextBlock),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty TooltipTextProperty =
            DependencyProperty.Register("TooltipText", typeof (string), typeof (RotateBorderedTextBlock),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty MarProperty =
            DependencyProperty.Register("Mar", typeof (Thickness), typeof (RotateBorderedTextBlock),
                                        new PropertyMetadata(new Thickness()));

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

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Null or empty tooltip text gives "Valid" and any other text gives "Invalid". The
            // state is set only here, so a later change to TooltipText does not switch states,
            // because no property-changed callback is registered. Passing true lets any
            // transitions the template defines run.
            VisualStateManager.GoToState(this, string.IsNullOrEmpty(TooltipText) ? "Valid" : "Invalid", true);
        }
    }
}
