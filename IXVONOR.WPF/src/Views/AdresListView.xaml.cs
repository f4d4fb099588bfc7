using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Adres (lokasyon kodu) listesi; DataContext AdresListViewModel, veriyi MainWindowViewModel yükler.
    /// </summary>
    public partial class AdresListView : UserControl
    {
        public AdresListView()
        {
            InitializeComponent();
        }
    }
}
