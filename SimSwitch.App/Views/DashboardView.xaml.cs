/*
 * Code-behind for the dashboard control, which only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SimSwitch.App.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
