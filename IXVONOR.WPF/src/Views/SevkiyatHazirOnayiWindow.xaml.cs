/*
 * Window that closes itself when its KeyDown handler sees the Escape key; any other key is
 * ignored.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    public partial class SevkiyatHazirOnayiWindow : System.Windows.Window
    {
        public SevkiyatHazirOnayiWindow()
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
