using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Bekleyen (açık) LOGO sipariş satırları raporu; DataContext BekleyenSiparislerViewModel.
    /// </summary>
    public partial class BekleyenSiparislerWindow : Window
    {
        public BekleyenSiparislerWindow()
        {
            InitializeComponent();
        }

        /// <summary>Escape pencereyi kapatır.</summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
