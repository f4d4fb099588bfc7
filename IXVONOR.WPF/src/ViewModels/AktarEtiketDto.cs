/*
 * A selectable stock label row for the order-transfer screen. Every member except IsSelected is a
 * plain value, while IsSelected notifies on each set so that bound checkboxes follow selections
 * changed from code.
 */
using System.ComponentModel;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Etiketleri Siparişe Aktar ekranında stoktaki bir etiket. IsSelected "tümünü seç/temizle"
    /// ile koddan da değiştiği için bildirim verir.
    /// </summary>
    public class AktarEtiketDto : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int LogicalRef { get; set; }
        public long EtiketNumarasi { get; set; }
        public int StokId { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string BirimKodu { get; set; }
        public string Sezon { get; set; }
        public int EvrakTipi { get; set; }
        public string EvrakTipiAdi { get; set; }
        public string MusteriAdi { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // Raises PropertyChanged on every set, even when the value does not change.
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
