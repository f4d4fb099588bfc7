/*
 * Keeps a live label preview. Every property change on the view model rebuilds the preview by
 * placing the visual returned from EtiketGorseliOlustur into EtiketOnizlemeHost. When the
 * DataContext is replaced, the PropertyChanged subscription moves from the old view model to the
 * new one and the preview refreshes at once.
 */
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class HalUretimEtiketiView : UserControl
    {
        public HalUretimEtiketiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the old view model stops it from driving this control's preview after
            // replacement.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged eskiVm)
                eskiVm.PropertyChanged -= VmPropertyChanged;
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged yeniVm)
                yeniVm.PropertyChanged += VmPropertyChanged;

            OnizlemeTazele();
        }

        private void VmPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnizlemeTazele();
        }

        private void OnizlemeTazele()
        {
            // With null or any other DataContext type, the current preview is left untouched.
            if (DataContext is HalUretimEtiketiViewModel vm)
                EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur();
        }
    }
}
