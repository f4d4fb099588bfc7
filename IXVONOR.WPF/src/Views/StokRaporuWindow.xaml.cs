/*
 * Shows a stock report window that creates and owns its own view model, starts loading report data
 * once the window has loaded, and closes on Escape.
 */
using System.Windows;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Stok Raporu penceresi; açıldığında rapor verisini yükler.
    /// </summary>
    public partial class StokRaporuWindow : Window
    {
        private readonly StokRaporuViewModel _viewModel;

        public StokRaporuWindow()
        {
            InitializeComponent();
            _viewModel = new StokRaporuViewModel();
            DataContext = _viewModel;
            // The async lambda is not awaited by WPF, so load errors surface only through the view
            // model.
            Loaded += async (s, e) => await _viewModel.LoadAsync();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through unhandled.
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
