/*
 * Window code-behind that closes on request and passes grid double-clicks to the
 * SiparisListesiViewModel in its DataContext, which opens details for the selected item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisListesiWindow : Window
    {
        public SiparisListesiWindow()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SiparisGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The click is ignored when the DataContext is another type or nothing is selected.
            if (DataContext is SiparisListesiViewModel viewModel && viewModel.SeciliSiparis != null)
            {
                viewModel.DetayAc(viewModel.SeciliSiparis);
            }
        }

    }
}
