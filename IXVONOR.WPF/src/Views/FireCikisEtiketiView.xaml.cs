/*
 * Keeps the label preview current: each DataContext swap, and every property change raised by the
 * view model, rebuilds the preview host's child from EtiketGorseliOlustur.
 */
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views;

/// <summary>
/// Fire Çıkış etiketinin önizlemesi: ViewModel'de bir özellik değiştikçe etiket görseli
/// yeniden oluşturulur (EtiketGorseliOlustur).
/// </summary>
public partial class FireCikisEtiketiView : UserControl
{
    public FireCikisEtiketiView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Detach from the old view model so it stops triggering rebuilds here.
        if (e.OldValue is System.ComponentModel.INotifyPropertyChanged eskiVm)
            eskiVm.PropertyChanged -= VmPropertyChanged;
        if (e.NewValue is System.ComponentModel.INotifyPropertyChanged yeniVm)
            yeniVm.PropertyChanged += VmPropertyChanged;
        // Rebuild now so existing values show before any change is raised.
        OnizlemeTazele();
    }

    private void VmPropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e) => OnizlemeTazele();

    private void OnizlemeTazele()
    {
        // Other DataContext types leave the current preview untouched.
        if (DataContext is FireCikisEtiketiViewModel vm)
            EtiketOnizlemeHost.Child = vm.EtiketGorseliOlustur();
    }
}
