using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İkinci kalite üretim hareketleri ekranı.
    /// </summary>
    public partial class IkinciKaliteUretimView : UserControl
    {
        public IkinciKaliteUretimView()
        {
            // Layout and bindings come from the XAML loaded by InitializeComponent.
            InitializeComponent();
        }
    }
}
