/*
 * Plain window whose only behavior beyond its XAML is closing itself when Escape is pressed inside
 * it.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    public partial class PaletBozmaWindow : Window
    {
        public PaletBozmaWindow()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
