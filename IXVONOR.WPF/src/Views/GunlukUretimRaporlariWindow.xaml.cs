/*
 * Window that loads its XAML layout and closes itself when Escape reaches Window_KeyDown. Other
 * keys are ignored.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    public partial class GunlukUretimRaporlariWindow : Window
    {
        public GunlukUretimRaporlariWindow()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
