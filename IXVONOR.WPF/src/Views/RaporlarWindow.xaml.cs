/*
 * Window that builds its own view model, binds it as data context, starts loading once loaded, and
 * closes when Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class RaporlarWindow
    {
        private readonly RaporlarViewModel _viewModel;
        public RaporlarWindow()
        {
            InitializeComponent();
            _viewModel = new RaporlarViewModel();
            DataContext = _viewModel;

            // Loading is deferred to the Loaded event because a constructor cannot await.
            Loaded += async (s, e) => await _viewModel.LoadAsync();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
