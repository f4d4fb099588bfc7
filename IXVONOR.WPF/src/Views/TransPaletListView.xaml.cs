/*
 * List view that loads its data on Loaded through whatever TransPaletListViewModel it inherits as
 * DataContext.
 */
using System.Windows.Controls;
using System.Windows;
using IXVONOR.WPF.ViewModels;
using IXVONOR.Core.Entities;

namespace IXVONOR.WPF.Views
{
    public partial class TransPaletListView : UserControl
    {
        public TransPaletListView()
        {
            InitializeComponent();

            Loaded += async (s, e) =>
            {
                // Any other DataContext, or none, leaves the list unloaded without error.
                if (DataContext is TransPaletListViewModel viewModel)
                {
                    await viewModel.LoadAsync();
                }
            };
        }
    }
}
