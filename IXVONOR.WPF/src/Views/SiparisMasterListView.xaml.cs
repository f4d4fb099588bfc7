using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisMasterListView : UserControl
    {
        private SiparisMasterListViewModel _currentVm;

        public SiparisMasterListView()
        {
            InitializeComponent();

            // ViewModel DataContext değiştiğinde event'i bağla
            this.DataContextChanged += OnDataContextChanged;

            // LoadAsync - Loaded event'te (async, await ile)
            this.Loaded += async (s, e) =>
            {
                // Loaded can fire again whenever the control re-enters the visual tree, so
                // LoadAsync may run more than once; a missing view model skips loading.
                if (DataContext is SiparisMasterListViewModel vm)
                {
                    await vm.LoadAsync();
                }
            };
        }

        /// <summary>
        /// Moves the DetayToggled subscription to the new view model so the old one no longer calls
        /// into this view or doubles the handler.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Eski event'i temizle
            if (_currentVm != null)
            {
                _currentVm.DetayToggled -= OnDetayToggled;
            }

            // Any other DataContext type yields null, leaving no subscription.
            _currentVm = e.NewValue as SiparisMasterListViewModel;

            // Yeni event'e abone ol
            if (_currentVm != null)
            {
                _currentVm.DetayToggled += OnDetayToggled;
            }
        }

        /// <summary>
        /// Detay toggle edildiğinde DataGrid'in RowDetails'ını günceller
        /// </summary>
        private void OnDetayToggled(IxvonorSiparisMaster siparis)
        {
            // The order may be null here, so the log uses null-conditional access.
            ErrorLogger.Info($"OnDetayToggled: SiparisId={siparis?.LogicalRef}, IsExpanded={siparis?.IsExpanded}, DetaylarCount={siparis?.Detaylar?.Count}", "SiparisMasterListView");

            // UI thread'de çalıştır
            Dispatcher.Invoke(() =>
            {
                // DataGrid'i yenile
                SiparisDataGrid.UpdateLayout();

                // RowDetails visibility'yi sadece bu siparişin row'unda değiştir
                var row = (DataGridRow)SiparisDataGrid.ItemContainerGenerator.ContainerFromItem(siparis);
                ErrorLogger.Info($"OnDetayToggled: Row bulundu={row != null}", "SiparisMasterListView");

                // The container is null when the row is virtualized or not generated yet, and then
                // no visibility is set.
                if (row != null)
                {
                    // Only this row changes, so other rows keep their expanded state.
                    row.DetailsVisibility = siparis.IsExpanded
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// DataGrid'e çift tıklandığında seçili siparişin MASTER tabını aç
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the order by LogicalRef; nothing happens when the hosting window's DataContext
            // is not MainWindowViewModel.
            if (DataContext is SiparisMasterListViewModel vm && vm.SelectedSiparis != null)
            {
                // Main window'a dön ve sipariş oluştur ekranını aç
                var mainWindow = Window.GetWindow(this)?.DataContext as MainWindowViewModel;
                mainWindow?.NavigateToSiparisOlusturWithSiparis(vm.SelectedSiparis.LogicalRef);
            }
        }
    }
}
