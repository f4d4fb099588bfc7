/*
 * List view that loads its data on Loaded through whatever UreticiListViewModel it inherits as
 * DataContext.
 */
using System.Windows.Controls;
using System.Windows;
using IXVONOR.WPF.ViewModels;
using IXVONOR.Core.Entities;

namespace IXVONOR.WPF.Views
{
    public partial class UreticiListView : UserControl
    {
        public UreticiListView()
        {
            InitializeComponent();

            Loaded += async (s, e) =>
            {
                // Any other DataContext, or none, leaves the list unloaded without error.
                if (DataContext is UreticiListViewModel viewModel)
                {
                    await viewModel.LoadAsync();
                }
            };
        }
    }
}
