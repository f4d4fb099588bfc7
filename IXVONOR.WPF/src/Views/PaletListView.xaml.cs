using System.Windows;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// PaletListView'ın Code-Behind dosyası.
    /// </summary>
    public partial class PaletListView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PaletListView()
        {
            InitializeComponent();
            
            // Ekran yüklendiğinde (Loaded) verileri yüklüyoruz
            Loaded += async (s, e) => 
            {
                // Runs on every Loaded event, so data reloads each time the control re-enters the
                // visual tree. Without a PaletListViewModel DataContext, nothing loads.
                var vm = DataContext as PaletListViewModel;
                if (vm != null)
                    await vm.LoadAsync();
            };
        }
    }
}
