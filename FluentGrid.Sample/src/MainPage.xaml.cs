using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using FluentGrid.Sample.Rows;
using FluentGrid.Controls;
using FluentGrid.Sample.Functionality;
using System.Windows.Browser;


namespace FluentGrid.Sample
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            // Only loads the XAML, which fills the LayoutRoot grid; nothing is added to it
            // here.
            InitializeComponent();
        }
    }
}
