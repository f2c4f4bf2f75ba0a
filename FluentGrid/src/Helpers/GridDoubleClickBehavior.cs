/*
 * A behaviour for a Grid that passes each left-button release to a MouseClickManager built with
 * 300. When the manager reports a double click, the behaviour first raises its DoubleClick event
 * and then executes DoubleClickCommand with CommandParameter. The manager is hooked to the grid in
 * OnAttached and unhooked in OnDetaching, so the grid stops feeding it after detach.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace FluentGrid.Helpers
{
    public class GridDoubleClickBehavior : Behavior<Grid>
    {
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            "CommandParameter", typeof(object),
            typeof(GridDoubleClickBehavior), new PropertyMetadata(CommandParameterChanged));

        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register("DoubleClickCommand",
            typeof(ICommand), typeof(GridDoubleClickBehavior), new PropertyMetadata( DoubleClickCommandChanged));

        private readonly MouseClickManager _gridClickManager;

        public GridDoubleClickBehavior() {
            // There is one manager per behaviour instance. Its DoubleClick subscription is made
            // once here, not on each attach.
            _gridClickManager = new MouseClickManager(300);
            _gridClickManager.DoubleClick += OnGridClickManagerDoubleClick;
        }

        public object CommandParameter {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public ICommand DoubleClickCommand {
            get { return (ICommand) GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }

        private static void CommandParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }

        private static void DoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }

        protected override void OnAttached() {
            base.OnAttached();
            AssociatedObject.MouseLeftButtonUp += _gridClickManager.HandleClick;
        }

        protected override void OnDetaching() {
            base.OnDetaching();
            // This removes exactly the handler added on attach.
            AssociatedObject.MouseLeftButtonUp -= _gridClickManager.HandleClick;
        }

        public event EventHandler<MouseButtonEventArgs> DoubleClick;

        private void OnGridClickManagerDoubleClick(object sender, MouseButtonEventArgs e) {
            if (DoubleClick != null)
                DoubleClick(sender, e);
            // The command runs after the event subscribers, and CanExecute is not checked first.
            if (DoubleClickCommand != null)
                DoubleClickCommand.Execute(CommandParameter);
        }
    }
}
