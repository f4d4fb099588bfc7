/*
 * Keeps a label preview in sync with its view model: it follows DataContext changes, subscribes to
 * the current model's PropertyChanged, and rebuilds the preview host's child after each change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Üretim etiketi WPF ekranı — kod ile inşa edilmiş önizleme ağacı.
    /// Önizleme <see cref="UretimEtiketiViewModel.EtiketGorseliOlustur"/> ile üretilir
    /// ve ViewModel'de her değişiklikte yenilenir.
    /// </summary>
    public partial class UretimEtiketiView : UserControl
    {
        public UretimEtiketiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the replaced model stops it from still refreshing this view.
            if (e.OldValue is INotifyPropertyChanged eski)
                eski.PropertyChanged -= VmPropertyChanged;
            if (e.NewValue is INotifyPropertyChanged yeni)
                yeni.PropertyChanged += VmPropertyChanged;

            // Refreshing here shows a preview at once, before any property changes.
            OnizlemeTazele();
        }

        private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnizlemeTazele();
        }

        private void OnizlemeTazele()
        {
            var vm = DataContext as UretimEtiketiViewModel;
            // A context that raises PropertyChanged but is not UretimEtiketiViewModel stays
            // subscribed yet never refreshes.
            if (vm != null)
            {
                // The whole visual is rebuilt for any property, with null passed in.
                EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur(null);
            }
        }
    }
}
