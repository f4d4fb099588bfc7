/*
 * Loads list data when the control is shown. On Loaded, if DataContext is a GgnLotNoListViewModel,
 * its LoadAsync is awaited; any other DataContext leaves the list unloaded. Loaded fires again
 * whenever the control re-enters the visual tree, which repeats the load.
 */
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// GgnLotNoListView.xaml etkileşim mantığı
    /// </summary>
    public partial class GgnLotNoListView : UserControl
    {
        public GgnLotNoListView()
        {
            InitializeComponent();

            Loaded += async (s, e) =>
            {
                if (DataContext is GgnLotNoListViewModel vm)
                {
                    await vm.LoadAsync();
                }
            };
        }
    }
}
