using System.Windows;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Bağımsız Hammadde Girişi penceresi.
    /// </summary>
    public partial class HammaddeGirisWindow : Window
    {
        /// <summary>
        /// Only loads the XAML layout. The DataContext is not set here.
        /// </summary>
        public HammaddeGirisWindow()
        {
            InitializeComponent();
        }
    }
}
