/*
 * List view that calls the view model's LoadAsync whenever the control is loaded, provided the
 * DataContext is a SezonParametreListViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SezonParametreListView : UserControl
    {
        public SezonParametreListView()
        {
            InitializeComponent();
            // Loaded can fire again when the control re-enters the visual tree, and the load then
            // runs again.
            Loaded += async (s, e) =>
            {
                if (DataContext is SezonParametreListViewModel vm)
                    await vm.LoadAsync();
            };
        }
    }
}
