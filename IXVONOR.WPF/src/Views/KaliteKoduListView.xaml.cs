/*
 * Asks the KaliteKoduListViewModel to load its data whenever this control is loaded.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class KaliteKoduListView : UserControl
    {
        public KaliteKoduListView()
        {
            InitializeComponent();
            // Loaded can fire again when the control is re-attached, so the data reloads each
            // time.
            Loaded += async (s, e) =>
            {
                if (DataContext is KaliteKoduListViewModel vm) await vm.LoadAsync();
            };
        }
    }
}
