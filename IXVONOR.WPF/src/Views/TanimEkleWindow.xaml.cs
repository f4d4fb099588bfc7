using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Tanım ekleme modalı.
    /// ViewModel kapanma istediğinde sonuç DialogResult olarak döner.
    /// </summary>
    public partial class TanimEkleWindow : Window
    {
        public TanimEkleWindow(TanimEkleViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // DialogResult can only be set on a window opened with ShowDialog; otherwise setting
            // it throws.
            viewModel.RequestClose += sonuc =>
            {
                DialogResult = sonuc;
                Close();
            };
        }
    }
}
