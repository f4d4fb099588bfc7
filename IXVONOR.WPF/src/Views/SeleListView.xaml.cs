/*
 * Each time the control is loaded, it awaits LoadAsync on a SeleListViewModel DataContext; any
 * other DataContext causes no load.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SeleListView : UserControl
    {
        public SeleListView()
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                // DataContext henüz uygun model değilse yükleme atlanır.
                if (DataContext is SeleListViewModel vm) await vm.LoadAsync();
            };
        }
    }
}
