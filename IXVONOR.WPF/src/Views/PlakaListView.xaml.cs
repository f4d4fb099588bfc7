/*
 * User control that asks a PlakaListViewModel data context to load asynchronously once the control
 * is loaded.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class PlakaListView : UserControl
    {
        public PlakaListView()
        {
            InitializeComponent();
            this.Loaded += async (s, e) =>
            {
                // Any other data context skips loading; Loaded may fire again on re-entering the
                // visual tree, repeating the load.
                if (DataContext is PlakaListViewModel vm) await vm.LoadAsync();
            };
        }
    }
}
