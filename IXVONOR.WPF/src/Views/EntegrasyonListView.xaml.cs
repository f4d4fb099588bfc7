/*
 * Each time Loaded fires, starts the view model's LoadAsync if the DataContext is an
 * EntegrasyonListViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views;

public partial class EntegrasyonListView : UserControl
{
    public EntegrasyonListView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is EntegrasyonListViewModel vm)
                await vm.LoadAsync();
        };
    }
}
