/*
 * Code-behind for a list control that has its view model load data each time the control is
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class VardiyaListView : UserControl
    {
        public VardiyaListView()
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                // Nothing loads unless the DataContext is a VardiyaListViewModel, and any
                // exception from LoadAsync surfaces through this async void handler.
                if (DataContext is VardiyaListViewModel vm)
                    await vm.LoadAsync();
            };
        }
    }
}
