/*
 * User control whose close button closes whichever window hosts it. If there is no host window,
 * the click does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class GunlukUretimRaporlariView : UserControl
    {
        public GunlukUretimRaporlariView()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
