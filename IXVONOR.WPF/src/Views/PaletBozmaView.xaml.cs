/*
 * Closes whatever window hosts this control when its close button is clicked, and does nothing if
 * no hosting window is found.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class PaletBozmaView : System.Windows.Controls.UserControl
    {
        public PaletBozmaView()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
