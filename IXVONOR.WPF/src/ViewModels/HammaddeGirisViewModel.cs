/*
 * Backs a weighing entry screen that lists and edits movements of document type 12 in
 * IXVONOR_HAREKETLER. Choosing a season reloads stocks, producers and lookup lists from the
 * database. Choosing a stock loads its batches, units and default crate count. The gross weight
 * comes from a serial-port scale or is typed in, and HesaplaAgirlik and its inverse keep gross,
 * quantity, tare, crate count and pallet weights consistent, with flags separating code-driven
 * assignments from user edits. A row picked in the movement list is loaded back into the form for
 * updating, and printing hands the whole form to a label dialog whose completion callback
 * refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Helpers;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// IsBusy, StatusMessage and OnPropertyChanged come from BaseViewModel. Many setters below
    /// reload lists, recompute weights or open dialogs, so assigning a property from code is rarely
    /// a plain store. The _isFiltering* and _isSetting* flags exist to tell those cascades apart
    /// from deliberate user choices.
    /// </summary>
    public class HammaddeGirisViewModel : BaseViewModel
    {
        /// <summary>
        /// One row of the movement grid. LoadHareketOzeti and LoadHareketler build it from
        /// IXVONOR_HAREKETLER joined to the stock view, and LoadHareketToForm copies it back into
        /// the form. The id columns are read with 'as int?', which yields null for DBNull and for
        /// any value not boxed as a 32-bit integer. The form then leaves that lookup unselected.
        /// </summary>
        public class HareketOzeti
        {
            public string StokKodu { get; set; }
            public string StokAdi { get; set; }
            public string Birim { get; set; }
            /// <summary>
            /// Kept as text. The SelectedHareketOzeti setter parses it as a long, and only a
            /// positive number switches the form into update mode. A NULL column arrives here as an
            /// empty string.
            /// </summary>
            public string EtiketNumarasi { get; set; }
            public double NetAgirlik { get; set; }
            public double BrutAgirlik { get; set; }
            /// <summary>
            /// Both loaders set this to 1 for each row.
            /// </summary>
            public int HareketSayisi { get; set; }
            /// <summary>
            /// A transferred row is refused by HareketSil. Guncelle does not rely on this copy and
            /// rechecks the flag on the freshly read database row.
            /// </summary>
            public bool Aktarildi { get; set; }
            /// <summary>
            /// Deleted rows stay in the list but are left out of the totals.
            /// SeciliHareketSilindiUyar blocks scale reading, printing and updating while such a
            /// row is selected.
            /// </summary>
            public bool Silindi { get; set; }
            public int LogicalRef { get; set; }
            public int StokId { get; set; }
            public int? DepoId { get; set; }
            public int? AdresId { get; set; }
            public int? SeleId { get; set; }
            public int? SeleSayisi { get; set; }
            /// <summary>
            /// A NULL tare is read as 0. LoadHareketToForm writes this value into the tare field
            /// even when a manual tare was entered earlier.
            /// </summary>
            public double Dara { get; set; }
            public int? PaletId { get; set; }
            public int? TransPaletId { get; set; }
            public int? BolgeId { get; set; }
            public int? KaliteId { get; set; }
            public int? MakineId { get; set; }
            public int? VardiyaId { get; set; }
            public int? GgnLotNoId { get; set; }
            public int? CesitId { get; set; }
            public int? RenkId { get; set; }
            public int? UreticiId { get; set; }
            public int? PlakaId { get; set; }
            public int? LojistikFirmaId { get; set; }
            /// <summary>
            /// Season code as text. Only LoadHareketOzeti fills it. Rows from LoadHareketler leave
            /// it null, and LoadHareketToForm then does not switch the season.
            /// </summary>
            public string Sezon { get; set; }
            public int? PartiId { get; set; }
            /// <summary>
            /// Filled only by LoadHareketler, from the SEZONID column.
            /// </summary>
            public int? SezonId { get; set; }
            public double Miktar { get; set; }
            public string BelgeNo { get; set; }
            public string Aciklama { get; set; }
        }

        #region Fields

        private readonly IxvonorDbContext _context;

        private SezonDisplayItem _seciliSezon;
        private string _seciliSezonKodu;
        private string _stokArama;
        private DateTime _tarihFiltreBaslangic;
        private DateTime _tarihFiltreBitis;
        private string _seciliTarihFiltre;
        private string _ureticiArama;
        private string _bolgeArama;
        private string _plakaArama;
        private StokDto _seciliStok;
        /// <summary>
        /// Quantity starts at 1 and returns to 1 after a form reset and after a print. TerazidenOku
        /// and TartimZorunluUyar refuse a quantity of 0 or less.
        /// </summary>
        private double _miktar = 1;
        /// <summary>
        /// Tare in the same unit as the weights. The user feeds it through HesaplananDara, and code
        /// feeds it through DarayiKoddanAyarla.
        /// </summary>
        private double _hesaplananDara = 0;
        /// <summary>
        /// Sticky once set. After the user types a tare, crate selections stop changing it until
        /// FormuTemizle or LoadHareketToForm clears the flag.
        /// </summary>
        private bool _daraManuelGirildi = false;
        /// <summary>
        /// Raised only for the duration of DarayiKoddanAyarla, so the HesaplananDara setter can
        /// tell a code assignment from a user edit.
        /// </summary>
        private bool _daraKoddanAyarlaniyor = false;
        /// <summary>
        /// Crates on the load. SeleSayisiniStoktanAyarla may replace it with the stock card value,
        /// and EtkinSeleSayisi may substitute 1 for it inside the weight formula.
        /// </summary>
        private int _seleSayisi = 1;
        /// <summary>
        /// True after a stable positive scale reading, or after loading a list row whose gross is
        /// above 0. Form resets and a cleared list selection set it back to false.
        /// </summary>
        private bool _teraziOkundu = false;
        /// <summary>
        /// Season reference for which _seleNetHesabaDahil was last read. While it is null nothing
        /// has been read yet, so the first call queries the database.
        /// </summary>
        private int? _seleNetSezonRef;
        /// <summary>
        /// Cached season setting for whether the crate count enters the net formula. It is true by
        /// default, and stays true when there is no season or no matching parameter row.
        /// </summary>
        private bool _seleNetHesabaDahil = true;
        private IXVONOR.Core.Entities.IxvonorSeleler _seciliSele;
        private IXVONOR.Core.Entities.IxvonorTransPaletler _seciliTranspalet;
        private IXVONOR.Core.Entities.IxvonorPaletler _seciliPalet;
        private IXVONOR.Core.Entities.IxvonorAdresler _seciliDepo;
        private IXVONOR.Core.Entities.IxvonorBolgeler _seciliBolge;
        private IXVONOR.Core.Entities.IxvonorKaliteKodlari _seciliKalite;
        private IXVONOR.Core.Entities.IxvonorMakineler _seciliMakine;
        private IXVONOR.Core.Entities.IxvonorVardiyalar _seciliVardiya;
        private IXVONOR.Core.Entities.IxvonorCesitler _seciliCesit;
        private IXVONOR.Core.Entities.IxvonorRenkler _seciliRenk;
        private IXVONOR.Core.Entities.IxvonorGgnLotNolar _seciliGgnLotNo;
        private IXVONOR.Core.Entities.IxvonorLojistikFirmasi _seciliLojistikFirma;
        private IXVONOR.Core.Entities.IxvonorPlakalar _seciliPlaka;
        private IXVONOR.Core.Entities.IxvonorPartiler _seciliParti;
        private MusteriDisplayItem _seciliUretici;
        private StokBirimDto _seciliBirim;
        private string _aciklama;
        private string _belgeNo;
        /// <summary>
        /// Gross and net are also written through these backing fields by HesaplaAgirlik and
        /// HesaplaAgirlikTers, which stops the two setters from recomputing each other in a loop.
        /// </summary>
        private double _brutAgirlik = 0;
        private double _netAgirlik = 0;
        /// <summary>
        /// Original net and gross. EtiketYazdir passes them to the label view model when they are
        /// above 0, and the current net and gross otherwise. Form resets set both to 0.
        /// </summary>
        private double _orjNet = 0;
        private double _orjBrut = 0;
        /// <summary>
        /// True while TerazidenOku is talking to the scale. While it is set, changes to gross or
        /// net do not switch the record into manual mode, and the read command is disabled.
        /// </summary>
        private bool _teraziOkuyor = false;
        private bool _isManuelKayit = true; // Manuel kayıt modu (Default: true - kullanıcı girebilsin)
        private EtiketIslemModu _etiketIslemModu = EtiketIslemModu.YeniKayit; // Etiket İşlem Modu
        private long? _mevcutEtiketNumarasi; // Güncelleme modunda ekrandaki hareketin etiketi
        private bool _isFilteringBolgeler = false; // Bölge filtreleme sırasında seçimi engelle
        private bool _isFilteringUreticiler = false; // Üretici filtreleme sırasında seçimi engelle
        private bool _isSettingUreticiFromHareket = false; // Hareket yüklenirken lookup üretici elle set edilsin mi
        private bool _isFilteringPlakalar = false; // Plaka filtreleme sırasında seçimi engelle
        private bool _isFilteringStoklar = false; // Stok filtreleme sırasında seçimi engelle
        private bool _isSettingStokFromHareket = false; // Hareket yüklenirken elle set edilsin mi (auto-fill çalışmasın)

        // Koleksiyonlar
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private ObservableCollection<StokDto> _stoklar;
        private ObservableCollection<MusteriDisplayItem> _ureticiler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorSeleler> _seleler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorTransPaletler> _transpaletler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorPaletler> _paletler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorAdresler> _depolar;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorBolgeler> _bolgeler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorKaliteKodlari> _kaliteler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorMakineler> _makineler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorVardiyalar> _vardiyalar;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorCesitler> _cesitler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorRenkler> _renkler;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorGgnLotNolar> _ggnLotNolar;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorLojistikFirmasi> _lojistikFirmalari;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorPlakalar> _plakalar;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorPartiler> _partiler;
        private ObservableCollection<StokBirimDto> _birimler;
        private ObservableCollection<HareketOzeti> _hareketOzetiListesi;
        private HareketOzeti _selectedHareketOzeti;

        // Cached verileri
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Together with _cachedStoklar, these hold unfiltered lists for in-memory searching.
        /// Stocks come from LoadStoklar, producers from LoadUreticiler, regions from
        /// LoadLookupVerileri and plates from LoadPlakalar. A null cache makes the matching filter
        /// method return without touching the visible list.
        /// </summary>
        private List<MusteriDisplayItem> _cachedUreticiler;
        private List<IXVONOR.Core.Entities.IxvonorBolgeler> _cachedBolgeler;
        private List<IXVONOR.Core.Entities.IxvonorPlakalar> _cachedPlakalar;

        private double _toplamNetAgirlik;
        private double _toplamBrutAgirlik;
        /// <summary>
        /// MinValue makes the very first print pass the three-second double-click check in
        /// EtiketYazdir.
        /// </summary>
        private DateTime _sonEtiketBasmaZamani = DateTime.MinValue;
        #endregion

        #region Properties

        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                // There is no equality check, so choosing the same season again reloads stocks,
                // producers and lookups once more. When LoadSezonlar preselects a season during
                // LoadAsync, this setter runs on the UI thread inside that dispatcher call.
                // LoadAsync then runs the same three loaders again on its worker thread.
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                LoadStoklar();
                LoadUreticiler();
                LoadLookupVerileri(); // Sezon değiştiğinde lookupları yükle
            }
        }

        public string UreticiArama
        {
            get => _ureticiArama;
            set
            {
                // The equality check stops the filter from rebuilding the producer list when a
                // binding writes back the text it already holds.
                if (_ureticiArama == value) return;
                _ureticiArama = value;
                OnPropertyChanged(nameof(UreticiArama));
                // Filtering can select a lone match, which calls back into SeciliUretici. The
                // _isFilteringUreticiler flag raised inside FiltreleUreticiler keeps that
                // automatic pick from running the GGN rule.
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
                OnPropertyChanged(nameof(BolgeArama));
                // Same pattern as the producer search. An unchanged value returns early, and
                // otherwise the region list is rebuilt from _cachedBolgeler.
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
                OnPropertyChanged(nameof(PlakaArama));
                // Plate filtering works on _cachedPlakalar, which LoadPlakalar fills for the
                // selected logistics firm. With no firm the cache is null and the search changes
                // nothing.
                FiltrelePlakalar();
            }
        }

        public string StokArama
        {
            get => _stokArama;
            set
            {
                if (_stokArama == value) return;
                _stokArama = value;
                OnPropertyChanged(nameof(StokArama));
                // Both typing and stock selection land in this setter, because the SeciliStok
                // setter writes the chosen stock code back into StokArama.
                FiltreleStoklar();
            }
        }

        public bool IsManuelKayit
        {
            get => _isManuelKayit;
            set
            {
                // The flag is handed to the label view model in EtiketYazdir. BrutAgirlik and
                // NetAgirlik set it to true whenever they change outside a scale read, and
                // TerazidenOku sets it to false after a stable positive reading.
                _isManuelKayit = value;
                OnPropertyChanged(nameof(IsManuelKayit));
            }
        }

        /// <summary>
        /// Etiket İşlem Modu (Yeni Kayıt veya Güncelle)
        /// </summary>
        public EtiketIslemModu EtiketIslemModu
        {
            get => _etiketIslemModu;
            set
            {
                // In this class, update mode is entered only from SelectedHareketOzeti with a
                // positive label number. YeniKayit, Guncelle, the print callback and a cleared
                // list selection all set it back to YeniKayit.
                _etiketIslemModu = value;
                OnPropertyChanged(nameof(EtiketIslemModu));
            }
        }

        /// <summary>
        /// Güncelleme Modu İçin: Seçilen Etiket Numarası
        /// </summary>
        public long? MevcutEtiketNumarasi
        {
            get => _mevcutEtiketNumarasi;
            set
            {
                // Null in new-record mode. It holds the parsed label number when a list row enters
                // update mode, and EtiketYazdir passes it to the label view model together with
                // the mode.
                _mevcutEtiketNumarasi = value;
                OnPropertyChanged(nameof(MevcutEtiketNumarasi));
            }
        }

        /// <summary>
        /// Setting the start or the end directly only stores and notifies. The list reloads only
        /// through SeciliTarihFiltre, whose setter recomputes both ends in UygulaTarihFiltresi and
        /// then calls LoadHareketOzeti.
        /// </summary>
        public DateTime TarihFiltreBaslangic { get => _tarihFiltreBaslangic; set { _tarihFiltreBaslangic = value; OnPropertyChanged(nameof(TarihFiltreBaslangic)); } }
        public DateTime TarihFiltreBitis { get => _tarihFiltreBitis; set { _tarihFiltreBitis = value; OnPropertyChanged(nameof(TarihFiltreBitis)); } }
        public string SeciliTarihFiltre { get => _seciliTarihFiltre; set { _seciliTarihFiltre = value; OnPropertyChanged(nameof(SeciliTarihFiltre)); UygulaTarihFiltresi(); } }

        /// <summary>
        /// Each preset command assigns a filter name to SeciliTarihFiltre. The names must match the
        /// case labels in UygulaTarihFiltresi. An unmatched name keeps the old range, but the list
        /// still reloads.
        /// </summary>
        public ICommand BugunCommand { get; }
        public ICommand Son2GunCommand { get; }
        public ICommand BuHaftaCommand { get; }
        public ICommand Son15GunCommand { get; }

        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                // Every stock selection is appended to the log file in the application folder,
                // including null ones.
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");
                // ListBox filtre rebuild'inin yapay deselect'ini yok say —
                // kullanıcı kasıtlı değiştirirse value != null geliyor.
                if (_isFilteringStoklar && value == null) return;

                // The previous reference is kept so the crate count default is applied only when
                // the stock actually changes, not when the same stock is chosen again.
                int? eskiRef = _seciliStok?.LogicalRef;
                // The value is stored even when it equals the current one. The derived code, name
                // and selected-state properties are then announced by hand, because they have no
                // setters of their own.
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));
                // Seçim ListBox'tan değil hareketten yükleniyorsa arama kutusunu ezme.
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    // Writing the stock code into StokArama refilters the list down to matching
                    // items. FiltreleStoklar may then schedule a reselect of the single match,
                    // which hits the equal-reference check above and does not reset the crate
                    // count.
                    StokArama = _seciliStok.StokKodu;
                    // The StokArama setter returns early without notifying when the code already
                    // equals the search text. This extra notification keeps the search box in step
                    // in that case.
                    OnPropertyChanged(nameof(StokArama));
                }
                // Batches and units reload on every assignment, including null, which empties both
                // lists. LoadBirimler also picks the first unit, so LoadHareketToForm selects the
                // saved unit only after this setter has returned.
                LoadPartiler();
                LoadBirimler();
                // Stok değişince sele sayısı stok kartındaki PAYDA4 değerinden varsayılan gelir.
                // Hareket yüklenirken çağrılmıyor (kaydedilmiş sele sayısı ezilmesin diye).
                if (value != null && value.LogicalRef != eskiRef && !_isSettingStokFromHareket)
                    SeleSayisiniStoktanAyarla(value.LogicalRef);
            }
        }

        /// <summary>
        /// These give empty strings rather than null when no stock is selected, so bound text
        /// fields show a blank.
        /// </summary>
        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";
        
        /// <summary>
        /// A reference of 1 or below, or an empty code, does not count as a selected stock. This
        /// rule gates scale reading, label printing and saving.
        /// </summary>
        public bool IsStockSelected => SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        public double Miktar
        {
            get => _miktar;
            set
            {
                // There is no guard. Every assignment, even of the same value, recomputes net from
                // the current gross, tare, crate count and pallet weights.
                _miktar = value;
                OnPropertyChanged(nameof(Miktar));
                HesaplaAgirlik();
            }
        }

        public double HesaplananDara
        {
            get => _hesaplananDara;
            set
            {
                // The equality check keeps repeated assignments of the same tare from marking it
                // as manual.
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // Kullanıcının kasıtlı girdiği dara korunur; koddan ayarlanan
                // değer manuel giriş sayılmaz.
                if (!_daraKoddanAyarlaniyor)
                    _daraManuelGirildi = true;
                OnPropertyChanged(nameof(HesaplananDara));
                HesaplaAgirlik();
            }
        }

        /// <summary>Dara alanını seçimden/koddan besler; kullanıcı manuel
        /// girdiyse elle girilen değer ezilmeden kalır.</summary>
        private void DarayiKoddanAyarla(double deger)
        {
            // A manually entered tare always takes priority. Code-driven suggestions are silently
            // dropped until _daraManuelGirildi is reset.
            if (_daraManuelGirildi) return;
            _daraKoddanAyarlaniyor = true;
            // The try/finally makes sure the flag is lowered even if the recalculation throws.
            // Otherwise every later user edit would not be seen as manual.
            try { HesaplananDara = deger; }
            finally { _daraKoddanAyarlaniyor = false; }
        }

        public int SeleSayisi
        {
            get => _seleSayisi;
            set
            {
                // Every assignment recomputes net. The formula receives EtkinSeleSayisi, so when
                // the season excludes crates from net the typed count is still stored and saved,
                // but counts as 1 in the weight.
                _seleSayisi = value;
                OnPropertyChanged(nameof(SeleSayisi));
                HesaplaAgirlik();
            }
        }

        public IXVONOR.Core.Entities.IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set
            {
                _seciliSele = value;
                OnPropertyChanged(nameof(SeciliSele));
                // Seçili selenin ağırlığı dara olarak önerilir (manuel dara korunur).
                DarayiKoddanAyarla(value?.Agirlik ?? 0);
                HesaplaAgirlik();
            }
        }

        public IXVONOR.Core.Entities.IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set
            {
                // Transpallet and pallet weights enter the formula as their own terms. Unlike a
                // crate, choosing one does not touch the tare field.
                _seciliTranspalet = value;
                OnPropertyChanged(nameof(SeciliTranspalet));
                HesaplaAgirlik();
            }
        }

        public IXVONOR.Core.Entities.IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set
            {
                _seciliPalet = value;
                OnPropertyChanged(nameof(SeciliPalet));
                HesaplaAgirlik();
            }
        }

        public IXVONOR.Core.Entities.IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set
            {
                // A plain store. Batches come from LoadPartiler for the selected stock, and
                // Guncelle writes this reference, or null, back to the row.
                _seciliParti = value;
                OnPropertyChanged(nameof(SeciliParti));
            }
        }

        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                // ValidateAndConfirmAlanlar shows this unit code to the operator for confirmation.
                // Guncelle stores its reference and code, and keeps the row's old values when no
                // unit is selected.
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
            }
        }

        public string Aciklama
        {
            get => _aciklama;
            set
            {
                _aciklama = value;
                OnPropertyChanged(nameof(Aciklama));
            }
        }

        public string BelgeNo
        {
            get => _belgeNo;
            set
            {
                _belgeNo = value;
                OnPropertyChanged(nameof(BelgeNo));
            }
        }

        public IXVONOR.Core.Entities.IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set
            {
                // StokVeDepoZorunluUyar refuses to print or update without a depot, and Guncelle
                // writes the depot reference and number.
                _seciliDepo = value;
                OnPropertyChanged(nameof(SeciliDepo));
            }
        }

        public IXVONOR.Core.Entities.IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set
            {
                // Bölge filtreleme sırasında null'a çekilmesin
                if (_isFilteringBolgeler && value == null) return;
                _seciliBolge = value;
                OnPropertyChanged(nameof(SeciliBolge));
            }
        }

        public IXVONOR.Core.Entities.IxvonorKaliteKodlari SeciliKalite
        {
            get => _seciliKalite;
            set
            {
                _seciliKalite = value;
                OnPropertyChanged(nameof(SeciliKalite));
            }
        }

        public IXVONOR.Core.Entities.IxvonorMakineler SeciliMakine
        {
            get => _seciliMakine;
            set
            {
                _seciliMakine = value;
                OnPropertyChanged(nameof(SeciliMakine));
            }
        }

        public IXVONOR.Core.Entities.IxvonorVardiyalar SeciliVardiya
        {
            get => _seciliVardiya;
            set
            {
                _seciliVardiya = value;
                OnPropertyChanged(nameof(SeciliVardiya));
            }
        }

        public IXVONOR.Core.Entities.IxvonorCesitler SeciliCesit
        {
            get => _seciliCesit;
            set
            {
                _seciliCesit = value;
                OnPropertyChanged(nameof(SeciliCesit));
            }
        }

        public IXVONOR.Core.Entities.IxvonorRenkler SeciliRenk
        {
            get => _seciliRenk;
            set
            {
                _seciliRenk = value;
                OnPropertyChanged(nameof(SeciliRenk));
            }
        }

        public IXVONOR.Core.Entities.IxvonorGgnLotNolar SeciliGgnLotNo
        {
            get => _seciliGgnLotNo;
            set
            {
                _seciliGgnLotNo = value;
                OnPropertyChanged(nameof(SeciliGgnLotNo));
            }
        }

        public IXVONOR.Core.Entities.IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set
            {
                // Every assignment reloads the plate list for the new firm. Null clears the list
                // and drops _cachedPlakalar, and a firm with exactly one plate gets that plate
                // selected.
                _seciliLojistikFirma = value;
                OnPropertyChanged(nameof(SeciliLojistikFirma));
                LoadPlakalar();
            }
        }

        public IXVONOR.Core.Entities.IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                // The guard ignores the null that arrives while FiltrelePlakalar or
                // LoadLookupVerileri rebuilds the plate list, so the chosen plate survives a
                // refill.
                if (_isFilteringPlakalar && value == null) return;
                _seciliPlaka = value;
                OnPropertyChanged(nameof(SeciliPlaka));
            }
        }

        public MusteriDisplayItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                // Üretici filtreleme sırasında null'a çekilmesin
                if (_isFilteringUreticiler && value == null) return;
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                // This runs after the field is stored, so the GGN rule reads the new producer's
                // code.
                UreticiyeGoreGgnSec();
            }
        }

        /// <summary>
        /// Üretici seçilince GGN eşleşmesine göre GGN'yi ayarlar.
        /// Tek GGN'li üreticide otomatik seçer; çok GGN'li üreticide kullanıcıyı
        /// doğru seçime yönlendirir.
        /// </summary>
        private void UreticiyeGoreGgnSec()
        {
            // The GGN rule is skipped while a list is being rebuilt or a saved record is being
            // loaded. A loaded record brings its own GGN, and that must not be replaced or
            // cleared.
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket) return;

            // A producer without a code, or a GGN list that does not exist yet, leaves the current
            // GGN untouched.
            string kod = _seciliUretici?.Kodu?.Trim();
            if (string.IsNullOrWhiteSpace(kod) || GgnLotNolar == null)
                return;

            // GgnSecimKurali decides from the producer code and the current GGN. The outcome is
            // one of three: pick the single match, require the user to choose, or clear the
            // selection.
            var sonuc = IXVONOR.Core.Helpers.GgnSecimKurali.Karar(
                GgnLotNolar, g => g.MusteriKodu, kod, SeciliGgnLotNo,
                out var tek, out var ureticininTumu);

            // Üreticinin GGN'lerini listenin başına al
            IXVONOR.Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(
                GgnLotNolar, g => g.MusteriKodu, g => g.Kodu, kod);

            // A result not named in the cases below leaves SeciliGgnLotNo as it is.
            switch (sonuc)
            {
                case IXVONOR.Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = tek;
                    break;

                case IXVONOR.Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    // Clearing first makes the operator pick one of the producer's GGNs. The
                    // dialog lists each of them, with its description in brackets when it has one.
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{kod} üreticisinin {ureticininTumu.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    BilgiMesajWindow.Goster(
                        "GGN Seçin",
                        $"{kod} - {_seciliUretici?.Unvan} üreticisinin {ureticininTumu.Count} GGN numarası var:\n\n" +
                        string.Join("\n", ureticininTumu.Select(g => "• " + g.Kodu + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) +
                        "\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    break;

                case IXVONOR.Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
            }
        }

        public double BrutAgirlik
        {
            get => _brutAgirlik;
            set
            {
                _brutAgirlik = value;
                OnPropertyChanged(nameof(BrutAgirlik));
                HesaplaAgirlik();
                // Any gross change made while the scale is not being read marks the record as
                // manual. This includes values set by code, such as loading a record or resetting
                // the form.
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        public double NetAgirlik
        {
            get => _netAgirlik;
            set
            {
                _netAgirlik = value;
                // The backing field is stored before the inverse calculation, so
                // HesaplaAgirlikTers reads the new net.
                OnPropertyChanged(nameof(NetAgirlik));
                // Editing net by hand recomputes gross backwards from the same tare, crates and
                // pallet weights.
                HesaplaAgirlikTers();
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        public double OrjNet
        {
            get => _orjNet;
            set
            {
                // EtiketYazdir sends this value when it is above 0 and the current net otherwise.
                // OrjBrut follows the same rule for gross.
                _orjNet = value;
                OnPropertyChanged(nameof(OrjNet));
            }
        }

        public double OrjBrut
        {
            get => _orjBrut;
            set
            {
                _orjBrut = value;
                OnPropertyChanged(nameof(OrjBrut));
            }
        }

        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            set
            {
                _teraziOkuyor = value;
                OnPropertyChanged(nameof(TeraziOkuyor));
                // Commands with a CanExecute bound to TeraziOkuyor are re-queried at once, so the
                // read button greys out during a read.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Teraziden geçerli bir tartım okundu mu?
        /// </summary>
        public bool TeraziOkundu
        {
            get => _teraziOkundu;
            set
            {
                // Commands are re-queried whenever the flag changes, so any command state that
                // depends on a completed weighing refreshes at once.
                _teraziOkundu = value;
                OnPropertyChanged(nameof(TeraziOkundu));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

        #region Collections Properties

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set
            {
                _sezonlar = value;
                OnPropertyChanged(nameof(Sezonlar));
            }
        }

        public ObservableCollection<StokDto> Stoklar
        {
            get => _stoklar;
            set
            {
                _stoklar = value;
                OnPropertyChanged(nameof(Stoklar));
            }
        }

        public ObservableCollection<MusteriDisplayItem> Ureticiler
        {
            get => _ureticiler;
            set
            {
                _ureticiler = value;
                OnPropertyChanged(nameof(Ureticiler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorSeleler> Seleler
        {
            get => _seleler;
            set
            {
                _seleler = value;
                OnPropertyChanged(nameof(Seleler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorTransPaletler> Transpaletler
        {
            get => _transpaletler;
            set
            {
                _transpaletler = value;
                OnPropertyChanged(nameof(Transpaletler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorPaletler> Paletler
        {
            get => _paletler;
            set
            {
                _paletler = value;
                OnPropertyChanged(nameof(Paletler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorAdresler> Depolar
        {
            get => _depolar;
            set
            {
                _depolar = value;
                OnPropertyChanged(nameof(Depolar));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorBolgeler> Bolgeler
        {
            get => _bolgeler;
            set
            {
                _bolgeler = value;
                OnPropertyChanged(nameof(Bolgeler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorKaliteKodlari> Kaliteler
        {
            get => _kaliteler;
            set
            {
                _kaliteler = value;
                OnPropertyChanged(nameof(Kaliteler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorMakineler> Makineler
        {
            get => _makineler;
            set
            {
                _makineler = value;
                OnPropertyChanged(nameof(Makineler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorVardiyalar> Vardiyalar
        {
            get => _vardiyalar;
            set
            {
                _vardiyalar = value;
                OnPropertyChanged(nameof(Vardiyalar));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorCesitler> Cesitler
        {
            get => _cesitler;
            set
            {
                _cesitler = value;
                OnPropertyChanged(nameof(Cesitler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorRenkler> Renkler
        {
            get => _renkler;
            set
            {
                _renkler = value;
                OnPropertyChanged(nameof(Renkler));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorGgnLotNolar> GgnLotNolar
        {
            get => _ggnLotNolar;
            set
            {
                _ggnLotNolar = value;
                OnPropertyChanged(nameof(GgnLotNolar));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorLojistikFirmasi> LojistikFirmalari
        {
            get => _lojistikFirmalari;
            set
            {
                _lojistikFirmalari = value;
                OnPropertyChanged(nameof(LojistikFirmalari));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorPlakalar> Plakalar
        {
            get => _plakalar;
            set
            {
                _plakalar = value;
                OnPropertyChanged(nameof(Plakalar));
            }
        }

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorPartiler> Partiler
        {
            get => _partiler;
            set
            {
                _partiler = value;
                OnPropertyChanged(nameof(Partiler));
            }
        }

        public ObservableCollection<StokBirimDto> Birimler
        {
            get => _birimler;
            set
            {
                _birimler = value;
                OnPropertyChanged(nameof(Birimler));
            }
        }

        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            set
            {
                _hareketOzetiListesi = value;
                OnPropertyChanged(nameof(HareketOzetiListesi));
                // Totals are recomputed only when the whole collection is replaced. Adding to or
                // removing from the existing collection does not update them.
                CalculateTotals();
            }
        }

        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set
            {
                _selectedHareketOzeti = value;
                OnPropertyChanged(nameof(SelectedHareketOzeti));

                if (value != null)
                {
                    // The form is filled before the mode changes. The mode and label number
                    // therefore follow the row even if LoadHareketToForm stops part-way and
                    // reports the error in its own catch.
                    LoadHareketToForm(value);

                    // Güncelleme moduna geç: tıklanan kaydın etiketi ile
                    if (long.TryParse(value.EtiketNumarasi, out long etNo) && etNo > 0)
                    {
                        // Example: the label text "00457" parses to 457 and enters update mode. An
                        // empty label string, text such as "0" or any non-numeric text stays in
                        // new-record mode.
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = etNo;
                    }
                    else
                    {
                        EtiketIslemModu = EtiketIslemModu.YeniKayit;
                        MevcutEtiketNumarasi = null;
                    }

                    // Listeden yüklenen kayıt teraziden okunmuş kabul edilir
                    TeraziOkundu = value.BrutAgirlik > 0;
                }
                else
                {
                    // Seçim temizlendi - yeni kayıt moduna geç
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    TeraziOkundu = false;
                }
            }
        }

        public double ToplamNetAgirlik
        {
            get => _toplamNetAgirlik;
            set
            {
                _toplamNetAgirlik = value;
                OnPropertyChanged(nameof(ToplamNetAgirlik));
            }
        }

        public double ToplamBrutAgirlik
        {
            get => _toplamBrutAgirlik;
            set
            {
                _toplamBrutAgirlik = value;
                OnPropertyChanged(nameof(ToplamBrutAgirlik));
            }
        }

        #endregion

        #region Commands
        public ICommand TerazidenOkuCommand { get; }
        public ICommand EtiketYazdirCommand { get; }
        public ICommand SezonSecCommand { get; }
        public ICommand GgnLotNoEkleCommand { get; }
        public ICommand BolgeEkleCommand { get; }
        public ICommand KaliteEkleCommand { get; }
        public ICommand CesitEkleCommand { get; }
        public ICommand SeleEkleCommand { get; }
        public ICommand PartiEkleCommand { get; }
        public ICommand PlakaEkleCommand { get; }
        public ICommand LojistikFirmaEkleCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand HareketYenileCommand { get; }
        public ICommand HareketSilCommand { get; }
        public ICommand YeniKayitCommand { get; }
        #endregion

        #region Constructor

        public HammaddeGirisViewModel(string sezon)
        {
            // This context lives as long as the view model. Most methods open their own
            // short-lived context or SqlConnection instead of using it.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            // The season code is kept for LoadSezonlar to preselect. Nothing is read from the
            // database until LoadAsync runs.
            _seciliSezonKodu = sezon;

            // Initialize collections
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            // These collections are created once here. The loaders clear and refill the same
            // instances, except the movement list, which is replaced so that its setter recomputes
            // the totals.
            Stoklar = new ObservableCollection<StokDto>();
            Ureticiler = new ObservableCollection<MusteriDisplayItem>();
            Seleler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorSeleler>();
            Transpaletler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorTransPaletler>();
            Paletler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorPaletler>();
            Depolar = new ObservableCollection<IXVONOR.Core.Entities.IxvonorAdresler>();
            Bolgeler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorBolgeler>();
            Kaliteler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorKaliteKodlari>();
            Makineler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorMakineler>();
            Vardiyalar = new ObservableCollection<IXVONOR.Core.Entities.IxvonorVardiyalar>();
            Cesitler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorCesitler>();
            Renkler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorRenkler>();
            GgnLotNolar = new ObservableCollection<IXVONOR.Core.Entities.IxvonorGgnLotNolar>();
            LojistikFirmalari = new ObservableCollection<IXVONOR.Core.Entities.IxvonorLojistikFirmasi>();
            Plakalar = new ObservableCollection<IXVONOR.Core.Entities.IxvonorPlakalar>();
            Partiler = new ObservableCollection<IXVONOR.Core.Entities.IxvonorPartiler>();
            Birimler = new ObservableCollection<StokBirimDto>();
            HareketOzetiListesi = new ObservableCollection<HareketOzeti>();

            // Initialize Commands
            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            // Reading is allowed whenever no read is running, and the stock and quantity checks
            // happen inside TerazidenOku with a message. Printing is disabled until a real stock
            // (reference above 1, with a code) is selected and gross is above 0, and EtiketYazdir
            // repeats fuller checks inside.
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            BugunCommand = new RelayCommand(() => SeciliTarihFiltre = "Bugun");
            Son2GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son2Gun");
            BuHaftaCommand = new RelayCommand(() => SeciliTarihFiltre = "BuHafta");
            Son15GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son15Gun");
            // SezonSec receives the season item as the command parameter. A null parameter does
            // nothing.
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            // The quick-add commands for region, quality and variety share TanimEkle and differ
            // only in the type string they pass.
            BolgeEkleCommand = new RelayCommand(() => TanimEkle("BOLGE"));
            KaliteEkleCommand = new RelayCommand(() => TanimEkle("KALITE"));
            CesitEkleCommand = new RelayCommand(() => TanimEkle("CESIT"));
            SeleEkleCommand = new RelayCommand(SeleEkle);
            PartiEkleCommand = new RelayCommand(PartiEkle);
            PlakaEkleCommand = new RelayCommand(PlakaEkle);
            LojistikFirmaEkleCommand = new RelayCommand(LojistikFirmaEkle);
            // Updating is enabled only while a list row is selected.
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            // HareketYenileCommand is assigned twice. Both assignments point to LoadHareketler, so
            // the second one is the effective command.
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(HareketSil);
            YeniKayitCommand = new RelayCommand(YeniKayit);

            // Varsayılan: Bugün 0:00 - Bu gün sonuna kadar
            var bugun = DateTime.Today;
            // The backing fields are set directly so that the constructor does not run
            // UygulaTarihFiltresi and hit the database before LoadAsync. The default range is
            // today from 00:00 to the last tick of the day.
            _tarihFiltreBaslangic = bugun;
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }

        #endregion

        #region LoadAsync

        public override async Task LoadAsync()
        {
            // IsBusy is cleared in the finally block, so a failing load still releases the busy
            // state. Most loaders catch their own errors, so few exceptions reach the catch here.
            IsBusy = true;
            StatusMessage = "Yükleniyor...";

            try
            {
                // Database reads run on a worker thread. Each loader marshals its collection
                // updates back through the dispatcher.
                await Task.Run(() =>
                {
                    // Seasons load first. The preselected season is assigned through a synchronous
                    // dispatcher call, so it is already in place when the stock, producer and
                    // lookup loaders check SeciliSezon.
                    LoadSezonlar();
                    LoadStoklar();
                    LoadUreticiler();
                    LoadLookupVerileri();
                });

                // The movement list is loaded on the calling thread after the worker finishes, so
                // the date range is already set up.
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

        #region Load Methods

        private void LoadSezonlar()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;

                var sezonlar = new List<SezonDisplayItem>();

                // A short-lived context per call keeps this worker-thread read separate from the
                // context created in the constructor.
                using (var contextTemp = new IxvonorDbContext(connectionString))
                {
                    // Only active seasons marked as visible are offered, ordered by code.
                    var dbSezonlar = contextTemp.Set<IxvonorSezonlar>().Where(s => s.Aktif && s.Gorunsun).OrderBy(s => s.Kodu).ToList();

                    foreach (var s in dbSezonlar)
                    {
                        SezonDisplayItem sezonItem = new SezonDisplayItem
                        {
                            LogicalRef = s.LogicalRef,
                            DisplayText = s.Kodu,
                            IsSelected = false
                        };

                        // Only the season whose code matches the one passed to the constructor
                        // starts out selected. With no match, no season is selected, and stock and
                        // lookup loading stay empty.
                        if (!string.IsNullOrWhiteSpace(_seciliSezonKodu))
                        {
                            // The match is an exact, case-sensitive comparison without trimming. A
                            // season code stored with a trailing space, or in other letter case,
                            // is not preselected.
                            if (s.Kodu == _seciliSezonKodu)
                            {
                                sezonItem.IsSelected = true;
                            }
                        }

                        sezonlar.Add(sezonItem);
                    }

                    // The collection is bound to the view, so it is refilled on the UI thread, and
                    // the selection is made there too.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var sezon in sezonlar)
                        {
                            Sezonlar.Add(sezon);
                        }

                        var secili = sezonlar.FirstOrDefault(s => s.IsSelected);
                        if (secili != null)
                        {
                            // Assigning the season runs its setter, which reloads stocks,
                            // producers and lookups for that season.
                            SeciliSezon = secili;
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;

            foreach (var s in Sezonlar)
            {
                // Clearing every flag first leaves exactly one season marked as selected.
                s.IsSelected = false;
            }

            sezon.IsSelected = true;
            // Assigning runs the season setter and reloads stocks, producers and lookups, even
            // when the same season is picked again.
            SeciliSezon = sezon;
        }

        private void LoadStoklar()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                // When no company number is set, 126 is used in the view name. The same fallback
                // appears in every firm-specific view query in this class.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var stoklar = new List<StokDto>();

                // Sezon kriterini oku
                string ekKriter = null;
                // Stocks load only when a season is selected, because the season's extra criterion
                // limits the list.
                if (SeciliSezon != null)
                {
                    using (var ctx = new IxvonorDbContext(connectionString))
                    {
                        // The first active parameter row for this season code and document type
                        // supplies the stock criterion. The query does not order the rows, so with
                        // several matches the database decides which one is used.
                        var parametreler = ctx.Set<IxvonorSezonParametreleri>()
                            .FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.HammaddeGiris && sp.Aktif);
                        // A blank criterion leaves ekKriter null. A non-blank one is passed
                        // through KriterGuvenlik.Temizle with a label naming its source.
                        if (parametreler != null && !string.IsNullOrWhiteSpace(parametreler.StokEkKriter))
                            ekKriter = KriterGuvenlik.Temizle(parametreler.StokEkKriter, "HammaddeGiris.StokEkKriter");
                    }

                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        // The firm number is an int, so it is formatted into the view name as
                        // digits.
                        string stokQuery = $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}";
                        stokQuery = KriterGuvenlik.WhereEkle(stokQuery + " ORDER BY STOKADI", ekKriter);
                        // Without a season none of this runs, and Stoklar and _cachedStoklar keep
                        // the previous season's contents.
                        using (var cmd = new SqlCommand(stokQuery, conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Convert.ToInt32 throws on a NULL reference. The method-wide
                                // catch then swallows it, and the bound list keeps its previous
                                // contents.
                                stoklar.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString()
                                });
                            }
                        }

                        // The full unfiltered list is cached so later searches filter in memory
                        // without a database round trip.
                        _cachedStoklar = stoklar;

                        // The filtering flag makes the stock setter ignore the nulls raised while
                        // the bound list is cleared and refilled.
                        _isFilteringStoklar = true;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Stoklar.Clear();
                            foreach (var stok in stoklar)
                            {
                                Stoklar.Add(stok);
                            }

                            // Tek stok varsa otomatik seç
                            if (stoklar.Count == 1)
                            {
                                // When exactly one stock is available it is selected
                                // automatically. Because the flag is set, this selection is not
                                // suppressed, since the value is non-null.
                                SeciliStok = stoklar[0];
                            }
                        });
                        // The flag is lowered right after the synchronous dispatcher call and
                        // again in finally, so an exception cannot leave stock selections
                        // suppressed.
                        _isFilteringStoklar = false;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _isFilteringStoklar = false;
            }
        }

        private void FiltreleUreticiler()
        {
            try
            {
                // The guard stops re-entry while the list is being rebuilt, since selecting the
                // single match can feed back into the search text.
                if (_isFilteringUreticiler) return;
                // Before LoadUreticiler has run there is nothing cached, and the search does
                // nothing.
                if (_cachedUreticiler == null) return;

                // FuzzySearch.Search is given the code, title and display text as match fields.
                // Its result replaces the contents of the bound list.
                var filtrelenmis = IXVONOR.WPF.Helpers.FuzzySearch.Search(
                    _cachedUreticiler,
                    UreticiArama,
                    u => u.Kodu ?? "", u => u.Unvan ?? "", u => u.DisplayText ?? ""
                );

                _isFilteringUreticiler = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();
                    foreach (var ureticî in filtrelenmis)
                    {
                        Ureticiler.Add(ureticî);
                    }
                    // A search that leaves exactly one producer selects it, which in turn runs the
                    // GGN rule. That rule is skipped here because the filtering flag is still set.
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliUretici = filtrelenmis[0];
                    }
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
                // The same re-entry guard as the producer filter. Rebuilding the list can select a
                // lone region, and nothing should refilter while that happens.
                if (_isFilteringBolgeler) return;
                // _cachedBolgeler is set only by LoadLookupVerileri, and only when a season is
                // selected. Region search therefore does nothing before a season is chosen.
                if (_cachedBolgeler == null) return;

                var filtrelenmis = IXVONOR.WPF.Helpers.FuzzySearch.Search(
                    _cachedBolgeler,
                    BolgeArama,
                    b => b.Kodu ?? "", b => b.Adi ?? ""
                );

                _isFilteringBolgeler = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();
                    foreach (var bolge in filtrelenmis)
                    {
                        Bolgeler.Add(bolge);
                    }
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliBolge = filtrelenmis[0];
                    }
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
                // The cache holds the plates LoadPlakalar read for the selected firm. The full
                // plate list that LoadLookupVerileri shows when no firm is chosen is not cached.
                if (_cachedPlakalar == null) return;

                // The plate search is a plain case-insensitive substring match on code or
                // description, not the fuzzy search used for producers and regions.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama)
                    ? _cachedPlakalar
                    : _cachedPlakalar.Where(p =>
                        p.Kodu.ToLower().Contains(PlakaArama.ToLower()) ||
                        (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower()))).ToList();

                _isFilteringPlakalar = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();
                    foreach (var plaka in filtrelenmis)
                    {
                        Plakalar.Add(plaka);
                    }
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliPlaka = filtrelenmis[0];
                    }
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

        private void FiltreleStoklar()
        {
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");
            // This check blocks re-entry while the list is being refilled, for example when
            // setting SeciliStok writes StokArama back.
            if (_isFilteringStoklar) return;
            if (_cachedStoklar == null) return;

            // The search is trimmed and lower-cased. An empty search restores the full cached
            // list.
            var arama = StokArama?.Trim().ToLower();
            // Example: the search " ab1 " becomes "ab1" and keeps each stock whose code or name
            // contains it, such as AB1 and AB10.
            var filtrelenmis = string.IsNullOrWhiteSpace(arama)
                ? _cachedStoklar
                : _cachedStoklar.Where(s =>
                    (s.StokKodu?.ToLower().Contains(arama) ?? false) ||
                    (s.StokAdi?.ToLower().Contains(arama) ?? false)).ToList();

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");

            _isFilteringStoklar = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();
                foreach (var stok in filtrelenmis)
                {
                    Stoklar.Add(stok);
                }
                if (filtrelenmis.Count == 1)
                {
                    // The single match is posted at Background priority, so it runs after this
                    // method has lowered _isFilteringStoklar. The setter then writes the code back
                    // into StokArama, which filters again. If that code also matches other stocks,
                    // as AB1 matches AB10, the list keeps both and no further automatic selection
                    // follows.
                    LogToFile($"[FiltreleStoklar] Tek sonuç bulundu, SeciliStok set edilecek: {filtrelenmis[0].StokKodu}");
                    // Liste yenilemesi bittikten SONRA auto-select et
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            SeciliStok = filtrelenmis[0];
                        }));
                }
            });
            // Dispatcher.Invoke is synchronous, so the flag covers the whole clear-and-refill
            // before it is lowered here.
            _isFilteringStoklar = false;
            LogToFile($"[FiltreleStoklar] END");
        }

        private void LoadUreticiler()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                // Without a connection string the method stops with a status message and leaves
                // the producer list as it was.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var ureticiler = new List<MusteriDisplayItem>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string query = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                    // The producer list is narrowed by the season's producer criterion, if there
                    // is one. With no season or no criterion, all producers are listed.
                    query = KriterGuvenlik.WhereEkle(query + " ORDER BY UNVAN", UreticiEkKriteriOku());

                    using (var cmd = new SqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ureticiler.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }

                    // The cache holds the unfiltered result that FiltreleUreticiler searches
                    // later.
                    _cachedUreticiler = ureticiler;

                    _isFilteringUreticiler = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();
                        foreach (var ureticî in ureticiler)
                        {
                            Ureticiler.Add(ureticî);
                        }

                        // A lone producer is selected automatically. The filtering flag suppresses
                        // the GGN rule for this automatic pick.
                        if (ureticiler.Count == 1)
                        {
                            SeciliUretici = ureticiler[0];
                        }

                        // The count reported is the number of producers read, not the number left
                        // visible after a later search.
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

        public void LoadLookupVerileri()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                // Depo ek kriteri: önce evrak tipi kriteri, yoksa sezon parametresi
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string depoEkKriter = null;
                using (var contextTemp = new IxvonorDbContext(connectionString))
                {
                    // The depot criterion comes first from the newest active criterion row for
                    // this document type. Only when that row gives nothing is the season parameter
                    // used.
                    var kriter = contextTemp.EvrakTipiKriterler
                        .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.HammaddeGiris && x.Aktif)
                        .OrderByDescending(x => x.LogicalRef)
                        .FirstOrDefault();
                    if (kriter != null && !string.IsNullOrWhiteSpace(kriter.DepoEkKriter))
                        depoEkKriter = KriterGuvenlik.Temizle(kriter.DepoEkKriter, "DepoEkKriter");
                }
                if (SeciliSezon != null && string.IsNullOrWhiteSpace(depoEkKriter))
                {
                    using (var contextTemp = new IxvonorDbContext(connectionString))
                    {
                        var parametreler = contextTemp.Set<IxvonorSezonParametreleri>()
                            .FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.HammaddeGiris && sp.Aktif);
                        if (parametreler != null && !string.IsNullOrWhiteSpace(parametreler.DepoEkKriter))
                            depoEkKriter = KriterGuvenlik.Temizle(parametreler.DepoEkKriter, "DepoEkKriter");
                    }
                }
                // Depots are read from the firm view whether or not a season is selected.
                // LOGICALREF fills both LogicalRef and DepoId, and DEPONO fills both the number
                // and the text code.
                var depolar = new List<IxvonorAdresler>();
                using (var connDepo = new SqlConnection(connectionString))
                {
                    connDepo.Open();
                    string depoQuery = $"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}";
                    depoQuery = KriterGuvenlik.WhereEkle(depoQuery + " ORDER BY DEPOADI ASC", depoEkKriter);
                    using (var cmdDepo = new SqlCommand(depoQuery, connDepo))
                    using (var readerDepo = cmdDepo.ExecuteReader())
                    {
                        while (readerDepo.Read())
                        {
                            depolar.Add(new IxvonorAdresler
                            {
                                LogicalRef = Convert.ToInt32(readerDepo["LOGICALREF"]),
                                DepoId = Convert.ToInt32(readerDepo["LOGICALREF"]),
                                DepoNo = Convert.ToInt32(readerDepo["DEPONO"]),
                                DepoAdi = readerDepo["DEPOADI"]?.ToString(),
                                Code = readerDepo["DEPONO"]?.ToString(),
                                Aktif = true
                            });
                        }
                    }
                }

                // Everything except depots is loaded only when a season is selected. Without a
                // season, depots are read but never shown.
                if (SeciliSezon != null)
                {
                    int sezonId = SeciliSezon.LogicalRef;
                    string sezonKodu = SeciliSezon.DisplayText;

                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // Crates, transpallets and pallets are ordered by weight, and the other
                        // lookups by code. Only active rows are read.
                        var seleler = context.Set<IxvonorSeleler>().Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();
                        var transpaletler = context.Set<IxvonorTransPaletler>().Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();
                        var paletler = context.Set<IxvonorPaletler>().Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();
                        var bolgeler = context.Set<IxvonorBolgeler>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var kaliteler = context.Set<IxvonorKaliteKodlari>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var vardiyalar = context.Set<IxvonorVardiyalar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        // Varieties and colours are limited to the selected season. The other
                        // lookups are shared across seasons.
                        var cesitler = context.Set<IxvonorCesitler>().Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef).OrderBy(x => x.Kodu).ToList();
                        var renkler = context.Set<IxvonorRenkler>().Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef).OrderBy(x => x.Kodu).ToList();
                        var ggnLotNolar = context.Set<IxvonorGgnLotNolar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                        var plakalar = context.Set<IxvonorPlakalar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Producers are read again here with the season criterion, separately from
                        // LoadUreticiler. This list refills the bound collection but does not
                        // replace _cachedUreticiler, so later searches still run on the
                        // LoadUreticiler cache.
                        var allUreticiler = new List<MusteriDisplayItem>();
                        using (var connUretici = new SqlConnection(connectionString))
                        {
                            connUretici.Open();
                            string ureticiQ = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                            ureticiQ = KriterGuvenlik.WhereEkle(ureticiQ + " ORDER BY UNVAN", UreticiEkKriteriOku());
                            using (var cmdUretici = new SqlCommand(ureticiQ, connUretici))
                            using (var readerUretici = cmdUretici.ExecuteReader())
                            {
                                while (readerUretici.Read())
                                {
                                    allUreticiler.Add(new MusteriDisplayItem
                                    {
                                        LogicalRef = Convert.ToInt32(readerUretici["LOGICALREF"]),
                                        Kodu = readerUretici["KODU"]?.ToString(),
                                        Unvan = readerUretici["UNVAN"]?.ToString()
                                    });
                                }
                            }
                        }

                        // Only regions are cached here. Plates are cached by LoadPlakalar and
                        // producers by LoadUreticiler.
                        _cachedBolgeler = bolgeler;

                        // All filtering flags are raised so the selection setters ignore the nulls
                        // raised while the bound lists are cleared and refilled. The flags also
                        // stop the producer GGN rule from running during the reload.
                        _isFilteringBolgeler = true;
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Seleler.Clear();
                            foreach (var s in seleler) Seleler.Add(s);
                            // Each list with exactly one item selects it automatically. A lone
                            // crate also suggests its weight as tare, unless a manual tare exists.
                            if (seleler.Count == 1) SeciliSele = seleler[0];

                            Transpaletler.Clear();
                            foreach (var t in transpaletler) Transpaletler.Add(t);
                            if (transpaletler.Count == 1) SeciliTranspalet = transpaletler[0];

                            Paletler.Clear();
                            foreach (var p in paletler) Paletler.Add(p);
                            if (paletler.Count == 1) SeciliPalet = paletler[0];

                            Depolar.Clear();
                            foreach (var d in depolar) Depolar.Add(d);
                            if (depolar.Count == 1) SeciliDepo = depolar[0];

                            Bolgeler.Clear();
                            foreach (var b in bolgeler) Bolgeler.Add(b);
                            if (bolgeler.Count == 1) SeciliBolge = bolgeler[0];

                            Kaliteler.Clear();
                            foreach (var k in kaliteler) Kaliteler.Add(k);
                            if (kaliteler.Count == 1) SeciliKalite = kaliteler[0];

                            Vardiyalar.Clear();
                            foreach (var v in vardiyalar) Vardiyalar.Add(v);
                            if (vardiyalar.Count == 1) SeciliVardiya = vardiyalar[0];

                            // Saate göre varsayılan vardiyayı seç
                            var varsayilanVardiya = IXVONOR.WPF.Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                            // A non-null result from VardiyaYardimcisi.SecVardiya replaces the
                            // single-item shift just selected.
                            if (varsayilanVardiya != null) SeciliVardiya = varsayilanVardiya;

                            Cesitler.Clear();
                            foreach (var c in cesitler) Cesitler.Add(c);
                            Renkler.Clear();
                            foreach (var rn in renkler) Renkler.Add(rn);
                            // Colours are never selected automatically, even when only one exists.
                            if (cesitler.Count == 1) SeciliCesit = cesitler[0];

                            GgnLotNolar.Clear();
                            foreach (var g in ggnLotNolar) GgnLotNolar.Add(g);
                            // A lone GGN is selected directly, without going through the producer
                            // GGN rule.
                            if (ggnLotNolar.Count == 1) SeciliGgnLotNo = ggnLotNolar[0];

                            LojistikFirmalari.Clear();
                            foreach (var l in lojistikFirmalari) LojistikFirmalari.Add(l);
                            // Selecting the only logistics firm reloads its plates, which may in
                            // turn select a single plate.
                            if (lojistikFirmalari.Count == 1) SeciliLojistikFirma = lojistikFirmalari[0];

                            // Firma seçiliyse plakalar o firmaya göre yüklenmiş olur
                            if (SeciliLojistikFirma == null)
                            {
                                Plakalar.Clear();
                                foreach (var pl in plakalar) Plakalar.Add(pl);
                                if (plakalar.Count == 1) SeciliPlaka = plakalar[0];
                            }

                            Ureticiler.Clear();
                            foreach (var u in allUreticiler) Ureticiler.Add(u);
                            // A lone producer is assigned while _isFilteringUreticiler is set, so
                            // the GGN rule does not run for it.
                            if (allUreticiler.Count == 1) SeciliUretici = allUreticiler[0];
                        });

                        _isFilteringBolgeler = false;
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;
                        // The status line reports the counts read from the database, before any
                        // search narrows the lists.
                        StatusMessage = $"Lookup verileri yüklendi: Seleler={seleler.Count}, Transpaletler={transpaletler.Count}, Paletler={paletler.Count}, Depolar={depolar.Count}, Bolgeler={bolgeler.Count}, Kaliteler={kaliteler.Count}";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Lookup yükleme hatası: {ex.Message}";
            }
        }

        /// <summary>
        /// Sadece lojistik firma listesini yükler (+ ile eklenen firma sonrası)
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            try
            {
                // Unlike LoadLookupVerileri, this refills only the firm list. There is no
                // automatic selection, no plate reload and no season requirement. Errors are
                // swallowed and leave the list unchanged.
                string connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                    return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LojistikFirmalari.Clear();
                        foreach (var l in lojistikFirmalari)
                            LojistikFirmalari.Add(l);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sadece GGN lot no listesini yükler (+ ile eklenen GGN sonrası)
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            try
            {
                // Same as the firm loader. Only the GGN list is refilled, with no selection and no
                // producer GGN rule, and errors leave the list as it was.
                string connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                    return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var ggnLotNolar = context.Set<IxvonorGgnLotNolar>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GgnLotNolar.Clear();
                        foreach (var g in ggnLotNolar)
                            GgnLotNolar.Add(g);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        public void LoadPartiler()
        {
            try
            {
                // With no stock, the batch list is cleared and no query runs. This is what happens
                // after the form is cleared.
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Active batches of the selected stock, ordered by batch code. A single batch
                    // is selected automatically. When there are several, the earlier SeciliParti
                    // is not cleared here.
                    var partiler = context.Set<IxvonorPartiler>()
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var pr in partiler)
                        {
                            Partiler.Add(pr);
                        }
                        if (partiler.Count == 1)
                        {
                            SeciliParti = partiler[0];
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        private void LoadBirimler()
        {
            try
            {
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                string connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var birimler = new List<StokBirimDto>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The stock reference goes in as a parameter. Only the view name is built from
                    // the firm number.
                    string query = $@"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO 
                                     FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} 
                                     WHERE STOKID = @StokRef 
                                     ORDER BY SIRANO ASC";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@StokRef", SeciliStok.LogicalRef);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // A NULL in PAY, PAYDA, SIRANO or the reference columns makes the
                            // conversion throw. The catch swallows it, and Birimler keeps its
                            // previous contents.
                            while (reader.Read())
                            {
                                birimler.Add(new StokBirimDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokId = Convert.ToInt32(reader["STOKID"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString(),
                                    BirimKodu = reader["BIRIMKODU"]?.ToString(),
                                    Pay = Convert.ToDouble(reader["PAY"]),
                                    Payda = Convert.ToDouble(reader["PAYDA"]),
                                    SiraNo = Convert.ToInt32(reader["SIRANO"])
                                });
                            }
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Birimler.Clear();
                            foreach (var b in birimler)
                            {
                                Birimler.Add(b);
                            }
                            // The first unit in SIRANO order becomes the selected unit whenever at
                            // least one unit exists.
                            if (birimler.Count > 0)
                            {
                                SeciliBirim = birimler[0];
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void LoadPlakalar()
        {
            try
            {
                if (SeciliLojistikFirma == null)
                {
                    Plakalar.Clear();
                    // The cache is dropped along with the list, so plate filtering does nothing
                    // until a firm is selected.
                    _cachedPlakalar = null;
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // The firm's plates are read without ordering, unlike the code-ordered plate
                    // list LoadLookupVerileri shows when no firm is chosen.
                    var plakalar = context.Set<IxvonorPlakalar>()
                        .Where(p => p.LojistikId == SeciliLojistikFirma.LogicalRef && p.Aktif)
                        .ToList();

                    // The cache is replaced before the UI refill, so FiltrelePlakalar searches
                    // only this firm's plates.
                    _cachedPlakalar = plakalar;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var pk in plakalar)
                        {
                            Plakalar.Add(pk);
                        }

                        if (plakalar.Count == 1)
                        {
                            SeciliPlaka = plakalar[0];
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Seçili tarih filtresine göre aralığı ayarlar ve listeyi yeniler.
        /// </summary>
        private void UygulaTarihFiltresi()
        {
            var bugun = DateTime.Today;

            // An unknown filter name matches no case. It keeps the previous range, but the list
            // still reloads below.
            switch (SeciliTarihFiltre)
            {
                case "Bugun":
                    _tarihFiltreBaslangic = bugun;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                // Example: on any day D this covers D-1 from 00:00 to the last tick of D, two
                // calendar days in all.
                case "Son2Gun":
                    _tarihFiltreBaslangic = bugun.AddDays(-1);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "BuHafta":
                    // Weeks start on Sunday, because DayOfWeek counts Sunday as 0. On a Wednesday
                    // the range starts 3 days back. On a Sunday it starts today.
                    var bugunHaftanin = (int)bugun.DayOfWeek;
                    var haftaBaslangici = bugun.AddDays(-bugunHaftanin);
                    _tarihFiltreBaslangic = haftaBaslangici;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son15Gun":
                    // 14 days back plus today gives 15 calendar days, ending at the last tick of
                    // today.
                    _tarihFiltreBaslangic = bugun.AddDays(-14);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
            }
            // The backing fields were written directly, so the two date properties are announced
            // here by hand.
            OnPropertyChanged(nameof(TarihFiltreBaslangic));
            OnPropertyChanged(nameof(TarihFiltreBitis));
            LoadHareketOzeti();
        }

        private void LoadHareketOzeti()
        {
            try
            {
                // Lists movements of document type 12 in the date range, newest first, without a
                // season filter. LoadHareketler runs the same select with a season filter. This
                // method is used by LoadAsync, the date presets, Guncelle and HareketSil.
                string connectionString = CurrentUserSession.ConnectionString;
                var hareketler = new List<HareketOzeti>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // stokFilter is always empty, so the @StokId parameter added below does not
                    // narrow the result.
                    string stokFilter = "";

                    // The stock join is a LEFT JOIN, so rows whose stock is missing from the firm
                    // view still appear, with an empty code and name.
                    string query = $@"
                        SELECT h.LOGICALREF, h.STOKID, h.DEPOID, h.ADRESID, h.SELEID, h.SELESAYISI, h.DARA, h.PALETID, h.TRANSPALETID, h.BOLGEID, h.KALITEID, h.MAKINEID, h.VARDIYAID, h.GGNLOTNOID, h.CESITID, h.RENKID, h.URETICIID, h.PLAKAID, h.LOJISTIKFIRMAID, h.PARTIID, h.MIKTAR, h.BELGENO, h.ACIKLAMA, h.AKTARILDI, h.SILINIDIMI, h.SEZON, s.STOKKODU, s.STOKADI, h.BIRIMKODU AS Birim, h.ETIKETNUMARASI, h.NETAGIRLIK, h.BRUTAGIRLIK FROM IXVONOR_HAREKETLER h LEFT JOIN VIEW_IXVONOR_STOKLAR_{CurrentUserSession.SeciliFirmaNo ?? 126} s ON h.STOKID = s.LOGICALREF WHERE h.EVRAKTIPI = 12 AND h.TARIH BETWEEN @Baslangic AND @Bitis {stokFilter} ORDER BY h.KAYITZAMANI DESC";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        // The start is midnight, so the inferred parameter type loses nothing. The
                        // end is sent as DateTime2 so its last tick of the day survives, whereas
                        // SQL datetime would round it up to the next midnight and take in rows
                        // from the following day.
                        cmd.Parameters.AddWithValue("@Baslangic", TarihFiltreBaslangic);
                        cmd.Parameters.Add("@Bitis", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
                        if (SeciliStok != null)
                        {
                            cmd.Parameters.AddWithValue("@StokId", SeciliStok.LogicalRef);
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Fields are copied column by column. SEZON fills the season code
                                // that LoadHareketToForm uses to switch seasons, and SEZONID is
                                // not read here.
                                var hareket = new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                    StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                    DepoId = reader["DEPOID"] as int?,
                                    AdresId = reader["ADRESID"] as int?,
                                    SeleId = reader["SELEID"] as int?,
                                    SeleSayisi = reader["SELESAYISI"] as int?,
                                    Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
                                    PaletId = reader["PALETID"] as int?,
                                    TransPaletId = reader["TRANSPALETID"] as int?,
                                    BolgeId = reader["BOLGEID"] as int?,
                                    KaliteId = reader["KALITEID"] as int?,
                                    MakineId = reader["MAKINEID"] as int?,
                                    VardiyaId = reader["VARDIYAID"] as int?,
                                    GgnLotNoId = reader["GGNLOTNOID"] as int?,
                                    CesitId = reader["CESITID"] as int?,
                                    RenkId = reader["RENKID"] as int?,
                                    UreticiId = reader["URETICIID"] as int?,
                                    PlakaId = reader["PLAKAID"] as int?,
                                    LojistikFirmaId = reader["LOJISTIKFIRMAID"] as int?,
                                    PartiId = reader["PARTIID"] as int?,
                                    Miktar = Convert.ToDouble(reader["MIKTAR"] ?? 0),
                                    BelgeNo = reader["BELGENO"]?.ToString() ?? "",
                                    Aciklama = reader["ACIKLAMA"]?.ToString() ?? "",
                                    Aktarildi = Convert.ToBoolean(reader["AKTARILDI"] ?? false),
                                    Silindi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                    Sezon = reader["SEZON"]?.ToString() ?? "",
                                    StokKodu = reader["STOKKODU"]?.ToString() ?? "",
                                    StokAdi = reader["STOKADI"]?.ToString() ?? "",
                                    EtiketNumarasi = reader["ETIKETNUMARASI"]?.ToString() ?? "",
                                    NetAgirlik = Convert.ToDouble(reader["NETAGIRLIK"] ?? 0),
                                    Birim = reader["Birim"]?.ToString() ?? "ADET",
                                    BrutAgirlik = Convert.ToDouble(reader["BRUTAGIRLIK"] ?? 0),
                                    HareketSayisi = 1
                                };
                                hareketler.Add(hareket);
                            }
                        }

                        // Rows are read on the calling thread and published through the
                        // dispatcher, so this method works from either the worker or the UI
                        // thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Replacing the collection, rather than editing it in place, runs the
                            // setter and recomputes the totals.
                            HareketOzetiListesi = new ObservableCollection<HareketOzeti>(hareketler);
                            OnPropertyChanged(nameof(HareketOzetiListesi));
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Debug log
        private void LogToFile(string message)
        {
            try
            {
                // Each call appends one timestamped line to HammaddeGirisLog.txt in the
                // application folder. Nothing here trims the file, and a failed write is ignored.
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HammaddeGirisLog.txt");
                var logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                File.AppendAllText(logPath, logMessage + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        private void LoadHareketToForm(HareketOzeti hareket)
        {
            try
            {
                LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
                LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");

                // 1. ÖNCE SEZON YÜKLENMELİ - tüm lookup'lar bu sezona göre filtrelenir
                bool sezonDegisti = false;
                // The season has to be switched first, because the stock, variety and colour lists
                // depend on it. The lookups below look up ids in those lists.
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    // The season is matched by its exact code. If none matches, or it is already
                    // selected, the season and its lookup lists stay as they are.
                    var sezonItem = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    if (sezonItem != null && SeciliSezon != sezonItem)
                    {
                        // Önce tüm sezonları deselect et
                        foreach (var s in Sezonlar)
                        {
                            s.IsSelected = false;
                        }
                        sezonItem.IsSelected = true;
                        SeciliSezon = sezonItem;
                        sezonDegisti = true;
                    }
                }

                // 2. Sezon değiştiyse lookup'ları yükle (Cesitler, Renkler gibi sezon bazlı veriler)
                if (sezonDegisti)
                {
                    // The season setter already reloads the lookups. This second call reloads them
                    // again before the ids below are matched.
                    LoadLookupVerileri();
                }

                // 3. STOK YÜKLE
                if (Stoklar.Any() || _cachedStoklar != null)
                {
                    // The saved stock is looked up first in the visible list, which a search may
                    // have narrowed, and then in the full cache.
                    var stok = Stoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    if (stok == null && _cachedStoklar != null)
                    {
                        // Arama filtresi stoğu gizliyorsa tam listeye dön
                        stok = _cachedStoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                        // Clearing the search refills the visible list from the cache, so the
                        // stock posted below is present in the list when it is selected.
                        if (stok != null)
                            StokArama = "";
                    }
                    if (stok != null)
                    {
                        // Stok seçimi, liste kendi işlerini bitirdikten sonra
                        // arka plan önceliğiyle yapılır.
                        Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                // The flag is set around the assignment so the setter leaves the
                                // search box alone and does not replace the saved crate count with
                                // the stock card default. It is posted at Background priority so
                                // the stock list can finish rebuilding before the selection lands
                                // in it.
                                _isSettingStokFromHareket = true;
                                SeciliStok = stok;
                                _isSettingStokFromHareket = false;
                                // When this runs, the SeciliStok setter has already reloaded the
                                // units and picked the first one. The saved unit code then
                                // replaces that pick when it matches, ignoring case and
                                // surrounding spaces.
                                var birim = Birimler.FirstOrDefault(b => string.Equals(b.BirimKodu?.Trim(), hareket.Birim?.Trim(), StringComparison.OrdinalIgnoreCase));
                                if (birim != null)
                                    SeciliBirim = birim;
                            }));
                    }
                }

                // 4. TEMEL ALANLAR
                Miktar = hareket.Miktar;
                // A missing crate count loads as 0, not the default of 1.
                SeleSayisi = hareket.SeleSayisi ?? 0;
                // The manual flag is cleared so the saved tare is actually written. It is then set
                // back to true so later crate or pallet selections cannot overwrite the loaded
                // record's tare.
                _daraManuelGirildi = false;
                DarayiKoddanAyarla(hareket.Dara);
                _daraManuelGirildi = true;
                // Net is assigned before gross on purpose. Setting NetAgirlik recomputes gross by
                // the inverse formula, and the following BrutAgirlik assignment then recomputes
                // net. The stored gross therefore wins, and net is derived from it with the
                // current selections.
                NetAgirlik = hareket.NetAgirlik;
                BrutAgirlik = hareket.BrutAgirlik;
                BelgeNo = hareket.BelgeNo;
                Aciklama = hareket.Aciklama;

                // 5. LOOKUP'LARI SET ET
                // Depo
                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    // Each lookup below is matched by id only when its list is loaded and contains
                    // that id. A missing id leaves the current selection, which may still hold an
                    // automatic pick or a value from an earlier row.
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null)
                        SeciliDepo = depo;
                }

                // Depo Adres/Bölge ID
                if (hareket.AdresId.HasValue && Bolgeler.Any())
                {
                    // The address id is matched against the region list. A record's BolgeId,
                    // checked further down, overrides this when both are present.
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.AdresId.Value);
                    if (bolge != null)
                        SeciliBolge = bolge;
                }

                // Sele
                if (hareket.SeleId.HasValue && Seleler.Any())
                {
                    // Selecting the crate would suggest its weight as tare, but the manual flag
                    // set above keeps the loaded tare. Net is then recomputed from the stored
                    // gross with this crate.
                    var sele = Seleler.FirstOrDefault(s => s.LogicalRef == hareket.SeleId.Value);
                    if (sele != null)
                        SeciliSele = sele;
                }

                // Palet
                if (hareket.PaletId.HasValue && Paletler.Any())
                {
                    // Pallet and transpallet selections also recompute net. The net shown at the
                    // end is therefore derived from the stored gross and the current selections,
                    // not copied from the row.
                    var palet = Paletler.FirstOrDefault(p => p.LogicalRef == hareket.PaletId.Value);
                    if (palet != null)
                        SeciliPalet = palet;
                }

                // TransPalet
                if (hareket.TransPaletId.HasValue && Transpaletler.Any())
                {
                    var tp = Transpaletler.FirstOrDefault(t => t.LogicalRef == hareket.TransPaletId.Value);
                    if (tp != null)
                        SeciliTranspalet = tp;
                }

                // Bolge
                if (hareket.BolgeId.HasValue && Bolgeler.Any())
                {
                    // The explicit region id runs after the address match, so it wins when both
                    // find a region.
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.BolgeId.Value);
                    if (bolge != null)
                        SeciliBolge = bolge;
                }

                // Kalite
                if (hareket.KaliteId.HasValue && Kaliteler.Any())
                {
                    var kalite = Kaliteler.FirstOrDefault(k => k.LogicalRef == hareket.KaliteId.Value);
                    if (kalite != null)
                        SeciliKalite = kalite;
                }

                // Vardiya
                if (hareket.VardiyaId.HasValue && Vardiyalar.Any())
                {
                    var vardiya = Vardiyalar.FirstOrDefault(v => v.LogicalRef == hareket.VardiyaId.Value);
                    if (vardiya != null)
                        SeciliVardiya = vardiya;
                }

                // GGN Lot No
                if (hareket.GgnLotNoId.HasValue && GgnLotNolar.Any())
                {
                    var ggnLotNo = GgnLotNolar.FirstOrDefault(g => g.LogicalRef == hareket.GgnLotNoId.Value);
                    if (ggnLotNo != null)
                        SeciliGgnLotNo = ggnLotNo;
                }

                // Cesit
                if (hareket.CesitId.HasValue && Cesitler.Any())
                {
                    // Varieties and colours belong to the season switched in step 1, so ids from
                    // another season are not found in these lists.
                    var cesit = Cesitler.FirstOrDefault(c => c.LogicalRef == hareket.CesitId.Value);
                    if (cesit != null)
                        SeciliCesit = cesit;
                }

                // Renk
                if (hareket.RenkId.HasValue && Renkler.Any())
                {
                    var renk = Renkler.FirstOrDefault(r => r.LogicalRef == hareket.RenkId.Value);
                    if (renk != null)
                        SeciliRenk = renk;
                }

                // Uretici - hareketten yüklenirken GGN otomatik seçimi çalışmasın
                // (hareketin kendi GGN'si aşağıda/yukarıda ayrıca set ediliyor)
                if (hareket.UreticiId.HasValue && Ureticiler.Any())
                {
                    var ureticî = Ureticiler.FirstOrDefault(u => u.LogicalRef == hareket.UreticiId.Value);
                    if (ureticî != null)
                    {
                        // The flag suppresses the GGN auto-selection, so the record's own GGN set
                        // above stays in place.
                        _isSettingUreticiFromHareket = true;
                        SeciliUretici = ureticî;
                        _isSettingUreticiFromHareket = false;
                    }
                }

                // Lojistik Firma
                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    // The firm must be set before the plate, because its setter reloads Plakalar
                    // for that firm.
                    var lojistik = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistik != null)
                        SeciliLojistikFirma = lojistik;
                }

                // Plaka: selecting the firm reloads plates, so the plate is matched afterwards.
                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    if (plaka != null)
                        SeciliPlaka = plaka;
                }

                // Parti
                if (hareket.PartiId.HasValue)
                {
                    // Partiler stok seçiminden sonra yüklenir; seçim ondan sonra yapılır.
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            // This is queued behind the posted stock selection at the same
                            // priority. By the time it runs, that selection has reloaded the batch
                            // list for the saved stock.
                            var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                            if (parti != null)
                                SeciliParti = parti;
                        }));
                }

                StatusMessage = $"Hareket yüklendi: {hareket.EtiketNumarasi}";
            }
            catch (Exception ex)
            {
                // A failure part-way keeps the fields already set and reports the error in the
                // status line.
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void CalculateTotals()
        {
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }

            // Deleted movements are left out of both totals.
            ToplamNetAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.NetAgirlik);
            ToplamBrutAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.BrutAgirlik);
        }

        #endregion

        #region Terazi

        private async void TerazidenOku()
        {
            // A deleted label cannot be weighed again. This is checked before stock and quantity.
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;

            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Seçilmedi", "Tartım yapmadan önce tartacağınız stoğu seçmelisiniz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // Weighing needs a positive quantity, because the net formula uses the quantity.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                // The busy flag disables the read command through its CanExecute until the finally
                // block below clears it.
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // The port name comes from the user session. Without one the read stops before any
                // port is opened.
                string portName = CurrentUserSession.ComPortNumarasi;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    StatusMessage = "Hata: KIOSK port numarası tanımlı değil.";
                    TeraziOkuyor = false;
                    return;
                }

                // The serial work runs on a pool thread so the UI stays responsive. UI updates
                // inside go through the dispatcher, and awaiting the task holds the outer finally
                // until the read ends.
                await Task.Run(async () =>
                {
                    var sonUcOlcum = new List<double>();
                    // Port settings are 9600 baud, 8 data bits, no parity, one stop bit and no
                    // handshake, with a 500 ms read timeout that ends the read if the scale goes
                    // quiet.
                    var sp = new SerialPort
                    {
                        PortName = portName,
                        Encoding = Encoding.ASCII,
                        BaudRate = 9600,
                        DataBits = 8,
                        StopBits = StopBits.One,
                        Parity = Parity.None,
                        ReadBufferSize = 4096,
                        Handshake = Handshake.None,
                        ReadTimeout = 500
                    };

                    try
                    {
                        if (!sp.IsOpen)
                            sp.Open();
                    }
                    catch (Exception ex)
                    {
                        // An open failure is shown to the operator and ends the task. The outer
                        // finally then clears the busy flag again.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            BilgiMesajWindow.Goster(
                                "Terazi Bağlantı Hatası",
                                "Teraziye bağlanırken hata oluştu:\n\n" + ex.Message + "\n\nPort: " + portName + "\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = "Hata: Teraziye bağlanılamadı - " + ex.Message;
                            TeraziOkuyor = false;
                        });
                        return;
                    }

                    try
                    {
                        int denemeSayisi = 0;
                        // Each non-empty line uses one attempt and waits 1 s, even when it cannot
                        // be parsed. So 30 attempts allow at least about 30 s of scale data. A
                        // ReadLine that gets nothing within 500 ms throws TimeoutException, which
                        // ends the whole read through the catch below.
                        while (denemeSayisi < 30)
                        {
                            // ReadLine blocks until the port's newline arrives or the 500 ms
                            // timeout throws.
                            string veri = sp.ReadLine();
                            if (!string.IsNullOrWhiteSpace(veri))
                            {
                                double? deger = ParseTeraziDegeri(veri);
                                if (deger.HasValue)
                                {
                                    // Only the last three parsed readings are kept, oldest first.
                                    sonUcOlcum.Add(deger.Value);
                                    if (sonUcOlcum.Count > 3)
                                        sonUcOlcum.RemoveAt(0);

                                    // Son üç ölçüm sabitse tartım tamamdır
                                    if (sonUcOlcum.Count == 3
                                        && Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]) < 0.01
                                        && Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]) < 0.01)
                                    {
                                        // Example: 12.340, 12.345 and 12.348 differ by 0.005 and
                                        // 0.003, both under 0.01, so 12.348 is taken. 12.34,
                                        // 12.36, 12.36 is not stable yet, because the first step
                                        // is 0.02.
                                        double sonuc = sonUcOlcum[2];
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // A stable reading of zero or less is rejected, and
                                            // TeraziOkundu stays false, so an empty scale cannot
                                            // be recorded as a weighing.
                                            if (sonuc <= 0)
                                            {
                                                TeraziOkundu = false;
                                                StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                BilgiMesajWindow.Goster(
                                                    "Geçersiz Tartım",
                                                    "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                    BilgiMesajWindow.BilgiTipi.Uyari);
                                                return;
                                            }
                                            // Gross is assigned while TeraziOkuyor is still true,
                                            // so the BrutAgirlik setter does not switch to manual
                                            // mode. IsManuelKayit is then set to false explicitly.
                                            BrutAgirlik = sonuc;
                                            IsManuelKayit = false;
                                            TeraziOkundu = true;
                                            StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                        });
                                        // Returning from the lambda ends the read after a stable
                                        // value, whether it was accepted or rejected as zero.
                                        return;
                                    }
                                }
                                // Blank lines are skipped without counting or waiting. Only
                                // non-empty lines use an attempt and a one-second pause.
                                denemeSayisi++;
                                await Task.Delay(1000);
                            }

                            // After the thirtieth counted line the timeout message is shown, and
                            // the loop condition then ends the read.
                            if (denemeSayisi >= 30)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    StatusMessage = "Hata: Tartım zaman aşımı.";
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = "Hata: " + ex.Message;
                        });
                    }
                    finally
                    {
                        // The port is closed on every exit from the read loop, including timeouts
                        // and errors.
                        if (sp.IsOpen)
                            sp.Close();
                    }
                });
            }
            finally
            {
                // The busy flag is always reset here, even though the error paths inside the task
                // also reset it. This keeps the read command enabled again after any exit.
                TeraziOkuyor = false;
            }
        }

        /// <summary>
        /// Terazi satırının 4. alanındaki sayıyı okur (ör. "..,..,..,12.34 kg").
        /// </summary>
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                // Splitting on commas means a value written with a decimal comma falls into two
                // fields. The invariant culture reads only a dot as the decimal separator.
                var parcalar = message.Split(',');
                // Only the fourth comma-separated field is used, and only its first
                // space-separated token. For example, "ST,GS,01, 12.34 kg" gives 12.34. A line
                // with fewer than four fields returns null. A blank fourth field throws on [0], is
                // caught, and also returns null.
                if (parcalar.Length >= 4
                    && double.TryParse(parcalar[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double deger))
                {
                    return deger;
                }
            }
            catch
            {
            }
            return null;
        }

        #endregion

        #region Calculation Methods

        /// <summary>
        /// Sezon parametresine göre sele sayısının net hesabına dahil olup olmadığını döner.
        /// Sezon başına bir kez okunur.
        /// </summary>
        private bool SeleNetDahilMi()
        {
            int? sezonRef = SeciliSezon?.LogicalRef;
            if (!sezonRef.HasValue)
                return true;

            // The value is cached per season reference, so the database is asked at most once per
            // season. A failed query also caches the default of true for that season.
            if (_seleNetSezonRef == sezonRef)
                return _seleNetHesabaDahil;

            // Net calculation counts crates by default. The setting is replaced only when an
            // active season parameter row for this document type exists.
            _seleNetHesabaDahil = true;
            try
            {
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Codes are compared after trimming both sides, and the newest active row for
                    // this document type decides. A NULL column keeps the default of true.
                    using (var cmd = new SqlCommand("SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.HammaddeGiris);
                        object sonuc = cmd.ExecuteScalar();
                        if (sonuc != null && sonuc != DBNull.Value)
                            _seleNetHesabaDahil = Convert.ToInt32(sonuc) == 1;
                    }
                }
            }
            catch (Exception)
            {
            }

            _seleNetSezonRef = sezonRef;
            return _seleNetHesabaDahil;
        }

        /// <summary>
        /// When the season excludes crates from net, the count used in weight calculations is 1,
        /// regardless of what the operator entered.
        /// </summary>
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        /// <summary>
        /// Seçili sezonun üretici ek kriterini okur (yoksa null).
        /// </summary>
        private string UreticiEkKriteriOku()
        {
            try
            {
                // Without a season there is no criterion, and producers load unfiltered.
                if (SeciliSezon == null)
                    return null;

                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Rows with an empty criterion are skipped by the query itself, so an older
                    // non-empty row applies when the newest row is blank.
                    using (var cmd = new SqlCommand("SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.HammaddeGiris);
                        // No matching row gives a null scalar, which is passed to
                        // KriterGuvenlik.Temizle as null. A query failure returns null. Each call
                        // runs a fresh query, so each producer load costs one extra round trip.
                        return KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Stok kartındaki PAYDA4 değeri 0'dan büyükse sele sayısı olarak kullanılır.
        /// </summary>
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            try
            {
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand($"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF = @Ref", conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        // A missing row or NULL PAYDA4 gives 0, which leaves the current crate
                        // count unchanged. Positive fractions are truncated, for example 2.7
                        // becomes 2.
                        double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        // Example: a PAYDA4 of 12 sets twelve crates. Zero or less keeps the
                        // current count.
                        if (payda4 > 0)
                            SeleSayisi = (int)payda4;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Net ağırlığı brüt, miktar, dara, etkin sele sayısı ve
        /// palet/transpalet ağırlıklarından hesaplar.
        /// </summary>
        private void HesaplaAgirlik()
        {
            // The backing field is written directly instead of the NetAgirlik property. Using the
            // property would trigger the inverse calculation, which would rewrite gross and loop
            // back here.
            _netAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Net(
                BrutAgirlik, Miktar, HesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            // Reading EtkinSeleSayisi may run one database query the first time for a season, and
            // later calls use the cached value. Only NetAgirlik is announced, since gross has not
            // changed.
            OnPropertyChanged(nameof(NetAgirlik));
        }

        /// <summary>
        /// Manuel Net değişirse BrutAgirlik tersinden hesaplanır (inverse).
        /// </summary>
        private void HesaplaAgirlikTers()
        {
            // Likewise, the backing field is written here so that changing net does not recompute
            // net from gross again.
            _brutAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Brut(
                NetAgirlik, Miktar, HesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            // Only BrutAgirlik is announced. The net that triggered this stays as typed, and
            // IsManuelKayit is handled by the NetAgirlik setter.
            OnPropertyChanged(nameof(BrutAgirlik));
        }
        #endregion

        #region Action Methods

        private void TanimEkle(string tip)
        {
            // The quick-add helper receives the definition type, the season reference, a callback
            // that reloads every lookup list, and a callback that writes messages to the status
            // line.
            IXVONOR.WPF.Helpers.TanimHizliEkle.Ac(
                tip,
                SeciliSezon?.LogicalRef,
                () => LoadLookupVerileri(),
                m => StatusMessage = m);
        }

        private void GgnLotNoEkle()
        {
            try
            {
                var view = new GgnLotNoEkleWindow();
                // The dialog is seeded with the current producer's code and title. Both are null
                // when no producer is selected.
                var viewModel = new GgnLotNoEkleViewModel(_seciliUretici?.Kodu, _seciliUretici?.Unvan);
                view.DataContext = viewModel;
                view.ShowDialog();

                // The lookups are reloaded after the dialog closes, whether or not anything was
                // added. With no season selected, LoadLookupVerileri does not refill GgnLotNolar,
                // so a new GGN cannot be found and selected below.
                LoadLookupVerileri();

                if (viewModel.SecilecekLogicalRef.HasValue)
                {
                    // The new GGN is assigned directly, so the producer GGN rule does not run for
                    // it.
                    var seciliGgn = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == viewModel.SecilecekLogicalRef.Value);
                    if (seciliGgn != null)
                    {
                        SeciliGgnLotNo = seciliGgn;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void SeleEkle()
        {
            try
            {
                var view = new SeleEditView();
                var viewModel = new SeleEditViewModel();
                view.DataContext = viewModel;
                view.ShowDialog();

                // Reloading all lookups after the crate dialog brings in a new crate. A list left
                // with one crate selects it and suggests its weight as tare, unless a manual tare
                // exists.
                LoadLookupVerileri();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void PartiEkle()
        {
            try
            {
                // Batches belong to a stock, so the dialog needs a selected stock.
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var view = new PartiEkleWindow();
                var viewModel = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                view.DataContext = viewModel;
                view.ShowDialog();

                // Only batches are reloaded. A single batch is selected automatically, but a newly
                // added one is not picked when others exist.
                LoadPartiler();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void PlakaEkle()
        {
            try
            {
                if (SeciliLojistikFirma == null)
                {
                    StatusMessage = "Plaka eklemek için önce lojistik firma seçin.";
                    BilgiMesajWindow.Goster(
                        "Önce Lojistik Firma",
                        "Plaka bir lojistik firmasına bağlıdır.\n\nÖnce 'Lojistik Firma' alanından firmayı seçin (yoksa yanındaki + ile ekleyin), sonra plaka ekleyin.",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                var view = new PlakaEkleWindow();
                var viewModel = new PlakaEkleViewModel(SeciliLojistikFirma.LogicalRef, SeciliLojistikFirma.Kodu);
                view.DataContext = viewModel;

                // Owner ata — yoksa modal arkaya düşer ve "gri ekran, işlem yok" görünür.
                // Aktif WPF window'u owner olarak seç; yapılamazsa CenterScreen varsayılan.
                var activeWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                if (activeWindow != null)
                    view.Owner = activeWindow;
                else
                    view.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                view.ShowDialog();

                // Plates are reloaded for the same firm before looking up the id the dialog
                // reports.
                LoadPlakalar();

                if (viewModel.EklenenPlakaId.HasValue)
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == viewModel.EklenenPlakaId.Value);
                    if (plaka != null)
                        SeciliPlaka = plaka;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", "Plaka ekleme penceresi açılamadı: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void LojistikFirmaEkle()
        {
            try
            {
                var view = new LojistikFirmaEkleWindow();
                var viewModel = new LojistikFirmaEkleViewModel();
                view.DataContext = viewModel;

                // Owner ata — yoksa modal arkaya düşer ve "ekran gri, tıklanamıyor" görünür.
                var activeWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                if (activeWindow != null)
                    view.Owner = activeWindow;
                else
                    view.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                view.ShowDialog();

                // A new firm arrives through the full lookup reload, which refills the firm list
                // only when a season is selected.
                LoadLookupVerileri();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
                BilgiMesajWindow.Goster(
                    "Hata",
                    "Lojistik firma ekleme penceresi açılamadı: " + ex.Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Kapat()
        {
            try
            {
                // Closes the first open HammaddeGirisWindow found in the application's window
                // list, if there is one.
                var window = Application.Current.Windows.OfType<HammaddeGirisWindow>().FirstOrDefault();
                window?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Stok ve depo seçimi zorunludur; eksikse uyarır ve true döner.
        /// </summary>
        private bool StokVeDepoZorunluUyar()
        {
            // Stock is checked before depot, so at most one message is shown per call. True tells
            // the caller to stop.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Zorunlu",
                    "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (SeciliDepo == null)
            {
                BilgiMesajWindow.Goster("Depo Zorunlu",
                    "Kayıt için bir depo seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        private bool TartimZorunluUyar()
        {
            // Called from EtiketYazdir before the field checks. Quantity is checked first, then
            // gross, and true means stop.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (BrutAgirlik <= 0)
            {
                BilgiMesajWindow.Goster("Geçersiz Ağırlık", "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seçili hareket SİLİNMİŞ ise uyarır ve true döner. UPDATE/print bloklarından önce
        /// çağrılır — silinmiş bir etiket güncellenemez veya yeniden tartılıp basılamaz.
        /// </summary>
        private bool SeciliHareketSilindiUyar(string islem)
        {
            // The check reads the list row, which reflects the database as of the last list load.
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                BilgiMesajWindow.Goster(
                    "Silinmiş Etiket",
                    $"Bu etiket silinmiş; {islem} işlemi yapılamaz.\n\nSilinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        private void Guncelle()
        {
            if (SelectedHareketOzeti == null)
            {
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                return;
            }

            // The checks run in order: deleted row, required stock and depot, then the document
            // number, unit and field dialogs. Any one of them ends the update.
            if (SeciliHareketSilindiUyar("güncelleme")) return;
            if (StokVeDepoZorunluUyar()) return;
            if (!ValidateAndConfirmAlanlar("Güncelle")) return;

            try
            {
                // A fresh context reads the current row, so the transferred and locked flags come
                // from the database rather than from the list.
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    var hareket = context.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);

                    if (hareket == null)
                    {
                        BilgiMesajWindow.Goster(
                            "Kayıt Bulunamadı",
                            "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Records that have been transferred or locked are never changed. The check
                    // runs on the fresh database row, not on the list item.
                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        string sebep = hareket.Aktarildi
                            ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                            : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.";
                        BilgiMesajWindow.Goster(
                            "Kayıt Güncellenemez",
                            sebep,
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // ORJNET ve ORJBRUT 0 ise, teraziden gelen ilk değerleri kaydet
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // Example: a row stored with net 100, gross 120 and no originals gets
                        // OrjNet 100 and OrjBrut 120. The form's new weights then overwrite
                        // NetAgirlik and BrutAgirlik.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    // Form'dan gelen değerleri set et
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;
                    hareket.Miktar = Miktar;
                    hareket.SeleSayisi = SeleSayisi;
                    hareket.Dara = HesaplananDara;
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    hareket.BirimKodu = SeciliBirim?.BirimKodu ?? hareket.BirimKodu;
                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik ?? 0;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik ?? 0;
                    hareket.DepoId = SeciliDepo?.LogicalRef ?? hareket.DepoId;
                    hareket.DepoNo = SeciliDepo?.DepoNo ?? hareket.DepoNo;
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    hareket.KaliteId = SeciliKalite?.LogicalRef;
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    // A shift code that is not numeric, or a missing shift, stores 0 in the
                    // numeric field. The code string is still stored.
                    hareket.Vardiya = SeciliVardiya?.Kodu != null && int.TryParse(SeciliVardiya.Kodu, out int vardiyaKodu) ? vardiyaKodu : 0;
                    hareket.VardiyaKodu = SeciliVardiya?.Kodu;
                    hareket.CesitId = SeciliCesit?.LogicalRef;
                    hareket.RenkId = SeciliRenk?.LogicalRef;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.PartiId = SeciliParti?.LogicalRef;
                    // Üretici seçili değilken negatif üretici ID'si korunur
                    if (!(SeciliUretici == null && hareket.UreticiId < 0))
                    {
                        // Example: a row whose producer id is -5 keeps it when no producer is
                        // selected. With a producer selected, its reference replaces the value.
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    }
                    hareket.SeleId = SeciliSele?.LogicalRef;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef;
                    hareket.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu;
                    hareket.PlakaId = SeciliPlaka?.LogicalRef;
                    hareket.SezonId = SeciliSezon?.LogicalRef;
                    hareket.Sezon = SeciliSezon?.DisplayText;
                    hareket.Aciklama = Aciklama;
                    hareket.BelgeNo = BelgeNo;
                    hareket.GuncellemeZamani = DateTime.Now;
                    // Without a session user, the editor reference is stored as 0.
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // The audit entry is written only after SaveChanges succeeds. A save failure
                    // goes to the catch and leaves the form as it is.
                    context.SaveChanges();
                    LogServisi.Aksiyon("HammaddeGiris", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, hareket.EtiketNumarasi, $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");
                    StatusMessage = "Hareket başarıyla güncellendi.";
                    LoadHareketOzeti();

                    // Güncelleme sonrası çift güncelleme engelle: yeni kayıt moduna geç
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // FormuTemizle clears the selections and weights, and that also clears the
                    // list selection.
                    FormuTemizle();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Güncelleme hatası: {ex.Message}";
            }
        }

        private void EtiketYazdir()
        {
            // Çift tıklamayı engelle - 3 saniye içinde tekrar basılırsa reddet
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // The timestamp is taken before validation, so a click that fails the checks still
            // starts a new three-second window. Example: clicks at 0 s and 1.5 s run once, and a
            // click at 3.1 s runs again.
            _sonEtiketBasmaZamani = DateTime.Now;

            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;
            if (StokVeDepoZorunluUyar()) return;
            if (TartimZorunluUyar()) return;

            try
            {
                // The field check runs inside the try, so an error in its dialogs is reported in
                // the status bar instead of escaping.
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır")) return;

                var view = new HammaddeGirisEtiketiWindow();
                // The label view model receives the full form state, including the crate,
                // transpallet and pallet weights, the manual flag, the mode and the label number
                // used in update mode.
                var viewModel = new HammaddeGirisEtiketiViewModel(
                    SeciliStok,
                    Miktar,
                    SeciliSele,
                    SeciliTranspalet,
                    SeciliPalet,
                    SeciliSele?.Agirlik ?? 0,
                    SeciliTranspalet?.Agirlik ?? 0,
                    SeciliPalet?.Agirlik ?? 0,
                    BrutAgirlik,
                    NetAgirlik,
                    OrjNet > 0 ? OrjNet : NetAgirlik,
                    OrjBrut > 0 ? OrjBrut : BrutAgirlik,
                    SeciliSezon?.DisplayText ?? "",
                    Aciklama,
                    BelgeNo,
                    SeciliDepo,
                    SeciliBolge,
                    SeciliKalite,
                    null,
                    SeciliVardiya,
                    SeciliCesit,
                    SeciliGgnLotNo,
                    SeciliParti,
                    SeciliUretici,
                    SeciliLojistikFirma,
                    SeciliPlaka,
                    SeciliBirim,
                    IsManuelKayit,
                    EtiketIslemModu,
                    MevcutEtiketNumarasi
                );

                // Hareket DB'ye kaydedilince ilgili alanlar da gönderilsin
                viewModel.Dara = HesaplananDara;
                // Tare, crate count and colour are set as properties after construction.
                viewModel.SeleSayisi = SeleSayisi;
                viewModel.RenkId = SeciliRenk?.LogicalRef;

                // Kayıt sonrası (yeni kayıt veya güncelleme) liste yenilensin
                viewModel.OnKaydedildi = () =>
                {
                    // The callback refreshes through LoadHareketler, which filters by season as
                    // well as date, unlike LoadHareketOzeti used elsewhere.
                    LoadHareketler();
                    StatusMessage = "Etiket kaydedildi ve günlük hareketler listesi güncellendi.";
                    // Formu yeni kayıt modunda (sonraki etiket) açık bırak.
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // The selections stay for the next label. Only quantity, crate count and the
                    // weighing values reset.
                    YazdirSonrasiHazirla();
                };

                view.DataContext = viewModel;
                view.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void FormuTemizle()
        {
            // The manual flag is cleared first so that the zero tare is actually applied.
            _daraManuelGirildi = false;
            DarayiKoddanAyarla(0);
            // Clearing the stock also clears batches and units, since their loaders empty the
            // lists when no stock is selected.
            SeciliStok = null;
            // Quantity and crate count return to 1. Each of these assignments recomputes net
            // through its setter.
            Miktar = 1;
            SeleSayisi = 1;
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            // Default vardiya saate göre auto-seç
            SeciliVardiya = IXVONOR.WPF.Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
            SeciliCesit = null;
            SeciliRenk = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            // A null producer has no code, so the GGN rule returns at once.
            SeciliUretici = null;
            // Clearing the firm also clears the plate list and its cache through LoadPlakalar.
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            // The gross is reset before the net. Each reset goes through the recalculation, so the
            // final value of net is the explicit 0.
            BrutAgirlik = 0;
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            // Clearing the list selection also switches back to new-record mode and clears the
            // weighed flag.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// Yazdırma sonrası formu bir sonraki etikete hazırlar: seçimler korunur,
        /// yalnız miktar, sele sayısı ve tartım değerleri sıfırlanır.
        /// </summary>
        private void YazdirSonrasiHazirla()
        {
            // Only quantity, crate count and weights reset. The tare and the manual-tare flag are
            // left as they were, so the next label keeps the same tare.
            Miktar = 1;
            SeleSayisi = 1;
            // Resetting gross outside a scale read marks the form as manual.
            BrutAgirlik = 0;
            // Net is zeroed through the field, so the inverse calculation cannot rebuild a nonzero
            // gross from the current tare and pallet weights.
            _netAgirlik = 0;
            OnPropertyChanged(nameof(NetAgirlik));
            OrjNet = 0;
            OrjBrut = 0;
            // Clearing the list selection returns to new-record mode and clears the weighed flag.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        private void YeniKayit()
        {
            // Yeni Kayıt moduna geç
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;

            // After the reset, the lists below that hold one item get that item selected again. A
            // single crate suggests its weight as tare, since FormuTemizle cleared the manual
            // flag.
            FormuTemizle();

            // Tekli kayıtları otomatik seç (sezon bazlı LoadLookupVerileri'den doldurulanlar)
            if (Depolar.Count == 1)
                SeciliDepo = Depolar[0];
            if (Seleler.Count == 1)
                SeciliSele = Seleler[0];
            if (Transpaletler.Count == 1)
                SeciliTranspalet = Transpaletler[0];
            if (Paletler.Count == 1)
                SeciliPalet = Paletler[0];
            if (Bolgeler.Count == 1)
                SeciliBolge = Bolgeler[0];
            if (Kaliteler.Count == 1)
                SeciliKalite = Kaliteler[0];
            // A lone shift overrides the helper's pick made in FormuTemizle.
            if (Vardiyalar.Count == 1)
                SeciliVardiya = Vardiyalar[0];
            if (Cesitler.Count == 1)
                SeciliCesit = Cesitler[0];
            if (GgnLotNolar.Count == 1)
                SeciliGgnLotNo = GgnLotNolar[0];
            // The firm is chosen before the plate, because its setter reloads Plakalar, and
            // FormuTemizle left the plate list empty.
            if (LojistikFirmalari.Count == 1)
                SeciliLojistikFirma = LojistikFirmalari[0];
            if (Plakalar.Count == 1)
                SeciliPlaka = Plakalar[0];
            // A lone producer goes through the GGN rule here, which may select its GGN or ask the
            // operator to choose one.
            if (Ureticiler.Count == 1)
                SeciliUretici = Ureticiler[0];

            StatusMessage = "Yeni kayıt moduna geçildi.";
        }

        private void LoadHareketler()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                var islenmisHareketler = new List<HareketOzeti>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Seçili sezon yoksa tüm sezonların seçili tarih aralığındaki kayıtlarını göster
                    string sezonFilter = SeciliSezon != null
                        ? "AND h.SEZONID = @SezonId"
                        : "";

                    // With a season selected only that season's rows appear, and @SezonId is added
                    // only in that case. Without a season, rows from all seasons in the date range
                    // are listed.
                    string query = $@"
                        SELECT 
                            h.LOGICALREF,
                            h.STOKID,
                            h.DEPOID,
                            h.ADRESID,
                            h.SELEID,
                            h.SELESAYISI,
                            h.DARA,
                            h.PALETID,
                            h.TRANSPALETID,
                            h.BOLGEID,
                            h.KALITEID,
                            h.MAKINEID,
                            h.VARDIYAID,
                            h.GGNLOTNOID,
                            h.CESITID,
                            h.RENKID,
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
                            h.BRUTAGIRLIK
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{CurrentUserSession.SeciliFirmaNo ?? 126} s ON h.STOKID = s.LOGICALREF
                        WHERE h.EVRAKTIPI = 12
                        AND h.TARIH BETWEEN @Baslangic AND @Bitis
                        {sezonFilter}
                        ORDER BY h.KAYITZAMANI DESC";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        // Only records within the selected date range are returned.
                        cmd.Parameters.Add("@Baslangic", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBaslangic;
                        cmd.Parameters.Add("@Bitis", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
                        // Both dates go in as DateTime2, so the last tick of the end day is kept.
                        if (SeciliSezon != null)
                        {
                            cmd.Parameters.AddWithValue("@SezonId", SeciliSezon.LogicalRef);
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows from this query carry SezonId but no season code, so
                                // loading one into the form does not switch seasons.
                                var hareket = new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                    StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                    DepoId = reader["DEPOID"] as int?,
                                    AdresId = reader["ADRESID"] as int?,
                                    SeleId = reader["SELEID"] as int?,
                                    SeleSayisi = reader["SELESAYISI"] as int?,
                                    Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
                                    PaletId = reader["PALETID"] as int?,
                                    TransPaletId = reader["TRANSPALETID"] as int?,
                                    BolgeId = reader["BOLGEID"] as int?,
                                    KaliteId = reader["KALITEID"] as int?,
                                    MakineId = reader["MAKINEID"] as int?,
                                    VardiyaId = reader["VARDIYAID"] as int?,
                                    GgnLotNoId = reader["GGNLOTNOID"] as int?,
                                    CesitId = reader["CESITID"] as int?,
                                    RenkId = reader["RENKID"] as int?,
                                    UreticiId = reader["URETICIID"] as int?,
                                    PlakaId = reader["PLAKAID"] as int?,
                                    LojistikFirmaId = reader["LOJISTIKFIRMAID"] as int?,
                                    PartiId = reader["PARTIID"] as int?,
                                    Miktar = Convert.ToDouble(reader["MIKTAR"] ?? 0),
                                    BelgeNo = reader["BELGENO"]?.ToString() ?? "",
                                    Aciklama = reader["ACIKLAMA"]?.ToString() ?? "",
                                    Aktarildi = Convert.ToBoolean(reader["AKTARILDI"] ?? false),
                                    Silindi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                    StokKodu = reader["STOKKODU"]?.ToString() ?? "",
                                    StokAdi = reader["STOKADI"]?.ToString() ?? "",
                                    EtiketNumarasi = reader["ETIKETNUMARASI"]?.ToString() ?? "",
                                    NetAgirlik = Convert.ToDouble(reader["NETAGIRLIK"] ?? 0),
                                    Birim = reader["Birim"]?.ToString() ?? "ADET",
                                    BrutAgirlik = Convert.ToDouble(reader["BRUTAGIRLIK"] ?? 0),
                                    SezonId = reader["SEZONID"] as int?,
                                    HareketSayisi = 1
                                };
                                islenmisHareketler.Add(hareket);
                            }
                        }

                        // This is assigned directly, without the dispatcher, so it must run on the
                        // UI thread, as it does when called from a command.
                        HareketOzetiListesi = new ObservableCollection<HareketOzeti>(islenmisHareketler);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void HareketSil(HareketOzeti hareket)
        {
            // A null row from the command parameter does nothing.
            if (hareket == null) return;

            // Aktarılmış kayıt silinemez (Logo'ya gitmiş)
            if (hareket.Aktarildi)
            {
                BilgiMesajWindow.Goster("Silinemez", "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Zaten silinmiş hareket tekrar silinemez
            if (hareket.Silindi)
            {
                BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Silme onayı
            if (!OnayMesajWindow.Onayla(
                "Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\nStok: {hareket.StokKodu} - {hareket.StokAdi}\nNet: {hareket.NetAgirlik:N2} kg\n\nBu işlem geri alınamaz.",
                "EVET, SİL"))
                return;

            // Silme işlemi HareketSilici üzerinden yapılır
            var sonuc = Helpers.HareketSilici.Sil(hareket.LogicalRef);
            // Any result other than Basarisiz counts as success and refreshes the list.
            if (sonuc != Helpers.SilmeSonucu.Basarisiz)
            {
                StatusMessage = $"Etiket {hareket.EtiketNumarasi} silindi.";
                LoadHareketOzeti();
            }
            else
            {
                BilgiMesajWindow.Goster("Silme Hatası",
                    "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Tüm alanları topluca kontrol eder. Herhangi bir alan girilmemiş/seçilmemişse
        /// gösterir ve kullanıcının onayını ister.
        /// true dönerse devam edilebilir; false dönerse işlem iptal edilmeli.
        /// </summary>
        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            // Belge no kayıt öncesi kontrolü
            if (!IXVONOR.WPF.Services.BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo))
                return false;

            // Birim teyidi: operatör seçili birimi ve ağırlıkları onaylamalı
            if (!IXVONOR.WPF.Views.BirimOnayWindow.Onayla(
                    SeciliBirim?.BirimKodu,
                    $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;

            // Each field is added with a filled flag and the text to show. Colour shows its code,
            // and the others show their display text.
            var vm = new ValidationOnayViewModel();
            bool miktarDolu = Miktar > 0;
            // Quantity counts as filled only above 0, and is shown with two decimals in the
            // current culture, for example 1.5 as 1.50.
            vm.Ekle("Miktar",      miktarDolu,                  miktarDolu ? Miktar.ToString("N2") : "");
            vm.Ekle("Sele",        SeciliSele != null,          SeciliSele?.DisplayText ?? "");
            vm.Ekle("Transpalet",  SeciliTranspalet != null,    SeciliTranspalet?.DisplayText ?? "");
            vm.Ekle("Palet",       SeciliPalet != null,         SeciliPalet?.DisplayText ?? "");
            vm.Ekle("Depo",        SeciliDepo != null,          SeciliDepo?.DisplayText ?? "");
            vm.Ekle("Bölge",       SeciliBolge != null,         SeciliBolge?.DisplayText ?? "");
            vm.Ekle("Kalite",      SeciliKalite != null,        SeciliKalite?.DisplayText ?? "");
            vm.Ekle("Vardiya",     SeciliVardiya != null,       SeciliVardiya?.DisplayText ?? "");
            vm.Ekle("Çeşit",       SeciliCesit != null,         SeciliCesit?.DisplayText ?? "");
            vm.Ekle("Renk",        SeciliRenk != null,          SeciliRenk?.Kodu ?? "");
            vm.Ekle("GGN Lot No",  SeciliGgnLotNo != null,      SeciliGgnLotNo?.DisplayText ?? "");
            vm.Ekle("Parti",       SeciliParti != null,         SeciliParti?.DisplayText ?? "");
            vm.Ekle("Üretici",     SeciliUretici != null,       SeciliUretici?.DisplayText ?? "");
            vm.Ekle("Lojistik Firma", SeciliLojistikFirma != null, SeciliLojistikFirma?.DisplayText ?? "");
            vm.Ekle("Plaka",       SeciliPlaka != null,         SeciliPlaka?.DisplayText ?? "");
            // A document number made only of spaces counts as empty.
            vm.Ekle("Belge No",    !string.IsNullOrWhiteSpace(BelgeNo), BelgeNo ?? "");

            // When every field is filled, no dialog is shown. Otherwise the operator decides
            // whether to continue despite the empty fields.
            if (vm.TumuSeciliMi())
                return true;

            var window = new IXVONOR.WPF.Views.ValidationOnayWindow
            {
                DataContext = vm,
                Title = islemAdi + " - Alan Kontrolü"
            };
            // The view model closes the window through this callback, and DevamEt then carries the
            // operator's answer back to the caller.
            vm.CloseWindow = () => window.Close();
            window.ShowDialog();
            return vm.DevamEt;
        }
        #endregion
    }
}
