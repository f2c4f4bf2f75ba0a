/*
 * Dialog for editing a row: Save closes it with DialogResult true and Cancel with false, which the
 * opener reads in its Closed handler.
 */
using System.Windows;
using System.Windows.Controls;


namespace FluentGrid.Sample.ChildWindows
{
    public partial class EditRowWindow : ChildWindow
    {
        public EditRowWindow()
        {
            InitializeComponent();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
