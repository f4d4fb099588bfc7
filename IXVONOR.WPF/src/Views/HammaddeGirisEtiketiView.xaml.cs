/*
 * Keeps a label preview in step with the view model: on each DataContext change it moves the
 * PropertyChanged subscription from the old model to the new one, and any change rebuilds the
 * preview by replacing EtiketOnizlemeHost.Child.
 */
using System.ComponentModel;
using System.Windows;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class HammaddeGirisEtiketiView : System.Windows.Controls.UserControl
    {
        public HammaddeGirisEtiketiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the previous model stops it from refreshing this view after it has
            // been replaced.
            if (e.OldValue is INotifyPropertyChanged eskiVm)
                eskiVm.PropertyChanged -= VmPropertyChanged;
            if (e.NewValue is INotifyPropertyChanged yeniVm)
                yeniVm.PropertyChanged += VmPropertyChanged;
            OnizlemeTazele();
        }

        private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnizlemeTazele();
        }

        private void OnizlemeTazele()
        {
            // When DataContext is not this view model, the existing preview is left unchanged.
            if (DataContext is HammaddeGirisEtiketiViewModel vm)
                EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur();
        }
    }
}
