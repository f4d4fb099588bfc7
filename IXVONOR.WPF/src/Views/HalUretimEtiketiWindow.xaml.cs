/*
 * Window code-behind that only loads its XAML layout.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class HalUretimEtiketiWindow : Window
    {
        public HalUretimEtiketiWindow()
        {
            InitializeComponent();
        }
    }
}
