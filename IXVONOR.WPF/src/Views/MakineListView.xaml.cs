/*
 * List view for machines. It asks its MakineListViewModel to load data each time the control is
 * loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class MakineListView : UserControl
    {
        public MakineListView()
        {
            InitializeComponent();

            // Load data when view is loaded
            Loaded += async (s, e) =>
            {
                // Any other DataContext type, or none, skips loading.
                if (DataContext is MakineListViewModel viewModel)
                {
                    await viewModel.LoadAsync();
                }
            };
        }
    }
}
