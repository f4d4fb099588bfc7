/*
 * Opens a row of OlusturulanGrid for editing on double-click, by passing the selected
 * IsEmriDisplayItem to the view model's DuzenleCommand.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    public partial class IsEmriOlusturView : UserControl
    {
        public IsEmriOlusturView()
        {
            InitializeComponent();
        }

        private void OlusturulanGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as IsEmriOlusturViewModel;
            if (vm == null) return;

            var grid = sender as DataGrid;
            var secili = grid?.SelectedItem as IsEmriDisplayItem;

            // Nothing runs unless a row is selected and the command's CanExecute returns true.
            if (secili != null && vm.DuzenleCommand.CanExecute(secili))
                vm.DuzenleCommand.Execute(secili);
        }
    }
}
