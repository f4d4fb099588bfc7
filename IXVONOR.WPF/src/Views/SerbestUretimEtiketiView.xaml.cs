/*
 * Keeps a label preview in sync with the view model: any property change on the current
 * DataContext rebuilds the preview element placed in EtiketOnizlemeHost.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SerbestUretimEtiketiView : UserControl
    {
        public SerbestUretimEtiketiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the previous view model stops it from refreshing this preview
            // after the view has been rebound.
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= VmPropertyChanged;
            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += VmPropertyChanged;
            // Refreshes immediately so the preview matches the new DataContext without waiting for
            // a property change.
            OnizlemeTazele();
        }

        private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnizlemeTazele();
        }

        private void OnizlemeTazele()
        {
            // A DataContext of any other type, including null, leaves the current preview in
            // place.
            if (DataContext is ViewModels.SerbestUretimEtiketiViewModel vm)
                EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur();
        }
    }
}
