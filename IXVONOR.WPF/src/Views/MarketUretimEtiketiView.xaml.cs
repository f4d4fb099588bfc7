/*
 * Rebuilds the label preview whenever the data context is replaced or raises any property change.
 * It moves its PropertyChanged subscription from the old data context to the new one. It then
 * replaces the preview host's child with a fresh visual from EtiketGorseliOlustur.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Market üretim etiket yazdırma görünümü.
    /// Önizleme alanını ViewModel'deki etiket ayarlarına göre dinamik üretir.
    /// </summary>
    public partial class MarketUretimEtiketiView : UserControl
    {
        public MarketUretimEtiketiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldVm)
            {
                // Unsubscribing keeps a replaced view model from driving refreshes of this view.
                oldVm.PropertyChanged -= VmPropertyChanged;
            }
            if (e.NewValue is INotifyPropertyChanged newVm)
            {
                newVm.PropertyChanged += VmPropertyChanged;
            }
            OnizlemeTazele();
        }

        private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every property name triggers a full rebuild, with no filtering by name.
            OnizlemeTazele();
        }

        private void OnizlemeTazele()
        {
            if (DataContext is MarketUretimEtiketiViewModel vm)
            {
                EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur();
            }
        }
    }
}
