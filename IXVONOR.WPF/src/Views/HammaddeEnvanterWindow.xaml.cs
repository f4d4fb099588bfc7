/*
 * Window that creates its own HammaddeEnvanterViewModel as DataContext, starts loading it once
 * loaded, and closes on Escape.
 */
using System.Windows;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class HammaddeEnvanterWindow : Window
    {
        private readonly HammaddeEnvanterViewModel _viewModel;

        public HammaddeEnvanterWindow()
        {
            InitializeComponent();

            _viewModel = new HammaddeEnvanterViewModel();
            DataContext = _viewModel;

            // LoadAsync is awaited inside the Loaded handler, so the constructor returns without
            // waiting for data.
            Loaded += async (s, e) => await _viewModel.LoadAsync();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
