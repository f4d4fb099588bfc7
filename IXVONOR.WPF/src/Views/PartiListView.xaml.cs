/*
 * List view that asks a PartiListViewModel in its DataContext to load its data each time the view
 * is loaded; any other DataContext is ignored.
 */
using System.Windows;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class PartiListView : System.Windows.Controls.UserControl
    {
        public PartiListView()
        {
            InitializeComponent();
            
            Loaded += async (s, e) => 
            {
                var vm = DataContext as PartiListViewModel;
                if (vm != null)
                    await vm.LoadAsync();
            };
        }
    }
}
