/*
 * Models an order header that doubles as a bindable view model: stored fields for dates, numbers,
 * customer, warehouse, season and batch sit beside NotMapped display fields. Aktarildi and Onay
 * drive three derived status properties (text, background colour, foreground colour), and their
 * setters raise PropertyChanged for those as well so bound views refresh. Order lines are held in
 * an ObservableCollection for list binding, and IsExpanded is a UI-only flag that also notifies.
 */
using IXVONOR.Core.Enums;
using IXVONOR.Core.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSiparisMaster : IEntity, IAuditable, INotifyPropertyChanged
    {
        /// <summary>
        /// Only the IsExpanded, Detaylar, Aktarildi and Onay setters raise this event; plain
        /// auto-properties such as FisNo or Tarih change without any notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // Entity alanları
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public int EntegrasyonId { get; set; }
        public DateTime Tarih { get; set; }
        public DateTime TeslimTarihi { get; set; }
        public string FisNo { get; set; }
        public string BelgeNo { get; set; }
        public int MusteriId { get; set; }
        public int DepoId { get; set; }
        public string LogoFisNo { get; set; }
        public int? LogoLogicalRef { get; set; }

        public int? SezonId { get; set; }

        private bool _aktarildi;
        /// <summary>
        /// The setter stores the value and raises four notifications, because DurumMetni,
        /// DurumArkaPlan and DurumOnPlan all read _aktarildi; it raises them even when the value
        /// has not changed.
        /// </summary>
        public bool Aktarildi
        {
            get => _aktarildi;
            set { _aktarildi = value; OnPropertyChanged(nameof(Aktarildi)); OnPropertyChanged(nameof(DurumMetni)); OnPropertyChanged(nameof(DurumArkaPlan)); OnPropertyChanged(nameof(DurumOnPlan)); }
        }

        private bool _onay;
        /// <summary>
        /// Follows the same pattern as Aktarildi, since the three status properties also read
        /// _onay.
        /// </summary>
        public bool Onay
        {
            get => _onay;
            set { _onay = value; OnPropertyChanged(nameof(Onay)); OnPropertyChanged(nameof(DurumMetni)); OnPropertyChanged(nameof(DurumArkaPlan)); OnPropertyChanged(nameof(DurumOnPlan)); }
        }

        public bool Aktif { get; set; }
        public SiparisTipi SiparisTipi { get; set; }

        public int? SiparisPartiId { get; set; }

        // [NotMapped] display alanları
        [NotMapped] public string MusteriKodu { get; set; }
        [NotMapped] public string MusteriUnvan { get; set; }
        [NotMapped] public string PartiKodu { get; set; }

        private bool _isExpanded;
        [NotMapped]
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        // Detay koleksiyonu — ListView binding için
        [NotMapped]
        public ObservableCollection<IxvonorSiparisDetay> Detaylar
        {
            get => _detaylar;
            // Replacing the collection raises Detaylar; adding or removing items in the existing
            // collection is reported by the collection's own CollectionChanged instead.
            set { _detaylar = value; OnPropertyChanged(nameof(Detaylar)); }
        }

        [NotMapped]
        public string DurumMetni
        {
            // Aktarildi is checked first, so an order that is both approved and transferred shows
            // "Aktarıldı"; with neither flag set it shows "Bekliyor".
            get
            {
                if (_aktarildi) return "Aktarıldı";
                if (_onay) return "Onaylandı";
                return "Bekliyor";
            }
        }

        [NotMapped]
        public string DurumArkaPlan
        {
            get
            {
                // Colours are returned as hex strings and follow the same precedence as
                // DurumMetni.
                if (_aktarildi) return "#DBEAFE"; // mavi
                if (_onay) return "#D1FAE5"; // yeşil
                return "#F3F4F6"; // gri
            }
        }

        [NotMapped]
        public string DurumOnPlan
        {
            get
            {
                if (_aktarildi) return "#1D4ED8";
                if (_onay) return "#065F46";
                return "#6B7280";
            }
        }

        [NotMapped]
        public string DepoAdi { get; set; }

        [NotMapped]
        public string SiparisTipiAdi
        {
            get
            {
                // Unknown values keep their number, e.g. (SiparisTipi)7 gives "7 - Bilinmiyor",
                // unlike IxvonorSiparisEkKriter.SiparisTipiAdi, which returns only "Bilinmiyor".
                switch (SiparisTipi)
                {
                    case SiparisTipi.Stok: return "Stok";
                    case SiparisTipi.Ihracat: return "İhracat";
                    case SiparisTipi.Market: return "Market";
                    case SiparisTipi.Hal: return "Hal";
                    default: return $"{(int)SiparisTipi} - Bilinmiyor";
                }
            }
        }

        /// <summary>
        /// The initializer gives every new instance an empty collection, so Detaylar is not null
        /// unless a caller assigns null.
        /// </summary>
        private ObservableCollection<IxvonorSiparisDetay> _detaylar
            = new ObservableCollection<IxvonorSiparisDetay>();
    }
}
