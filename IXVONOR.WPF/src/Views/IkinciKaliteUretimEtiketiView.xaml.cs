/*
 * Keeps the label preview tied to whichever view model is the current DataContext. The view
 * subscribes to that view model's PropertyChanged, and any change, or a new DataContext, rebuilds
 * the label visual and places it in EtiketOnizlemeHost.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İkinci kalite üretim etiketinin önizleme alanı — ViewModel'deki her özellik
    /// değişiminde etiket görseli yeniden oluşturulup EtiketOnizlemeHost'a yerleştirilir.
    /// </summary>
    public partial class IkinciKaliteUretimEtiketiView : UserControl
    {
        public IkinciKaliteUretimEtiketiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the replaced view model keeps its later changes from redrawing this
            // view.
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= VmPropertyChanged;
            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += VmPropertyChanged;
            // Refreshes at once so the preview matches the new DataContext without waiting for a
            // property change.
            OnizlemeTazele();
        }

        private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnizlemeTazele();
        }

        private void OnizlemeTazele()
        {
            // If the DataContext is not this view model type, the host keeps its previous child.
            if (DataContext is IkinciKaliteUretimEtiketiViewModel vm)
                EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur();
        }
    }
}
