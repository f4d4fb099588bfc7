using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Araç yükleme ekranı: solda iş emirleri, ortada yüklenebilir etiketler, sağda araca
    /// yüklenen paletler. DataContext AracYuklemeViewModel.
    /// </summary>
    public partial class AracYuklemeWindow : Window
    {
        public AracYuklemeWindow()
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
