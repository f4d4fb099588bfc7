/*
 * Opens a work-order detail when a row of IsEmirleriGrid is double-clicked, by passing the
 * selected IsEmriDisplayItem to the view model's DetayCommand.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    public partial class IsEmriListView : UserControl
    {
        public IsEmriListView()
        {
            InitializeComponent();
        }

        private void IsEmirleriGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as IsEmriListViewModel;
            if (viewModel == null) return;

            var grid = sender as DataGrid;
            var secili = grid?.SelectedItem as IsEmriDisplayItem;

            // Checking CanExecute first means the command's own enable rule also applies to mouse
            // use.
            if (secili != null && viewModel.DetayCommand.CanExecute(secili))
                viewModel.DetayCommand.Execute(secili);
        }
    }
}
