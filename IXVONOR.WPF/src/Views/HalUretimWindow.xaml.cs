/*
 * Window code-behind that only loads its XAML layout.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class HalUretimWindow : Window
    {
        public HalUretimWindow()
        {
            InitializeComponent();
        }
    }
}
