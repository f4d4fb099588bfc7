/*
 * User control code-behind that loads its layout and can close the window that hosts it.
 */
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class StokGirisFormuView : UserControl
    {
        public StokGirisFormuView()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            // This is null when the control is not inside a window, and then nothing is closed.
            var parentWindow = Window.GetWindow(this);
            parentWindow?.Close();
        }
    }
}
