using System.Windows;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İkinci kalite üretim etiketi penceresi.
    /// </summary>
    public partial class IkinciKaliteUretimEtiketiWindow : Window
    {
        public IkinciKaliteUretimEtiketiWindow()
        {
            // The window is built from its XAML; no DataContext is set here.
            InitializeComponent();
        }
    }
}
