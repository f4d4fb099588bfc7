/*
 * Runs a free-production weighing screen. The user picks a season and a stock item or open work
 * order, chooses a unit and lookup values, reads the gross weight from a serial scale, and prints
 * or updates a label; the screen then lists the evrak type 17 movements. LoadAsync fills seasons,
 * stocks, producers, customers and lookups on a worker thread. Setting SeciliSezon, SeciliStok or
 * SeciliBirim triggers further loads and a tare lookup, and the weight setters keep net and gross
 * in step. The shared _isFiltering*, _isSetting*FromHareket and _isLoadingHareketToForm flags mute
 * setter side effects while lists are rebuilt or a stored movement is copied into the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IXVONOR.Data.Context;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using System.Data.SqlClient;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Screen state for free production. It relies on BaseViewModel for OnPropertyChanged,
    /// StatusMessage, IsBusy and the LoadAsync override. Nearly every public setter has side
    /// effects, such as reloading lists, recomputing weights or querying the database. When
    /// changing a setter, follow which guard flags it checks, because other methods set those flags
    /// to suppress exactly those side effects.
    /// </summary>
    public class SerbestUretimViewModel : BaseViewModel
    {
        #region Fields
        private readonly IxvonorDbContext _context;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Season code given to the constructor. LoadSezonlar marks the season whose Kodu equals
        /// this text as selected. That selection sets SeciliSezon, and every season-dependent load
        /// follows from it. If no season matches, the screen stays without a season.
        /// </summary>
        private string _seciliSezonKodu;
        private string _stokArama;
        /// <summary>
        /// Starts true. A stable scale reading sets it to false. Typing a gross or net weight while
        /// the scale is not being read sets it back to true. The value is passed to the label view
        /// model so the label shows whether the weight was typed or weighed.
        /// </summary>
        private bool _isManuelKayit = true;
        private DateTime _tarihFiltreBaslangic;
        private DateTime _tarihFiltreBitis;
        private string _seciliTarihFiltre;
        private StokDto _seciliStok;
        private double _miktar;
        private int _seleSayisi = 1;
        private IxvonorSeleler _seciliSele;
        private IxvonorTransPaletler _seciliTranspalet;
        private IxvonorPaletler _seciliPalet;
        private IxvonorAdresler _seciliDepo;
        private IxvonorBolgeler _seciliBolge;
        private IxvonorKaliteKodlari _seciliKalite;
        private IxvonorMakineler _seciliMakine;
        private IxvonorVardiyalar _seciliVardiya;
        private IxvonorCesitler _seciliCesit;
        private IxvonorGgnLotNolar _seciliGgnLotNo;
        private IxvonorLojistikFirmasi _seciliLojistikFirma;
        private IxvonorPlakalar _seciliPlaka;
        private IxvonorPartiler _seciliParti;
        private MusteriDisplayItem _seciliUretici;
        private StokBirimDto _seciliBirim;
        private string _aciklama;
        private string _belgeNo;
        private double _brutAgirlik;
        private double _netAgirlik;
        private double _orjNet;
        private double _orjBrut;
        private bool _teraziOkuyor;
        /// <summary>
        /// Stays YeniKayit unless a listed movement with a numeric label number above zero is
        /// selected. In that case SelectedHareketOzeti switches it to Guncelle, and the label
        /// window receives this mode.
        /// </summary>
        private EtiketIslemModu _etiketIslemModu = EtiketIslemModu.YeniKayit;
        private long? _mevcutEtiketNumarasi;

        // Filtre flag'leri
        private bool _isFilteringBolgeler = false;
        /// <summary>
        /// While true, SeciliUretici ignores null (a ComboBox drops its selection during a
        /// rebuild), and UreticiyeGoreGgnSec returns at once. So a producer auto-selected during a
        /// list rebuild never triggers the GGN prompt.
        /// </summary>
        private bool _isFilteringUreticiler = false;
        private bool _isSettingUreticiFromHareket = false;  // GGN otomasyonunu atlatmak için
        /// <summary>
        /// While true, SeciliPlaka ignores null so that rebuilding Plakalar does not wipe the
        /// chosen plate. FiltrelePlakalar also uses the flag to block reentry.
        /// </summary>
        private bool _isFilteringPlakalar = false;
        /// <summary>
        /// While true, SeciliStok ignores a null value. This covers the ListBox dropping its
        /// SelectedItem while Stoklar is cleared and refilled by LoadStoklar, FiltreleStoklar or
        /// LoadLookupVerileri.
        /// </summary>
        private bool _isFilteringStoklar = false;
        private bool _isSettingStokFromHareket = false;  // Hareket'ten seçilirken sele sayısını sıfırlamayı atlamak icin
        /// <summary>
        /// True while a stored movement is copied into the form. It stops DaraHesapla from
        /// overwriting the stored tare, stops the PALET rule from forcing Miktar to 1, stops
        /// SeciliMusteri from reloading the movement list, and stops the stock setter from
        /// re-reading the crate count.
        /// </summary>
        private bool _isLoadingHareketToForm = false;

        // Koleksiyonlar
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private ObservableCollection<StokDto> _stoklar;
        private ObservableCollection<MusteriDisplayItem> _ureticiler;
        private ObservableCollection<IxvonorSeleler> _seleler;
        private ObservableCollection<IxvonorTransPaletler> _transpaletler;
        private ObservableCollection<IxvonorPaletler> _paletler;
        private ObservableCollection<IxvonorAdresler> _depolar;
        private ObservableCollection<IxvonorBolgeler> _bolgeler;
        private ObservableCollection<IxvonorKaliteKodlari> _kaliteler;
        private ObservableCollection<IxvonorMakineler> _makineler;
        private ObservableCollection<IxvonorVardiyalar> _vardiyalar;
        private ObservableCollection<IxvonorCesitler> _cesitler;
        private ObservableCollection<IxvonorGgnLotNolar> _ggnLotNolar;
        private ObservableCollection<IxvonorLojistikFirmasi> _lojistikFirmalari;
        private ObservableCollection<IxvonorPlakalar> _plakalar;
        private ObservableCollection<IxvonorPartiler> _partiler;
        private ObservableCollection<StokBirimDto> _birimler;
        private ObservableCollection<HareketOzeti> _hareketOzetiListesi;
        private HareketOzeti _selectedHareketOzeti;
        private List<StokDto> _cachedStoklar;  // Tüm stokları cache'le, filtreleme için
        /// <summary>
        /// Full producer list from LoadUreticiler. FiltreleUreticiler searches this list rather
        /// than the visible Ureticiler, so narrowing the search and then widening it again brings
        /// back items that were hidden.
        /// </summary>
        private List<MusteriDisplayItem> _cachedUreticiler;
        private List<IxvonorBolgeler> _cachedBolgeler;
        /// <summary>
        /// Set only by LoadPlakalar, and null when no logistics company is selected.
        /// FiltrelePlakalar returns early on null, so plate search has no effect until a company is
        /// chosen.
        /// </summary>
        private List<IxvonorPlakalar> _cachedPlakalar;

        // Üretim İş Emri bağlı satır koleksiyonu (sol panel ComboBox'ı için)
        private ObservableCollection<UretimIsEmriSatiri> _uretimIsEmirleri;
        /// <summary>
        /// Work-order tracking values. OnUretimIsEmriSecildi copies them from the selected row,
        /// storing zero ids as null. They are cleared when the selection is removed or when the
        /// work order drops out of the open list after a print.
        /// </summary>
        private UretimIsEmriSatiri _seciliUretimIsEmri;
        private int? _uretimIsEmriId;
        private string _uretimIsEmriNo;
        private int? _uretimSiparisId;
        private int? _uretimSiparisDetayId;
        private int? _uretimMusteriId;
        private bool _otomatikIsEmriSecim;     // Otomatik seçilen iş emriyse kalan miktar uyarısı gösterme
        private string _siparisDetayOzet;      // Seçili iş emrinin sipariş detayı özet satırı
        #endregion

        #region Arama Properties
        private string _ureticiArama;
        private string _bolgeArama;
        private string _plakaArama;
        private double _receteDara;
        /// <summary>
        /// Tare used in the net and gross calculation. It is written either by code through
        /// DarayiKoddanAyarla or by the user through the HesaplananDara binding.
        /// </summary>
        private double _hesaplananDara;
        /// <summary>
        /// True once the tare was typed by the user or restored from a stored movement. While it is
        /// true, DaraHesapla still updates ReceteDara but leaves HesaplananDara alone. Choosing a
        /// different stock item resets it to false.
        /// </summary>
        private bool _daraManuelGirildi = false;
        /// <summary>
        /// Set only inside DarayiKoddanAyarla. It tells the HesaplananDara setter that the change
        /// came from code, so the setter does not mark the tare as manual.
        /// </summary>
        private bool _daraKoddanAyarlaniyor = false;

        /// <summary>
        /// Search text for producers. Each real change re-runs the fuzzy filter over
        /// _cachedUreticiler. The equality check skips the refilter when the binding writes back
        /// the same text.
        /// </summary>
        public string UreticiArama
        {
            get => _ureticiArama;
            set
            {
                if (_ureticiArama == value) return;
                _ureticiArama = value;
                OnPropertyChanged("UreticiArama");
                FiltreleUreticiler();
            }
        }

        public string BolgeArama
        {
            get => _bolgeArama;
            set
            {
                if (_bolgeArama == value) return;
                _bolgeArama = value;
                OnPropertyChanged("BolgeArama");
                FiltreleBolgeler();
            }
        }

        public string PlakaArama
        {
            get => _plakaArama;
            set
            {
                if (_plakaArama == value) return;
                _plakaArama = value;
                OnPropertyChanged("PlakaArama");
                FiltrelePlakalar();
            }
        }

        /// <summary>
        /// Stock search text. The SeciliStok setter writes the chosen stock code here, which
        /// narrows Stoklar to that code. The rebuild then runs with _isFilteringStoklar set, so the
        /// ListBox's temporary null does not clear the selection.
        /// </summary>
        public string StokArama
        {
            get => _stokArama;
            set
            {
                if (_stokArama == value) return;
                _stokArama = value;
                OnPropertyChanged("StokArama");
                FiltreleStoklar();
            }
        }
        public ObservableCollection<UretimIsEmriSatiri> UretimIsEmirleri
        {
            get => _uretimIsEmirleri;
            set { _uretimIsEmirleri = value; OnPropertyChanged("UretimIsEmirleri"); }
        }

        /// <summary>
        /// The setter has no equality check, so assigning the same row again reruns
        /// OnUretimIsEmriSecildi. That resets Miktar to 1, re-reads the crate count and reloads
        /// order lines. EtiketYazdir relies on this when it reselects the work order after a print.
        /// </summary>
        public UretimIsEmriSatiri SeciliUretimIsEmri
        {
            get => _seciliUretimIsEmri;
            set { _seciliUretimIsEmri = value; OnPropertyChanged("SeciliUretimIsEmri"); OnUretimIsEmriSecildi(); }
        }

        // Sipariş detay satırları (seçili iş emrinin SIPARISID'sindeki IXVONOR_SIPARISDETAY satırları) — salt okunur GRID
        public ObservableCollection<SiparisSatirDetay> SiparisSatirlari { get; } = new ObservableCollection<SiparisSatirDetay>();

        public string SiparisDetayOzet
        {
            get => _siparisDetayOzet;
            set { _siparisDetayOzet = value; OnPropertyChanged("SiparisDetayOzet"); }
        }

        // İş emri listesi için parti filtresi
        private List<UretimIsEmriSatiri> _tumUretimIsEmirleri = new List<UretimIsEmriSatiri>();
        /// <summary>
        /// The list of party filters always starts with "(Tümü)", which PartiFiltreUygula treats as
        /// no filter. LoadUretimIsEmirleri rebuilds the entries after it.
        /// </summary>
        public ObservableCollection<string> PartiFiltreListesi { get; } = new ObservableCollection<string> { "(Tümü)" };
        private string _seciliPartiFiltre = "(Tümü)";
        /// <summary>
        /// Each assignment filters the work-order list again and, through PartiFiltreUygula,
        /// reloads the movement list. LoadUretimIsEmirleri writes the backing field directly so
        /// that it can apply the filter once itself.
        /// </summary>
        public string SeciliPartiFiltre
        {
            get => _seciliPartiFiltre;
            set { _seciliPartiFiltre = value; OnPropertyChanged("SeciliPartiFiltre"); PartiFiltreUygula(); }
        }

        // Seçili filtreye göre tamamlanmamış iş emirlerini listeler, hareket listesini yeniler
        private void PartiFiltreUygula()
        {
            // Runs through Dispatcher.Invoke because it can be reached from the LoadAsync worker
            // thread via SeciliSezon and LoadUretimIsEmirleri. When already on the UI thread,
            // Invoke runs the body immediately.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                string filtre = _seciliPartiFiltre;
                UretimIsEmirleri.Clear();
                // Completed rows are always hidden. With filter "P1", only rows whose PartiNo is
                // exactly "P1" stay. A null, empty or "(Tümü)" filter keeps every open row.
                foreach (var iy in _tumUretimIsEmirleri.Where(x => !x.Tamamlandi && (string.IsNullOrEmpty(filtre) || filtre == "(Tümü)" || x.PartiNo == filtre)))
                    UretimIsEmirleri.Add(iy);
                LoadHareketler();
            });
        }

        /// <summary>
        /// There is no equality check, so selecting the already selected season reloads everything.
        /// When LoadSezonlar sets this inside its dispatcher callback, all of these database loads
        /// run on the UI thread.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged("SeciliSezon");

                // Stocks, producers and lookups are loaded before the work orders. Each of these
                // loads reads season parameters keyed by the new SeciliSezon.
                LoadStoklar();
                LoadUreticiler();
                LoadLookupVerileri();

                // Önceki seçimleri temizle
                _isSettingStokFromHareket = true;
                // Clearing the stock also clears Partiler and Birimler, because the stock setter's
                // LoadPartiler and LoadBirimler take their null branches.
                SeciliStok = null;
                _isSettingStokFromHareket = false;
                
                // Also reloads the movement list for the new season, both inside PartiFiltreUygula
                // and again at its own end.
                LoadUretimIsEmirleri();
            }
        }
        public bool IsManuelKayit
        {
            get => _isManuelKayit;
            set
            {
                _isManuelKayit = value;
                OnPropertyChanged("IsManuelKayit");
            }
        }

        // Etiket işlem modu: Yeni mi Güncelleme mi
        public EtiketIslemModu EtiketIslemModu
        {
            get => _etiketIslemModu;
            set
            {
                _etiketIslemModu = value;
                OnPropertyChanged("EtiketIslemModu");
            }
        }

        // Mevcut etiket numarası (Güncelleme modunda)
        public long? MevcutEtiketNumarasi
        {
            get => _mevcutEtiketNumarasi;
            set
            {
                _mevcutEtiketNumarasi = value;
                OnPropertyChanged("MevcutEtiketNumarasi");
            }
        }

        /// <summary>
        /// Lower bound of the movement list's date filter. The setter only notifies and does not
        /// reload. UygulaTarihFiltresi writes the field and then reloads the list itself.
        /// </summary>
        public DateTime TarihFiltreBaslangic
        {
            get => _tarihFiltreBaslangic;
            set { _tarihFiltreBaslangic = value; OnPropertyChanged("TarihFiltreBaslangic"); }
        }

        public DateTime TarihFiltreBitis
        {
            get => _tarihFiltreBitis;
            set { _tarihFiltreBitis = value; OnPropertyChanged("TarihFiltreBitis"); }
        }

        /// <summary>
        /// Each assignment recomputes the range and reloads the list, even for an unknown key,
        /// which keeps the previous range. The four date commands assign "Bugun", "Son2Gun",
        /// "BuHafta" or "Son15Gun".
        /// </summary>
        public string SeciliTarihFiltre
        {
            get => _seciliTarihFiltre;
            set
            {
                _seciliTarihFiltre = value;
                OnPropertyChanged("SeciliTarihFiltre");
                UygulaTarihFiltresi();
            }
        }

        /// <summary>
        /// Main selection, with side effects. It may reset the manual-tare flag, may read the crate
        /// count from the stock card, fills the search box, and reloads parties and units. Loading
        /// units auto-selects the first unit, which then triggers the tare lookup.
        /// </summary>
        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                // Each assignment is written to the log file together with the two guard flags, so
                // the order of selections and rebuilds can be traced afterwards.
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");

                // FiltreleStoklar tarafından koleksiyon yeniden kurulurken ListBox
                // SelectedItem'ı null'a düşürüyor; bunu "kullanıcı stok seçimini kaldırdı"
                // sanıp tüm formu temizlemesin.
                if (_isFilteringStoklar && value == null) return;

                // The change test compares LogicalRef, not object identity. A fresh StokDto with
                // the same reference, as built by OnUretimIsEmriSecildi, counts as unchanged and
                // keeps a typed tare. A different item resets it, so the recipe tare applies
                // again.
                int? oncekiStokId = _seciliStok?.LogicalRef;
                bool degisti = oncekiStokId != value?.LogicalRef;
                if (degisti) _daraManuelGirildi = false;
                _seciliStok = value;

                // Stok seçilince: ürünün üretim sele sayısı hareket
                // yüklemesi DIŞINDA otomatik set edilir; kullanıcı sonradan elle değiştirebilir
                if (degisti && value != null && !_isSettingStokFromHareket && !_isLoadingHareketToForm)
                    SeleSayisiniStoktanAyarla(value.LogicalRef);
                // The dependent display properties and IsStockSelected are notified every time, so
                // their bindings and the EtiketYazdir CanExecute predicate can re-evaluate.
                OnPropertyChanged("SeciliStok");
                OnPropertyChanged("MevcutStokKodu");
                OnPropertyChanged("MevcutStokAdi");
                OnPropertyChanged("IsStockSelected");

                // Stok seçildiğinde arama kutusunu doldur
                // Hareket'ten secilirken SetStokDtoSilently zaten doldurur
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    // Assigning the code narrows Stoklar to matching items, and the dropped
                    // ListBox selection is ignored because FiltreleStoklar runs with
                    // _isFilteringStoklar set. The OnPropertyChanged that follows is not needed
                    // when the value changed, since the setter raises it too.
                    StokArama = _seciliStok.StokKodu;
                    OnPropertyChanged("StokArama");
                }

                // Stok seçilince partileri ve birimleri yükle
                LoadPartiler();
                // Both loads run on every assignment, even an unchanged one. LoadBirimler selects
                // the first unit, so SeciliBirim and the tare are recalculated each time a stock
                // is assigned.
                LoadBirimler();
            }
        }
        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";
        /// <summary>
        /// A stock counts as selected only with LogicalRef above 1 and a non-blank code. For
        /// example, a StokDto with LogicalRef 0 fails. This gates printing and scale reading.
        /// </summary>
        public bool IsStockSelected => SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        /// <summary>
        /// Every change recomputes net from the current gross. TerazidenOku, TartimZorunluUyar and
        /// IsEmriMiktarAsimiUyar all require a value above zero.
        /// </summary>
        public double Miktar
        {
            get => _miktar;
            set
            {
                _miktar = value;
                OnPropertyChanged("Miktar");
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// Crate count. It enters the weight helper only through EtkinSeleSayisi, which turns it
        /// into 1 when the season parameter says crates are not part of the net.
        /// </summary>
        public int SeleSayisi
        {
            get => _seleSayisi;
            set
            {
                _seleSayisi = value;
                OnPropertyChanged("SeleSayisi");
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// Recomputes net on change. HesaplaAgirlik does not read SeciliSele.Agirlik. That weight
        /// is passed only to the label view model.
        /// </summary>
        public IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set
            {
                _seciliSele = value;
                OnPropertyChanged("SeciliSele");
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// The transpallet weight is one input of both the net and the reverse gross calculation,
        /// so changing the selection recomputes net from the current gross.
        /// </summary>
        public IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set
            {
                _seciliTranspalet = value;
                OnPropertyChanged("SeciliTranspalet");
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// As with the transpallet, the pallet's Agirlik feeds NetAgirlikHesabi. A null selection
        /// counts as weight 0.
        /// </summary>
        public IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set
            {
                _seciliPalet = value;
                OnPropertyChanged("SeciliPalet");
                HesaplaAgirlik();
            }
        }

        public IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set { _seciliParti = value; OnPropertyChanged("SeciliParti"); }
        }

        /// <summary>
        /// Selecting a unit recalculates the tare for the stock and unit pair before the PALET rule
        /// runs.
        /// </summary>
        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                _seciliBirim = value;
                OnPropertyChanged("SeciliBirim");
                // Trace: a unit with code " palet " and Miktar 5 gives tare from the recipe, then
                // Miktar becomes 1 and net is recomputed. The comparison trims the code and
                // ignores case. It is skipped while a movement is loaded, so the stored quantity
                // is kept.
                DaraHesapla();

                // Otomatik palet+adet kuralı: PALET seçilince miktar 1 OLMALI (LOGO).
                if (!_isLoadingHareketToForm && value != null &&
                    string.Equals((value.BirimKodu ?? "").Trim(), "PALET", StringComparison.OrdinalIgnoreCase) &&
                    Miktar != 1) Miktar = 1;
            }
        }
            /// <summary>
            /// Tare from the recipe helper, kept for display. HesaplananDara is the value actually
            /// used in calculations.
            /// </summary>
            public double ReceteDara
        {
            get => _receteDara;
            set { _receteDara = value; OnPropertyChanged("ReceteDara"); }
        }

        /// <summary>
        /// An unchanged value returns early. Otherwise any change that does not come through
        /// DarayiKoddanAyarla counts as typed by the user. Every real change recomputes net.
        /// </summary>
        public double HesaplananDara
        {
            get => _hesaplananDara;
            set
            {
                // This check also means that when code sets the same tare again, the manual flag
                // is not touched.
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // User edits set the flag. From then on, DaraHesapla stops overwriting the tare
                // until a different stock clears the flag.
                if (!_daraKoddanAyarlaniyor)
                    _daraManuelGirildi = true;
                OnPropertyChanged("HesaplananDara");
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// Wraps the write in the flag. The finally block resets the flag even if a listener
        /// throws, so later user edits are still detected as manual.
        /// </summary>
        private void DarayiKoddanAyarla(double deger)
        {
            _daraKoddanAyarlaniyor = true;
            try { HesaplananDara = deger; }
            finally { _daraKoddanAyarlaniyor = false; }
        }

        /// <summary>
        /// Fills ReceteDara from the recipe helper, and copies it into HesaplananDara unless the
        /// tare is manual. It runs when the unit changes and after a work order is chosen.
        /// </summary>
        private void DaraHesapla()
        {
            // Hareketten form doldurulurken dara yeniden hesaplanmaz
            if (_isLoadingHareketToForm) return;
            // Example: with stock code blank or no unit selected, ReceteDara becomes 0, and so
            // does HesaplananDara when the tare is not manual.
            string stok = SeciliStok?.StokKodu;
            string birim = SeciliBirim?.BirimKodu;
            if (string.IsNullOrWhiteSpace(stok) || string.IsNullOrWhiteSpace(birim))
            {
                ReceteDara = 0d;
                if (!_daraManuelGirildi) DarayiKoddanAyarla(0d);
                return;
            }

            // The helper receives the stock code and unit code. If it returns 1.5, ReceteDara
            // becomes 1.5, and HesaplananDara becomes 1.5 unless the user typed a tare earlier.
            double dara = Helpers.UrunDaraHesaplayici.UrunDaraHesaplaLogoReceteden(stok, birim);
            ReceteDara = dara;
            if (!_daraManuelGirildi) DarayiKoddanAyarla(dara);
        }

        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged("Aciklama"); }
        }

        public string BelgeNo
        {
            get => _belgeNo;
            set { _belgeNo = value; OnPropertyChanged("BelgeNo"); }
        }

        public IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set { _seciliDepo = value; OnPropertyChanged("SeciliDepo"); }
        }

        /// <summary>
        /// The null guard keeps the chosen region while FiltreleBolgeler or LoadLookupVerileri
        /// clear and refill Bolgeler.
        /// </summary>
        public IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set 
            { 
                if (_isFilteringBolgeler && value == null) return;
                _seciliBolge = value; 
                OnPropertyChanged("SeciliBolge"); 
            }
        }

        public IxvonorKaliteKodlari SeciliKalite
        {
            get => _seciliKalite;
            set { _seciliKalite = value; OnPropertyChanged("SeciliKalite"); }
        }

        public IxvonorMakineler SeciliMakine
        {
            get => _seciliMakine;
            set { _seciliMakine = value; OnPropertyChanged("SeciliMakine"); }
        }

        public IxvonorVardiyalar SeciliVardiya
        {
            get => _seciliVardiya;
            set { _seciliVardiya = value; OnPropertyChanged("SeciliVardiya"); }
        }

        public IxvonorCesitler SeciliCesit
        {
            get => _seciliCesit;
            set { _seciliCesit = value; OnPropertyChanged("SeciliCesit"); }
        }

        public IxvonorGgnLotNolar SeciliGgnLotNo
        {
            get => _seciliGgnLotNo;
            set { _seciliGgnLotNo = value; OnPropertyChanged("SeciliGgnLotNo"); }
        }

        /// <summary>
        /// Every assignment reloads the plates for the company, synchronously. A null company
        /// clears Plakalar and _cachedPlakalar. Code that picks a plate must therefore set the
        /// company first.
        /// </summary>
        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set
            {
                _seciliLojistikFirma = value;
                OnPropertyChanged("SeciliLojistikFirma");
                LoadPlakalar();
            }
        }

        /// <summary>
        /// Null is ignored only while FiltrelePlakalar rebuilds the list. Elsewhere, for example in
        /// FormuTemizle, null clears the plate.
        /// </summary>
        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set 
            { 
                if (_isFilteringPlakalar && value == null) return;
                _seciliPlaka = value; 
                OnPropertyChanged("SeciliPlaka"); 
            }
        }

        /// <summary>
        /// After a user selection, UreticiyeGoreGgnSec may pick, clear or ask for the GGN lot
        /// number. Selections made while loading a movement or rebuilding lists skip it.
        /// </summary>
        public MusteriDisplayItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                if (_isFilteringUreticiler && value == null) return;
                _seciliUretici = value;
                OnPropertyChanged("SeciliUretici");
                UreticiyeGoreGgnSec();
            }
        }

        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// The chosen customer filters the movement list and is required by
        /// ValidateAndConfirmAlanlar before saving or printing.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged("SeciliMusteri");
                // Otomatik arama metni doldurma.
                if (value != null && !_isFilteringMusteri)
                {
                    // The flag is raised while the search text is written directly. This keeps
                    // FiltreleMusteri from narrowing MusteriList to the chosen customer, so the
                    // full list stays available.
                    _isFilteringMusteri = true;
                    _musteriArama = value.DisplayText;
                    OnPropertyChanged("MusteriArama");
                    _isFilteringMusteri = false;
                }
                // Hareket listesi müşteriye göre süzülür
                if (!_isLoadingHareketToForm) LoadHareketler();
            }
        }

        private string _musteriArama;
        /// <summary>
        /// Each real change filters MusteriList from _allMusteri. Writes made from SeciliMusteri
        /// bypass this setter by using the field.
        /// </summary>
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged("MusteriArama");
                FiltreleMusteri();
            }
        }

        /// <summary>
        /// Guard shared by SeciliMusteri, MusteriTemizle and FiltreleMusteri. It suppresses
        /// filtering while code writes the search text.
        /// </summary>
        private bool _isFilteringMusteri = false;
        /// <summary>
        /// Full customer list from LoadMusteriler. It starts empty, so filtering before the first
        /// load shows nothing.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();

        /// <summary>
        /// Case-insensitive substring search on "Kodu Unvan". For example, Kodu "M01" with Unvan
        /// "Ornek" gives "m01 ornek", which matches "01 orn" but not "ornek m01". A blank search
        /// shows every customer.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteri == null) return;
            // The search is trimmed and lower-cased once, and each candidate is lower-cased the
            // same way, so matching ignores case.
            var arama = _musteriArama?.Trim().ToLowerInvariant();
            var filtreli = string.IsNullOrWhiteSpace(arama)
                ? _allMusteri
                : _allMusteri.Where(m => (m.Kodu + " " + m.Unvan).ToLowerInvariant().Contains(arama));
            MusteriList.Clear();
            foreach (var m in filtreli) MusteriList.Add(m);
        }

        /// <summary>
        /// Clears the customer filter. The movement list reloads without a customer condition
        /// (SeciliMusteri's setter calls LoadHareketler), and then the full customer list is shown
        /// again.
        /// </summary>
        private void MusteriTemizle()
        {
            // Under the flag, the null assignment does not touch the search text. The text is then
            // blanked directly, and both bindings are notified.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            _musteriArama = "";
            OnPropertyChanged("SeciliMusteri");
            OnPropertyChanged("MusteriArama");
            _isFilteringMusteri = false;
            // Runs after the flag drops, so the empty search actually refills MusteriList with
            // every customer.
            FiltreleMusteri();
        }

        /// <summary>
        /// Loads the customer list for evrak type 17. An optional extra criterion comes from the
        /// newest active IXVONOR_EVRAKTIPIKRITER row and is passed through KriterGuvenlik before
        /// it is appended as a WHERE clause. Any failure leaves the previous list and is swallowed.
        /// </summary>
        private void LoadMusteriler()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;
                // When the session has no firm selected, 126 is used. The number becomes part of
                // the view name.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                // Serbest Uretim musteri ekkriter IXVONOR_EVRAKTIPIKRITER'den okunur.
                // MusteriEkKriter: 17 - Serbest Uretim
                string? musteriEkKriter = null;
                // Built locally and published only after the reader finishes, so a failed query
                // leaves the previous list in place.
                var liste = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var kc = new SqlCommand(
                        "SELECT TOP 1 MUSTERIEKKRITER FROM IXVONOR_EVRAKTIPIKRITER " +
                        "WHERE EVRAKTIPI=@et AND ISNULL(AKTIF,1)=1 ORDER BY LOGICALREF DESC", conn))
                    {
                        // The evrak type comes from the enum value for free production. The newest
                        // active criterion row wins, and a null AKTIF counts as active.
                        kc.Parameters.AddWithValue("@et", (int)NorveliaVeLogoEvrakTipi.SerbestUretim);
                        object kobj = kc.ExecuteScalar();
                        // A missing row or a database NULL leaves no extra criterion, so every
                        // customer in the view is listed.
                        musteriEkKriter = kobj == null || kobj == DBNull.Value ? null : kobj.ToString();
                    }
                    using (var cmd = new SqlCommand(
                        IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                            $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}",
                            IXVONOR.WPF.Services.KriterGuvenlik.Temizle(musteriEkKriter, "SerbestUretim.MusteriEkKriter")) +
                        " ORDER BY UNVAN", conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            liste.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                Kodu = rdr["KODU"]?.ToString(),
                                Unvan = rdr["UNVAN"]?.ToString()
                            });
                }
                // The master list is replaced before the visible list. The current search text is
                // not re-applied, so the visible list shows every customer.
                _allMusteri = liste;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    MusteriList.Clear();
                    foreach (var m in liste) MusteriList.Add(m);
                });
            }
            catch (Exception) { }
        }

        private void UreticiyeGoreGgnSec()
        {
            // Returns when the producer was set by a list rebuild or by loading a movement, so a
            // stored or already chosen GGN is not replaced then.
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket) return;
            var ureticiKodu = _seciliUretici?.Kodu?.Trim();
            // A producer without a code, or an unloaded GGN list, leaves the GGN selection
            // unchanged.
            if (string.IsNullOrWhiteSpace(ureticiKodu) || GgnLotNolar == null) return;

            // GgnSecimKurali decides by comparing each GGN's MusteriKodu with the producer code
            // and the current GGN. It also returns the single match and the list of candidates.
            IXVONOR.Core.Helpers.GgnSecimSonucu karar = IXVONOR.Core.Helpers.GgnSecimKurali.Karar(
                GgnLotNolar, g => g.MusteriKodu, ureticiKodu, SeciliGgnLotNo,
                out var bulunansa, out var aday);
            // Reorders GgnLotNolar in place, keyed by MusteriKodu and Kodu. The warning below
            // tells the user the producer's GGNs are at the top of the list.
            IXVONOR.Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(
                GgnLotNolar, g => g.MusteriKodu, g => g.Kodu, ureticiKodu);

            // Outcomes not listed in the switch leave the current GGN selection as it is.
            switch (karar)
            {
                case IXVONOR.Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = bulunansa;
                    break;
                case IXVONOR.Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    // With several candidates, nothing is preselected. The user sees the count in
                    // the status bar and a window listing each code with its description in
                    // parentheses.
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{ureticiKodu} üreticisinin {aday.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    Views.BilgiMesajWindow.Goster("GGN Seçin",
                        $"{ureticiKodu} - {_seciliUretici?.Unvan} üreticisinin {aday.Count} GGN numarası var:\n\n" +
                        string.Join("\n", aday.Select(g => "• " + g.Kodu + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) +
                        $"\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        Views.BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                case IXVONOR.Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
            }
        }
        /// <summary>
        /// Typing a gross weight recomputes net, and marks the record as manual unless the scale
        /// read is in progress.
        /// </summary>
        public double BrutAgirlik
        {
            get => _brutAgirlik;
            set
            {
                _brutAgirlik = value;
                OnPropertyChanged("BrutAgirlik");
                HesaplaAgirlik();
                // TerazidenOku writes BrutAgirlik while TeraziOkuyor is still true, so this line
                // keeps the record non-manual, and the reader then sets IsManuelKayit to false
                // explicitly.
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        /// <summary>
        /// Typing a net weight recomputes the gross backwards with the same tare, crate and pallet
        /// inputs, and marks the entry as manual.
        /// </summary>
        public double NetAgirlik
        {
            get => _netAgirlik;
            set
            {
                _netAgirlik = value;
                OnPropertyChanged("NetAgirlik");
                // HesaplaAgirlik writes _netAgirlik directly instead of using this setter.
                // Otherwise net and gross setters would keep calling each other.
                HesaplaAgirlikTers();
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        /// <summary>
        /// Original net weight. Zero means not set. EtiketYazdir then sends the current net, and
        /// Guncelle fills the stored original from the old net on the first update.
        /// </summary>
        public double OrjNet
        {
            get => _orjNet;
            set { _orjNet = value; OnPropertyChanged("OrjNet"); }
        }

        public double OrjBrut
        {
            get => _orjBrut;
            set { _orjBrut = value; OnPropertyChanged("OrjBrut"); }
        }

        /// <summary>
        /// Drives the busy state of the scale read. Re-querying commands makes TerazidenOkuCommand
        /// disabled while reading, because its CanExecute is !TeraziOkuyor.
        /// </summary>
        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            set
            {
                _teraziOkuyor = value;
                OnPropertyChanged("TeraziOkuyor");
                // WPF only re-evaluates CanExecute when asked, so without this call the button
                // state would lag behind the reading state.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // Geçerli bir tartım (brüt > 0) alındı mı — Yazdır butonunun erişilebilirliği buna bağlı
        private bool _teraziOkundu;
        /// <summary>
        /// True after a stable reading above zero, or when a selected movement has a stored gross
        /// above zero. Saving, updating and clearing the form set it back to false.
        /// </summary>
        public bool TeraziOkundu
        {
            get => _teraziOkundu;
            set
            {
                _teraziOkundu = value;
                OnPropertyChanged("TeraziOkundu");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // Collections
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged("Sezonlar"); }
        }

        public ObservableCollection<StokDto> Stoklar
        {
            get => _stoklar;
            set { _stoklar = value; OnPropertyChanged("Stoklar"); }
        }

        public ObservableCollection<MusteriDisplayItem> Ureticiler
        {
            get => _ureticiler;
            set { _ureticiler = value; OnPropertyChanged("Ureticiler"); }
        }

        public ObservableCollection<IxvonorSeleler> Seleler
        {
            get => _seleler;
            set { _seleler = value; OnPropertyChanged("Seleler"); }
        }

        public ObservableCollection<IxvonorTransPaletler> Transpaletler
        {
            get => _transpaletler;
            set { _transpaletler = value; OnPropertyChanged("Transpaletler"); }
        }

        public ObservableCollection<IxvonorPaletler> Paletler
        {
            get => _paletler;
            set { _paletler = value; OnPropertyChanged("Paletler"); }
        }

        public ObservableCollection<IxvonorAdresler> Depolar
        {
            get => _depolar;
            set { _depolar = value; OnPropertyChanged("Depolar"); }
        }

        public ObservableCollection<IxvonorBolgeler> Bolgeler
        {
            get => _bolgeler;
            set { _bolgeler = value; OnPropertyChanged("Bolgeler"); }
        }

        public ObservableCollection<IxvonorKaliteKodlari> Kaliteler
        {
            get => _kaliteler;
            set { _kaliteler = value; OnPropertyChanged("Kaliteler"); }
        }

        public ObservableCollection<IxvonorMakineler> Makineler
        {
            get => _makineler;
            set { _makineler = value; OnPropertyChanged("Makineler"); }
        }

        public ObservableCollection<IxvonorVardiyalar> Vardiyalar
        {
            get => _vardiyalar;
            set { _vardiyalar = value; OnPropertyChanged("Vardiyalar"); }
        }

        public ObservableCollection<IxvonorCesitler> Cesitler
        {
            get => _cesitler;
            set { _cesitler = value; OnPropertyChanged("Cesitler"); }
        }

        public ObservableCollection<IxvonorGgnLotNolar> GgnLotNolar
        {
            get => _ggnLotNolar;
            set { _ggnLotNolar = value; OnPropertyChanged("GgnLotNolar"); }
        }

        public ObservableCollection<IxvonorLojistikFirmasi> LojistikFirmalari
        {
            get => _lojistikFirmalari;
            set { _lojistikFirmalari = value; OnPropertyChanged("LojistikFirmalari"); }
        }

        public ObservableCollection<IxvonorPlakalar> Plakalar
        {
            get => _plakalar;
            set { _plakalar = value; OnPropertyChanged("Plakalar"); }
        }

        public ObservableCollection<IxvonorPartiler> Partiler
        {
            get => _partiler;
            set { _partiler = value; OnPropertyChanged("Partiler"); }
        }

        public ObservableCollection<StokBirimDto> Birimler
        {
            get => _birimler;
            set { _birimler = value; OnPropertyChanged("Birimler"); }
        }

        /// <summary>
        /// The setter recalculates totals. LoadHareketler always assigns a new collection, so
        /// totals follow each reload. Items added to the existing collection would not update them.
        /// </summary>
        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            set
            {
                _hareketOzetiListesi = value;
                OnPropertyChanged("HareketOzetiListesi");
                // Totals are recomputed only here, so editing a row's weights in place leaves the
                // totals as they were.
                CalculateTotals();
            }
        }

        /// <summary>
        /// Selecting a row copies it into the form and chooses the label mode. Deselecting returns
        /// to a new record without clearing the form fields.
        /// </summary>
        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set
            {
                _selectedHareketOzeti = value;
                OnPropertyChanged("SelectedHareketOzeti");

                if (value != null)
                {
                    // Form loading comes first. The mode and scale flag are set afterwards so the
                    // flags reflect the selected row and not the intermediate setter work.
                    LoadHareketToForm(value);

                    // Geçerli etiket numarası varsa Güncelle moduna geç
                    if (long.TryParse(value.EtiketNumarasi, out var etiketNo) && etiketNo > 0)
                    {
                        // Example: EtiketNumarasi "1005" switches to update mode with number 1005.
                        // "", "0" or any non-numeric label stays a new record.
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = etiketNo;
                    }
                    else
                    {
                        EtiketIslemModu = EtiketIslemModu.YeniKayit;
                        MevcutEtiketNumarasi = null;
                    }

                    // A stored gross above zero counts as already weighed, so the row can be
                    // printed again without a new scale read.
                    TeraziOkundu = value.BrutAgirlik > 0;
                }
                else
                {
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    TeraziOkundu = false;
                }
            }
        }

        private double _toplamNetAgirlik;
        private double _toplamBrutAgirlik;
        public double ToplamNetAgirlik
        {
            get => _toplamNetAgirlik;
            set { _toplamNetAgirlik = value; OnPropertyChanged("ToplamNetAgirlik"); }
        }

        public double ToplamBrutAgirlik
        {
            get => _toplamBrutAgirlik;
            set { _toplamBrutAgirlik = value; OnPropertyChanged("ToplamBrutAgirlik"); }
        }
        #endregion

        #region LoadHareketToForm
        /// <summary>
        /// Appends one timestamped line to HammaddeGirisLog.txt in the application folder. Any I/O
        /// error is swallowed, so logging can never interrupt the screen.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HammaddeGirisLog.txt");
                var logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                System.IO.File.AppendAllText(logPath, logMessage + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Copies a listed movement into the form under _isLoadingHareketToForm. Stock, unit and
        /// tare are applied later by a dispatcher callback, because setting the stock reloads units
        /// and parties first. Most other fields are matched by LogicalRef against the loaded lists,
        /// and an id that is not found leaves the current selection.
        /// </summary>
        private void LoadHareketToForm(HareketOzeti hareket)
        {
            // The flag blocks tare recalculation, the PALET rule, automatic crate count and
            // customer-driven reloads while the stored values are applied.
            _isLoadingHareketToForm = true;
            try
            {
                LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
                LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");

                // When the stored season differs, selecting it reloads every season-dependent list
                // before the lookup ids below are matched.
                bool sezonDegisti = false;
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    // The season is matched by display text equal to the stored season text. A
                    // movement without a season text keeps the current season.
                    var sezon = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    if (sezon != null && SeciliSezon != sezon)
                    {
                        // The season chips use IsSelected, so exactly one is marked before
                        // SeciliSezon is assigned.
                        foreach (var s in Sezonlar) s.IsSelected = false;
                        sezon.IsSelected = true;
                        SeciliSezon = sezon;
                        sezonDegisti = true;
                    }
                }

                if (sezonDegisti) LoadLookupVerileri();

                // Stocks are looked up in the cache first. The visible Stoklar may be narrowed by
                // the search box and may not contain the stored stock.
                if (Stoklar.Any() || (_cachedStoklar?.Any() ?? false))
                {
                    var stok = (_cachedStoklar ?? Stoklar.ToList()).FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    // Arama filtresi stoğu gizliyorsa tam listeye dön
                    if (stok != null && !Stoklar.Contains(stok)) StokArama = "";
                    // Background priority runs the callback after the current synchronous work and
                    // the finally block. The callback therefore raises _isLoadingHareketToForm
                    // again itself.
                    if (stok != null)
                    {
                        // Stok ve birim, birimler yüklendikten sonra arka planda ayarlanır
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            _isLoadingHareketToForm = true;
                            try
                            {
                                // With this flag, the stock setter does not re-read the crate
                                // count or overwrite the search text. LoadBirimler still runs and
                                // preselects the first unit.
                                _isSettingStokFromHareket = true;
                                SeciliStok = stok;
                                _isSettingStokFromHareket = false;

                                // The stored unit is matched against the units just loaded for
                                // this stock, trimmed and case-insensitive. An unknown unit leaves
                                // the first unit selected.
                                if (!String.IsNullOrWhiteSpace(hareket.Birim))
                                {
                                    var birim = Birimler.FirstOrDefault(b =>
                                        string.Equals(b.BirimKodu?.Trim(), hareket.Birim.Trim(), StringComparison.OrdinalIgnoreCase));
                                    if (birim != null)
                                        SeciliBirim = birim;
                                }

                                // The stored tare is restored, and the manual flag is set
                                // afterwards. This keeps a later unit change from replacing it
                                // with the recipe tare.
                                ReceteDara = hareket.Dara;
                                DarayiKoddanAyarla(hareket.Dara);
                                _daraManuelGirildi = true;
                            }
                            finally
                            {
                                _isLoadingHareketToForm = false;
                            }
                        }));
                    }
                }

                // Quantity and crate count are applied before the weights. A stored null crate
                // count becomes 0, and the weight helper receives it through EtkinSeleSayisi.
                Miktar = hareket.Miktar;
                SeleSayisi = hareket.SeleSayisi ?? 0;
                // Net is set before gross, so the stored gross wins. Net is then recomputed from
                // that gross with whatever tare, crate count and pallet weights are in effect at
                // each later setter.
                NetAgirlik = hareket.NetAgirlik;
                BrutAgirlik = hareket.BrutAgirlik;
                BelgeNo = hareket.BelgeNo;
                Aciklama = hareket.Aciklama;

                // Ids are matched only when a list is loaded. A stored id that is missing from the
                // list keeps the previous selection instead of clearing it.
                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null) SeciliDepo = depo;
                }

                // AdresId and BolgeId are both matched against Bolgeler. When both are present,
                // BolgeId is applied later and wins.
                if (hareket.AdresId.HasValue && Bolgeler.Any())
                {
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.AdresId.Value);
                    if (bolge != null) SeciliBolge = bolge;
                }

                if (hareket.SeleId.HasValue && Seleler.Any())
                {
                    var sele = Seleler.FirstOrDefault(s => s.LogicalRef == hareket.SeleId.Value);
                    if (sele != null) SeciliSele = sele;
                }

                if (hareket.PaletId.HasValue && Paletler.Any())
                {
                    var palet = Paletler.FirstOrDefault(p => p.LogicalRef == hareket.PaletId.Value);
                    if (palet != null) SeciliPalet = palet;
                }

                if (hareket.TransPaletId.HasValue && Transpaletler.Any())
                {
                    var transpalet = Transpaletler.FirstOrDefault(t => t.LogicalRef == hareket.TransPaletId.Value);
                    if (transpalet != null) SeciliTranspalet = transpalet;
                }

                if (hareket.BolgeId.HasValue && Bolgeler.Any())
                {
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.BolgeId.Value);
                    if (bolge != null) SeciliBolge = bolge;
                }

                if (hareket.KaliteId.HasValue && Kaliteler.Any())
                {
                    var kalite = Kaliteler.FirstOrDefault(k => k.LogicalRef == hareket.KaliteId.Value);
                    if (kalite != null) SeciliKalite = kalite;
                }

                if (hareket.VardiyaId.HasValue && Vardiyalar.Any())
                {
                    var vardiya = Vardiyalar.FirstOrDefault(v => v.LogicalRef == hareket.VardiyaId.Value);
                    if (vardiya != null) SeciliVardiya = vardiya;
                }

                if (hareket.GgnLotNoId.HasValue && GgnLotNolar.Any())
                {
                    var ggn = GgnLotNolar.FirstOrDefault(g => g.LogicalRef == hareket.GgnLotNoId.Value);
                    if (ggn != null) SeciliGgnLotNo = ggn;
                }

                if (hareket.CesitId.HasValue && Cesitler.Any())
                {
                    var cesit = Cesitler.FirstOrDefault(c => c.LogicalRef == hareket.CesitId.Value);
                    if (cesit != null) SeciliCesit = cesit;
                }

                // The producer is set after the GGN, so the stored GGN is already selected when
                // the producer changes.
                if (hareket.UreticiId.HasValue && Ureticiler.Any())
                {
                    var uretici = Ureticiler.FirstOrDefault(u => u.LogicalRef == hareket.UreticiId.Value);
                    if (uretici != null)
                    {
                        // The flag makes UreticiyeGoreGgnSec return, so the GGN restored above is
                        // not replaced or cleared by the producer rule.
                        _isSettingUreticiFromHareket = true;
                        SeciliUretici = uretici;
                        _isSettingUreticiFromHareket = false;
                    }
                }

                // Setting the company runs LoadPlakalar synchronously, so Plakalar holds that
                // company's plates by the time the plate id is matched.
                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    var lojistik = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistik != null) SeciliLojistikFirma = lojistik;
                }

                // Setting the logistics company reloads Plakalar from the database, so the plate
                // is matched afterwards.
                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    if (plaka != null) SeciliPlaka = plaka;
                }

                // This is queued after the stock callback at the same priority, so it runs after
                // LoadPartiler has refilled Partiler for the stored stock.
                if (hareket.PartiId.HasValue)
                {
                    // Partiler stok seçiminden sonra yüklenir; seçim ondan sonra yapılır.
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                            if (parti != null) SeciliParti = parti;
                        }));
                }

                // Hareketteki müşteriyi listede seç
                if (hareket.MusteriId.HasValue && MusteriList.Any())
                {
                    // Under the loading flag, SeciliMusteri does not reload the movement list.
                    // Reloading would replace the collection that the selected row belongs to.
                    var musteri = MusteriList.FirstOrDefault(m => m.LogicalRef == hareket.MusteriId.Value);
                    if (musteri != null) SeciliMusteri = musteri;
                }

                StatusMessage = $"Hareket yüklendi: {hareket.EtiketNumarasi}";
            }
            catch (Exception ex)
            {
                // Any exception ends the copy early. Fields already applied stay in the form, and
                // only the message is shown.
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                // Cleared even on error. The deferred callbacks manage the flag separately.
                _isLoadingHareketToForm = false;
            }
        }
        #endregion

        #region LoadHareketler
        /// <summary>
        /// Sums net and gross over rows not marked deleted. Example: nets 10, 20 (deleted) and 5
        /// give 15. A null list gives 0 for both totals.
        /// </summary>
        private void CalculateTotals()
        {
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }

            ToplamNetAgirlik = HareketOzetiListesi
                .Where(h => !h.Silindi)
                .Sum(h => h.NetAgirlik);

            ToplamBrutAgirlik = HareketOzetiListesi
                .Where(h => !h.Silindi)
                .Sum(h => h.BrutAgirlik);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Commands are created once in the constructor. The ones with a CanExecute predicate
        /// re-evaluate when CommandManager requery is triggered, as TeraziOkuyor and TeraziOkundu
        /// do.
        /// </summary>
        public ICommand TerazidenOkuCommand { get; }
        public ICommand EtiketYazdirCommand { get; }
        public ICommand GelismisStokAraCommand { get; }
        public ICommand BugunCommand { get; }
        public ICommand Son2GunCommand { get; }
        public ICommand BuHaftaCommand { get; }
        public ICommand Son15GunCommand { get; }
        public ICommand SezonSecCommand { get; }
        public ICommand GgnLotNoEkleCommand { get; }
        public ICommand BolgeEkleCommand { get; }
        public ICommand KaliteEkleCommand { get; }
        public ICommand CesitEkleCommand { get; }
        public ICommand PartiEkleCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand HareketYenileCommand { get; }
        public ICommand HareketSilCommand { get; }
        public ICommand YeniKayitCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        #endregion

        #region Constructor
        private bool _seleNetHesabaDahil = true;   // sezon parametresinden: SELENETHESABADAHIL → (Net−dara)×SeleSayisi
        /// <summary>
        /// Season LogicalRef for which _seleNetHesabaDahil was last read. While SeciliSezon keeps
        /// this ref, SeleNetDahilMi answers from memory.
        /// </summary>
        private int? _seleNetSezonRef;
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;  // Hesap param KONTROLU kapali iken hep ×1

        // Net hesap (brutten dusulmesi gereken × çarpanını) kontrol eden sezon parametresi — SEZONPARAMETRELERI/SELENETHESABADAHIL
        private bool SeleNetDahilMi()
        {
            // Called on every weight recalculation, so the database is read once per season.
            // Without a season, the answer is true and nothing is cached.
            var sezonRef = SeciliSezon?.LogicalRef;
            if (!sezonRef.HasValue) return true;                 // geriye uyum: her zaman ×N
            if (_seleNetSezonRef == sezonRef) return _seleNetHesabaDahil;

            // Reset to true before querying, so a missing row or a failing query leaves crates
            // counted. That default is then cached for the season.
            _seleNetHesabaDahil = true;                                   // varsayılan ×N
            try
            {
                using var conn = new SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);
                conn.Open();
                // The newest active row for the trimmed season code and the free-production evrak
                // type wins. A stored value of 1 means true, and anything else means false.
                using var cmd = new SqlCommand("SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn);
                cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.SerbestUretim);
                var deger = cmd.ExecuteScalar();
                if (deger != null && deger != DBNull.Value)
                    _seleNetHesabaDahil = Convert.ToInt32(deger) == 1;
            }
            catch (Exception) { }
            // The ref is stored even after an error, so a failed read is not retried until another
            // season is chosen.
            _seleNetSezonRef = sezonRef;
            return _seleNetHesabaDahil;
        }
        /// <summary>
        /// Returns the newest active, non-empty URETICIEKKRITER for the season, passed through
        /// KriterGuvenlik.Temizle. A missing season or any database error returns null.
        /// </summary>
        private string UreticiEkKriteriOku()
        {
            try
            {
                if (SeciliSezon == null) return null;
                using var conn = new SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);
                conn.Open();
                using var cmd = new SqlCommand("SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn);
                cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.SerbestUretim);
                return IXVONOR.WPF.Services.KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
            }
            catch (Exception) { return null; }
        }

        // Ürünün üretim sele sayısı stok kartındaki PAYDA4 alanından gelir
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            // Reads the stock card's PAYDA4 for the given reference. A missing row or NULL gives
            // 0, and errors are ignored.
            try
            {
                // Falls back to 126 like the other loaders. The number selects which stock view is
                // read.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                using var conn = new SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);
                conn.Open();
                using var cmd = new SqlCommand($"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF = @Ref", conn);
                cmd.Parameters.AddWithValue("@Ref", stokRef);
                // Example: 12.7 becomes 12 after the int cast. A value of 0 or below leaves
                // SeleSayisi unchanged, so a stock without this field keeps the previous count.
                double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                if (payda4 > 0) SeleSayisi = (int)payda4;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only builds empty collections, commands and the default date range. Nothing is loaded
        /// here; the caller must await LoadAsync before the lists are filled.
        /// </summary>
        public SerbestUretimViewModel(string sezon)
        {
            // Context from the session connection string. The methods shown each open their own
            // short-lived context or SqlConnection instead.
            _context = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);
            _seciliSezonKodu = sezon;
            // Collections exist before any loader runs. The loaders only Clear and Add, and
            // bindings attach to these instances.
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            Stoklar = new ObservableCollection<StokDto>();
            Ureticiler = new ObservableCollection<MusteriDisplayItem>();
            Seleler = new ObservableCollection<IxvonorSeleler>();
            Transpaletler = new ObservableCollection<IxvonorTransPaletler>();
            Paletler = new ObservableCollection<IxvonorPaletler>();
            Depolar = new ObservableCollection<IxvonorAdresler>();
            Bolgeler = new ObservableCollection<IxvonorBolgeler>();
            Kaliteler = new ObservableCollection<IxvonorKaliteKodlari>();
            Makineler = new ObservableCollection<IxvonorMakineler>();
            Vardiyalar = new ObservableCollection<IxvonorVardiyalar>();
            Cesitler = new ObservableCollection<IxvonorCesitler>();
            GgnLotNolar = new ObservableCollection<IxvonorGgnLotNolar>();
            LojistikFirmalari = new ObservableCollection<IxvonorLojistikFirmasi>();
            Plakalar = new ObservableCollection<IxvonorPlakalar>();
            Partiler = new ObservableCollection<IxvonorPartiler>();
            Birimler = new ObservableCollection<StokBirimDto>();
            HareketOzetiListesi = new ObservableCollection<HareketOzeti>();
            UretimIsEmirleri = new ObservableCollection<UretimIsEmriSatiri>();

            // The scale button is disabled while a read is in progress. The method itself also
            // checks the stock and quantity.
            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            GelismisStokAraCommand = new RelayCommand(GelismisStokAra);
            // Printing needs a real stock and a gross above zero. EtiketYazdir repeats these
            // checks with messages and adds depot, quantity and work-order limits.
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            BugunCommand = new RelayCommand(() => SeciliTarihFiltre = "Bugun");
            Son2GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son2Gun");
            BuHaftaCommand = new RelayCommand(() => SeciliTarihFiltre = "BuHafta");
            Son15GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son15Gun");
            // Season buttons pass their SezonDisplayItem as the command parameter.
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            BolgeEkleCommand = new RelayCommand(() => TanimEkle("BOLGE"));
            KaliteEkleCommand = new RelayCommand(() => TanimEkle("KALITE"));
            CesitEkleCommand = new RelayCommand(() => TanimEkle("CESIT"));
            PartiEkleCommand = new RelayCommand(PartiEkle);
            // Update is enabled only while a listed movement is selected.
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(HareketSil);
            YeniKayitCommand = new RelayCommand(YeniKayit);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);

            var bugun = DateTime.Today;
            _tarihFiltreBaslangic = bugun;
            // Today from 00:00 to the last tick of today. The fields are written directly so that
            // no list load starts before LoadAsync.
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }
        #endregion

        #region LoadAsync
        /// <summary>
        /// Runs the database loaders on a thread pool thread. They post collection changes back
        /// with Dispatcher.Invoke. Loader errors are mostly swallowed inside each loader.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Yükleniyor...";
            try
            {
                // The seasons must load first. Assigning SeciliSezon already runs stock, producer,
                // lookup and work-order loads for that season, and the calls below then run them
                // again.
                await Task.Run(() =>
                {
                    LoadSezonlar();        // ✅ HER ZAMAN İLK
                    LoadStoklar();         // ✅ Stoklar yüklü olsun
                    LoadUreticiler();      // ✅ Ureticiler yüklü olsun
                    LoadMusteriler();      // ✅ Müşteri listesi
                    LoadLookupVerileri();  // ✅ Lookup verileri en son
                });
                // Runs after the await, so the movement list loads on the caller's context once
                // the lookups exist.
                LoadHareketOzeti();
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion

        #region LoadSezonlar
        /// <summary>
        /// Lists active, visible seasons ordered by code, and selects the one whose code matches
        /// the constructor argument. Without a match, SeciliSezon stays null, and stocks and
        /// season-dependent lookups stay empty.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                var sezonlar = new List<SezonDisplayItem>();
                using (var context = new IxvonorDbContext(connectionString))
                {
                    var liste = context.Sezonlar
                        .Where(s => s.Aktif && s.Gorunsun)
                        .OrderBy(s => s.Kodu)
                        .ToList();
                    foreach (var sezon in liste)
                    {
                        // Görünür sezon listesinden SEÇ
                        var item = new SezonDisplayItem
                        {
                            LogicalRef = sezon.LogicalRef,
                            DisplayText = sezon.Kodu,  // SEZONKODU (01-2026, 02-2026)
                            IsSelected = false
                        };
                        // Exact, case-sensitive comparison with the code given to the constructor.
                        // A blank code selects nothing.
                        if (!string.IsNullOrWhiteSpace(_seciliSezonKodu) &&
                            sezon.Kodu == _seciliSezonKodu)
                            item.IsSelected = true;

                        sezonlar.Add(item);
                    }

                    // The list is replaced on the UI thread, and the match is selected there. The
                    // season setter's database loads therefore also run on the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var sezon in sezonlar) Sezonlar.Add(sezon);
                        var secili = sezonlar.FirstOrDefault(s => s.IsSelected);
                        if (secili != null)
                            SeciliSezon = secili;
                    });
                }
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Marks only the clicked chip and assigns the season. A null parameter is ignored.
        /// Clicking the current season reloads everything, because the setter has no equality
        /// check.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;
            foreach (var s in Sezonlar)
                s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }
        #region LoadUretimIsEmirleri
        /// <summary>
        /// Builds the open work orders for the season, enriched with stock, customer, order number
        /// and produced quantity. It then rebuilds the party filter and reloads the movement list.
        /// Errors leave the previous lists unchanged.
        /// </summary>
        private void LoadUretimIsEmirleri()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                int? sezonId = SeciliSezon?.LogicalRef;
                // Without a season, the list is emptied and movements are reloaded with no season
                // condition.
                if (sezonId == null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => { UretimIsEmirleri.Clear(); });
                    LoadHareketler();
                    return;
                }

                using (var context = new IxvonorDbContext(connectionString))
                {
                    // Açık (kapatılmamış) iş emirlerini doğrudan DB'den oku
                    var acik = context.IsEmirleri
                        .Where(x => x.Aktif && !x.SevkiyatOnay && !x.YuklemeTamamlandimi && x.SezonId == sezonId.Value)
                        .OrderByDescending(x => x.LogicalRef)
                        .ToList();

                    // Stok ve müşteri bilgilerini toplu oku
                    var stokDict = new Dictionary<int, KeyValuePair<string, string>>();
                    // The whole stock and customer views are read into dictionaries keyed by
                    // LOGICALREF. Each work order is then resolved in memory instead of with one
                    // query per row.
                    var musteriDict = new Dictionary<int, KeyValuePair<string, string>>();
                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                stokDict[Convert.ToInt32(rdr["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(rdr["STOKKODU"]?.ToString(), rdr["STOKADI"]?.ToString());
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                musteriDict[Convert.ToInt32(rdr["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(rdr["KODU"]?.ToString(), rdr["UNVAN"]?.ToString());
                    }

                    // Sipariş başlık bilgileri
                    var siparisMasters = context.SiparisMaster.ToList();
                    // Order numbers and order types are keyed by order LogicalRef. The type is
                    // compared as an int below.
                    var siparisNoDict = siparisMasters.ToDictionary(m => m.LogicalRef, m => m.FisNo);
                    var siparisTipleri = siparisMasters.ToDictionary(m => m.LogicalRef, m => (int)m.SiparisTipi);

                    // Yalnız siparişsiz (SiparisId == 0) ya da normal tipli siparişe bağlı iş emirleri gösterilir
                    acik = acik.Where(ie => ie.SiparisId == 0 || (siparisTipleri.TryGetValue(ie.SiparisId, out var st) && st == 0)).ToList();

                    // Üretilen miktarlar
                    Helpers.UretilenMiktarTablosu tablo = Helpers.UretilenMiktarTablosu.Yukle(connectionString);

                    // One display row per open work order. KalanMiktar and Tamamlandi come from
                    // UretimIsEmriSatiri itself.
                    var list = new List<UretimIsEmriSatiri>();
                    foreach (var ie in acik)
                    {
                        // A stock missing from the view leaves the default pair, so StokKodu and
                        // StokAdi become "".
                        stokDict.TryGetValue(ie.StokId, out var stok);
                        string eno = "", emu = "";
                        // Customer fields are filled only for order-linked work orders with a
                        // customer id. The pair's Key goes to MusteriKodu and its Value to
                        // MusteriAdi.
                        if (ie.SiparisId != 0 && ie.MusteriId != 0 && musteriDict.TryGetValue(ie.MusteriId, out var m))
                        { emu = m.Key ?? ""; eno = m.Value ?? ""; }
                        // Work orders without an order show "Serbest" as the order number. An
                        // order-linked one with an unknown order shows "".
                        siparisNoDict.TryGetValue(ie.SiparisId, out var siparisAdi);

                        // UretilenMiktar comes from UretilenMiktarTablosu, keyed by work order,
                        // stock, order and order line.
                        list.Add(new UretimIsEmriSatiri
                        {
                            IsEmriId     = ie.LogicalRef,
                            IsEmriNo     = ie.IsEmriNo,
                            SiparisId    = ie.SiparisId,
                            SiparisDetayId = ie.SiparisDetayId,
                            MusteriId    = ie.MusteriId,
                            MusteriKodu  = ie.SiparisId != 0 ? emu ?? "" : "",
                            StokId       = ie.StokId,
                            StokKodu     = stok.Key ?? "",
                            StokAdi      = stok.Value ?? "",
                            MusteriAdi   = ie.SiparisId != 0 ? eno ?? "" : "",
                            SiparisNo    = ie.SiparisId != 0 ? siparisAdi ?? "" : "Serbest",
                            Miktar       = ie.Miktar,
                            UretilenMiktar = tablo.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            PartiNo      = ie.PartiNo,
                            BirimId      = ie.BirimId,
                            BirimKodu    = ie.BirimKodu
                        });
                    }

                    // Parti filtre listesi yeniden kurulur; mevcut seçim listede varsa korunur, yoksa (Tümü)
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The full list is kept for PartiFiltreUygula and for the low-quantity
                        // warning in EtiketYazdir's save callback.
                        _tumUretimIsEmirleri = list;
                        string tercih = _seciliPartiFiltre;
                        PartiFiltreListesi.Clear();
                        PartiFiltreListesi.Add("(Tümü)");
                        // Party names come from uncompleted rows only, skipping blanks,
                        // deduplicated and sorted. Example: P2, P1, P2 and "" give (Tümü), P1, P2.
                        foreach (var p in list.Where(x => !x.Tamamlandi).Select(x => x.PartiNo)
                                              .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().OrderBy(p => p))
                            PartiFiltreListesi.Add(p);
                        // A previous filter that no longer exists falls back to "(Tümü)". The
                        // field is written directly so the filter is applied once, on the next
                        // line.
                        _seciliPartiFiltre = PartiFiltreListesi.Contains(tercih) ? tercih : "(Tümü)";
                        OnPropertyChanged("SeciliPartiFiltre");
                        PartiFiltreUygula();
                    });
                }

                // The list was already reloaded inside PartiFiltreUygula. This reload also covers
                // a dispatcher failure.
                LoadHareketler();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Applies a work order to the form: stock, crate count, unit, quantity 1, tare, party and
        /// the tracking ids. It then reloads movements and order lines. Unless the selection was
        /// automatic, it reports whether the plan is exceeded or exactly met.
        /// </summary>
        private void OnUretimIsEmriSecildi()
        {
            var row = SeciliUretimIsEmri;
            // Deselecting clears the order grid and the tracking ids, so the next label is not
            // linked to the old work order.
            if (row == null)
            {
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";
                // Seçim kalkınca iş emri takibi de düşer; sonraki kayıtta eski iş emri yeniden seçilmez
                _uretimIsEmriId = null; _uretimIsEmriNo = null;
                _uretimSiparisId = null; _uretimSiparisDetayId = null; _uretimMusteriId = null;
                LoadHareketler();
                return;
            }

            // Stok
            _isSettingStokFromHareket = true;
            // The stock is built from the row and not looked up in Stoklar, so it works when the
            // list is filtered. The flag keeps the search text and the crate count untouched.
            SeciliStok = new StokDto { LogicalRef = row.StokId, StokKodu = row.StokKodu, StokAdi = row.StokAdi };
            // The crate count is then read explicitly, because the flag above stopped the stock
            // setter from doing it.
            _isSettingStokFromHareket = false;

            // Stoğun varsayılan üretim sele sayısı
            SeleSayisiniStoktanAyarla(row.StokId);

            // Birim
            if (row.BirimId.HasValue)
            {
                // The unit is matched by LogicalRef in Birimler, which the stock setter has just
                // reloaded. A missing id keeps the first unit, which was auto-selected.
                var birim = Birimler.FirstOrDefault(b => b.LogicalRef == row.BirimId.Value);
                if (birim != null) SeciliBirim = birim;
            }

            // Miktar her zaman 1 ile başlar
            Miktar = 1;

            // Dara — SeciliBirim set edildikten SONRA hesaplanır
            DaraHesapla();

            // Parti
            if (!string.IsNullOrWhiteSpace(row.PartiNo))
            {
                // The party is matched by code, trimmed and case-insensitive, against the parties
                // just loaded for the stock. No match keeps any single-party auto-selection.
                var parti = Partiler.FirstOrDefault(p => p.PartiKodu?.Trim().Equals(row.PartiNo.Trim(), StringComparison.OrdinalIgnoreCase) == true);
                if (parti != null) SeciliParti = parti;
            }

            // Takip alanlarını sakla
            _uretimIsEmriId      = row.IsEmriId;
            // Zero ids are stored as null, so a work order without an order leaves the order, line
            // and customer tracking empty.
            _uretimIsEmriNo      = row.IsEmriNo;
            _uretimSiparisId     = row.SiparisId     != 0 ? row.SiparisId     : null;
            _uretimSiparisDetayId= row.SiparisDetayId!= 0 ? row.SiparisDetayId: null;
            _uretimMusteriId     = row.MusteriId      != 0 ? row.MusteriId      : null;

            // Movements reload here. The order lines are then loaded for the same row.
            LoadHareketler();

            // Sipariş detaylarını yükle
            LoadSiparisSatirlari(row);

            // The automatic reselection after a print raises _otomatikIsEmriSecim, so these
            // informational windows only appear when the user picks a work order.
            if (_otomatikIsEmriSecim) return; // Otomatik seçildi — kalan miktar uyarısı kullanıcıyı rahatsız etmesin

            // Üretim sayısı planlanan miktarı aşmışsa uyar
            if (row.UretilenMiktar > row.Miktar)
            {
                // Example: plan 100 with 120 produced shows this warning. Plan 100 with 100
                // produced shows the completed message instead. Plan 0 with 0 produced shows
                // nothing.
                Views.BilgiMesajWindow.Goster("Planlanan Miktar Aşılıyor",
                    $"Bu iş emri için planlanan miktar aşılıyor.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}\n\nÜretime devam edebilirsiniz; bu yalnızca bir bilgilendirmedir.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
            else if (row.Miktar > 0 && row.UretilenMiktar == row.Miktar)
            {
                Views.BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"Bu iş emri için planlanan miktar tamamlandı.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}",
                    Views.BilgiMesajWindow.BilgiTipi.Basari);
            }
        }

        /// <summary>
        /// Fills the read-only order grid and summary line for the work order's order. It is
        /// cleared first, so any failure leaves both empty.
        /// </summary>
        private void LoadSiparisSatirlari(UretimIsEmriSatiri row)
        {
            // Seçili iş emrinin sipariş satırlarını salt okunur listede gösterir
            try
            {
                // Cleared before the guard, so a work order without an order shows an empty grid.
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";

                // Returns when the row has neither a positive order id nor a positive order-line
                // id.
                if (row == null || (row.SiparisId <= 0 && row.SiparisDetayId <= 0)) return;

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var liste = new List<SiparisSatirDetay>();
                var filtre = row.SiparisDetayId > 0
                    ? "(SELECT TOP 1 dd.SIPARISID FROM IXVONOR_SIPARISDETAY dd WHERE dd.LOGICALREF = @detay)"
                    : "@s";

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // ISNULL(d.AKTIF,0)=1 treats a NULL AKTIF as inactive. Stock, unit and party
                    // come through left joins, so missing references give empty text.
                    var sql = $@"
                    SELECT d.LOGICALREF, s.STOKKODU, s.STOKADI, d.MIKTAR, b.BIRIMKODU, p.PARTIKODU, d.ACIKLAMA
                    FROM IXVONOR_SIPARISDETAY d
                    LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON d.STOKID = s.LOGICALREF
                    LEFT JOIN VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} b ON d.BIRIMID = b.LOGICALREF AND b.STOKID = d.STOKID
                    LEFT JOIN IXVONOR_PARTILER p ON d.PARTIID = p.LOGICALREF
                    WHERE d.SIPARISID = {filtre} AND ISNULL(d.AKTIF,0) = 1
                    ORDER BY d.LOGICALREF";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // Both parameters are always added, even though the SQL references only
                        // one of them depending on the chosen filter.
                        cmd.Parameters.AddWithValue("@s", row.SiparisId);
                        cmd.Parameters.AddWithValue("@detay", row.SiparisDetayId);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            // Rows are numbered from 1 in LOGICALREF order, and each row shows the
                            // work order's customer display text.
                            int sira = 0;
                            while (rdr.Read())
                            {
                                sira++;
                                liste.Add(new SiparisSatirDetay
                                {
                                    SiraNo = sira,
                                    StokKodu = rdr["STOKKODU"]?.ToString(),
                                    StokAdi = rdr["STOKADI"]?.ToString(),
                                    BirimKodu = rdr["BIRIMKODU"]?.ToString(),
                                    Miktar = rdr["MIKTAR"] != DBNull.Value ? Convert.ToDouble(rdr["MIKTAR"]) : 0,
                                    PartiNo = rdr["PARTIKODU"]?.ToString(),
                                    Aciklama = rdr["ACIKLAMA"]?.ToString(),
                                    MusteriGosterim = row.MusteriGosterim
                                });
                            }
                        }
                    }
                }

                foreach (var s in liste) SiparisSatirlari.Add(s);
                var toplam = liste.Sum(x => x.Miktar);
                // Example: three lines of 10, 20 and 5 give an order number, the customer, "3
                // satır" and "Toplam 35,00", formatted with the current culture.
                SiparisDetayOzet = $"{row.SiparisNo}  ·  {row.MusteriGosterim}  ·  {liste.Count} satır  ·  Toplam {toplam:N2}";
            }
            catch (Exception) { }
        }

        #endregion

        #region Stok ve Müşteri Yükleme
        /// <summary>
        /// Loads stocks only when a season is selected. It applies the season's STOKEKKRITER,
        /// refills the cache and the visible list, and leaves the current stock selection as it is.
        /// </summary>
        private void LoadStoklar()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var stoklar = new List<StokDto>();

                // Stok ek kriteri sezon parametrelerindeki STOKEKKRITER'den okunur (EVRAKTIPI=17 Serbest Uretim)
                string? stokEkKriter = null;
                // Without a season, neither the list nor the cache changes.
                if (SeciliSezon != null)
                {
                    using (var ctx = new IxvonorDbContext(connectionString))
                    {
                        // The season code must match exactly here, unlike the trimmed,
                        // case-insensitive match in LoadLookupVerileri. The first active matching
                        // row is used.
                        var sezonParam = ctx.SezonParametreleri.FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.SerbestUretim && sp.Aktif);
                        if (sezonParam != null && !string.IsNullOrWhiteSpace(sezonParam.StokEkKriter))
                            stokEkKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sezonParam.StokEkKriter, "SerbestUretim.StokEkKriter");
                    }
                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        // The optional criterion goes through KriterGuvenlik.WhereEkle together
                        // with the ordered query text.
                        using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                            $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKADI", stokEkKriter), conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                stoklar.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                    StokKodu = rdr["STOKKODU"]?.ToString(),
                                    StokAdi = rdr["STOKADI"]?.ToString()
                                });
                    }
                    // The cache is replaced before the visible list. The current search text is
                    // not re-applied, so Stoklar shows every stock afterwards.
                    _cachedStoklar = stoklar;
                    // Raised around the rebuild so the ListBox's temporary null does not clear
                    // SeciliStok. The finally block resets it on error.
                    _isFilteringStoklar = true;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Stoklar.Clear();
                        foreach (var s in stoklar) Stoklar.Add(s);
                    });
                    _isFilteringStoklar = false;
                }
            }
            catch (Exception) { }
            finally { _isFilteringStoklar = false; }
        }

        private void FiltreleUreticiler()
        {
            try
            {
                // Reentry guard: a refilter triggered from inside a running one returns at once.
                if (_isFilteringUreticiler) return;
                if (_cachedUreticiler == null) return;

                // FuzzySearch runs over code, title and display text of the cached producers.
                var filtrelenmis = Helpers.FuzzySearch.Search(_cachedUreticiler, UreticiArama,
                    u => u.Kodu ?? "", u => u.Unvan ?? "", u => u.DisplayText ?? "");

                _isFilteringUreticiler = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();
                    foreach (var u in filtrelenmis) Ureticiler.Add(u);
                    // A single hit is selected automatically. Because the flag is still raised,
                    // SeciliUretici does not run the GGN rule for it.
                    if (filtrelenmis.Count == 1)
                        SeciliUretici = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Üretici filtreleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringUreticiler = false;
            }
        }

        private void FiltreleBolgeler()
        {
            try
            {
                if (_isFilteringBolgeler) return;
                if (_cachedBolgeler == null) return;

                // Fuzzy search over region code and name, from the cache filled by
                // LoadLookupVerileri.
                var filtrelenmis = Helpers.FuzzySearch.Search(_cachedBolgeler, BolgeArama,
                    b => b.Kodu ?? "", b => b.Adi ?? "");

                _isFilteringBolgeler = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();
                    foreach (var b in filtrelenmis) Bolgeler.Add(b);
                    // A single match is selected while the guard is raised. This is harmless here,
                    // because the guard only blocks nulls in SeciliBolge.
                    if (filtrelenmis.Count == 1)
                        SeciliBolge = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Bölge filtreleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringBolgeler = false;
            }
        }

        private void FiltrelePlakalar()
        {
            try
            {
                if (_isFilteringPlakalar) return;
                if (_cachedPlakalar == null) return;

                // Case-insensitive substring on plate code or description. For example, "34" keeps
                // every plate whose code or description contains 34. A blank search shows the
                // whole cache.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama)
                    ? _cachedPlakalar
                    : _cachedPlakalar.Where(p => p.Kodu.ToLower().Contains(PlakaArama.ToLower()) ||
                        (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower()))).ToList();

                // A single match is selected. The raised guard only blocks nulls, so the match is
                // kept.
                _isFilteringPlakalar = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();
                    foreach (var p in filtrelenmis) Plakalar.Add(p);
                    if (filtrelenmis.Count == 1)
                        SeciliPlaka = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Plaka filtreleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringPlakalar = false;
            }
        }

        /// <summary>
        /// Opens the advanced stock search over the cached list, owned by the active window when
        /// there is one. Cancelling or choosing nothing leaves the stock unchanged.
        /// </summary>
        private void GelismisStokAra()
        {
            var window = new Views.GelismisStokAramaWindow(_cachedStoklar ?? new List<StokDto>());
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (owner != null) window.Owner = owner;
            if (window.ShowDialog() == true && window.SeciliStok != null)
            {
                // The flag is cleared so the stock setter applies the crate count and search text
                // as for a normal pick.
                _isSettingStokFromHareket = false;
                SeciliStok = window.SeciliStok;
            }
        }

        /// <summary>
        /// Multi-word search: every word must appear in "code name". For example, "elma 5" keeps
        /// stocks whose lower-cased code and name contain both "elma" and "5". A blank search
        /// restores the full cache.
        /// </summary>
        private void FiltreleStoklar()
        {
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");
            // Skips filtering while another rebuild is running, and when the cache has not been
            // loaded yet.
            if (_isFilteringStoklar) return;
            if (_cachedStoklar == null) return;

            List<StokDto> filtrelenmis;
            var arama = StokArama?.Trim().ToLower();
            if (string.IsNullOrWhiteSpace(arama))
            {
                filtrelenmis = _cachedStoklar;
            }
            else
            {
                // Çok kelimeli aramayi desteklemek icin (STOKKODU + STOKADI icinde tüm kelimeler)
                var tokenlar = arama.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                filtrelenmis = _cachedStoklar.Where(s =>
                {
                    var metin = (s.StokKodu + " " + s.StokAdi).ToLower();
                    return tokenlar.All(t => metin.Contains(t));
                }).ToList();
            }

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");
            // The guard covers the Clear and Add so the ListBox's temporary null selection is
            // ignored by SeciliStok.
            _isFilteringStoklar = true;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();
                foreach (var s in filtrelenmis) Stoklar.Add(s);
            });
            _isFilteringStoklar = false;
            LogToFile($"[FiltreleStoklar] END");
        }

        /// <summary>
        /// Loads producers with the season's producer criterion, replaces the cache and the visible
        /// list, and auto-selects a single producer. Status shows the count or the error.
        /// </summary>
        private void LoadUreticiler()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var ureticiler = new List<MusteriDisplayItem>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // UreticiEkKriteriOku runs its own connection, so a database read happens per
                    // call. A null result adds no condition.
                    using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                        $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN",
                        UreticiEkKriteriOku()), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            ureticiler.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                Kodu = rdr["KODU"]?.ToString(),
                                Unvan = rdr["UNVAN"]?.ToString()
                            });

                    // The new cache is set before the visible list, so a search typed afterwards
                    // filters the new producers.
                    _cachedUreticiler = ureticiler;
                    // Raised so that an auto-selected single producer does not run the GGN rule,
                    // and so a temporary null does not clear the selection.
                    _isFilteringUreticiler = true;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();
                        foreach (var u in ureticiler) Ureticiler.Add(u);
                        // Tek uretici varsa otomatik sec
                        if (ureticiler.Count == 1)
                            SeciliUretici = ureticiler[0];

                        StatusMessage = $"{ureticiler.Count} üretici yüklendi";
                    });
                    _isFilteringUreticiler = false;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Üretici yükleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Loads depots with an optional criterion, then, only when a season exists, all lookup
        /// lists and producers. Each list is refilled on the UI thread, and single-entry lists are
        /// auto-selected. Errors are reported in StatusMessage.
        /// </summary>
        public void LoadLookupVerileri()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                // Firm number for the depot and producer views, with the same 126 fallback as the
                // other loaders.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Depo ek kriteri sezon parametrelerindeki DEPOEKKRITER'den okunur (EVRAKTIPI=17 Serbest Uretim)
                string? depoEkKriter = null;
                string depoDurum = "";
                // The season parameter is matched by trimmed, case-insensitive code, and the first
                // active row with a non-empty DepoEkKriter supplies the depot criterion.
                if (SeciliSezon != null)
                {
                    var sezonAdi = (SeciliSezon.DisplayText ?? "").Trim();
                    using (var ctx = new IxvonorDbContext(connectionString))
                    {
                        var uretimParams = ctx.SezonParametreleri
                            .Where(sp => sp.EvrakTipi == NorveliaVeLogoEvrakTipi.SerbestUretim && sp.Aktif)
                            .ToList();
                        var sezonParam = uretimParams
                            .Where(sp => string.Equals((sp.Kodu ?? "").Trim(), sezonAdi, StringComparison.OrdinalIgnoreCase))
                            .Where(sp => !string.IsNullOrWhiteSpace(sp.DepoEkKriter))
                            .FirstOrDefault();
                        if (sezonParam != null)
                            depoEkKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sezonParam.DepoEkKriter, "DepoEkKriter");
                        // Diagnostic text shown in the status bar at the end, with the season, how
                        // many free-production parameters exist, and the criterion or "YOK".
                        depoDurum = $"Sezon='{sezonAdi}', Uretim param sayısı={uretimParams.Count}, Kriter={(string.IsNullOrWhiteSpace(depoEkKriter) ? "YOK" : depoEkKriter)}";
                    }
                }

                // Ekkriter yoksa EvrakTipiKriter'den serbest Uretim (Tip=17) bazlı depo kriteri oku
                if (string.IsNullOrWhiteSpace(depoEkKriter))
                {
                    using (var ctx = new IxvonorDbContext(connectionString))
                    {
                        // Used only when the season gave no criterion: the newest active
                        // type-level row supplies it instead.
                        var evrakTipiKriter = ctx.EvrakTipiKriterler
                            .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.SerbestUretim && x.Aktif)
                            .OrderByDescending(x => x.LogicalRef)
                            .FirstOrDefault();
                        if (evrakTipiKriter != null && !string.IsNullOrWhiteSpace(evrakTipiKriter.DepoEkKriter))
                            depoEkKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(evrakTipiKriter.DepoEkKriter, "DepoEkKriter");
                    }
                }

                // Depots are queried even without a season, but this list is published only inside
                // the season block below.
                var depolar = new List<IxvonorAdresler>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    {
                        // Both LogicalRef and DepoId take the view's LOGICALREF, and DepoNo is
                        // parsed from DEPONO. A NULL DEPONO makes Convert throw, which the outer
                        // catch reports.
                        using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                            $"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}" +
                            $" ORDER BY DEPOADI ASC", depoEkKriter), conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                depolar.Add(new IxvonorAdresler
                                {
                                    LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                    DepoId = Convert.ToInt32(rdr["LOGICALREF"]),
                                    DepoNo = Convert.ToInt32(rdr["DEPONO"]),
                                    DepoAdi = rdr["DEPOADI"]?.ToString(),
                                    Code = rdr["DEPONO"]?.ToString(),
                                    Aktif = true
                                });
                    }
                }

                // Sezon-dependent queries (require SeciliSezon != null)
                if (SeciliSezon != null)
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // Fixed lists load every active row whatever the season. Varieties are the
                        // exception and are filtered by the selected season.
                        var seleler = context.Seleler.Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();
                        var transpaletler = context.TransPaletler.Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();
                        var paletler = context.Paletler.Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();
                        var bolgeler = context.Bolgeler.Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var kaliteler = context.KaliteKodlari.Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var vardiyalar = context.Vardiyalar.Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var cesitler = context.Cesitler.Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef).OrderBy(x => x.Kodu).ToList();
                        var ggnLotNolar = context.GgnLotNolar.Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var lojistikFirmalari = context.LojistikFirmalari.Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var plakalar = context.Plakalar.Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Üretici listesi: sezon parametresindeki üretici ek kriterine göre
                        var allUreticiler = new List<MusteriDisplayItem>();
                        using (var conn = new SqlConnection(connectionString))
                        {
                            conn.Open();
                            using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                                $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN",
                                UreticiEkKriteriOku()), conn))
                            using (var rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                    allUreticiler.Add(new MusteriDisplayItem
                                    {
                                        LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                        Kodu = rdr["KODU"]?.ToString(),
                                        Unvan = rdr["UNVAN"]?.ToString()
                                    });
                        }

                        // The region cache must be replaced before the rebuild, so BolgeArama
                        // filters the new regions.
                        _cachedBolgeler = bolgeler;
                        // All four guards stay raised during the rebuild, so temporary nulls from
                        // bound selectors are ignored. Auto-selected producers skip the GGN rule.
                        _isFilteringBolgeler = true;
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Seleler.Clear(); foreach (var s in seleler) Seleler.Add(s);
                            if (seleler.Count == 1) SeciliSele = seleler[0];
                            Transpaletler.Clear(); foreach (var t in transpaletler) Transpaletler.Add(t);
                            if (transpaletler.Count == 1) SeciliTranspalet = transpaletler[0];
                            Paletler.Clear(); foreach (var p in paletler) Paletler.Add(p);
                            if (paletler.Count == 1) SeciliPalet = paletler[0];
                            Depolar.Clear(); foreach (var d in depolar) Depolar.Add(d);
                            if (depolar.Count == 1) SeciliDepo = depolar[0];
                            Bolgeler.Clear(); foreach (var b in bolgeler) Bolgeler.Add(b);
                            if (bolgeler.Count == 1) SeciliBolge = bolgeler[0];
                            Kaliteler.Clear(); foreach (var k in kaliteler) Kaliteler.Add(k);
                            if (kaliteler.Count == 1) SeciliKalite = kaliteler[0];
                            Vardiyalar.Clear(); foreach (var v in vardiyalar) Vardiyalar.Add(v);
                            if (vardiyalar.Count == 1) SeciliVardiya = vardiyalar[0];
                            // After any single-entry pick, VardiyaYardimcisi can override the
                            // shift. A null result keeps the earlier choice.
                            var akilliVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                            if (akilliVardiya != null) SeciliVardiya = akilliVardiya;
                            Cesitler.Clear(); foreach (var c in cesitler) Cesitler.Add(c);
                            if (cesitler.Count == 1) SeciliCesit = cesitler[0];
                            GgnLotNolar.Clear(); foreach (var g in ggnLotNolar) GgnLotNolar.Add(g);
                            if (ggnLotNolar.Count == 1) SeciliGgnLotNo = ggnLotNolar[0];
                            LojistikFirmalari.Clear(); foreach (var l in lojistikFirmalari) LojistikFirmalari.Add(l);
                            // Selecting the only logistics company runs LoadPlakalar, which
                            // fills Plakalar with that company's plates. All active plates are
                            // listed only when no company is selected.
                            if (lojistikFirmalari.Count == 1) SeciliLojistikFirma = lojistikFirmalari[0];
                            // All active plates are listed only when no company is selected.
                            // _cachedPlakalar stays null then, so plate search does not narrow
                            // this list.
                            if (SeciliLojistikFirma == null)
                            {
                                Plakalar.Clear(); foreach (var p in plakalar) Plakalar.Add(p);
                                if (plakalar.Count == 1) SeciliPlaka = plakalar[0];
                            }
                            // Producers are reloaded with the same criterion as LoadUreticiler,
                            // but only the visible list is replaced, not _cachedUreticiler.
                            Ureticiler.Clear(); foreach (var u in allUreticiler) Ureticiler.Add(u);
                            if (allUreticiler.Count == 1) SeciliUretici = allUreticiler[0];
                        });
                        _isFilteringBolgeler = false;
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;

                        // Reports the depot count and criterion details even when the depot list
                        // is empty.
                        StatusMessage = $"Depo: {depolar.Count} adet | {depoDurum}";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Lookup yükleme hatası: {ex.Message}";
            }
        }

        /// <summary>
        /// Refreshes only the logistics company list, without auto-selection, after it has been
        /// edited elsewhere. Errors are ignored.
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var lojistikFirmalari = context.LojistikFirmalari
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        LojistikFirmalari.Clear();
                        foreach (var l in lojistikFirmalari) LojistikFirmalari.Add(l);
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Refreshes only the GGN list from all active rows, without auto-selection or producer
        /// ordering. Errors are ignored.
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var ggnLotNolar = context.GgnLotNolar
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        GgnLotNolar.Clear();
                        foreach (var g in ggnLotNolar) GgnLotNolar.Add(g);
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the active parties of the selected stock, ordered by code, and selects one
        /// automatically when exactly one exists. Without a stock, the list is emptied.
        /// </summary>
        public void LoadPartiler()
        {
            try
            {
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                using (var context = new IxvonorDbContext(connectionString))
                {
                    // The filter uses SeciliStok's LogicalRef, so a work order stock built from
                    // row fields still finds its parties.
                    var partiler = context.Partiler
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var parti in partiler) Partiler.Add(parti);
                        // Tek parti varsa otomatik sec
                        if (partiler.Count == 1)
                            SeciliParti = partiler[0];
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the units of the selected stock ordered by SIRANO, and always selects the first
        /// one. Example: ADET at position 1 and PALET at position 2 select ADET. Selecting it runs
        /// the tare lookup and the PALET rule.
        /// </summary>
        private void LoadBirimler()
        {
            try
            {
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // PAY, PAYDA and SIRANO are converted without DBNull checks, so a NULL makes
                    // Convert throw and the catch keeps the previous unit list.
                    var sql = $"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO " +
                              $"FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} WHERE STOKID = @StokRef ORDER BY SIRANO ASC";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@StokRef", SeciliStok.LogicalRef);
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                birimler.Add(new StokBirimDto
                                {
                                    LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                    StokId = Convert.ToInt32(rdr["STOKID"]),
                                    StokKodu = rdr["STOKKODU"]?.ToString(),
                                    StokAdi = rdr["STOKADI"]?.ToString(),
                                    BirimKodu = rdr["BIRIMKODU"]?.ToString(),
                                    Pay = Convert.ToDouble(rdr["PAY"]),
                                    Payda = Convert.ToDouble(rdr["PAYDA"]),
                                    SiraNo = Convert.ToInt32(rdr["SIRANO"])
                                });
                    }

                    // Runs on the UI thread, and selecting the first unit happens there too, so
                    // DaraHesapla runs synchronously within this call.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Birimler.Clear();
                        foreach (var b in birimler) Birimler.Add(b);
                        // İlk birimi otomatik sec
                        if (birimler.Count > 0)
                            SeciliBirim = birimler[0];
                    });
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Loads the active plates of the selected logistics company into both the cache and the
        /// visible list, and selects one automatically when only one exists. Without a company,
        /// both are cleared.
        /// </summary>
        public void LoadPlakalar()
        {
            try
            {
                if (SeciliLojistikFirma == null)
                {
                    Plakalar.Clear();
                    _cachedPlakalar = null;
                    return;
                }

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                using (var context = new IxvonorDbContext(connectionString))
                {
                    var plakalar = context.Plakalar
                        .Where(p => p.LojistikId == SeciliLojistikFirma.LogicalRef && p.Aktif)
                        .ToList();

                    // The cache is set before the visible list, so plate search works on this
                    // company's plates right away.
                    _cachedPlakalar = plakalar;

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var p in plakalar) Plakalar.Add(p);
                        // Tek plaka varsa otomatik sec
                        if (plakalar.Count == 1)
                            SeciliPlaka = plakalar[0];
                    });
                }
            }
            catch (Exception) { }
        }
        #endregion

        #region UygulaTarihFiltresi
        /// <summary>
        /// Turns the named filter into a start and end date, always ending at the last tick of
        /// today, then reloads the movement list. An unknown name keeps the previous range.
        /// </summary>
        private void UygulaTarihFiltresi()
        {
            var bugun = DateTime.Today;
            switch (SeciliTarihFiltre)
            {
                case "Bugun":
                    _tarihFiltreBaslangic = bugun;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son2Gun":
                    // "Son2Gun" covers yesterday and today.
                    _tarihFiltreBaslangic = bugun.AddDays(-1);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "BuHafta":
                    // The week starts on Sunday, because DayOfWeek counts Sunday as 0. On a
                    // Wednesday (3), the start is three days back. On a Sunday, it is today.
                    var haftaBaslangic = bugun.AddDays(-(int)bugun.DayOfWeek);
                    _tarihFiltreBaslangic = haftaBaslangic;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son15Gun":
                    // Going back 14 days gives 15 calendar days including today.
                    _tarihFiltreBaslangic = bugun.AddDays(-14);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
            }

            // The fields were written directly, so the bindings are notified here and the list is
            // reloaded once.
            OnPropertyChanged("TarihFiltreBaslangic");
            OnPropertyChanged("TarihFiltreBitis");
            LoadHareketOzeti();
        }
        #endregion

        #region LoadHareketOzeti
        private void LoadHareketOzeti()
        {
            LoadHareketler();
        }
        #endregion

        #region TerazidenOku
        /// <summary>
        /// Reads the serial scale until three successive values agree within 0.01 kg. That value
        /// becomes the gross weight. A deleted movement, a missing stock or a quantity of zero
        /// stops it before the port opens.
        /// </summary>
        private async void TerazidenOku()
        {
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;

            if (!IsStockSelected)
            {
                Views.BilgiMesajWindow.Goster("Stok Seçilmedi", "Tartım yapmadan önce üretilecek stoğu (iş emrini) seçmelisiniz.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (Miktar <= 0)
            {
                Views.BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                // The flag disables the command and keeps BrutAgirlik from marking the record
                // manual while the result is written.
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // The port name comes from the user session. A blank name stops here with a status
                // message.
                string portName = IXVONOR.Services.Auth.CurrentUserSession.ComPortNumarasi;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    StatusMessage = "Hata: KIOSK port numarası tanımlı değil.";
                    TeraziOkuyor = false;
                    return;
                }

                // Serial I/O runs on the thread pool. Every UI change inside goes through
                // Dispatcher.Invoke.
                await Task.Run(async () =>
                {
                    var sonUcOlcum = new List<double>();
                    // 9600 baud, 8 data bits, no parity, one stop bit. ReadLine fails after 500 ms
                    // without a line ending.
                    using var serialPort = new System.IO.Ports.SerialPort
                    {
                        PortName = portName,
                        Encoding = System.Text.Encoding.ASCII,
                        BaudRate = 9600,
                        DataBits = 8,
                        StopBits = System.IO.Ports.StopBits.One,
                        Parity = System.IO.Ports.Parity.None,
                        ReadBufferSize = 4096,
                        Handshake = System.IO.Ports.Handshake.None,
                        ReadTimeout = 500
                    };

                    try
                    {
                        if (!serialPort.IsOpen) serialPort.Open();
                    }
                    catch (Exception ex)
                    {
                        // An open failure shows a window with the port name, resets the reading
                        // flag and ends the read.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Views.BilgiMesajWindow.Goster("Terazi Bağlantı Hatası",
                                $"Teraziye bağlanırken hata oluştu:\n\n{ex.Message}\n\nPort: {portName}\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                Views.BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = $"Hata: Teraziye bağlanılamadı - {ex.Message}";
                            TeraziOkuyor = false;
                        });
                        return;
                    }

                    try
                    {
                        int denemeSayisi = 0;
                        while (denemeSayisi < 30)
                        {
                            // A ReadLine timeout throws. The catch below reports it, and the read
                            // ends without a result.
                            string data = serialPort.ReadLine();
                            // Only non-empty lines count as attempts, and each is followed by a
                            // one-second wait. So at most 30 lines are examined.
                            if (!string.IsNullOrWhiteSpace(data))
                            {
                                var deger = ParseTeraziDegeri(data);
                                if (deger.HasValue)
                                {
                                    sonUcOlcum.Add(deger.Value);
                                    // Only the last three parsed values are kept. Unparseable
                                    // lines add nothing but still count as attempts.
                                    if (sonUcOlcum.Count > 3) sonUcOlcum.RemoveAt(0);
                                    // Example: 12.300, 12.305 and 12.302 differ by less than 0.01
                                    // pairwise, so 12.302 is taken. 12.30 then 12.31 differ by
                                    // exactly 0.01 and do not qualify.
                                    if (sonUcOlcum.Count == 3 &&
                                        Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]) < 0.01 &&
                                        Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]) < 0.01)
                                    {
                                        double sonuc = sonUcOlcum[2];
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // A stable reading of zero or less is rejected. The
                                            // gross weight is left unchanged, and the print flag
                                            // drops.
                                            if (sonuc <= 0)
                                            {
                                                TeraziOkundu = false;
                                                StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                Views.BilgiMesajWindow.Goster("Geçersiz Tartım",
                                                    "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                                                return;
                                            }
                                            // The gross is written while TeraziOkuyor is still
                                            // true, so the setter does not mark the entry manual.
                                            // Net is recomputed from it.
                                            BrutAgirlik = sonuc;
                                            IsManuelKayit = false;
                                            TeraziOkundu = true;
                                            StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                        });
                                        return;
                                    }
                                }
                                denemeSayisi++;
                                await Task.Delay(1000);
                            }
                            // After the thirtieth counted line, a timeout message is set and the
                            // loop ends.
                            if (denemeSayisi >= 30)
                            {
                                Application.Current.Dispatcher.Invoke(() => { StatusMessage = "Hata: Tartım zaman aşımı."; });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() => { StatusMessage = $"Hata: {ex.Message}"; });
                    }
                    finally
                    {
                        // The port is closed in every case that reaches the read loop.
                        if (serialPort.IsOpen) serialPort.Close();
                    }
                });
            }
            finally
            {
                // Resets the flag after the background read ends, whatever the outcome, so the
                // command becomes available again.
                TeraziOkuyor = false;
            }
        }

        /// <summary>
        /// Takes the first space-separated token of the fourth comma-separated field. For example
        /// "ST,GS,01, 12.34 kg" gives 12.34. Fewer than four fields, or a token that is not a
        /// dot-decimal number, gives null.
        /// </summary>
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                string[] parts = message.Split(',');
                if (parts.Length >= 4)
                {
                    string durum = parts[3].Trim();
                    string[] subParts = durum.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // An empty fourth field leaves subParts empty. Indexing it throws, and the
                    // catch returns null.
                    if (double.TryParse(subParts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var agirlik))
                        return agirlik;
                }
            }
            catch { }
            return null;
        }
        #endregion

        #region HesaplaAgirlik
        /// <summary>
        /// Derives net from gross with the helper. The inputs are the quantity, the current tare,
        /// the effective crate count, and the pallet and transpallet weights, with 0 for no
        /// selection.
        /// </summary>
        private void HesaplaAgirlik()
        {
            // The field is written directly, so the NetAgirlik setter (which recomputes gross) and
            // its manual flag are not triggered.
            _netAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Net(
                BrutAgirlik, Miktar, _hesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged("NetAgirlik");
        }

        /// <summary>
        /// Reverse of HesaplaAgirlik: derives gross from a typed net with the same inputs. Writing
        /// the field avoids calling the BrutAgirlik setter back.
        /// </summary>
        private void HesaplaAgirlikTers()
        {
            _brutAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Brut(
                NetAgirlik, Miktar, _hesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged("BrutAgirlik");
        }
        #endregion

        #region TanımEkle
        /// <summary>
        /// Opens the quick-add dialog for the given definition type with the season reference. It
        /// hands over LoadLookupVerileri and a StatusMessage writer as callbacks.
        /// </summary>
        private void TanimEkle(string tip)
        {
            Helpers.TanimHizliEkle.Ac(tip, SeciliSezon?.LogicalRef,
                LoadLookupVerileri, m => StatusMessage = m);
        }

        /// <summary>
        /// Opens the GGN dialog prefilled with the selected producer's code and title. All lookups
        /// are reloaded afterwards, and the GGN created in the dialog is selected when it is
        /// returned.
        /// </summary>
        private void GgnLotNoEkle()
        {
            try
            {
                var window = new Views.GgnLotNoEkleWindow();
                var viewModel = new GgnLotNoEkleViewModel(_seciliUretici?.Kodu, _seciliUretici?.Unvan);
                window.DataContext = viewModel;
                window.ShowDialog();
                // Reloading every lookup can auto-select single-entry lists again. That is why the
                // new GGN is selected only after the reload.
                LoadLookupVerileri();
                if (viewModel.SecilecekLogicalRef.HasValue)
                {
                    var ggn = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == viewModel.SecilecekLogicalRef.Value);
                    if (ggn != null) SeciliGgnLotNo = ggn;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Requires a stock. After the party dialog closes, the stock's parties reload, and a
        /// single party is selected automatically.
        /// </summary>
        private void PartiEkle()
        {
            try
            {
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var window = new Views.PartiEkleWindow();
                var viewModel = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                window.DataContext = viewModel;
                window.ShowDialog();
                LoadPartiler();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }
        #endregion

        #region Kapat
        /// <summary>
        /// Closes the first open SerbestUretimWindow. An exception is shown in the status bar.
        /// </summary>
        private void Kapat()
        {
            try
            {
                Application.Current.Windows.OfType<Views.SerbestUretimWindow>().FirstOrDefault()?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }
        #endregion

        #region EtiketYazdir
        /// <summary>
        /// Returns true when saving must stop, after showing why. A stock with LogicalRef 1 or
        /// below, or no depot, blocks the action.
        /// </summary>
        private bool StokVeDepoZorunluUyar()
        {
            if (!IsStockSelected)
            {
                Views.BilgiMesajWindow.Goster("Stok Zorunlu", "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (SeciliDepo == null)
            {
                Views.BilgiMesajWindow.Goster("Depo Zorunlu", "Kayıt için bir depo seçmelisiniz.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true to block: quantity must be above zero and gross above zero. Net is not
        /// checked.
        /// </summary>
        private bool TartimZorunluUyar()
        {
            if (Miktar <= 0)
            {
                Views.BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (BrutAgirlik <= 0)
            {
                Views.BilgiMesajWindow.Goster("Geçersiz Ağırlık", "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no work order selected, nothing is blocked. Example: 4 remaining with Miktar 5
        /// blocks. 4 remaining with Miktar 4 passes. 0 or less remaining blocks as completed.
        /// </summary>
        private bool IsEmriMiktarAsimiUyar()
        {
            var secili = SeciliUretimIsEmri;
            if (secili == null) return false;

            if (secili.KalanMiktar <= 0)
            {
                Views.BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"'{secili.IsEmriNo}' iş emri tamamlanmış (Plan: {secili.Miktar:N2} {secili.BirimKodu}, Üretilen: {secili.UretilenMiktar:N2}).\n\nBu iş emrine yeni üretim yapılamaz.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (Miktar > secili.KalanMiktar)
            {
                Views.BilgiMesajWindow.Goster("İş Emri Miktarı Aşılıyor",
                    $"'{secili.IsEmriNo}' iş emrinde kalan miktar {secili.KalanMiktar:N2} {secili.BirimKodu}.\n" +
                    $"Girilen miktar: {Miktar:N2}\n\nİş emri miktarı aşılamaz; en fazla kalan miktar kadar üretim yapabilirsiniz.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true, after a warning, when the selected list row is marked deleted. The
        /// operation name appears in the message.
        /// </summary>
        private bool SeciliHareketSilindiUyar(string islem)
        {
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                Views.BilgiMesajWindow.Goster("Silinmiş Etiket",
                    $"Bu etiket silinmiş; {islem} işlemi yapılamaz.\n\nSilinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the form back into the selected movement. Transferred or locked records are
        /// refused. On the first update, the old weights are kept as originals. After saving, the
        /// list reloads and the form stays ready for the next pallet.
        /// </summary>
        private void Guncelle()
        {
            if (SelectedHareketOzeti == null)
            {
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                Views.BilgiMesajWindow.Goster("Kayıt Seçilmedi", "Lütfen güncellemek için Hareket Özeti listesinden bir kayıt seçin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // The checks run in a fixed order: selection, deleted row, stock and depot, then the
            // customer and field confirmation dialogs.
            if (SeciliHareketSilindiUyar("güncelleme")) return;

            if (StokVeDepoZorunluUyar()) return;
            if (!ValidateAndConfirmAlanlar("Güncelle"))
            {
                return;
            }

            try
            {
                    using (var context = new IxvonorDbContext(
                        IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    // The movement is re-read by LogicalRef, so a row deleted meanwhile gives the
                    // "not found" message.
                    var hareket = context.Hareketler.FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);
                    if (hareket == null)
                    {
                        StatusMessage = "Hareket bulunamadı.";
                        Views.BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        Views.BilgiMesajWindow.Goster("Kayıt Güncellenemez",
                            hareket.Aktarildi ? "Bu kayıt Logo'ya aktarılmış; güncellenemez." : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.",
                            Views.BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Example: stored net 100 and gross 110 with OrjNet 0 become originals 100 and
                    // 110 before the new weights overwrite them. If either original is zero, both
                    // are replaced.
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.Dara = HesaplananDara;
                    hareket.SeleSayisi = SeleSayisi;
                    // A quantity of zero or less is stored as 1.
                    hareket.Miktar = Miktar > 0 ? Miktar : 1;
                    // Fields using ?? keep the stored value when the form has no selection.
                    // Region, quality, shift id, pallets, GGN, variety and party are set to null
                    // instead.
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    if (SeciliBirim?.BirimKodu != null) hareket.BirimKodu = SeciliBirim.BirimKodu;
                    if (SeciliDepo != null) { hareket.DepoId = SeciliDepo.LogicalRef; hareket.DepoNo = SeciliDepo.DepoNo; }
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    hareket.KaliteId = SeciliKalite?.LogicalRef;
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    // The shift number is parsed from the shift code. A non-numeric code stores 0,
                    // and a shift without a code leaves both fields unchanged.
                    if (SeciliVardiya?.Kodu != null) { hareket.VardiyaKodu = SeciliVardiya.Kodu; hareket.Vardiya = int.TryParse(SeciliVardiya.Kodu, out var v) ? v : 0; }
                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.CesitId = SeciliCesit?.LogicalRef;
                    // The producer is overwritten unless no producer is selected and the stored id
                    // is negative. Example: stored -1 stays. Stored 7 becomes null when none is
                    // selected.
                    if (SeciliUretici != null || hareket.UreticiId == null || hareket.UreticiId >= 0)
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    hareket.PartiId = SeciliParti?.LogicalRef;
                    hareket.MusteriId = SeciliMusteri?.LogicalRef ?? hareket.MusteriId;
                    hareket.SezonId = SeciliSezon?.LogicalRef ?? hareket.SezonId;
                    hareket.Sezon = SeciliSezon?.DisplayText ?? hareket.Sezon;
                    hareket.SeleId = SeciliSele?.LogicalRef ?? hareket.SeleId;
                    hareket.PlakaId = SeciliPlaka?.LogicalRef ?? hareket.PlakaId;
                    hareket.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef ?? hareket.LojistikFirmaId;
                    hareket.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu ?? hareket.LojistikFirmaKodu;
                    hareket.MakineId = SeciliMakine?.LogicalRef ?? hareket.MakineId;
                    hareket.Aciklama = Aciklama;
                    hareket.BelgeNo = BelgeNo;
                    // The update time and the session user's reference are stored. A missing user
                    // stores 0.
                    hareket.GuncellemeZamani = DateTime.Now;
                    hareket.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                    context.SaveChanges();

                    // The change is logged with the label number, stock code and new net.
                    Services.LogServisi.Aksiyon("SerbestUretim", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, hareket.EtiketNumarasi, $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");
                    StatusMessage = "Hareket başarıyla güncellendi.";
                    Views.BilgiMesajWindow.Goster("Güncellendi", "Kayıt başarıyla güncellendi.", Views.BilgiMesajWindow.BilgiTipi.Basari);
                    LoadHareketOzeti();
                    // Kayit/Guncelle sonrasi: yeni kayit moduna don, butonlari aktif ettir.
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Keeps stock, depot and work order, but resets quantity, crates and weights,
                    // and requires a new scale read before the next save.
                    YazdirSonrasiHazirla();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Güncelleme hatası: {ex.Message}";
                Views.BilgiMesajWindow.Goster("Güncelleme Hatası", $"Kayıt güncellenemedi:\n\n{ex.Message}", Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Validates the form, then opens the label window with every selection. Its save callback
        /// refreshes work orders, keeps or drops the work order, warns when little remains, and
        /// clears the weights for the next pallet.
        /// </summary>
        private void EtiketYazdir()
        {
            // Art arda tetiklenirse (3 sn içinde) ikinci kez çalışmasın
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // The timestamp is taken before validation, so a press blocked by a warning also
            // blocks another press for three seconds.
            _sonEtiketBasmaZamani = DateTime.Now;

            // Order matters: a deleted row, then stock and depot, then quantity and gross, then
            // the work-order limit, and finally the customer and field dialogs.
            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;
            if (StokVeDepoZorunluUyar()) return;
            if (TartimZorunluUyar()) return;
            if (IsEmriMiktarAsimiUyar()) return;

            try
            {
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır"))
                {
                    return;
                }

                var etiketWindow = new Views.SerbestUretimEtiketiWindow();
                // Original net and gross fall back to the current values when zero. The Makine
                // argument is passed as null.
                var viewModel = new SerbestUretimEtiketiViewModel(
                    SeciliStok, Miktar, SeciliSele, SeciliTranspalet, SeciliPalet,
                    SeciliSele?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0, SeciliPalet?.Agirlik ?? 0,
                    BrutAgirlik, NetAgirlik, OrjNet > 0 ? OrjNet : NetAgirlik, OrjBrut > 0 ? OrjBrut : BrutAgirlik,
                    SeciliSezon?.DisplayText ?? "", Aciklama, BelgeNo,
                    SeciliDepo, SeciliBolge, SeciliKalite, null, SeciliVardiya, SeciliCesit, SeciliGgnLotNo,
                    SeciliParti, SeciliUretici, SeciliLojistikFirma, SeciliPlaka, SeciliBirim,
                    IsManuelKayit, this.EtiketIslemModu, MevcutEtiketNumarasi)
                {
                    // İş emri takip alanları boş gönderilir; müşteri bilgisi etikete aktarılır
                    UretimIsEmriId = null,
                    UretimIsEmriNo = null,
                    UretimSiparisMasterId = null,
                    UretimSiparisDetayId = null,
                    UretimMusteriId = SeciliMusteri?.LogicalRef,
                    UretimSiparisNo = "",
                    UretimMusteriNo = SeciliMusteri?.Kodu ?? "",
                    UretimMusteriUnvan = SeciliMusteri?.Unvan ?? "",
                    Dara = HesaplananDara,
                    SeleSayisi = SeleSayisi,

                    OnKaydedildi = () =>
                    {
                        // The id is captured before the reload, because reselection below may
                        // clear the tracking fields.
                        int? oncekiIsEmriId = _uretimIsEmriId;

                        // Kalan miktarları tazele
                        LoadUretimIsEmirleri();

                        // Sonraki yazdırma yeni kayıt olsun
                        EtiketIslemModu = EtiketIslemModu.YeniKayit;
                        MevcutEtiketNumarasi = null;

                        // İş emrini seçimde koru
                        if (oncekiIsEmriId.HasValue)
                        {
                            // The work order is reselected when it is still open, with the
                            // automatic flag raised so no plan messages appear. Reselecting resets
                            // Miktar to 1 and re-reads crates and order lines.
                            var kalan = UretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                            if (kalan != null)
                            {
                                _otomatikIsEmriSecim = true;
                                SeciliUretimIsEmri = kalan;
                                _otomatikIsEmriSecim = false;
                            }
                            else
                            {
                                // İş emri tamamlandı ve listeden çıktı: seçimi ve takip alanlarını temizle
                                if (SeciliUretimIsEmri != null) {
                                    _otomatikIsEmriSecim = true;
                                    SeciliUretimIsEmri = null;
                                    _otomatikIsEmriSecim = false;
                                }
                                // The work order has left the open list, so the tracking is
                                // cleared and the next label carries no link to it.
                                _uretimIsEmriId = null;
                                _uretimIsEmriNo = null;
                                _uretimSiparisId = null;
                                _uretimSiparisDetayId = null;
                                _uretimMusteriId = null;
                            }

                            // Bitirme uyarısı
                            var biten = _tumUretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                            // Example: 2.5 remaining opens the low-quantity window. 0 or 3.5
                            // remaining does not. The values come from the freshly reloaded full
                            // list.
                            if (biten != null && biten.KalanMiktar > 0 && biten.KalanMiktar <= 3)
                            {
                                Views.KalanUyariWindow.Goster(biten.KalanMiktar, biten.StokAdi, biten.BirimKodu);
                            }
                        }

                        // Quantity goes back to 1 before the gross is zeroed. Net is then forced
                        // to 0 directly, so the zero gross is not recomputed into a non-zero net.
                        Miktar = 1;
                        BrutAgirlik = 0;
                        _netAgirlik = 0;
                        OnPropertyChanged("NetAgirlik");
                        OrjNet = 0;
                        OrjBrut = 0;
                        // Deselecting the row also returns the mode to new record and clears
                        // TeraziOkundu.
                        SelectedHareketOzeti = null;
                        StatusMessage = "Etiket kaydedildi. Sıradaki palet için hazır (stok ve iş emri seçili).";
                    }
                };
                etiketWindow.DataContext = viewModel;
                etiketWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }
        #endregion

        #region FormuTemizle


        /// <summary>
        /// Resets every form field and selection to empty or default. Side effects follow: clearing
        /// the stock empties parties and units, and clearing the company empties plates.
        /// </summary>
        private void FormuTemizle()
        {
            _daraManuelGirildi = false;
            // The manual-tare flag is cleared first, so the next stock selection starts from the
            // recipe tare.
            SeciliStok = null;
            Miktar = 1;
            SeleSayisi = 1;
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            // Saate uygun vardiya otomatik seçilir
            SeciliVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
            SeciliCesit = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            // A null producer makes UreticiyeGoreGgnSec return early, so the GGN cleared above
            // stays empty.
            SeciliUretici = null;
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            // Zero gross and net are written through their setters, which marks the entry manual
            // unless the scale is being read.
            BrutAgirlik = 0;
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            SelectedHareketOzeti = null;
            TeraziOkundu = false; // Kaydet/Güncelle sonrası ZORUNLU tekrar oku -> tek tuş tekrar basma/güncelleme'yi engeller
        }
        #endregion

        #region YazdirSonrasiHazirla
        /// <summary>
        /// Time of the last print attempt. MinValue lets the first press through.
        /// </summary>
        private DateTime _sonEtiketBasmaZamani = DateTime.MinValue;

        /// <summary>
        /// Used after Guncelle. It also resets the crate count to 1, whereas the print callback in
        /// EtiketYazdir keeps it.
        /// </summary>
        private void YazdirSonrasiHazirla()
        {
            Miktar = 1;
            SeleSayisi = 1;
            BrutAgirlik = 0;
            _netAgirlik = 0;
            OnPropertyChanged("NetAgirlik");
            OrjNet = 0;
            OrjBrut = 0;
            SelectedHareketOzeti = null;
            TeraziOkundu = false; // Kaydet/Guncelle sonrasi ZORUNLU tekrar oku -> tek tuş tekrar kaydet/guncelle'yi engeller
            // Stok, depo, iş emri seçimini KORU — ardışık paletler için ürün ve iş emri değişmeyecek;
            // yalnızca yeni paletin ağırlığını girmek yeterli.
        }
        #endregion

        #region YeniKayit
        /// <summary>
        /// Clears the form and the work order. Deselecting the work order also clears the tracking
        /// and reloads movements. Every list that has exactly one entry is then selected
        /// automatically.
        /// </summary>
        private void YeniKayit()
        {
            // Yeni kayıt moduna dön
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;
            FormuTemizle();
            SeciliUretimIsEmri = null;

            // Tek tanim varsa auto-select yap
            if (Depolar.Count == 1) SeciliDepo = Depolar[0];
            // Mirrors the single-entry auto-selection of LoadLookupVerileri, because FormuTemizle
            // has just emptied these selections.
            if (Seleler.Count == 1) SeciliSele = Seleler[0];
            if (Transpaletler.Count == 1) SeciliTranspalet = Transpaletler[0];
            if (Paletler.Count == 1) SeciliPalet = Paletler[0];
            if (Bolgeler.Count == 1) SeciliBolge = Bolgeler[0];
            if (Kaliteler.Count == 1) SeciliKalite = Kaliteler[0];
            if (Vardiyalar.Count == 1) SeciliVardiya = Vardiyalar[0];
            if (Cesitler.Count == 1) SeciliCesit = Cesitler[0];
            if (GgnLotNolar.Count == 1) SeciliGgnLotNo = GgnLotNolar[0];
            if (LojistikFirmalari.Count == 1) SeciliLojistikFirma = LojistikFirmalari[0];
            if (Plakalar.Count == 1) SeciliPlaka = Plakalar[0];
            if (Ureticiler.Count == 1) SeciliUretici = Ureticiler[0];

            StatusMessage = "Yeni kayıt moduna geçildi.";
        }
        #endregion

        #region LoadHareketler
        /// <summary>
        /// Lists evrak type 17 movements for the selected season, customer and date range, newest first. Labels
        /// that already have a non-deleted movement of type 'C' with the same label number are left
        /// out. Deleted rows are kept and flagged. Errors are swallowed and leave the old list.
        /// </summary>
        private void LoadHareketler()
        {
            // Builds the movement list. Season and customer limits are added as integer literals,
            // and the date range goes in as DateTime2 parameters. The new list replaces the
            // collection only after all rows are read.
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                var liste = new List<HareketOzeti>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // The season and customer ids come from int LogicalRef values. Without a
                    // season or customer, that condition is left out.
                    string sezonFiltre = "";
                    if (SeciliSezon != null)
                    {
                        sezonFiltre += $" AND h.SEZONID = {SeciliSezon.LogicalRef}";
                    }
                    if (SeciliMusteri != null)
                    {
                        sezonFiltre += $" AND h.MUSTERIID = {SeciliMusteri.LogicalRef}";
                    }

                    var sorgu = $@"
                        SELECT 
                            h.LOGICALREF,
                            h.STOKID,
                            h.DEPOID,
                            h.ADRESID,
                            h.SELEID,
                            h.SELESAYISI,
                            h.PALETID,
                            h.TRANSPALETID,
                            h.BOLGEID,
                            h.KALITEID,
                            h.MAKINEID,
                            h.VARDIYAID,
                            h.GGNLOTNOID,
                            h.CESITID,
                            h.URETICIID,
                            h.PLAKAID,
                            h.LOJISTIKFIRMAID,
                            h.PARTIID,
                            h.SEZONID,
                            h.MIKTAR,
                            h.BELGENO,
                            h.ACIKLAMA,
                            h.AKTARILDI,
                            h.SILINIDIMI,
                            s.STOKKODU,
                            s.STOKADI,
                            h.BIRIMKODU AS Birim,
                            h.ETIKETNUMARASI,
                            h.NETAGIRLIK,
                            h.BRUTAGIRLIK,
                            h.DARA,
                            h.MUSTERIID,
                            m.KODU AS MusteriKodu,
                            m.UNVAN AS MusteriUnvan
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126} m ON h.MUSTERIID = m.LOGICALREF
                        WHERE h.EVRAKTIPI = 17
                        {sezonFiltre}
                        AND h.TARIH BETWEEN @TarihBas AND @TarihBit
                        AND NOT EXISTS (
                            SELECT 1 FROM IXVONOR_HAREKETLER c
                            WHERE c.ETIKETNUMARASI = h.ETIKETNUMARASI
                              AND c.GIRISCIKISTIPI = 'C'
                              AND ISNULL(c.SILINIDIMI, 0) = 0)
                        ORDER BY h.KAYITZAMANI DESC";

                    using (var cmd = new SqlCommand(sorgu, conn))
                    {
                        // TarihFiltreBitis ends at the last tick of the day, so BETWEEN includes
                        // movements at any time on the last day.
                        cmd.Parameters.Add("@TarihBas", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBaslangic;
                        cmd.Parameters.Add("@TarihBit", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // Nullable ids use "as int?", which gives null for a database
                                // NULL. Deleted rows are flagged, with NULL meaning not deleted.
                                // Customer display joins non-blank code and name with " - ", for
                                // example "M01 - Ornek", or only "M01".
                                liste.Add(new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(rdr["LOGICALREF"] ?? 0),
                                    StokId = Convert.ToInt32(rdr["STOKID"] ?? 0),
                                    DepoId = rdr["DEPOID"] as int?,
                                    AdresId = rdr["ADRESID"] as int?,
                                    SeleId = rdr["SELEID"] as int?,
                                    SeleSayisi = rdr["SELESAYISI"] as int?,
                                    PaletId = rdr["PALETID"] as int?,
                                    TransPaletId = rdr["TRANSPALETID"] as int?,
                                    BolgeId = rdr["BOLGEID"] as int?,
                                    KaliteId = rdr["KALITEID"] as int?,
                                    MakineId = rdr["MAKINEID"] as int?,
                                    VardiyaId = rdr["VARDIYAID"] as int?,
                                    GgnLotNoId = rdr["GGNLOTNOID"] as int?,
                                    CesitId = rdr["CESITID"] as int?,
                                    UreticiId = rdr["URETICIID"] as int?,
                                    PlakaId = rdr["PLAKAID"] as int?,
                                    LojistikFirmaId = rdr["LOJISTIKFIRMAID"] as int?,
                                    PartiId = rdr["PARTIID"] as int?,
                                    Miktar = Convert.ToDouble(rdr["MIKTAR"] ?? 0),
                                    BelgeNo = rdr["BELGENO"]?.ToString() ?? "",
                                    Aciklama = rdr["ACIKLAMA"]?.ToString() ?? "",
                                    Aktarildi = Convert.ToBoolean(rdr["AKTARILDI"] ?? false),
                                    Silindi = rdr["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(rdr["SILINIDIMI"]),
                                    StokKodu = rdr["STOKKODU"]?.ToString() ?? "",
                                    StokAdi = rdr["STOKADI"]?.ToString() ?? "",
                                    EtiketNumarasi = rdr["ETIKETNUMARASI"]?.ToString() ?? "",
                                    NetAgirlik = Convert.ToDouble(rdr["NETAGIRLIK"] ?? 0),
                                    Birim = rdr["Birim"]?.ToString() ?? "ADET",
                                    BrutAgirlik = Convert.ToDouble(rdr["BRUTAGIRLIK"] ?? 0),
                                    Dara = rdr["DARA"] != DBNull.Value ? Convert.ToDouble(rdr["DARA"]) : 0,
                                    SezonId = rdr["SEZONID"] as int?,
                                    MusteriGosterim = string.Join(" - ", new[] { rdr["MusteriKodu"]?.ToString(), rdr["MusteriUnvan"]?.ToString() }
                                        .Where(x => !string.IsNullOrWhiteSpace(x))),
                                    MusteriId = rdr["MUSTERIID"] as int?,
                                    HareketSayisi = 1
                                });
                            }
                            // Assigning a new collection runs the setter, which recalculates the
                            // totals.
                            HareketOzetiListesi = new ObservableCollection<HareketOzeti>(liste);
                    }
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion

        #region HareketSil
        /// <summary>
        /// Deletes a listed label after confirmation. Transferred or already deleted labels are
        /// refused first. On success, the list reloads, and the row comes back flagged as deleted.
        /// </summary>
        private void HareketSil(HareketOzeti hareket)
        {
            if (hareket == null) return;

            if (hareket.Aktarildi)
            {
                Views.BilgiMesajWindow.Goster("Silinemez", "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (hareket.Silindi)
            {
                Views.BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (!Views.OnayMesajWindow.Onayla("Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\nStok: {hareket.StokKodu} - {hareket.StokAdi}\nNet: {hareket.NetAgirlik:N2} kg\n\nBu işlem geri alınamaz.",
                "EVET, SİL"))
                return;

            // Every result except Basarisiz counts as success.
            bool ok = (Helpers.HareketSilici.Sil(hareket.LogicalRef) != Helpers.SilmeSonucu.Basarisiz);

            if (ok)
            {
                StatusMessage = $"Etiket {hareket.EtiketNumarasi} silindi.";
                LoadHareketler();
            }
            else
            {
                Views.BilgiMesajWindow.Goster("Silme Hatası", "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).", Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
        /// <summary>
        /// Returns true when saving or printing may go ahead. A customer and a valid document
        /// number are required, the unit must be confirmed with the current weights, and any empty
        /// optional field needs the user's approval in a dialog.
        /// </summary>
        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            if (SeciliMusteri == null)
            {
                Views.BilgiMesajWindow.Goster("Müşteri Zorunlu", "Lütfen üretim yapılacak Müşteriyi seçin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }

            // BelgeNoDogrulama decides whether the document number is acceptable. A false result
            // stops the action.
            if (!Services.BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo))
                return false;

            // The unit confirmation shows the selected unit code with net and gross. Declining
            // stops the action.
            if (!Views.BirimOnayWindow.Onayla(SeciliBirim?.BirimKodu,
                    $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;

            // Each optional field is added with whether it is filled and its display text. When
            // all are filled, no window is shown.
            var v = new ValidationOnayViewModel();
            v.Ekle("Transpalet", SeciliTranspalet != null, SeciliTranspalet?.DisplayText ?? "");
            v.Ekle("Depo", SeciliDepo != null, SeciliDepo?.DisplayText ?? "");
            v.Ekle("Bölge", SeciliBolge != null, SeciliBolge?.DisplayText ?? "");
            v.Ekle("Kalite", SeciliKalite != null, SeciliKalite?.DisplayText ?? "");
            v.Ekle("Vardiya", SeciliVardiya != null, SeciliVardiya?.DisplayText ?? "");
            v.Ekle("Çeşit", SeciliCesit != null, SeciliCesit?.DisplayText ?? "");
            v.Ekle("GGN Lot No", SeciliGgnLotNo != null, SeciliGgnLotNo?.DisplayText ?? "");
            v.Ekle("Parti", SeciliParti != null, SeciliParti?.DisplayText ?? "");
            v.Ekle("Üretici", SeciliUretici != null, SeciliUretici?.DisplayText ?? "");

            if (v.TumuSeciliMi()) return true;

            var window = new Views.ValidationOnayWindow
            {
                DataContext = v,
                Title = $"{islemAdi} - Alan Kontrolü"
            };
            v.CloseWindow = () => window.Close();
            window.ShowDialog();
            // The dialog's answer decides. Closing it without continuing returns the view model's
            // DevamEt value.
            return v.DevamEt;
        }
        #endregion

        /// <summary>
        /// One row of the movement list, filled by LoadHareketler. Its ids are read back by
        /// LoadHareketToForm, the totals and the delete and update actions. Nullable ids are null
        /// where the stored column was NULL.
        /// </summary>
        public class HareketOzeti
        {
            public string StokKodu { get; set; }
            public string StokAdi { get; set; }
            public string Birim { get; set; }
            public string EtiketNumarasi { get; set; }
            public double NetAgirlik { get; set; }
            public double BrutAgirlik { get; set; }
            public double Dara { get; set; }
            /// <summary>
            /// LoadHareketler sets this to 1 for every row.
            /// </summary>
            public int HareketSayisi { get; set; }
            public bool Aktarildi { get; set; }
            /// <summary>
            /// True for soft-deleted movements. These rows stay in the list, are left out of the
            /// totals, and block update, reprint and rescale.
            /// </summary>
            public bool Silindi { get; set; }
            public int LogicalRef { get; set; }
            public int StokId { get; set; }
            public int? DepoId { get; set; }
            public int? AdresId { get; set; }
            public int? SeleId { get; set; }
            public int? SeleSayisi { get; set; }
            public int? PaletId { get; set; }
            public int? TransPaletId { get; set; }
            public int? BolgeId { get; set; }
            public int? KaliteId { get; set; }
            public int? MakineId { get; set; }
            public int? VardiyaId { get; set; }
            public int? GgnLotNoId { get; set; }
            public int? CesitId { get; set; }
            public int? UreticiId { get; set; }
            public int? PlakaId { get; set; }
            public int? LojistikFirmaId { get; set; }
            public string Sezon { get; set; }
            public int? PartiId { get; set; }
            public int? SezonId { get; set; }
            public double Miktar { get; set; }
            public string BelgeNo { get; set; }
            public string Aciklama { get; set; }
            public string MusteriGosterim { get; set; }
            public int? MusteriId { get; set; }
        }
    }
}
