using System.Windows;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İkinci kalite üretim hareketleri penceresi.
    /// </summary>
    public partial class IkinciKaliteUretimWindow : Window
    {
        public IkinciKaliteUretimWindow()
        {
            // The window is built from its XAML; no DataContext is set here.
            InitializeComponent();
        }
    }
}
