/*
 * Drives a market production weighing screen. It loads seasons, stocks, producers, customers,
 * lookup lists and open work orders from SQL Server, through both the EF context and raw SqlClient
 * queries, into ObservableCollections the view binds to. It then turns the operator's selections
 * and a serial-port scale reading into a movement that the label window saves or that Guncelle
 * edits in place. Setting SeciliSezon reloads most lists, choosing a stock reloads partiler and
 * birimler and recomputes dara, and BrutAgirlik and NetAgirlik recompute each other. Shared guard
 * flags such as _isFilteringStoklar and _isLoadingHareketToForm stop these chains from re-entering
 * while a list is rebuilt or a saved movement is loaded into the form.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.WPF.Helpers;
using IXVONOR.Core.Helpers;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    using IXVONOR.Core.Entities;
    using IXVONOR.Core.Enums;
    using IXVONOR.WPF.Helpers;
    using IXVONOR.Core.Helpers;
    using IXVONOR.WPF.Services;
    using IXVONOR.Data.Context;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    /// <summary>
    /// Market Üretim ViewModel
    /// </summary>
    public class MarketUretimViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;

        private SezonDisplayItem _seciliSezon;
        private string _seciliSezonKodu;
        private string _stokArama;
        private DateTime _tarihFiltreBaslangic;
        private DateTime _tarihFiltreBitis;
        private string _seciliTarihFiltre;
        private StokDto _seciliStok;
        private double _miktar;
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
        /// <summary>
        /// True only while TerazidenOku is talking to the serial port. TerazidenOkuCommand's
        /// CanExecute is its negation, and the BrutAgirlik and NetAgirlik setters skip marking the
        /// record as manual while it is set, so a value written by the scale read is not flagged as
        /// typed.
        /// </summary>
        private bool _teraziOkuyor;
        /// <summary>
        /// Guard flags raised around list rebuilds. While one is true, the matching Secili* setter
        /// ignores an incoming null and the matching Filtrele* method returns at once, so clearing
        /// and refilling a bound collection neither wipes the current selection nor starts another
        /// filter pass.
        /// </summary>
        private bool _isFilteringBolgeler = false;
        private bool _isFilteringUreticiler = false;
        /// <summary>
        /// Raised only while LoadHareketToForm assigns the producer of a saved movement;
        /// UreticiyeGoreGgnSec returns early, so the GGN stored on the movement is kept instead of
        /// being replaced by an automatic pick.
        /// </summary>
        private bool _isSettingUreticiFromHareket = false;
        private bool _isFilteringPlakalar = false;
        private bool _isFilteringStoklar = false;
        /// <summary>
        /// While true, the SeciliStok setter neither looks up the sele count from the stock nor
        /// writes the stock code into StokArama. Callers set it around programmatic stock
        /// assignments (season change, saved movement, work order row) and reset it right after.
        /// </summary>
        private bool _isSettingStokFromHareket = false;

        /// <summary>
        /// True during LoadHareketToForm and again inside its deferred dispatcher callback.
        /// DaraHesapla returns at once, SeciliStok skips the stock-based sele count and SeciliBirim
        /// skips forcing Miktar to 1, so values read from the movement are not overwritten by
        /// defaults.
        /// </summary>
        private bool _isLoadingHareketToForm = false;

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

        // Cached lists for fast filtering
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Together with _cachedStoklar above, these hold the last full, unfiltered result of each
        /// load. The search properties filter these in memory instead of querying again.
        /// _cachedStoklar comes from LoadStoklar, _cachedUreticiler from LoadUreticiler,
        /// _cachedBolgeler from LoadLookupVerileri, and _cachedPlakalar from LoadPlakalar, which
        /// sets it to null when no logistics firm is selected, making FiltrelePlakalar a no-op.
        /// </summary>
        private List<MusteriDisplayItem> _cachedUreticiler;
        private List<IxvonorBolgeler> _cachedBolgeler;
        private List<IxvonorPlakalar> _cachedPlakalar;

        // İş Emri Formu Ayarları
        private ObservableCollection<UretimIsEmriSatiri> _uretimIsEmirleri;
        /// <summary>
        /// Backing field of SeciliUretimIsEmri; assigning the property rather than this field is
        /// what fills stock, birim, parti and order details through OnUretimIsEmriSecildi.
        /// </summary>
        private UretimIsEmriSatiri _seciliUretimIsEmri;
        /// <summary>
        /// Starts at 1 and is changed by the stock's PAYDA4 value, by a loaded movement, or by the
        /// operator; YazdirSonrasiHazirla and FormuTemizle put it back to 1.
        /// </summary>
        private int _seleSayisi = 1;
        /// <summary>
        /// Filled from the selected work order row in OnUretimIsEmriSecildi, with any id of 0
        /// stored as null. EtiketYazdir's save callback reads _uretimIsEmriId to reselect the same
        /// work order after the list is reloaded, and clears all five when that order no longer
        /// appears.
        /// </summary>
        private int? _uretimIsEmriId;
        private string _uretimIsEmriNo;
        private int? _uretimSiparisId;
        private int? _uretimSiparisDetayId;
        private int? _uretimMusteriId;

        /// <summary>
        /// Rows actually shown in the work order grid: the not-completed subset of
        /// _tumUretimIsEmirleri that passes the parti filter. The collection is cleared and
        /// refilled in place by PartiFiltreUygula rather than replaced.
        /// </summary>
        public ObservableCollection<UretimIsEmriSatiri> UretimIsEmirleri
        {
            get => _uretimIsEmirleri;
            set { _uretimIsEmirleri = value; OnPropertyChanged(nameof(UretimIsEmirleri)); }
        }

        // Görünen tüm iş emirleri (sezon+müşteri filtresinde) — parti filtresi buna göre
        private List<UretimIsEmriSatiri> _tumUretimIsEmirleri = new List<UretimIsEmriSatiri>();

        /// <summary>Parti filtresi seçenekleri (iş emirlerindeki partiler + "(Tümü)")</summary>
        public ObservableCollection<string> PartiFiltreListesi { get; } =
            new ObservableCollection<string> { "(Tümü)" };
        /// <summary>
        /// Current parti filter text, defaulting to the "(Tümü)" sentinel. LoadUretimIsEmirleri
        /// keeps it when the same value still exists in the rebuilt PartiFiltreListesi and falls
        /// back to "(Tümü)" otherwise; _tumUretimIsEmirleri, the unfiltered list it narrows, is
        /// replaced on each such load.
        /// </summary>
        private string _seciliPartiFiltre = "(Tümü)";

        /// <summary>Seçili parti filtresiyle iş emirlerini yeniden daralt</summary>
        private void PartiFiltreUygula()
        {
            // Runs its body through the dispatcher because UretimIsEmirleri is bound to the view;
            // when already on the UI thread, Invoke runs it synchronously.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Filter rule: completed rows are always dropped, and a null, empty or "(Tümü)"
                // filter lets every remaining row through. Example: filter "P1" over rows P1, P2
                // and a completed P1 shows only the first row.
                string partiFiltre = _seciliPartiFiltre;
                UretimIsEmirleri.Clear();
                foreach (var x in _tumUretimIsEmirleri.Where(x =>
                    !x.Tamamlandi &&
                    (string.IsNullOrEmpty(partiFiltre) || partiFiltre == "(Tümü)" || x.PartiNo == partiFiltre)))
                    UretimIsEmirleri.Add(x);
                // The movement list is reloaded after each filter change so the grid below matches
                // the narrowed work orders.
                LoadHareketler();
            });
        }

        /// <summary>Seçili parti filtresi</summary>
        public string SeciliPartiFiltre
        {
            get => _seciliPartiFiltre;
            set
            {
                _seciliPartiFiltre = value;
                OnPropertyChanged(nameof(SeciliPartiFiltre));
                // Reapplied on every assignment, even when the value is unchanged, so setting the
                // property also works as a refresh.
                PartiFiltreUygula();
            }
        }
        /// <summary>
        /// Set by EtiketYazdir's save callback only while it reselects the same work order;
        /// OnUretimIsEmriSecildi then skips its planned-quantity information dialogs so the
        /// operator is not interrupted after every label.
        /// </summary>
        private bool _otomatikIsEmriSecim;

        /// <summary>
        /// No equality check: assigning the same row again still runs OnUretimIsEmriSecildi, which
        /// resets Miktar to 1 and reloads stock details, movements and order lines.
        /// </summary>
        public UretimIsEmriSatiri SeciliUretimIsEmri
        {
            get => _seciliUretimIsEmri;
            set
            {
                _seciliUretimIsEmri = value;
                OnPropertyChanged(nameof(SeciliUretimIsEmri));
                OnUretimIsEmriSecildi();
            }
        }

        /// <summary>
        /// Seçili iş emrindeki sipariş detayları (müşteri/sipariş/stok/miktar)
        /// </summary>
        public ObservableCollection<SiparisSatirDetay> SiparisSatirlari { get; } = new ObservableCollection<SiparisSatirDetay>();

        /// <summary>İş emrindeki siparişin üst özeti</summary>
        private string _siparisDetayOzet;
        /// <summary>
        /// Summary line built by LoadSiparisSatirlari from the order number, customer text, line
        /// count and total quantity; cleared to an empty string whenever no work order or no linked
        /// order is selected.
        /// </summary>
        public string SiparisDetayOzet
        {
            get => _siparisDetayOzet;
            set { _siparisDetayOzet = value; OnPropertyChanged(nameof(SiparisDetayOzet)); }
        }

        private string _ureticiArama;
        private string _bolgeArama;
        private string _plakaArama;
        /// <summary>
        /// Starts true and only becomes false after a stable scale reading. The BrutAgirlik and
        /// NetAgirlik setters turn it back to true when a weight is typed while no read is running;
        /// the value is handed to the label window.
        /// </summary>
        private bool _isManuelKayit = true; // Varsayılan manuel kayıt
        private EtiketIslemModu _etiketIslemModu;
        /// <summary>
        /// Holds the label number parsed from the selected movement; it is non-null only in update
        /// mode and is cleared whenever the mode returns to YeniKayit.
        /// </summary>
        private long? _mevcutEtiketNumarasi;

        // Dara hesabı (LOGO reçetesinden)
        private double _receteDara;     // Reçeteden hesaplanan dara
        private double _hesaplananDara; // Net hesabında kullanılan dara (manuel girilebilir)
        /// <summary>
        /// True once dara is treated as fixed for the current stock: typed by the operator or taken
        /// from a loaded movement. DaraHesapla then only refreshes ReceteDara and leaves
        /// HesaplananDara alone; a change of stock ref or FormuTemizle clears it.
        /// </summary>
        private bool _daraManuelGirildi;
        /// <summary>
        /// Set only inside DarayiKoddanAyarla so the HesaplananDara setter can tell a calculated
        /// assignment from an operator edit.
        /// </summary>
        private bool _daraKoddanAyarlaniyor;
        private bool _teraziOkundu; // Değer teraziden mi okundu
        private double _toplamNetAgirlik; // Hareket özeti footer için
        private double _toplamBrutAgirlik; // Hareket özeti footer için
        private bool _isFilteringMusteri = false;
        private MusteriDisplayItem _seciliMusteri;
        private string _musteriArama;
        private SiparisSecimItem _seciliSiparis;
        private MusteriDisplayItem _seciliMusteriFiltre;
        private int? _seciliMusteriFiltreId; // İş emri filtresinde kullanılan müşteri ID'si
        private string _musteriFiltreArama;
        private bool _isFilteringMusteriFiltre = false;
        /// <summary>
        /// Full customer list from the last LoadMusteriler; FiltreleMusteri narrows MusteriList
        /// from it, and an empty list makes every search show nothing.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();
        /// <summary>
        /// Full list for the work order customer filter, loaded by LoadMusteriFiltreList and
        /// narrowed by FiltreleMusteriFiltre.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriFiltreList = new List<MusteriDisplayItem>();

        private bool _seleNetHesabaDahil = true; // Sele net hesaba dahil mi (sezon parametresinden okunur)
        private int? _seleNetSezonRef; // _seleNetHesabaDahil'in hangi sezon için yüklendiği (sezon değişince tazelenir)
        private DateTime _sonEtiketBasmaZamani = DateTime.MinValue; // Çift tıklama koruması

        #region Properties

        /// <summary>
        /// Bound list of customers for the order selection, refilled by LoadMusteriler and
        /// FiltreleMusteri; the collection instance itself never changes.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();

        /// <summary>
        /// Choosing a customer also writes its DisplayText into the search box through the backing
        /// field with _isFilteringMusteri raised, so the list is not narrowed down to just the
        /// chosen entry while it is shown.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // Seçilince arama kutusunu da doldur
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    _musteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
                // Runs on every assignment, including null, so the order list always follows the
                // current customer.
                LoadSiparisler(); // Müşteri değişince siparişleri yeniden listele
            }
        }

        /// <summary>
        /// Only a real change of text filters the list, so echoing the same value back from the
        /// view does nothing.
        /// </summary>
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama != value)
                {
                    _musteriArama = value;
                    OnPropertyChanged(nameof(MusteriArama));
                    FiltreleMusteri();
                }
            }
        }

        public ObservableCollection<SiparisSecimItem> Siparisler { get; } = new ObservableCollection<SiparisSecimItem>();

        /// <summary>
        /// Plain selection holder; EtiketYazdir passes its LogicalRef and FisNo to the label view
        /// model as the order data.
        /// </summary>
        public SiparisSecimItem SeciliSiparis
        {
            get => _seciliSiparis;
            set
            {
                _seciliSiparis = value;
                OnPropertyChanged(nameof(SeciliSiparis));
            }
        }

        /// <summary>Müşteriye göre Market tipindeki siparişleri doldurur</summary>
        private void LoadSiparisler()
        {
            // The previous selection is remembered by LogicalRef and restored only if the reloaded
            // list still contains it. Example: order 42 selected, new list without 42 leaves
            // SeciliSiparis null; with 42 present, the new instance is selected.
            var oncekiRef = SeciliSiparis?.LogicalRef;
            var liste = SiparisSecimYukleyici.Yukle(SeciliMusteri?.LogicalRef, SiparisTipi.Market);
            Siparisler.Clear();
            foreach (var item in liste) Siparisler.Add(item);
            // Matches on LogicalRef rather than reference because Yukle returns new item objects
            // on each call.
            SeciliSiparis = oncekiRef != null ? Siparisler.FirstOrDefault(x => x.LogicalRef == oncekiRef.Value) : null;
        }

        /// <summary>Gelişmiş stok arama penceresini açar, seçilen stoğu atar</summary>
        private void GelismisStokAra()
        {
            // The dialog gets the full cached stock list, not the filtered Stoklar, so a search
            // typed in the main form does not limit the advanced search; before any stock load it
            // gets an empty list.
            var pencere = new GelismisStokAramaWindow(_cachedStoklar ?? new List<StokDto>());
            // The active window, when found, becomes the dialog's owner so it opens tied to the
            // form rather than as a free top-level window.
            var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (sahip != null) pencere.Owner = sahip;
            if (pencere.ShowDialog() == true && pencere.SeciliStok != null)
            {
                // Going through the SeciliStok setter, not the field, so the sele count,
                // StokArama, partiler, birimler and dara all follow the chosen stock.
                SeciliStok = pencere.SeciliStok;
            }
        }

        /// <summary>
        /// Arama kutusuna yazılınca müşteri listesini filtreler.
        /// </summary>
        private void FiltreleMusteri()
        {
            // Returns while the guard is raised, so writes made by SeciliMusteri and
            // MusteriTemizle do not refilter. The search is one lowercase substring tested against
            // "Kodu Unvan". Example: Kodu "120", Unvan "Ali" gives "120 ali", which search "0 al"
            // matches and "ali 120" does not.
            if (_isFilteringMusteri || _allMusteri == null) return;
            string arama = _musteriArama?.Trim().ToLowerInvariant();
            IEnumerable<MusteriDisplayItem> filtrelenmis = _allMusteri;
            if (!string.IsNullOrWhiteSpace(arama))
            {
                // Whole-text containment, unlike FiltreleMusteriFiltre which splits the search
                // into tokens and requires each one.
                filtrelenmis = _allMusteri.Where(m =>
                    (m.Kodu + " " + m.Unvan).ToLowerInvariant().Contains(arama));
            }
            // The bound list is cleared and refilled rather than replaced so the view keeps the
            // same collection instance.
            MusteriList.Clear();
            foreach (var m in filtrelenmis)
                MusteriList.Add(m);
        }

        /// <summary>
        /// Clears customer, search text and orders in one go, then shows all customers again.
        /// </summary>
        private void MusteriTemizle()
        {
            // The guard stops SeciliMusteri's setter from writing the search text and stops
            // FiltreleMusteri from running halfway; the setter still calls LoadSiparisler with no
            // customer.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            _musteriArama = "";
            SeciliSiparis = null;
            // Cleared explicitly after the setter's reload, so the order list ends up empty
            // regardless of what LoadSiparisler returned for a null customer.
            Siparisler.Clear();
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            // Called after the guard is lowered; with an empty search it refills MusteriList with
            // the whole of _allMusteri.
            FiltreleMusteri();
        }

        /// <summary>
        /// Reads an optional extra customer condition, then lists customers from the firm's
        /// customer view. Any exception is swallowed, leaving _allMusteri and MusteriList as they
        /// were.
        /// </summary>
        private void LoadMusteriler()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;

                // The firm number becomes part of the view name, so each firm reads its own views;
                // 126 is used when no firm is selected in the session.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                // Müşteri ek kriteri evrak tipi kriter tablosundan okunur
                string musteriEkKriter = null;
                var marketList = new List<MusteriDisplayItem>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();

                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT TOP 1 MUSTERIEKKRITER FROM IXVONOR_EVRAKTIPIKRITER WHERE EVRAKTIPI=@et AND ISNULL(AKTIF,1)=1 ORDER BY LOGICALREF DESC", conn))
                    {
                        // Takes the newest active criterion row for this document type;
                        // ISNULL(AKTIF,1) counts a null AKTIF as active. A missing row or a null
                        // column leaves the extra condition null.
                        cmd.Parameters.AddWithValue("@et", (int)NorveliaVeLogoEvrakTipi.MarketUretim);
                        var sonuc = cmd.ExecuteScalar();
                        musteriEkKriter = sonuc == null || sonuc == DBNull.Value ? null : sonuc.ToString();
                    }

                    // The condition goes through KriterGuvenlik.Temizle and is added by WhereEkle
                    // before ORDER BY is appended, so the sort stays the last clause.
                    string queryMusteri = $@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                    queryMusteri = KriterGuvenlik.WhereEkle(queryMusteri, KriterGuvenlik.Temizle(musteriEkKriter, "MarketUretim.MusteriEkKriter"));
                    queryMusteri += " ORDER BY UNVAN";

                    using (var cmd = new System.Data.SqlClient.SqlCommand(queryMusteri, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            marketList.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }
                }

                // Replaced before the bound list is refilled so a search typed afterwards already
                // filters the new data.
                _allMusteri = marketList;

                // This method can run inside LoadAsync's Task.Run, so the bound collection is only
                // touched on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MusteriList.Clear();
                    foreach (var m in marketList) MusteriList.Add(m);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assigning a season reloads stocks, producers, customers and lookups in that order,
        /// clears the stock, then reloads work orders, which in turn reloads movements. All of it
        /// runs synchronously on the assigning thread, with database queries.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                LoadStoklar(); // Sezon'a göre stokları filtrele
                LoadUreticiler(); // Sezon'a göre üreticileri filtrele
                LoadMusteriler(); // Müşterileri yükle
                LoadLookupVerileri(); // Sezon'a göre lookup verilerini filtrele
                // The guard is raised around the null assignment; with null the setter still
                // clears partiler and birimler through LoadPartiler and LoadBirimler.
                _isSettingStokFromHareket = true;
                SeciliStok = null; // Sezon değiştiğinde seçili stoğu temizle
                _isSettingStokFromHareket = false;
                // Runs last so the work order filter uses the newly selected season id.
                LoadUretimIsEmirleri(); // Sezon'a göre iş emirlerini filtrele
            }
        }

        /// <summary>
        /// Producer, region, plate and stock searches share one pattern: ignore an unchanged value,
        /// notify, then filter the matching cached list in memory.
        /// </summary>
        public string UreticiArama
        {
            get => _ureticiArama;
            set
            {
                if (_ureticiArama == value) return;
                _ureticiArama = value;
                OnPropertyChanged(nameof(UreticiArama));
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
                FiltreleStoklar();
            }
        }

        /// <summary>
        /// Sent to the label window so the record can tell a typed weight from a scale reading.
        /// </summary>
        public bool IsManuelKayit
        {
            get => _isManuelKayit;
            set { _isManuelKayit = value; OnPropertyChanged(nameof(IsManuelKayit)); }
        }

        /// <summary>
        /// Yeni kayıt mı yoksa seçili hareket güncellenecek mi
        /// </summary>
        public EtiketIslemModu EtiketIslemModu
        {
            get => _etiketIslemModu;
            set { _etiketIslemModu = value; OnPropertyChanged(nameof(EtiketIslemModu)); }
        }

        /// <summary>
        /// Güncelleme modunda, yeniden yazdırılacak mevcut etiket numarası
        /// </summary>
        public long? MevcutEtiketNumarasi
        {
            get => _mevcutEtiketNumarasi;
            set { _mevcutEtiketNumarasi = value; OnPropertyChanged(nameof(MevcutEtiketNumarasi)); }
        }
        /// <summary>
        /// LoadHareketler reads the backing fields _tarihFiltreBaslangic and _tarihFiltreBitis
        /// directly, so setting these properties alone changes the range but does not reload the
        /// grid.
        /// </summary>
        public DateTime TarihFiltreBaslangic
        {
            get => _tarihFiltreBaslangic;
            set { _tarihFiltreBaslangic = value; OnPropertyChanged(nameof(TarihFiltreBaslangic)); }
        }

        public DateTime TarihFiltreBitis
        {
            get => _tarihFiltreBitis;
            set { _tarihFiltreBitis = value; OnPropertyChanged(nameof(TarihFiltreBitis)); }
        }

        /// <summary>
        /// Recomputes both ends of the date range from the named preset and reloads the movement
        /// summary; an unknown preset keeps the previous range but still reloads.
        /// </summary>
        public string SeciliTarihFiltre
        {
            get => _seciliTarihFiltre;
            set
            {
                _seciliTarihFiltre = value;
                OnPropertyChanged(nameof(SeciliTarihFiltre));
                UygulaTarihFiltresi();
            }
        }

        /// <summary>
        /// Every assignment is written to the log file with the current guard flags, which records
        /// how often the combobox and filters touch the selection.
        /// </summary>
        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");

                // Liste yeniden doldurulurken gelen geçici null'u yok say
                if (_isFilteringStoklar && value == null) return;

                // Change is judged by LogicalRef, not by reference. OnUretimIsEmriSecildi builds a
                // fresh StokDto for the same stock; that counts as unchanged, so a manual dara
                // survives reselecting the same work order.
                int? oncekiRef = _seciliStok?.LogicalRef;
                int? yeniRef = value?.LogicalRef;
                bool stokDegisti = oncekiRef != yeniRef;

                // Stok gerçekten değiştiğinde, manuel girilmiş dara geçerliliğini kaybeder
                if (stokDegisti) _daraManuelGirildi = false;

                // The stock's sele count is applied only for a real change made by the operator;
                // programmatic assignments from movements and work orders keep their own sele
                // count.
                if (stokDegisti && value != null && !_isSettingStokFromHareket && !_isLoadingHareketToForm)
                {
                    SeleSayisiniStoktanAyarla(value.LogicalRef);
                }

                // Field written only after the change checks so that stokDegisti compares against
                // the old stock.
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));

                // Arama kutusuna stok kodunu yaz
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    // Writing the code into StokArama runs FiltreleStoklar. If that leaves one
                    // match, a deferred assignment sets the same stock again; its ref is unchanged
                    // and StokArama already holds the code, so the equality check in StokArama
                    // ends the cycle.
                    StokArama = _seciliStok.StokKodu;
                    OnPropertyChanged(nameof(StokArama));
                }

                // Stok seçildiğinde partileri ve birimleri yükle
                LoadPartiler();
                // Partiler and birimler reload on every assignment, even for the same stock.
                // LoadBirimler selects the first unit, which runs DaraHesapla and the PALET
                // quantity rule.
                LoadBirimler();
            }
        }

        /// <summary>
        /// Display helpers that show empty text rather than null when no stock is selected.
        /// </summary>
        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";

        /// <summary>Listeden geçerli bir stok seçili mi</summary>
        public bool IsStockSelected => SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        /// <summary>
        /// Each change recomputes net from brut through HesaplaAgirlik, so Miktar must be set
        /// before weights when restoring a record.
        /// </summary>
        public double Miktar
        {
            get => _miktar;
            set 
            { 
                _miktar = value; 
                OnPropertyChanged(nameof(Miktar));
                HesaplaAgirlik(); // Miktar değişince ağırlık yeniden hesapla
            }
        }

        /// <summary>Ağırlık hesabında kullanılan sele sayısı: sele net hesaba dahil değilse 1</summary>
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        /// <summary>Seçili sezonun parametresinden üretici ek kriterini (URETICIEKKRITER) okur</summary>
        private string UreticiEkKriteriOku()
        {
            try
            {
                // No season means no extra producer condition; any query failure also returns
                // null, so the producer list falls back to the unfiltered view.
                if (SeciliSezon == null) return null;
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Picks the newest active parameter row for this season code and document type
                    // that has a non-empty producer condition; KODU is trimmed on the database
                    // side and the season text on this side.
                    using (var cmd = new SqlCommand("SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.MarketUretim);
                        // The raw value is passed through KriterGuvenlik.Temizle before callers
                        // splice it into SQL with WhereEkle.
                        return KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Seçili sezonun parametresinden sele net hesaba dahil bayrağını okur (sezon değişince tazelenir)</summary>
        private bool SeleNetDahilMi()
        {
            // Without a season the sele count always counts in full. EtkinSeleSayisi calls this on
            // every weight computation, which is why the result is cached per season.
            var sezonRef = SeciliSezon?.LogicalRef;
            if (sezonRef == null) return true;
            // Cache hit: same season ref as the last read. Example: season 7 read as 0 gives
            // false; later calls for 7 return false without a query; switching to season 8 reads
            // again.
            if (_seleNetSezonRef == sezonRef) return _seleNetHesabaDahil; // Aynı sezon, tekrar okumaya gerek yok
            // Reset before reading, so a missing row, a null column or an error leaves the default
            // of true.
            _seleNetHesabaDahil = true; // Bulunamazsa/hata olursa varsayılan (sele dahil)
            try
            {
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.MarketUretim);
                        var sonuc = cmd.ExecuteScalar();
                        // Only an exact 1 means included; any other number read from the column
                        // gives false.
                        if (sonuc != null && sonuc != DBNull.Value)
                            _seleNetHesabaDahil = Convert.ToInt32(sonuc) == 1;
                    }
                }
            }
            catch (Exception) { /* Sessizce varsayılan (dahil) */ }
            // The season ref is stored even after a failed read, so a failing query is not retried
            // until the season changes.
            _seleNetSezonRef = sezonRef;
            return _seleNetHesabaDahil;
        }

        /// <summary>Seçili stokun PAYDA4 alanına göre sele sayısını ayarlar</summary>
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            try
            {
                // Reads PAYDA4 of the stock from the firm's stock view; the value decides how many
                // seles the weight calculation assumes.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    string query = $@"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF = @Ref";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        // ISNULL turns a null column into 0, and the null-coalescing 0 covers a
                        // missing stock row, so both leave the count unchanged.
                        double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        // Only positive values are applied, truncated toward zero: 4 gives 4, 2.7
                        // gives 2, and 0.5 becomes 0. Setting SeleSayisi recomputes net.
                        if (payda4 > 0)
                            SeleSayisi = (int)payda4;
                    }
                }
            }
            catch (Exception)
            {
                // Sessizce varsayılanı koru
            }
        }

        /// <summary>
        /// No range check; LoadHareketToForm can set 0 when a movement has no sele count. Each
        /// change recomputes net from brut.
        /// </summary>
        public int SeleSayisi
        {
            get => _seleSayisi;
            set
            {
                _seleSayisi = value;
                OnPropertyChanged(nameof(SeleSayisi));
                HesaplaAgirlik(); // Sele sayısı değişince ağırlık yeniden hesapla
            }
        }

        /// <summary>
        /// The sele, transpalet and palet selections each recompute net. Palet and transpalet
        /// weights go into NetAgirlikHesabi; sele enters only through the sele count.
        /// </summary>
        public IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set 
            { 
                _seciliSele = value; 
                OnPropertyChanged(nameof(SeciliSele));
                HesaplaAgirlik(); // Sele seçilince ağırlık hesapla
            }
        }

        public IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set 
            { 
                _seciliTranspalet = value; 
                OnPropertyChanged(nameof(SeciliTranspalet));
                HesaplaAgirlik(); // Transpalet seçilince ağırlık hesapla
            }
        }

        public IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set 
            { 
                _seciliPalet = value; 
                OnPropertyChanged(nameof(SeciliPalet));
                HesaplaAgirlik(); // Palet seçilince ağırlık hesapla
            }
        }

        /// <summary>
        /// Simple holder; the deferred parti selection in LoadHareketToForm and the work order
        /// selection both assign it after Partiler has been reloaded for the stock.
        /// </summary>
        public IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set 
            { 
                _seciliParti = value; 
                OnPropertyChanged(nameof(SeciliParti));
            }
        }

        /// <summary>
        /// Dara is recalculated first, from the new unit. Then the PALET rule runs unless a
        /// movement is being loaded: the code is trimmed and compared case-insensitively, so "
        /// palet " with Miktar 5 sets Miktar to 1.
        /// </summary>
        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
                DaraHesapla();

                // Birim PALET seçilince miktar 1'e çekilir
                if (!_isLoadingHareketToForm && value != null)
                {
                    string eskiKod = (value.BirimKodu ?? "").Trim();
                    if (string.Equals(eskiKod, "PALET", StringComparison.OrdinalIgnoreCase) &&
                        Miktar != 1)
                    {
                        Miktar = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Stok + birim reçetesinden otomatik hesaplanan dara
        /// </summary>
        public double ReceteDara
        {
            get => _receteDara;
            set { _receteDara = value; OnPropertyChanged(nameof(ReceteDara)); }
        }

        /// <summary>
        /// Net/brüt hesabına yazılan güncel dara (reçeteden hesaplanır, manuel de girilebilir)
        /// </summary>
        public double HesaplananDara
        {
            // Unlike most setters here it ignores an unchanged value, and that early return also
            // keeps an equal value from being marked manual.
            get => _hesaplananDara;
            set
            {
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // Any assignment that does not come through DarayiKoddanAyarla counts as an
                // operator edit. Example: typing 2.5 marks it manual; a later unit change puts the
                // recipe value 3.0 in ReceteDara, while HesaplananDara stays 2.5.
                if (!_daraKoddanAyarlaniyor)
                    _daraManuelGirildi = true;
                OnPropertyChanged(nameof(HesaplananDara));
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// Daraya koddan hesaplanan değeri atarken
        /// manuel işaretini etkilememek için kullanılan sarmalayıcı
        /// </summary>
        private void DarayiKoddanAyarla(double deger)
        {
            // The finally clears the flag even if the recalculation inside the setter throws, so
            // later operator edits are still recognised as manual.
            _daraKoddanAyarlaniyor = true;
            try { HesaplananDara = deger; }
            finally { _daraKoddanAyarlaniyor = false; }
        }

        /// <summary>
        /// Seçili ürün+birim için LOGO reçetesinden dara hesapla.
        /// Operatör manuel dara girmediyse Net/Brüt hesabını da buna göre tazeler.
        /// </summary>
        private void DaraHesapla()
        {
            // Skipped during movement loading because LoadHareketToForm sets dara from the stored
            // movement itself, after the unit.
            if (_isLoadingHareketToForm) return; // Hareket yüklenirken dara hareketten okunuyor
            string stokKodu = SeciliStok?.StokKodu;
            string birimKodu = SeciliBirim?.BirimKodu;

            // Without both a stock code and a unit code the recipe dara is 0; HesaplananDara is
            // zeroed too unless the operator fixed it.
            if (string.IsNullOrWhiteSpace(stokKodu) || string.IsNullOrWhiteSpace(birimKodu))
            {
                ReceteDara = 0;
                if (!_daraManuelGirildi)
                    DarayiKoddanAyarla(0);
                return;
            }

            // Recipe lookup by stock code and unit code; ReceteDara always shows the result, while
            // HesaplananDara follows it only when no manual value is set.
            double darasi = Helpers.UrunDaraHesaplayici.UrunDaraHesaplaLogoReceteden(stokKodu, birimKodu);
            ReceteDara = darasi;
            if (!_daraManuelGirildi)
                DarayiKoddanAyarla(darasi);
        }

        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }

        public string BelgeNo
        {
            get => _belgeNo;
            set { _belgeNo = value; OnPropertyChanged(nameof(BelgeNo)); }
        }

        /// <summary>
        /// Depot is mandatory for saving; StokVeDepoZorunluUyar checks it, and Guncelle copies its
        /// LogicalRef and DepoNo.
        /// </summary>
        public IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set { _seciliDepo = value; OnPropertyChanged(nameof(SeciliDepo)); }
        }

        /// <summary>
        /// LoadHareketToForm may assign this twice, from AdresId and from BolgeId; when both match,
        /// the BolgeId match is the one kept.
        /// </summary>
        public IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set
            {
                // ComboBox filtre sırasında gelen null'a karşı koruma
                if (_isFilteringBolgeler && value == null) return;
                _seciliBolge = value;
                OnPropertyChanged(nameof(SeciliBolge));
            }
        }

        public IxvonorKaliteKodlari SeciliKalite
        {
            get => _seciliKalite;
            set { _seciliKalite = value; OnPropertyChanged(nameof(SeciliKalite)); }
        }

        public IxvonorMakineler SeciliMakine
        {
            get => _seciliMakine;
            set { _seciliMakine = value; OnPropertyChanged(nameof(SeciliMakine)); }
        }

        public IxvonorVardiyalar SeciliVardiya
        {
            get => _seciliVardiya;
            set { _seciliVardiya = value; OnPropertyChanged(nameof(SeciliVardiya)); }
        }

        public IxvonorCesitler SeciliCesit
        {
            get => _seciliCesit;
            set { _seciliCesit = value; OnPropertyChanged(nameof(SeciliCesit)); }
        }

        public IxvonorGgnLotNolar SeciliGgnLotNo
        {
            get => _seciliGgnLotNo;
            set
            {
                _seciliGgnLotNo = value;
                OnPropertyChanged(nameof(SeciliGgnLotNo));
            }
        }

        /// <summary>
        /// Plates belong to a logistics firm, so every change reloads Plakalar; with null,
        /// LoadPlakalar clears the plates and their cache.
        /// </summary>
        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set
            {
                _seciliLojistikFirma = value;
                OnPropertyChanged(nameof(SeciliLojistikFirma));
                LoadPlakalar();
            }
        }

        /// <summary>
        /// The guard drops only the null that arrives while Plakalar is being refilled; a real
        /// clear outside filtering still sets null.
        /// </summary>
        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                // ComboBox filtre sırasında gelen null'a karşı koruma
                if (_isFilteringPlakalar && value == null) return;
                _seciliPlaka = value;
                OnPropertyChanged(nameof(SeciliPlaka));
            }
        }

        /// <summary>
        /// After the null guard, every producer assignment runs the GGN selection rule, which has
        /// its own guards for filtering and movement loading.
        /// </summary>
        public MusteriDisplayItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                // ComboBox filtreleme sırasında gelen geçici null'u yok say
                if (_isFilteringUreticiler && value == null) return;
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                UreticiyeGoreGgnSec();
            }
        }

        /// <summary>
        /// Seçilen üreticiye göre GGN otomatik seçilir
        /// </summary>
        private void UreticiyeGoreGgnSec()
        {
            // While lists are rebuilt or a saved movement is loaded, no GGN choice is made; a
            // producer auto-selected by a filter or load with one match also skips it because the
            // filtering flag is still raised.
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket) return;
            string ureticiKodu = _seciliUretici?.Kodu?.Trim();
            // A producer without a code, or a GGN list not yet created, leaves the GGN selection
            // untouched.
            if (string.IsNullOrWhiteSpace(ureticiKodu) || GgnLotNolar == null) return;

            // GgnSecimKurali.Karar compares each GGN's MusteriKodu with the producer code and the
            // current GGN, returning a decision plus the single match and all candidates.
            var sonuc = IXVONOR.Core.Helpers.GgnSecimKurali.Karar(
                GgnLotNolar,
                g => g.MusteriKodu, ureticiKodu, SeciliGgnLotNo,
                out var eslesen, out var tumSecenekler);
            // Called with the producer code and the MusteriKodu and Kodu selectors to reorder
            // GgnLotNolar in place; the multi-GGN warning below tells the operator the matching
            // entries are at the top.
            IXVONOR.Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(
                GgnLotNolar, g => g.MusteriKodu, g => g.Kodu, ureticiKodu);

            // Each outcome sets the GGN differently; the default branch covers any other result
            // and keeps the current GGN as it is.
            switch (sonuc)
            {
                case IXVONOR.Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = eslesen; // Tek eşleşen otomatik gelir
                    break;
                // Several GGNs for one producer: the selection is cleared so none is recorded by
                // mistake, and a warning lists every candidate code with its description when
                // there is one.
                case IXVONOR.Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{ureticiKodu} üreticisinin {tumSecenekler.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    BilgiMesajWindow.Goster("GGN Seçin",
                        $"{ureticiKodu} - {_seciliUretici?.Unvan} üreticisinin {tumSecenekler.Count} GGN numarası var:\n\n" +
                        string.Join("\n", tumSecenekler.Select(g => "• " + g.Kodu + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) +
                        "\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                // The selected GGN belonged to another producer and this one has none, so the
                // field is emptied and only the status line explains why.
                case IXVONOR.Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;
                    StatusMessage = $"Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Brut is the primary input: net is recomputed from it. HesaplaAgirlik writes the net
        /// field directly, so this does not loop back through the NetAgirlik setter.
        /// </summary>
        public double BrutAgirlik
        {
            get => _brutAgirlik;
            set
            {
                _brutAgirlik = value;
                OnPropertyChanged(nameof(BrutAgirlik));
                // Runs before the manual flag is set; a scale read sets TeraziOkuyor first, so its
                // write keeps IsManuelKayit as the read leaves it.
                HesaplaAgirlik();
                // Operatör elle yazdıysa manuel kayıt
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        /// <summary>
        /// Typing a net derives brut through the reverse formula; HesaplaAgirlikTers writes the
        /// brut field directly, so the BrutAgirlik setter and its recalculation are not re-entered.
        /// </summary>
        public double NetAgirlik
        {
            get => _netAgirlik;
            set
            {
                _netAgirlik = value;
                OnPropertyChanged(nameof(NetAgirlik));
                HesaplaAgirlikTers();
                // Operatör elle yazdıysa manuel kayıt
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        /// <summary>
        /// Orijinal net/brüt değerleri
        /// </summary>
        public double OrjNet
        {
            get => _orjNet;
            set { _orjNet = value; OnPropertyChanged(nameof(OrjNet)); }
        }

        /// <summary>
        /// OrjNet and OrjBrut are passed to the label window; a value of 0 means "not set", and
        /// EtiketYazdir then sends the current net or brut instead.
        /// </summary>
        public double OrjBrut
        {
            get => _orjBrut;
            set { _orjBrut = value; OnPropertyChanged(nameof(OrjBrut)); }
        }

        /// <summary>
        /// Command buttons query CanExecute only when told, so each change asks WPF to re-evaluate,
        /// which enables or disables TerazidenOkuCommand at once.
        /// </summary>
        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            set
            {
                _teraziOkuyor = value;
                OnPropertyChanged(nameof(TeraziOkuyor));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Değer teraziden okundu mu
        /// </summary>
        public bool TeraziOkundu
        {
            // Set true by a stable scale read or when a selected movement already has a brut
            // weight, and reset by FormuTemizle and YazdirSonrasiHazirla.
            get => _teraziOkundu;
            set
            {
                _teraziOkundu = value;
                OnPropertyChanged(nameof(TeraziOkundu));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // Listeler
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        /// <summary>
        /// These lookup collections are created once in the constructor and then only cleared and
        /// refilled, so bindings keep the same instances; HareketOzetiListesi is the exception and
        /// is replaced on each load.
        /// </summary>
        public ObservableCollection<StokDto> Stoklar
        {
            get => _stoklar;
            set { _stoklar = value; OnPropertyChanged(nameof(Stoklar)); }
        }

        public ObservableCollection<MusteriDisplayItem> Ureticiler
        {
            get => _ureticiler;
            set { _ureticiler = value; OnPropertyChanged(nameof(Ureticiler)); }
        }

        public ObservableCollection<IxvonorSeleler> Seleler
        {
            get => _seleler;
            set { _seleler = value; OnPropertyChanged(nameof(Seleler)); }
        }

        public ObservableCollection<IxvonorTransPaletler> Transpaletler
        {
            get => _transpaletler;
            set { _transpaletler = value; OnPropertyChanged(nameof(Transpaletler)); }
        }

        public ObservableCollection<IxvonorPaletler> Paletler
        {
            get => _paletler;
            set { _paletler = value; OnPropertyChanged(nameof(Paletler)); }
        }

        public ObservableCollection<IxvonorAdresler> Depolar
        {
            get => _depolar;
            set { _depolar = value; OnPropertyChanged(nameof(Depolar)); }
        }

        public ObservableCollection<IxvonorBolgeler> Bolgeler
        {
            get => _bolgeler;
            set { _bolgeler = value; OnPropertyChanged(nameof(Bolgeler)); }
        }

        public ObservableCollection<IxvonorKaliteKodlari> Kaliteler
        {
            get => _kaliteler;
            set { _kaliteler = value; OnPropertyChanged(nameof(Kaliteler)); }
        }

        public ObservableCollection<IxvonorMakineler> Makineler
        {
            get => _makineler;
            set { _makineler = value; OnPropertyChanged(nameof(Makineler)); }
        }

        public ObservableCollection<IxvonorVardiyalar> Vardiyalar
        {
            get => _vardiyalar;
            set { _vardiyalar = value; OnPropertyChanged(nameof(Vardiyalar)); }
        }

        public ObservableCollection<IxvonorCesitler> Cesitler
        {
            get => _cesitler;
            set { _cesitler = value; OnPropertyChanged(nameof(Cesitler)); }
        }

        public ObservableCollection<IxvonorGgnLotNolar> GgnLotNolar
        {
            get => _ggnLotNolar;
            set { _ggnLotNolar = value; OnPropertyChanged(nameof(GgnLotNolar)); }
        }

        public ObservableCollection<IxvonorLojistikFirmasi> LojistikFirmalari
        {
            get => _lojistikFirmalari;
            set { _lojistikFirmalari = value; OnPropertyChanged(nameof(LojistikFirmalari)); }
        }

        public ObservableCollection<IxvonorPlakalar> Plakalar
        {
            get => _plakalar;
            set { _plakalar = value; OnPropertyChanged(nameof(Plakalar)); }
        }

        public ObservableCollection<IxvonorPartiler> Partiler
        {
            get => _partiler;
            set { _partiler = value; OnPropertyChanged(nameof(Partiler)); }
        }

        public ObservableCollection<StokBirimDto> Birimler
        {
            get => _birimler;
            set { _birimler = value; OnPropertyChanged(nameof(Birimler)); }
        }

        /// <summary>
        /// LoadHareketler assigns a new collection each time, and the setter recomputes the footer
        /// totals then; editing items inside the collection does not update the totals.
        /// </summary>
        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            set 
            { 
                _hareketOzetiListesi = value; 
                OnPropertyChanged(nameof(HareketOzetiListesi));
                // Totals are recalculated right after the notification so footer bindings read
                // values that match the new list.
                CalculateTotals();
            }
        }

        /// <summary>
        /// Selecting a row loads it into the form and decides the label mode; clearing the
        /// selection returns to new-record mode.
        /// </summary>
        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set 
            { 
                _selectedHareketOzeti = value; 
                OnPropertyChanged(nameof(SelectedHareketOzeti));
                
                // Eğer seçili hareket varsa, forma yükle (güncelleme modu)
                if (value != null)
                {
                    // Runs before the mode is set, so the form already holds the movement when the
                    // update mode becomes visible.
                    LoadHareketToForm(value);

                    // Kayıtta aynı etiket numarası güncellenir
                    if (long.TryParse(value.EtiketNumarasi, out long etiketNo) && etiketNo > 0)
                    {
                        // Only a label number that parses as a positive long enables update mode.
                        // Example: "000123" gives Guncelle with 123, while "" or "0" gives
                        // YeniKayit with no number.
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = etiketNo;
                    }
                    else
                    {
                        EtiketIslemModu = EtiketIslemModu.YeniKayit;
                        MevcutEtiketNumarasi = null;
                    }

                    // Brüt ağırlığı olan kayıt tartılmış kabul edilir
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

        /// <summary>
        /// Footer totals; written only by CalculateTotals, from rows not marked as deleted.
        /// </summary>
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

        /// <summary>
        /// Appends a timestamped line to HammaddeGirisLog.txt in the application folder; any I/O
        /// error is swallowed so logging never stops the form.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HammaddeGirisLog.txt");
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                // The file is opened, appended and closed on each call, so lines from several
                // calls stay in order without holding the file open.
                System.IO.File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch (Exception)
            {
                // Log yazılamadı, devam et
            }
        }

        /// <summary>
        /// Copies a saved movement back into the form: season first, then stock, birim and dara on
        /// a deferred dispatcher pass, then numeric and text fields, then each lookup matched by
        /// id. Each lookup is applied only when its id exists in the currently loaded list.
        /// </summary>
        private void LoadHareketToForm(HareketOzeti hareket)
        {
            // Raised for the whole synchronous part; the deferred stock callback raises it again
            // itself because it runs after the finally below has lowered it.
            _isLoadingHareketToForm = true;
            try
            {
                LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
                LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");

                // Önce sezonu ayarla (sezon farklıysa listeler yeniden yüklenir)
                bool sezonDegisti = false;
                // A different season is applied first because its setter reloads the stocks and
                // lookups that every later match searches.
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    // Seasons are matched by display text, and all IsSelected flags are reset so
                    // exactly one season appears selected.
                    var sezonItem = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    if (sezonItem != null && SeciliSezon != sezonItem)
                    {
                        foreach (var s in Sezonlar) s.IsSelected = false;
                        sezonItem.IsSelected = true;
                        SeciliSezon = sezonItem;
                        sezonDegisti = true;
                    }
                }

                // Lookups are loaded once more after the season change; the setter already did
                // this, so this second call only repeats it.
                if (sezonDegisti)
                    LoadLookupVerileri();

                // Sonra stoku ayarla
                if (Stoklar.Any() || _cachedStoklar != null)
                {
                    var stok = Stoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    // The visible stock list may be narrowed by a search; the full cache is tried
                    // next, and clearing StokArama restores the whole list so the stock can be
                    // shown in the combobox.
                    if (stok == null && _cachedStoklar != null)
                    {
                        // Arama filtresi stoğu gizliyorsa tam listeye dön
                        stok = _cachedStoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                        if (stok != null)
                            StokArama = "";
                    }
                    // The assignment is deferred at Background priority so the combobox has
                    // processed the refilled Stoklar before the selection arrives.
                    if (stok != null)
                    {
                        // Stok, birim ve dara ComboBox yeniden çizildikten sonra atanır
                        Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background, () =>
                        {
                            // Raised again here because this callback runs only after
                            // LoadHareketToForm has returned and its finally has lowered the flag.
                            _isLoadingHareketToForm = true;
                            try
                            {
                                // The guard keeps the movement's own sele count and search text;
                                // assigning the stock still reloads birimler, which picks the
                                // first unit.
                                _isSettingStokFromHareket = true;
                                SeciliStok = stok;
                                _isSettingStokFromHareket = false;

                                // The movement's unit replaces that first unit when a
                                // case-insensitive, trimmed match exists; otherwise the first unit
                                // stays.
                                if (!string.IsNullOrWhiteSpace(hareket.Birim))
                                {
                                    var birim = Birimler.FirstOrDefault(b =>
                                        string.Equals(b.BirimKodu?.Trim(), hareket.Birim.Trim(), StringComparison.OrdinalIgnoreCase));
                                    if (birim != null) SeciliBirim = birim;
                                }

                                // Dara hareketten alınır ve manuel kabul edilir
                                DarayiKoddanAyarla(hareket.Dara);
                                // Marking dara as manual after setting it keeps later unit or
                                // recipe changes from replacing the stored dara until the stock
                                // changes.
                                _daraManuelGirildi = true;
                            }
                            finally
                            {
                                _isLoadingHareketToForm = false;
                            }
                        });
                    }
                }

                // Sayısal alanlar
                Miktar = hareket.Miktar;
                // A movement without a sele count sets 0 here; each of these setters recomputes
                // weights, and together they leave IsManuelKayit true.
                SeleSayisi = hareket.SeleSayisi ?? 0;
                // Net is set first, deriving a brut, and then the stored brut overwrites that. The
                // net shown is therefore recalculated from the stored brut by HesaplaAgirlik
                // rather than copied from the record.
                NetAgirlik = hareket.NetAgirlik;
                BrutAgirlik = hareket.BrutAgirlik;

                // Text alanlar
                BelgeNo = hareket.BelgeNo;
                // Text fields are copied directly; null values from the list were already turned
                // into empty strings by LoadHareketler.
                Aciklama = hareket.Aciklama;

                // ID bazlı seçimler
                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null) SeciliDepo = depo;
                }

                // AdresId is matched against Bolgeler; the later BolgeId match overrides it when
                // both are found.
                if (hareket.AdresId.HasValue && Bolgeler.Any())
                {
                    var bolgeItem = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.AdresId.Value);
                    if (bolgeItem != null) SeciliBolge = bolgeItem;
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

                // BolgeId is applied after AdresId, so it wins whenever both ids resolve to a
                // region.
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

                // The producer is restored after the GGN, so the guard below is what keeps the GGN
                // rule from replacing the GGN just loaded.
                if (hareket.UreticiId.HasValue && Ureticiler.Any())
                {
                    var uretici = Ureticiler.FirstOrDefault(u => u.LogicalRef == hareket.UreticiId.Value);
                    if (uretici != null)
                    {
                        // Kayıttan geri yüklenen üretici GGN otomatik seçimini tetiklemesin
                        _isSettingUreticiFromHareket = true;
                        // The null guard in the setter does not apply here because a non-null
                        // producer is assigned.
                        SeciliUretici = uretici;
                        _isSettingUreticiFromHareket = false;
                    }
                }

                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    var lojistik = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistik != null) SeciliLojistikFirma = lojistik;
                }

                // Setting the logistics firm reloads Plakalar, so the plate is matched afterwards.
                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    if (plaka != null) SeciliPlaka = plaka;
                }

                // Queued after the deferred stock callback at the same priority, so it runs after
                // that callback's LoadPartiler has refilled Partiler.
                if (hareket.PartiId.HasValue)
                {
                    // Partiler stok seçiminden sonra yüklenir; seçim ondan sonra yapılır.
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            // A parti id that is not among the stock's active partis leaves the
                            // parti selection unchanged.
                            var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                            if (parti != null) SeciliParti = parti;
                        }));
                }

                // Reports success even when deferred steps are still pending; their failures are
                // not reported here.
                StatusMessage = $"Hareket yüklendi: {hareket.EtiketNumarasi}";
            }
            catch (Exception ex)
            {
                // Any exception in the synchronous part stops the rest of the copy and shows its
                // message; fields set before it keep their new values.
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                // Lowered in finally so an exception cannot leave dara calculation and the PALET
                // rule switched off.
                _isLoadingHareketToForm = false;
            }
        }

        /// <summary>
        /// Silinmemiş hareketlerin toplam net/brüt ağırlığını hesaplar
        /// </summary>
        private void CalculateTotals()
        {
            // A null list gives zero totals rather than an exception.
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }

            // Deleted rows are left out of both totals. Example: nets 10, 20 (deleted) and 5 give
            // ToplamNetAgirlik 15.
            ToplamNetAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.NetAgirlik);
            ToplamBrutAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.BrutAgirlik);
        }

        #endregion

        /// <summary>
        /// Commands are get-only and assigned once in the constructor; they cannot be replaced
        /// after construction.
        /// </summary>
        public ICommand SezonSecCommand { get; }
        public ICommand GelismisStokAraCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand GgnLotNoEkleCommand { get; }

        // Dropdown içi hızlı tanım ekleme
        public ICommand BolgeEkleCommand { get; }
        public ICommand KaliteEkleCommand { get; }
        public ICommand CesitEkleCommand { get; }
        public ICommand PartiEkleCommand { get; }
        public ICommand TerazidenOkuCommand { get; }
        public ICommand BugunCommand { get; }
        public ICommand Son2GunCommand { get; }
        public ICommand BuHaftaCommand { get; }
        public ICommand Son15GunCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand HareketYenileCommand { get; }
        public ICommand HareketSilCommand { get; }
        public ICommand YeniKayitCommand { get; }
        public ICommand EtiketYazdirCommand { get; }
        public ICommand LogoGuncelleCommand { get; }
        public ICommand MusteriFiltreTemizleCommand { get; }

        /// <summary>
        /// Only creates collections, commands and the default date range. Data loading is left to
        /// LoadAsync, so the view model can be built before the window is shown.
        /// </summary>
        public MarketUretimViewModel(string sezon)
        {
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            // The async lambda makes the command fire-and-forget; LogoAktarVeYenileAsync catches
            // its own exceptions and reports them on the status line.
            LogoGuncelleCommand = new RelayCommand(async () => await LogoAktarVeYenileAsync());
            MusteriFiltreTemizleCommand = new RelayCommand(MusteriFiltresiniTemizle);
            _seciliSezonKodu = sezon;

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

            // Reading the scale is blocked while a read runs; the TeraziOkuyor setter asks WPF to
            // re-query so the button state follows.
            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            // Printing needs a valid stock and a positive brut; EtiketYazdir repeats these checks
            // with messages, because CanExecute only disables the button.
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(HareketSil);
            // Each preset button just sets the preset name; the SeciliTarihFiltre setter computes
            // the dates and reloads the movements.
            BugunCommand = new RelayCommand(() => SeciliTarihFiltre = "Bugun");
            Son2GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son2Gun");
            BuHaftaCommand = new RelayCommand(() => SeciliTarihFiltre = "BuHafta");
            Son15GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son15Gun");
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GelismisStokAraCommand = new RelayCommand(GelismisStokAra);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            BolgeEkleCommand = new RelayCommand(BolgeEkle);
            KaliteEkleCommand = new RelayCommand(KaliteEkle);
            CesitEkleCommand = new RelayCommand(CesitEkle);
            PartiEkleCommand = new RelayCommand(PartiEkle);
            // Update is enabled only while a movement row is selected; Guncelle checks again and
            // shows a message.
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            YeniKayitCommand = new RelayCommand(YeniKayit);

            // Fields are written directly so no reload is triggered before LoadAsync. The range
            // covers all of today: 00:00 up to one tick before midnight.
            DateTime bugun = DateTime.Today;
            _tarihFiltreBaslangic = bugun;
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }

        /// <summary>
        /// Loads all lists on a worker thread, then movements, then pulls LOGO orders and rebuilds
        /// the work orders. IsBusy is cleared in finally on any outcome.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Yükleniyor...";
            try
            {
                // The loaders marshal their collection updates to the UI thread themselves.
                // LoadSezonlar also selects a season, which runs SeciliSezon's reload chain inside
                // its dispatcher call.
                await Task.Run(() =>
                {
                    LoadSezonlar();
                    LoadStoklar();
                    LoadUreticiler();
                    LoadMusteriler();
                    LoadLookupVerileri();
                    LoadMusteriFiltreList();
                });
                // Runs after the await on the calling thread, once the season and lookups exist,
                // so the movement query can include the season filter.
                LoadHareketOzeti();

                StatusMessage = "LOGO Market siparişleri aktarılıyor...";
                // The transfer runs on a worker thread and its result message replaces the status
                // text; the work orders are reloaded afterward so transferred orders appear.
                var sonuc = await Task.Run(() => LogoSiparisAktarici.Aktar());
                StatusMessage = sonuc.Mesaj;
                LoadUretimIsEmirleri();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// LOGO siparişlerini aktarır ve iş emirlerini yeniler
        /// </summary>
        private async Task LogoAktarVeYenileAsync()
        {
            // Same transfer and reload as the end of LoadAsync, started by LogoGuncelleCommand;
            // IsBusy frames the whole operation.
            try
            {
                IsBusy = true;
                StatusMessage = "LOGO Market siparişleri aktarılıyor...";
                var sonuc = await Task.Run(() => LogoSiparisAktarici.Aktar());
                StatusMessage = sonuc.Mesaj;
                LoadUretimIsEmirleri();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Aktif MARKET sezonlarını yükler
        /// </summary>
        private void LoadSezonlar()
        {
            // Any error is swallowed, leaving Sezonlar and the selection unchanged.
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                var sezonlar = new List<SezonDisplayItem>();

                using (var ctx = new IxvonorDbContext(connectionString))
                {
                    // Only active seasons whose code is exactly "MARKET" are listed, so every
                    // entry shows the same text.
                    var kayitlar = ctx.Set<IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Kodu == "MARKET")
                        .OrderBy(s => s.Kodu)
                        .ToList();

                    foreach (var kayit in kayitlar)
                    {
                        // Every loaded season is flagged selected, so the first one in the list
                        // becomes SeciliSezon.
                        sezonlar.Add(new SezonDisplayItem
                        {
                            LogicalRef = kayit.LogicalRef,
                            DisplayText = kayit.Kodu,
                            IsSelected = true
                        });
                    }

                    // Setting SeciliSezon inside this dispatcher call runs its whole reload chain
                    // on the UI thread, including database queries.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var item in sezonlar) Sezonlar.Add(item);
                        var secili = sezonlar.FirstOrDefault(x => x.IsSelected);
                        if (secili != null)
                            SeciliSezon = secili;
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps IsSelected on one season only before assigning it; a null argument from the view
        /// is ignored.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;
            foreach (var s in Sezonlar) s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }

        #region Müşteri Filtre (Iş Emri)

        /// <summary>
        /// Bound list for the work order customer filter, refilled by LoadMusteriFiltreList and
        /// FiltreleMusteriFiltre.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriFiltreList { get; set; } = new ObservableCollection<MusteriDisplayItem>();

        /// <summary>
        /// İş emrini müşteri bazında filtrelemek için kullanılan müşteri filtresi
        /// </summary>
        public MusteriDisplayItem SeciliMusteriFiltre
        {
            get => _seciliMusteriFiltre;
            set
            {
                _seciliMusteriFiltre = value;
                OnPropertyChanged(nameof(SeciliMusteriFiltre));
                // A null selection, such as the one a combobox sends while its list is refilled,
                // changes only the field; the filter id and the work orders stay as they were.
                // Clearing goes through MusteriFiltresiniTemizle.
                if (value != null && !_isFilteringMusteriFiltre)
                {
                    // The id is stored separately so LoadUretimIsEmirleri filters on it even after
                    // the displayed item changes or is gone.
                    _seciliMusteriFiltreId = value.LogicalRef;
                    _isFilteringMusteriFiltre = true;
                    MusteriFiltreArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriFiltreArama));
                    _isFilteringMusteriFiltre = false;
                    // Müşteri filtresi değişince iş emirlerini yeniden filtrele
                    LoadUretimIsEmirleri();
                }
            }
        }

        /// <summary>
        /// Müşteri filtre arama metni
        /// </summary>
        public string MusteriFiltreArama
        {
            get => _musteriFiltreArama;
            set
            {
                // Echoing the same text back from the view does not refilter.
                if (_musteriFiltreArama == value)
                    return;
                _musteriFiltreArama = value;
                OnPropertyChanged(nameof(MusteriFiltreArama));
                FiltreleMusteriFiltre();
            }
        }

        /// <summary>
        /// Müşteri filtresini temizler ve tüm iş emirlerini gösterir
        /// </summary>
        private void MusteriFiltresiniTemizle()
        {
            // Backing fields are written directly so neither setter filters or reloads work orders
            // halfway through the reset.
            _isFilteringMusteriFiltre = true;
            _seciliMusteriFiltre = null;
            _seciliMusteriFiltreId = null;
            _musteriFiltreArama = "";
            OnPropertyChanged(nameof(SeciliMusteriFiltre));
            OnPropertyChanged(nameof(MusteriFiltreArama));
            _isFilteringMusteriFiltre = false;
            // With empty search text the full customer list comes back, and the work orders are
            // then loaded without a customer condition.
            FiltreleMusteriFiltre();
            LoadUretimIsEmirleri();
        }

        private void LoadMusteriFiltreList()
        {
            // Errors are swallowed and the previous filter list stays.
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Müşteri ekstra kriteri
                string musteriEkKriter = null;
                using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    // The extra condition comes from the season parameter whose code is "MARKET",
                    // not from the season currently selected; the first matching row is used.
                    musteriEkKriter = ctx.Set<IxvonorSezonParametreleri>()
                        .Where(sp => sp.Kodu == "MARKET"
                            && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.MarketUretim
                            && sp.Aktif)
                        .Select(sp => sp.MusteriEkKriter)
                        .FirstOrDefault();
                }
                musteriEkKriter = Services.KriterGuvenlik.Temizle(musteriEkKriter, "MarketUretim.MusteriEkKriter");

                var list = new List<MusteriDisplayItem>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    // WHERE 1=1 lets the extra condition always be appended with AND.
                    string query = $@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} WHERE 1=1";

                    // Müşteri ek kriteri
                    if (!string.IsNullOrWhiteSpace(musteriEkKriter))
                    {
                        // A leading AND or WHERE keyword is stripped before appending. Example:
                        // "AND KODU LIKE '1%'" becomes " AND KODU LIKE '1%'" after WHERE 1=1.
                        string kriter = musteriEkKriter.Trim();
                        if (kriter.StartsWith("AND", StringComparison.OrdinalIgnoreCase))
                            kriter = kriter.Substring(3).Trim();
                        else if (kriter.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase))
                            kriter = kriter.Substring(5).Trim();
                        query += " AND " + kriter;
                    }

                    // Sorting comes last so the appended condition stays inside the WHERE clause.
                    query += " ORDER BY UNVAN";

                    using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }
                }

                // Replaced before the UI list so a search started right after the load already
                // filters the new data.
                _allMusteriFiltreList = list;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MusteriFiltreList.Clear();
                    foreach (var m in list) MusteriFiltreList.Add(m);
                });
            }
            catch (Exception)
            {
            }
        }

        private void FiltreleMusteriFiltre()
        {
            // Skips while its own refill or a selection echo is in progress.
            if (_isFilteringMusteriFiltre || _allMusteriFiltreList == null)
                return;

            string arama = _musteriFiltreArama?.Trim().ToLower();
            List<MusteriDisplayItem> filtrelenmis;
            if (string.IsNullOrWhiteSpace(arama))
            {
                filtrelenmis = _allMusteriFiltreList;
            }
            else
            {
                // Space or tab separated tokens must all appear in "Kodu Unvan", in any order.
                // Example: "abc 12" keeps Kodu "120", Unvan "Abc Ltd", since its text contains
                // both "abc" and "12".
                var tokenlar = arama.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                filtrelenmis = _allMusteriFiltreList.Where(m =>
                {
                    string metin = (m.Kodu + " " + m.Unvan).ToLower();
                    return tokenlar.All(t => metin.Contains(t));
                }).ToList();
            }

            // While the list is refilled the guard stops SeciliMusteriFiltre from treating a
            // combobox echo as a new filter and reloading work orders.
            _isFilteringMusteriFiltre = true;
            MusteriFiltreList.Clear();
            foreach (var m in filtrelenmis)
                MusteriFiltreList.Add(m);
            _isFilteringMusteriFiltre = false;
        }

        /// <summary>
        /// Açık iş emirlerini yükler (sezon+müşteri filtreli)
        /// </summary>
        private void LoadUretimIsEmirleri()
        {
            // Errors are swallowed; the grid keeps its previous rows and movements are not
            // refreshed.
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Work orders are always scoped to a season, so without one the grid is emptied.
                int? sezonId = SeciliSezon?.LogicalRef;
                if (sezonId == null)
                {
                    // Sezon henüz seçilmedi: iş emri listesini boşalt, hareketleri yenile
                    Application.Current.Dispatcher.Invoke(() => { UretimIsEmirleri.Clear(); });
                    LoadHareketler();
                    return;
                }

                // Copied once so a filter change made during the load cannot alter the query
                // part-way through.
                int? musteriFiltre = _seciliMusteriFiltreId;

                using (var context = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    // Open means active, not confirmed for shipment and loading not finished,
                    // within the selected season.
                    var listeQuery = context.Set<IxvonorIsEmri>().Where(x =>
                        x.Aktif && !x.SevkiyatOnay && !x.YuklemeTamamlandimi && x.SezonId == sezonId.Value);

                    if (musteriFiltre != null)
                        listeQuery = listeQuery.Where(x => x.MusteriId == musteriFiltre.Value);

                    // Newest work orders first, by LogicalRef.
                    var rows = listeQuery.OrderByDescending(x => x.LogicalRef).ToList();

                    // Stock and customer names are read once into dictionaries keyed by
                    // LogicalRef, instead of one query per work order row.
                    var stokDict = new Dictionary<int, KeyValuePair<string, string>>();
                    var ureticiDict = new Dictionary<int, KeyValuePair<string, string>>();

                    using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                    {
                        conn.Open();

                        using (var cmdS = new System.Data.SqlClient.SqlCommand(
                            $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", conn))
                        using (var reader = cmdS.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                stokDict[Convert.ToInt32(reader["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(reader["STOKKODU"]?.ToString(), reader["STOKADI"]?.ToString());
                            }
                        }

                        using (var cmdM = new System.Data.SqlClient.SqlCommand(
                            $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", conn))
                        using (var reader = cmdM.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ureticiDict[Convert.ToInt32(reader["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(reader["KODU"]?.ToString(), reader["UNVAN"]?.ToString());
                            }
                        }
                    }

                    // All order headers are loaded to look up FisNo and order type; the type is
                    // needed for the filter just below.
                    var siparisler = context.Set<IxvonorSiparisMaster>().ToList();
                    var siparisNoDict = siparisler.ToDictionary(m => m.LogicalRef, m => m.FisNo);
                    var siparisTipleri = siparisler.ToDictionary(m => m.LogicalRef, m => (int)m.SiparisTipi);
                    // Orders with no order link, an unknown order, or an order whose type is not
                    // Market are dropped.
                    rows = rows.Where(ie => ie.SiparisId != 0 && siparisTipleri.TryGetValue(ie.SiparisId, out var tip) && tip == (int)IXVONOR.Core.Enums.SiparisTipi.Market).ToList();

                    // Produced quantities are loaded once and read per row by work order, stock,
                    // order and order detail ids.
                    var uretilenTablosu = IXVONOR.WPF.Helpers.UretilenMiktarTablosu.Yukle(connectionString);

                    var list = new List<UretimIsEmriSatiri>();
                    foreach (var ie in rows)
                    {
                        stokDict.TryGetValue(ie.StokId, out var stok);
                        string ureticiKodu = "";
                        string ureticiAdi = "";
                        // Customer code and name are filled only when the row has an order, a
                        // customer id and a match in the customer view; otherwise they stay empty.
                        if (ie.SiparisId != 0 && ie.MusteriId != 0 && ureticiDict.TryGetValue(ie.MusteriId, out var mus))
                        {
                            ureticiKodu = mus.Key ?? "";
                            ureticiAdi = mus.Value ?? "";
                        }
                        string siparisNo;
                        // An order id missing from the headers leaves siparisNo null, and the row
                        // then shows an empty order number.
                        siparisNoDict.TryGetValue(ie.SiparisId, out siparisNo);

                        list.Add(new UretimIsEmriSatiri
                        {
                            IsEmriId = ie.LogicalRef,
                            IsEmriNo = ie.IsEmriNo,
                            SiparisId = ie.SiparisId,
                            SiparisDetayId = ie.SiparisDetayId,
                            MusteriId = ie.MusteriId,
                            MusteriKodu = ie.SiparisId != 0 ? ureticiKodu : "",
                            StokId = ie.StokId,
                            StokKodu = stok.Key ?? "",
                            StokAdi = stok.Value ?? "",
                            MusteriAdi = ie.SiparisId != 0 ? ureticiAdi : "",
                            SiparisNo = ie.SiparisId != 0 ? (siparisNo ?? "") : "Serbest",
                            Miktar = ie.Miktar,
                            UretilenMiktar = uretilenTablosu.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            PartiNo = ie.PartiNo,
                            BirimId = ie.BirimId,
                            BirimKodu = ie.BirimKodu
                        });
                    }

                    // The rebuild runs on the UI thread because the parti list, filter and grid
                    // are all bound collections.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Tüm iş emirlerini hafızaya al + parti filtresini koru/uygula
                        _tumUretimIsEmirleri = list;
                        // The previous filter is kept only if it is still offered. Example: "P2"
                        // with new partis P1 and P3 falls back to "(Tümü)".
                        string onceki = _seciliPartiFiltre;
                        PartiFiltreListesi.Clear();
                        PartiFiltreListesi.Add("(Tümü)");
                        // Choices come from partis of not-completed rows, skipping blanks, without
                        // duplicates and sorted, after the "(Tümü)" sentinel.
                        foreach (var p in list.Where(x => !x.Tamamlandi).Select(x => x.PartiNo)
                                              .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().OrderBy(p => p))
                            PartiFiltreListesi.Add(p);
                        // The field is written directly and notified by hand so the setter does
                        // not filter once here and again below.
                        _seciliPartiFiltre = PartiFiltreListesi.Contains(onceki) ? onceki : "(Tümü)";
                        OnPropertyChanged(nameof(SeciliPartiFiltre));
                        PartiFiltreUygula();
                    });
                }

                // Movements are refreshed after the work orders, in addition to the refresh inside
                // PartiFiltreUygula.
                LoadHareketler();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// İş emri seçilince ilgili alanları otomatik doldurur
        /// </summary>
        private void OnUretimIsEmriSecildi()
        {
            // Clearing the selection empties the order lines and summary and refreshes movements;
            // stock and weights are left as they are.
            var row = SeciliUretimIsEmri;
            if (row == null)
            {
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";
                LoadHareketler();
                return;
            }

            // Stok seçimi
            _isSettingStokFromHareket = true;
            // A new StokDto is built from the row, not taken from Stoklar. The guard skips the
            // setter's sele count and search text, so the sele count is applied explicitly on the
            // next line.
            SeciliStok = new StokDto { LogicalRef = row.StokId, StokKodu = row.StokKodu, StokAdi = row.StokAdi };
            _isSettingStokFromHareket = false;
            // Sele sayısını stoktan ayarla
            SeleSayisiniStoktanAyarla(row.StokId);

            // Birim seçimi
            if (row.BirimId.HasValue)
            {
                // LoadBirimler, run by the stock assignment, already picked the first unit; the
                // work order's unit replaces it when its id is in Birimler.
                var birim = Birimler.FirstOrDefault(b => b.LogicalRef == row.BirimId.Value);
                if (birim != null) SeciliBirim = birim;
            }

            // Miktar
            Miktar = 1;

            // Dara is recomputed again after the unit so it reflects the work order's unit; a
            // manual dara still wins.
            DaraHesapla();

            // Parti (PartiKodu karşılaştırması)
            if (!string.IsNullOrWhiteSpace(row.PartiNo))
            {
                // Parti is matched by trimmed code, case-insensitively, against the row's PartiNo;
                // no match keeps the current parti.
                var parti = Partiler.FirstOrDefault(p => string.Equals(p.PartiKodu?.Trim(), row.PartiNo.Trim(), StringComparison.OrdinalIgnoreCase));
                if (parti != null) SeciliParti = parti;
            }

            // İş emri no
            _uretimIsEmriId = row.IsEmriId;
            _uretimIsEmriNo = row.IsEmriNo;

            // Sipariş/müşteri bilgisi yalnızca siparişe bağlı iş emirlerinde kullanılır
            _uretimSiparisId = row.SiparisId != 0 ? row.SiparisId : null;
            // Zero ids are stored as null so a work order without an order link carries no order
            // or customer ids.
            _uretimSiparisDetayId = row.SiparisDetayId != 0 ? row.SiparisDetayId : null;
            _uretimMusteriId = row.MusteriId != 0 ? row.MusteriId : null;

            // Movements reload before the order lines; the information dialogs come last so the
            // form is filled before they appear.
            LoadHareketler();
            LoadSiparisSatirlari(row);

            // The save callback reselects the same work order after every label; without this flag
            // each label would show the dialogs again.
            if (_otomatikIsEmriSecim)
                return; // Kayıt sonrası otomatik yeniden seçimde bilgi mesajı gösterilmez

            // Planlanan miktar aşıldıysa veya tamamlandıysa bilgi ver
            if (row.UretilenMiktar > row.Miktar)
            {
                // Over-production only warns and does not block. Example: plan 10 and produced 12
                // warns; plan 10 and produced 10 shows the completed message; plan 0 and produced
                // 0 shows nothing.
                BilgiMesajWindow.Goster(
                    "Planlanan Miktar Aşılıyor",
                    $"Bu iş emri için planlanan miktar aşılıyor.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}\n\nÜretime devam edebilirsiniz; bu yalnızca bir bilgilendirmedir.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
            else if (row.Miktar > 0 && row.UretilenMiktar == row.Miktar)
            {
                BilgiMesajWindow.Goster(
                    "İş Emri Tamamlandı",
                    $"Bu iş emri için planlanan miktar tamamlandı.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}",
                    BilgiMesajWindow.BilgiTipi.Basari);
            }
        }

        /// <summary>
        /// İş emrine bağlı sipariş ve detaylarını yükler
        /// </summary>
        private void LoadSiparisSatirlari(UretimIsEmriSatiri row)
        {
            try
            {
                // Cleared first, so an early return or an error leaves an empty list and summary
                // rather than the previous order's lines.
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";

                // Needs an order id or an order detail id; with neither, nothing is queried.
                if (row == null || (row.SiparisId <= 0 && row.SiparisDetayId <= 0))
                    return;

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // When a detail id is known, the order is found from that detail row and the row's
                // own SiparisId is ignored; otherwise @s is used directly.
                var detaylar = new List<SiparisSatirDetay>();
                // Sipariş detayı verilmişse siparişi o detaydan bul
                string detayKosulu = row.SiparisDetayId > 0
                    ? "(SELECT TOP 1 dd.SIPARISID FROM IXVONOR_SIPARISDETAY dd WHERE dd.LOGICALREF = @detay)"
                    : "@s";
                // Lists every active line of the order with stock names, unit code and parti code;
                // the unit join matches on both unit id and stock id.
                string query = $@"
                    SELECT d.LOGICALREF, s.STOKKODU, s.STOKADI, d.MIKTAR, b.BIRIMKODU, p.PARTIKODU, d.ACIKLAMA
                    FROM IXVONOR_SIPARISDETAY d
                    LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON d.STOKID = s.LOGICALREF
                    LEFT JOIN VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} b ON d.BIRIMID = b.LOGICALREF AND b.STOKID = d.STOKID
                    LEFT JOIN IXVONOR_PARTILER p ON d.PARTIID = p.LOGICALREF
                    WHERE d.SIPARISID = {detayKosulu} AND ISNULL(d.AKTIF,0) = 1
                    ORDER BY d.LOGICALREF";

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                    {
                        // Both parameters are always added; the query text uses only the one
                        // chosen in detayKosulu.
                        cmd.Parameters.AddWithValue("@s", row.SiparisId);
                        cmd.Parameters.AddWithValue("@detay", row.SiparisDetayId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // SiraNo is a 1-based position in LogicalRef order, not a stored
                            // value.
                            int sira = 0;
                            while (reader.Read())
                            {
                                sira++;
                                detaylar.Add(new SiparisSatirDetay
                                {
                                    SiraNo = sira,
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString(),
                                    BirimKodu = reader["BIRIMKODU"]?.ToString(),
                                    Miktar = reader["MIKTAR"] != DBNull.Value ? Convert.ToDouble(reader["MIKTAR"]) : 0,
                                    PartiNo = reader["PARTIKODU"]?.ToString(),
                                    Aciklama = reader["ACIKLAMA"]?.ToString(),
                                    MusteriGosterim = row.MusteriGosterim
                                });
                            }
                        }
                    }
                }

                foreach (var d in detaylar)
                    SiparisSatirlari.Add(d);

                // Summary example: three lines of 10, 5 and 2.5 give "Toplam 17.50", formatted
                // with N2 in the current culture.
                double toplamMiktar = detaylar.Sum(x => x.Miktar);
                SiparisDetayOzet = $"{row.SiparisNo}  ·  {row.MusteriGosterim}  ·  {detaylar.Count} satır  ·  Toplam {toplamMiktar:N2}";
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Stokları yükler
        /// </summary>
        private void LoadStoklar()
        {
            // Errors are swallowed; the finally still lowers the stock guard.
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var stoklar = new List<StokDto>();

                // Sezon ekstra kriterini al
                string stokEkKriter = null;
                // Without a season nothing is loaded and Stoklar keeps its previous content.
                if (SeciliSezon != null)
                {
                    using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                    {
                        // The stock condition comes from the active parameter row whose code
                        // equals the season's display text exactly.
                        var sezonParam = ctx.Set<IxvonorSezonParametreleri>()
                            .FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText 
                                && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.MarketUretim 
                                && sp.Aktif);
                        
                        if (sezonParam != null && !string.IsNullOrWhiteSpace(sezonParam.StokEkKriter))
                        {
                            stokEkKriter = Services.KriterGuvenlik.Temizle(sezonParam.StokEkKriter, "MarketUretim.StokEkKriter");
                        }
                    }

                    using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                    {
                        conn.Open();
                        // WhereEkle places the season condition into this query, which already
                        // ends with ORDER BY.
                        string query = $@"
                        SELECT LOGICALREF, STOKKODU, STOKADI
                        FROM VIEW_IXVONOR_STOKLAR_{firmaNo}
                        ORDER BY STOKADI";
                        
                        // Sezon kriterini ekle
                        query = Services.KriterGuvenlik.WhereEkle(query, stokEkKriter);

                        using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                stoklar.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString()
                                });
                            }
                        }

                        // The cache is replaced before the list so StokArama filters the new
                        // stocks.
                        _cachedStoklar = stoklar;
                        // While Stoklar is cleared, the null the combobox sends to SeciliStok is
                        // ignored, keeping the selection; the single-stock auto-select below still
                        // goes through because it is not null.
                        _isFilteringStoklar = true;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Stoklar.Clear();
                            foreach (var s in stoklar)
                                Stoklar.Add(s);
                            // Tek eşleşen otomatik seçilsin
                            if (stoklar.Count == 1)
                                SeciliStok = stoklar[0];
                        });
                        // Lowered again in finally in case the dispatcher call throws.
                        _isFilteringStoklar = false;
                    }
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
            finally
            {
                _isFilteringStoklar = false;
            }
        }

        /// <summary>
        /// Üreticileri filtreler
        /// </summary>
        private void FiltreleUreticiler()
        {
            try
            {
                // Re-entry during its own refill is ignored, and nothing happens before
                // LoadUreticiler has filled the cache.
                if (_isFilteringUreticiler) return;
                if (_cachedUreticiler == null) return;

                // Matching is delegated to FuzzySearch over code, name and display text.
                var filtrelenmis = FuzzySearch.Search(
                    _cachedUreticiler,
                    UreticiArama,
                    u => u.Kodu ?? "",
                    u => u.Unvan ?? "",
                    u => u.DisplayText ?? ""
                );

                // The guard stays up during the refill, so a single-match auto-select does not run
                // UreticiyeGoreGgnSec.
                _isFilteringUreticiler = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();
                    foreach (var u in filtrelenmis)
                        Ureticiler.Add(u);
                    // Tek eşleşen otomatik seçilsin
                    if (filtrelenmis.Count == 1)
                        SeciliUretici = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Üretici filtreleme hatası: " + ex.Message;
            }
            finally
            {
                // Lowered in finally so a failed filter does not leave the producer selection
                // ignoring nulls.
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Bölgeleri filtreler
        /// </summary>
        private void FiltreleBolgeler()
        {
            try
            {
                // Same pattern as the producer filter, on the region cache from
                // LoadLookupVerileri.
                if (_isFilteringBolgeler) return;
                if (_cachedBolgeler == null) return;

                // FuzzySearch matches regions by code and name.
                var filtrelenmis = FuzzySearch.Search(
                    _cachedBolgeler,
                    BolgeArama,
                    b => b.Kodu ?? "",
                    b => b.Adi ?? ""
                );

                _isFilteringBolgeler = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();
                    foreach (var b in filtrelenmis) Bolgeler.Add(b);
                    // Tek eşleşen otomatik seçilsin
                    if (filtrelenmis.Count == 1)
                        SeciliBolge = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Bölge filtreleme hatası: " + ex.Message;
            }
            finally
            {
                _isFilteringBolgeler = false;
            }
        }

        /// <summary>
        /// Plakaları filtreler
        /// </summary>
        private void FiltrelePlakalar()
        {
            try
            {
                // Does nothing when no logistics firm is selected, because LoadPlakalar then sets
                // the cache to null.
                if (_isFilteringPlakalar) return;
                if (_cachedPlakalar == null) return;

                // Case-insensitive substring on plate code or description; an empty search shows
                // all cached plates for the firm.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama) 
                    ? _cachedPlakalar 
                    : _cachedPlakalar.Where(p => 
                        (p.Kodu.ToLower().Contains(PlakaArama.ToLower())) ||
                        (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower()))
                    ).ToList();

                _isFilteringPlakalar = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();
                    foreach (var p in filtrelenmis)
                        Plakalar.Add(p);
                    // Tek eşleşen otomatik seçilsin
                    if (filtrelenmis.Count == 1)
                        SeciliPlaka = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Plaka filtreleme hatası: " + ex.Message;
            }
            finally
            {
                _isFilteringPlakalar = false;
            }
        }

        /// <summary>
        /// Stokları filtreler
        /// </summary>
        private void FiltreleStoklar()
        {
            // Logs each pass so the re-entry between StokArama and SeciliStok can be traced in the
            // log file.
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");
            if (_isFilteringStoklar) return;
            if (_cachedStoklar == null) return;

            // Case-insensitive substring on stock code or name; an empty search restores the full
            // cache.
            string arama = StokArama?.Trim().ToLower();
            var filtrelenmis = string.IsNullOrWhiteSpace(arama)
                ? _cachedStoklar
                : _cachedStoklar.Where(s =>
                    (s.StokKodu?.ToLower().Contains(arama) ?? false) ||
                    (s.StokAdi?.ToLower().Contains(arama) ?? false)
                  ).ToList();

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");

            // While Stoklar is refilled, the SeciliStok setter ignores the null the combobox
            // sends.
            _isFilteringStoklar = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();
                foreach (var s in filtrelenmis)
                    Stoklar.Add(s);
                // Tek eşleşen otomatik seçilsin
                if (filtrelenmis.Count == 1)
                {
                    LogToFile($"[FiltreleStoklar] Tek sonuç bulundu, SeciliStok set edilecek: " + filtrelenmis[0].StokKodu);
                    // The single match is selected on a later Background pass, after the guard has
                    // been lowered and the combobox has taken the new items.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                    {
                        SeciliStok = filtrelenmis[0];
                    });
                }
            });
            // Not in a finally, so this reset is skipped if the dispatcher call throws.
            _isFilteringStoklar = false;
            LogToFile($"[FiltreleStoklar] END");
        }

        /// <summary>
        /// Üreticileri yükler
        /// </summary>
        private void LoadUreticiler()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                // An empty connection string is reported on the status line instead of throwing.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                var ureticiler = new List<MusteriDisplayItem>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                    // Üretici listesi müşteri görünümünden, sezonun üretici ek kriteriyle
                    string queryUretici = $@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN";
                    // The season's producer condition is read with its own connection, then added
                    // to the query with WhereEkle.
                    queryUretici = Services.KriterGuvenlik.WhereEkle(queryUretici, UreticiEkKriteriOku());
                    using (var cmd = new System.Data.SqlClient.SqlCommand(queryUretici, conn))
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

                    _cachedUreticiler = ureticiler;
                    // The guard ignores combobox nulls during the refill and also keeps the GGN
                    // rule from running for an auto-selected single producer.
                    _isFilteringUreticiler = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();
                        foreach (var u in ureticiler) Ureticiler.Add(u);
                        // Tek eşleşen otomatik seçilsin
                        if (ureticiler.Count == 1)
                            SeciliUretici = ureticiler[0];
                        // The count is shown on the status line; LoadLookupVerileri and later
                        // steps may overwrite this message.
                        StatusMessage = $"{ureticiler.Count} üretici yüklendi";
                    });
                    _isFilteringUreticiler = false;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Üretici yükleme hatası: " + ex.Message;
            }
            finally
            {
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Lookup verilerini yükler (Seçili sezona göre filtrelenmiş)
        /// </summary>
        public void LoadLookupVerileri()
        {
            try
            {
                // Errors are shown on the status line; collections refreshed before the failure
                // keep their new content.
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Depo ek kriteri: seçili sezonun parametresindeki DepoEkKriter
                string sezonEkKriter = null;
                // Describes where the depot condition came from; it ends up in the final status
                // message.
                string kriterKaynagi = "";
                if (SeciliSezon != null)
                {
                    string sezonKodu = (SeciliSezon.DisplayText ?? "").Trim();
                    using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                    {
                        // All active parameters of this document type are read into memory so the
                        // season code can be compared trimmed and case-insensitively.
                        var uretimParametreleri = ctx.Set<IxvonorSezonParametreleri>()
                            .Where(sp => sp.EvrakTipi == NorveliaVeLogoEvrakTipi.MarketUretim && sp.Aktif)
                            .ToList();
                        // The first row for the season that actually has a depot condition is
                        // used; rows with an empty one are skipped.
                        var sezonParam = uretimParametreleri
                            .Where(sp => string.Equals((sp.Kodu ?? "").Trim(), sezonKodu, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault(sp => !string.IsNullOrWhiteSpace(sp.DepoEkKriter));

                        if (sezonParam != null)
                            sezonEkKriter = KriterGuvenlik.Temizle(sezonParam.DepoEkKriter, "DepoEkKriter");

                        // Example status part: Sezon='MARKET', the parameter count, and either the
                        // condition or YOK when there is none.
                        kriterKaynagi = $"Sezon='{sezonKodu}', Uretim param sayısı={uretimParametreleri.Count}, Kriter={(string.IsNullOrWhiteSpace(sezonEkKriter) ? "YOK" : sezonEkKriter)}";
                    }
                }

                // Sezonda kriter yoksa evrak tipi (EVRAKTIPI=15) kriterinden okunur
                if (string.IsNullOrWhiteSpace(sezonEkKriter))
                {
                    // Fallback: the newest active criterion row for the document type supplies the
                    // depot condition when the season has none.
                    using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                    {
                        var globalKriter = ctx.EvrakTipiKriterler
                            .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.MarketUretim && x.Aktif)
                            .OrderByDescending(x => x.LogicalRef)
                            .FirstOrDefault();
                        if (globalKriter != null && !string.IsNullOrWhiteSpace(globalKriter.DepoEkKriter))
                            sezonEkKriter = KriterGuvenlik.Temizle(globalKriter.DepoEkKriter, "DepoEkKriter");
                    }
                }

                // Depots are queried even without a season, but they are published only inside the
                // season block below.
                var depolar = new List<IxvonorAdresler>();

                // Depoları ek kriterle filtreleyerek çek (kriter boşsa hepsi gelir)
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    // With no condition WhereEkle receives null and every depot is read, sorted by
                    // name.
                    string query = $@"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}" + " ORDER BY DEPOADI ASC";
                    query = KriterGuvenlik.WhereEkle(query, sezonEkKriter);
                    using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // LOGICALREF fills both LogicalRef and DepoId, and DEPONO fills both
                            // the number and the text Code.
                            depolar.Add(new IxvonorAdresler
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DepoId = Convert.ToInt32(reader["LOGICALREF"]),
                                DepoNo = Convert.ToInt32(reader["DEPONO"]),
                                DepoAdi = reader["DEPOADI"]?.ToString(),
                                Code = reader["DEPONO"]?.ToString(),
                                Aktif = true
                            });
                        }
                    }
                }

                // Diğer tablolardan çek
                if (SeciliSezon != null)
                {
                    // Every lookup collection is refreshed only when a season is selected;
                    // otherwise all of them keep their previous content.
                    using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                    {
                        // Seleler
                        var seleler = ctx.Set<IxvonorSeleler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        // Transpaletler
                        var transpaletler = ctx.Set<IxvonorTransPaletler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        // Paletler
                        var paletler = ctx.Set<IxvonorPaletler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        // Bölgeler (sadece seçili sezondaki)
                        var bolgeler = ctx.Set<IxvonorBolgeler>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Kalite Kodları (sadece seçili sezondaki)
                        var kaliteler = ctx.Set<IxvonorKaliteKodlari>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Vardiyalar
                        var vardiyalar = ctx.Set<IxvonorVardiyalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Çeşitler (sadece seçili sezondaki)
                        var cesitler = ctx.Set<IxvonorCesitler>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // GGN/Lot No
                        var ggnLotNolar = ctx.Set<IxvonorGgnLotNolar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Lojistik Firmalar
                        var lojistikFirmalari = ctx.Set<IxvonorLojistikFirmasi>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Plakalar
                        var plakalar = ctx.Set<IxvonorPlakalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Producers are read here again with the season's producer condition,
                        // independent of LoadUreticiler.
                        var allUreticiler = new List<MusteriDisplayItem>();
                        using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                        {
                            conn.Open();
                            string queryUretici = $@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN";
                            queryUretici = KriterGuvenlik.WhereEkle(queryUretici, UreticiEkKriteriOku());
                            using (var cmd = new System.Data.SqlClient.SqlCommand(queryUretici, conn))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    allUreticiler.Add(new MusteriDisplayItem
                                    {
                                        LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                        Kodu = reader["KODU"]?.ToString(),
                                        Unvan = reader["UNVAN"]?.ToString()
                                    });
                                }
                            }
                        }

                        // Cache'leri güncelle
                        _cachedBolgeler = bolgeler;

                        // Filtering flag'lerini set et (cascading event'leri engelleme için)
                        _isFilteringBolgeler = true;
                        // Raised before the UI pass so nulls from cleared comboboxes are ignored
                        // and filters do not start. The producer guard also keeps the GGN rule off
                        // for an auto-selected single producer.
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;

                        // Tüm koleksiyonları UI thread'de güncelle
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Each list is cleared and refilled, and a list with exactly one entry
                            // selects it; with two or more, the previous selection object stays
                            // assigned.
                            Seleler.Clear();
                            foreach (var s in seleler) Seleler.Add(s);
                            // Tek eşleşme otomatik seçilsin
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
                            // After the single-entry pick, a non-null result of SecVardiya
                            // replaces the shift selection.
                            var vardiyaAdaye = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                            if (vardiyaAdaye != null) SeciliVardiya = vardiyaAdaye;

                            Cesitler.Clear();
                            foreach (var c in cesitler) Cesitler.Add(c);
                            if (cesitler.Count == 1) SeciliCesit = cesitler[0];

                            GgnLotNolar.Clear();
                            foreach (var g in ggnLotNolar) GgnLotNolar.Add(g);
                            if (ggnLotNolar.Count == 1) SeciliGgnLotNo = ggnLotNolar[0];

                            LojistikFirmalari.Clear();
                            foreach (var l in lojistikFirmalari) LojistikFirmalari.Add(l);
                            if (lojistikFirmalari.Count == 1) SeciliLojistikFirma = lojistikFirmalari[0];

                            // Firma seçiliyse plakalar o firmaya göre yüklenmiş olur
                            if (SeciliLojistikFirma == null)
                            {
                                // This branch runs only without a logistics firm; with one, the
                                // firm setter's LoadPlakalar has already limited plates to that
                                // firm.
                                Plakalar.Clear();
                                foreach (var p in plakalar) Plakalar.Add(p);
                                if (plakalar.Count == 1) SeciliPlaka = plakalar[0];
                            }

                            // The Ureticiler list is refilled, but _cachedUreticiler is not
                            // touched here.
                            Ureticiler.Clear();
                            foreach (var u in allUreticiler) Ureticiler.Add(u);
                            // Tek eşleşme otomatik seçilsin
                            if (allUreticiler.Count == 1) SeciliUretici = allUreticiler[0];
                        });

                        // Flag'leri temizle
                        _isFilteringBolgeler = false;
                        // Lowered after the dispatcher call returns, since Invoke runs the whole
                        // UI pass synchronously.
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;

                        // Shows the depot count and the criterion source built above.
                        StatusMessage = $"Depo: {depolar.Count} adet | {kriterKaynagi}";
                    }
                }
            }
            catch (Exception ex)
            {
                // The filtering flags are lowered above only on the normal path.
                StatusMessage = "Lookup yükleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Lojistik firmalarını tüm lookup'ı yeniden yüklemeden yükler
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;

                using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    var lojistikFirmalari = ctx.Set<IxvonorLojistikFirmasi>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only the firm list is replaced; no auto-selection is made and the plates
                        // are not reloaded.
                        LojistikFirmalari.Clear();
                        foreach (var l in lojistikFirmalari) LojistikFirmalari.Add(l);
                    });
                }
            }
            catch (Exception)
            {
                // Yükleme hatası UI'ı bozmasın
            }
        }

        /// <summary>
        /// GGN numaralarını tüm lookup'ı yeniden yüklemeden yükler
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;

                using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    var ggnLotNolar = ctx.Set<IxvonorGgnLotNolar>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only the GGN list is replaced; no auto-selection is made and the current
                        // SeciliGgnLotNo is left as it is.
                        GgnLotNolar.Clear();
                        foreach (var g in ggnLotNolar) GgnLotNolar.Add(g);
                    });
                }
            }
            catch (Exception)
            {
                // Sessizce yut
            }
        }

        /// <summary>
        /// Seçili stoğun partilerini yükler
        /// </summary>
        public void LoadPartiler()
        {
            try
            {
                // Without a stock there are no partis; the list is cleared directly on the calling
                // thread.
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    // Active partis of the selected stock, sorted by code.
                    var partiler = ctx.Set<IxvonorPartiler>()
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var p in partiler) Partiler.Add(p);
                        // A single parti is selected automatically; with several, the previous
                        // parti object stays assigned.
                        if (partiler.Count == 1)
                            SeciliParti = partiler[0];
                    });
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
        }

        /// <summary>
        /// Seçili stoğun birimlerini yükler
        /// </summary>
        private void LoadBirimler()
        {
            try
            {
                // Without a stock the unit list is emptied; SeciliBirim is not cleared here.
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();

                    // Units of the selected stock in SIRANO order, so the first unit is the one
                    // with the lowest SIRANO.
                    string query = $@"
                        SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO
                        FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo}
                        WHERE STOKID = @StokRef
                        ORDER BY SIRANO ASC";

                    using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@StokRef", SeciliStok.LogicalRef);
                        using (var reader = cmd.ExecuteReader())
                        {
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

                        // The first unit is always selected, which runs DaraHesapla and the PALET
                        // quantity rule. Example: SIRANO 1 "KG" and 2 "PALET" selects KG and
                        // leaves Miktar unchanged.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Birimler.Clear();
                            foreach (var b in birimler) Birimler.Add(b);
                            // İlk birimi otomatik seç
                            if (birimler.Count > 0)
                                SeciliBirim = birimler[0];
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
        }

        /// <summary>
        /// Seçili lojistik firmasının plakalarını yükler
        /// </summary>
        public void LoadPlakalar()
        {
            try
            {
                // Without a firm there are no plates, and the cache is set to null so plate
                // searching stays idle.
                if (SeciliLojistikFirma == null)
                {
                    Plakalar.Clear();
                    _cachedPlakalar = null;
                    return;
                }

                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                using (var ctx = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    // Active plates of the selected firm; the query has no sort clause.
                    var plakalar = ctx.Set<IxvonorPlakalar>()
                        .Where(p => p.LojistikId == SeciliLojistikFirma.LogicalRef && p.Aktif)
                        .ToList();

                    // The cache holds the firm's full plate list for FiltrelePlakalar.
                    _cachedPlakalar = plakalar;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var p in plakalar) Plakalar.Add(p);
                        // Tek eşleşen otomatik seçilsin
                        if (plakalar.Count == 1)
                            SeciliPlaka = plakalar[0];
                    });
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
        }

        /// <summary>
        /// Tarih filtresini uygular
        /// </summary>
        private void UygulaTarihFiltresi()
        {
            // Every preset ends at the last tick of today; only the start date differs.
            DateTime now = DateTime.Today;
            
            switch (SeciliTarihFiltre)
            {
                // Bugun: from today 00:00.
                case "Bugun":
                    _tarihFiltreBaslangic = now;
                    _tarihFiltreBitis = now.AddDays(1).AddTicks(-1);
                    break;
                // Son2Gun: from yesterday 00:00, so two calendar days.
                case "Son2Gun":
                    _tarihFiltreBaslangic = now.AddDays(-1);
                    _tarihFiltreBitis = now.AddDays(1).AddTicks(-1);
                    break;
                // BuHafta: DayOfWeek counts Sunday as 0, so the week starts on Sunday. Example:
                // Wednesday minus 3 days gives the preceding Sunday; on a Sunday the range is
                // today only.
                case "BuHafta":
                    DateTime bugun = now;
                    DateTime haftaBaslangic = bugun.AddDays(-(int)bugun.DayOfWeek);
                    _tarihFiltreBaslangic = haftaBaslangic;
                    _tarihFiltreBitis = now.AddDays(1).AddTicks(-1);
                    break;
                // Son15Gun: 14 days back plus today gives 15 calendar days.
                case "Son15Gun":
                    _tarihFiltreBaslangic = now.AddDays(-14);
                    _tarihFiltreBitis = now.AddDays(1).AddTicks(-1);
                    break;
                default:
                    break;
            }

            // The fields were written directly, so both dates are notified by hand.
            OnPropertyChanged(nameof(TarihFiltreBaslangic));
            OnPropertyChanged(nameof(TarihFiltreBitis));

            // Reloads movements with the new range.
            LoadHareketOzeti();
        }

        /// <summary>
        /// Tek bir market etiketini sil
        /// </summary>
        private void HareketSil(HareketOzeti hareket)
        {
            // Checks run in order: null, transferred, already deleted, then operator confirmation;
            // each failing check stops the deletion.
            if (hareket == null) return;
            // A movement transferred to LOGO cannot be deleted here; the user is told why.
            if (hareket.Aktarildi)
            {
                BilgiMesajWindow.Goster("Silinemez", "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (hareket.Silindi)
            {
                BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // The confirmation shows label number, stock and net weight so the operator can check
            // the row before an irreversible delete.
            if (!OnayMesajWindow.Onayla("Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\n" +
                $"Stok: {hareket.StokKodu} - {hareket.StokAdi}\nNet: {hareket.NetAgirlik:N2} kg\n\nBu işlem geri alınamaz.",
                "EVET, SİL"))
                return;

            // Only Basarisiz is shown as a generic failure, and then the list is not reloaded.
            if (HareketSilici.Sil(hareket.LogicalRef) != SilmeSonucu.Basarisiz)
            {
                StatusMessage = $"Etiket {hareket.EtiketNumarasi} silindi.";
                LoadHareketler();
            }
            else
            {
                // The message lists transferred or already deleted as possible reasons, although
                // both were checked above.
                BilgiMesajWindow.Goster("Silme Hatası",
                    "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Hareket özeti tablosunu yükle
        /// </summary>
        private void LoadHareketOzeti()
        {
            // Kept as a separate name for callers; it only reloads the movements.
            LoadHareketler();
        }

        /// <summary>
        /// Teraziden okuma komutu
        /// </summary>
        private async void TerazidenOku()
        {
            // Guard order: deleted label, then stock, then quantity, each with its own message,
            // before the port is touched.
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;

            // Weighing is only allowed once a valid stock or work order is selected.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Seçilmedi", "Tartım yapmadan önce üretilecek stoğu (iş emrini) seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Miktar 0 ise tartım yaptırma
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                // Set before the background read so both command states and the manual-entry logic
                // know a read is running.
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // KIOSK port numarası
                string portName = IXVONOR.Services.Auth.CurrentUserSession.ComPortNumarasi;
                // The port name comes from the user session; without one the read stops before
                // opening anything.
                if (string.IsNullOrWhiteSpace(portName))
                {
                    StatusMessage = "Hata: KIOSK port numarası tanımlı değil.";
                    TeraziOkuyor = false;
                    return;
                }

                // Background thread'de terazi okuması
                await Task.Run(async () =>
                {
                    // Holds at most the three latest parsed readings, oldest first.
                    var sonUcOlcum = new List<double>();
                    // Port settings are fixed at 9600 baud, 8 data bits, no parity, 1 stop bit, no
                    // handshake. A 500 ms read timeout makes ReadLine throw a TimeoutException
                    // when no full line arrives in time.
                    System.IO.Ports.SerialPort teraziPort = new System.IO.Ports.SerialPort()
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
                        // An open failure shows a dialog and resets TeraziOkuyor on the UI thread,
                        // then leaves without reading.
                        if (!teraziPort.IsOpen) teraziPort.Open();
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            BilgiMesajWindow.Goster("Terazi Bağlantı Hatası",
                                $"Teraziye bağlanırken hata oluştu:\n\n{ex.Message}\n\nPort: {portName}\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = $"Hata: Teraziye bağlanılamadı - {ex.Message}";
                            TeraziOkuyor = false;
                        });
                        return;
                    }

                    try
                    {
                        // En fazla 30 deneme
                        int denemeSayisi = 0;
                        // Only non-blank lines count as attempts, so the limit is 30 lines with a
                        // 1 second pause after each line that does not end the read.
                        while (denemeSayisi < 30)
                        {
                            // A timeout or port error thrown here ends the whole read through the
                            // outer catch, which only sets the status text.
                            string message = teraziPort.ReadLine();
                            
                            // Blank lines are skipped at once, with no pause and no attempt
                            // counted.
                            if (!string.IsNullOrWhiteSpace(message))
                            {
                                // Terazi mesajını parse et
                                double? teraziDegeri = ParseTeraziDegeri(message);
                                
                                if (teraziDegeri.HasValue)
                                {
                                    // A line that cannot be parsed still counts as an attempt but
                                    // does not enter the window of readings.
                                    sonUcOlcum.Add(teraziDegeri.Value);
                                    if (sonUcOlcum.Count > 3)
                                    {
                                        sonUcOlcum.RemoveAt(0);
                                    }

                                    // 3 ardışık ölçüm aynı ise değeri kabul et
                                    if (sonUcOlcum.Count == 3 && 
                                        Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]) < 0.01 &&
                                        Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]) < 0.01)
                                    {
                                        // Stable reading: each neighbour differs by less than
                                        // 0.01. Example: 12.340, 12.345 and 12.342 accept 12.342;
                                        // 12.30, 12.40, 12.40 keeps reading.
                                        double olculenDeger = sonUcOlcum[2];
                                        var sonuc = olculenDeger;
                                        
                                        // UI properties change on the UI thread; the read loop
                                        // ends right after this block either way.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // 0 kg okuma geçersiz sayılır
                                            if (sonuc <= 0)
                                            {
                                                TeraziOkundu = false;
                                                StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                BilgiMesajWindow.Goster("Geçersiz Tartım",
                                                    "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                    BilgiMesajWindow.BilgiTipi.Uyari);
                                                return;
                                            }
                                            // Written while TeraziOkuyor is still true, so the
                                            // setter does not mark the record manual; net is
                                            // recomputed from this brut.
                                            BrutAgirlik = sonuc;
                                            IsManuelKayit = false; // Teraziden gelen değer
                                            TeraziOkundu = true;
                                            StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                        });
                                        // Ends the read after the first stable value, whether it
                                        // was accepted or rejected as 0.
                                        return;
                                    }
                                }

                                // One second between attempts gives the scale time to send new
                                // lines.
                                denemeSayisi++;
                                await Task.Delay(1000);
                            }

                            // True only on the thirtieth counted attempt, just before the loop
                            // ends.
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
                        // Any read or parse failure ends the read with its message on the status
                        // line.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = $"Hata: {ex.Message}";
                        });
                    }
                    finally
                    {
                        // The port is closed on every exit path after a successful open.
                        if (teraziPort.IsOpen) teraziPort.Close();
                    }
                });
            }
            finally
            {
                // Reset even if Task.Run itself throws, so the read button is enabled again.
                TeraziOkuyor = false;
            }
        }

        /// <summary>
        /// Terazi mesajını parse eder
        /// </summary>
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                // Expects a comma-separated line whose fourth field starts with the number.
                string[] ayrilmis = message.Split(',');
                if (ayrilmis.Length >= 4)
                {
                    // The first space-separated token of the fourth field is parsed. Example:
                    // "a,b,c, 12.34 kg" gives "12.34" and returns 12.34.
                    string degerStr = ayrilmis[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // The scale sends a dot as decimal separator, so the value is parsed with the
                    // invariant culture.
                    if (double.TryParse(degerStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double deger))
                    {
                        return deger;
                    }
                }
            }
            catch { }

            // Fewer than four fields, an unparsable token, or a blank fourth field (whose empty
            // split throws and is caught) all return null.
            return null;
        }

        /// <summary>
        /// Brüt -> net
        /// </summary>
        private void HesaplaAgirlik()
        {
            // Net is computed by NetAgirlikHesabi.Net from brut, Miktar, the current dara, the
            // effective sele count and the palet and transpalet weights, using 0 for a missing
            // palet or transpalet.
            _netAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Net(
                BrutAgirlik, Miktar, _hesaplananDara,
                EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            // The field is written directly so the NetAgirlik setter's reverse calculation and
            // manual flag are not triggered.
            OnPropertyChanged(nameof(NetAgirlik));
        }

        /// <summary>
        /// Net -> brüt (formülün tersi)
        /// </summary>
        private void HesaplaAgirlikTers()
        {
            // Inverse of HesaplaAgirlik with the same inputs; writing the field directly keeps the
            // BrutAgirlik setter out of the loop.
            _brutAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Brut(
                NetAgirlik, Miktar, _hesaplananDara,
                EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(BrutAgirlik));
        }

        /// <summary>
        /// Bölge ekle - hızlı tanım penceresini açar
        /// </summary>
        private void BolgeEkle()
        {
            TanimEkle("BOLGE");
        }

        private void KaliteEkle()
        {
            TanimEkle("KALITE");
        }

        private void CesitEkle()
        {
            TanimEkle("CESIT");
        }

        private void TanimEkle(string tip)
        {
            // Opens the quick definition for the given type and season, reloads all lookups when
            // it reports a change, and routes its messages to the status line.
            Helpers.TanimHizliEkle.Ac(tip, SeciliSezon?.LogicalRef,
                () => LoadLookupVerileri(),
                m => StatusMessage = m);
        }

        /// <summary>
        /// GGN/Lot no ekleme penceresi açar
        /// </summary>
        private void GgnLotNoEkle()
        {
            try
            {
                // The dialog is modal, so lookups reload only after it is closed.
                var ekleWindow = new GgnLotNoEkleWindow();
                // The current producer's code and name are passed in, so a new GGN can be tied to
                // that producer.
                var viewModel = new GgnLotNoEkleViewModel(_seciliUretici?.Kodu, _seciliUretici?.Unvan);
                ekleWindow.DataContext = viewModel;
                ekleWindow.ShowDialog();

                // Lookups reload even if nothing was added; the new entry is then selected by
                // LogicalRef from the refreshed list.
                LoadLookupVerileri();

                // Yeni eklenen GGN/Lot No'yu seç
                if (viewModel.SecilecekLogicalRef != null)
                {
                    var yeni = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == viewModel.SecilecekLogicalRef.Value);
                    if (yeni != null) SeciliGgnLotNo = yeni;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void PartiEkle()
        {
            try
            {
                // Partis belong to a stock, so adding one requires a selected stock.
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var ekleWindow = new PartiEkleWindow();
                // The new parti is tied to the selected stock's ref and code; after the dialog,
                // LoadPartiler auto-selects when only one parti exists.
                var viewModel = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                ekleWindow.DataContext = viewModel;
                ekleWindow.ShowDialog();

                // Pencere kapandığında partileri yeniden yükle
                LoadPartiler();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void Kapat()
        {
            try
            {
                // Closes the first open market production window.
                var mainWindow = Application.Current.Windows
                    .OfType<MarketUretimWindow>()
                    .FirstOrDefault();
                mainWindow?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Stok ve depo zorunlu; eksikse uyarı gösterip true döner
        /// </summary>
        private bool StokVeDepoZorunluUyar()
        {
            // Convention shared by the check helpers: true means a warning was shown and the
            // caller must stop.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Zorunlu", "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (SeciliDepo == null)
            {
                BilgiMesajWindow.Goster("Depo Zorunlu", "Kayıt için bir depo seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            // Both stock and depot are present.
            return false;
        }

        /// <summary>
        /// Miktar/Brüt sıfır ise uyarı gösterip true döner
        /// </summary>
        private bool TartimZorunluUyar()
        {
            // Quantity is checked before brut, so with both missing only the quantity message
            // appears.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (BrutAgirlik <= 0)
            {
                BilgiMesajWindow.Goster("Geçersiz Ağırlık", "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seçili iş emrinin kalan miktarı aşılıyorsa uyarı gösterip true döner
        /// </summary>
        private bool IsEmriMiktarAsimiUyar()
        {
            // Without a selected work order there is nothing to exceed.
            var row = SeciliUretimIsEmri;
            if (row == null) return false;

            // A completed work order blocks any further label against it, whatever quantity is
            // entered.
            if (row.KalanMiktar <= 0)
            {
                BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"'{row.IsEmriNo}' iş emri tamamlanmış (Plan: {row.Miktar:N2} {row.BirimKodu}, Üretilen: {row.UretilenMiktar:N2}).\n\nBu iş emrine yeni üretim yapılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            // Example: KalanMiktar 3 with Miktar 5 is blocked; Miktar 3 passes.
            if (Miktar > row.KalanMiktar)
            {
                BilgiMesajWindow.Goster("İş Emri Miktarı Aşılıyor",
                    $"'{row.IsEmriNo}' iş emrinde kalan miktar {row.KalanMiktar:N2} {row.BirimKodu}.\n" +
                    $"Girilen miktar: {Miktar:N2}\n\nİş emri miktarı aşılamaz; en fazla kalan miktar kadar üretim yapabilirsiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Seçili etiket silinmişse uyarı gösterip true döner
        /// </summary>
        private bool SeciliHareketSilindiUyar(string islem)
        {
            // Deleted labels cannot be updated, reweighed or printed; with no selection the check
            // passes.
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                BilgiMesajWindow.Goster("Silinmiş Etiket",
                    $"Bu etiket silinmiş; {islem} işlemi yapılamaz.\n\nSilinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hareket kaydını güncelleme
        /// </summary>
        private void Guncelle()
        {
            // Check order: selection, deleted label, stock and depot, then field confirmation,
            // before the database is touched.
            if (SelectedHareketOzeti == null)
            {
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                BilgiMesajWindow.Goster("Kayıt Seçilmedi", "Lütfen güncellemek için Hareket Özeti listesinden bir kayıt seçin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // Update needs no weight or work order checks; only EtiketYazdir runs those.
            if (SeciliHareketSilindiUyar("güncelleme")) return;
            if (StokVeDepoZorunluUyar()) return;

            // The confirmation dialog can cancel the update.
            if (!ValidateAndConfirmAlanlar("Güncelle")) return;

            try
            {
                using (var context = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    // The row is reloaded by LogicalRef in a fresh context, so a record deleted
                    // meanwhile is reported instead of updated.
                    var hareket = context.Set<IxvonorHareketler>().FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);
                    if (hareket == null)
                    {
                        StatusMessage = "Hareket bulunamadı.";
                        BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Records transferred to LOGO or locked for vehicle loading cannot be changed;
                    // the message names the reason.
                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        BilgiMesajWindow.Goster("Kayıt Güncellenemez", hareket.Aktarildi ? "Bu kayıt Logo'ya aktarılmış; güncellenemez." : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Orijinal değerler boşsa mevcut net/brüt orijinal olarak saklanır
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // Both original values are taken from the stored weights when either is 0,
                        // before overwriting. Example: OrjNet 0, stored net 100, brut 110 keeps
                        // 100 and 110 as originals.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    // Weights, dara and sele count are taken from the form as they are.
                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.Dara = HesaplananDara;
                    hareket.SeleSayisi = SeleSayisi;
                    // A quantity of 0 or less is saved as 1.
                    hareket.Miktar = Miktar > 0 ? Miktar : 1;
                    // Stock fields keep their stored values when no stock is selected.
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;
                    // The unit id and code are kept when no unit is selected.
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    if (SeciliBirim?.BirimKodu != null)
                        hareket.BirimKodu = SeciliBirim.BirimKodu;
                    if (SeciliDepo != null)
                    {
                        hareket.DepoId = SeciliDepo.LogicalRef;
                        hareket.DepoNo = SeciliDepo.DepoNo;
                    }
                    // These optional ids are overwritten with null when nothing is selected, so
                    // clearing a combobox clears the stored link.
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    hareket.KaliteId = SeciliKalite?.LogicalRef;
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    if (SeciliVardiya?.Kodu != null)
                    {
                        hareket.VardiyaKodu = SeciliVardiya.Kodu;
                        // The shift code is also stored as a number when it parses. Example: "2"
                        // gives 2, "A" gives 0.
                        hareket.Vardiya = int.TryParse(SeciliVardiya.Kodu, out int vk) ? vk : 0;
                    }
                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.CesitId = SeciliCesit?.LogicalRef;
                    // A stored producer is kept when none is selected; otherwise the selection
                    // replaces it.
                    if (SeciliUretici != null || hareket.UreticiId == null)
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    hareket.PartiId = SeciliParti?.LogicalRef;
                    // Season id and name keep their stored values when no season is selected.
                    hareket.SezonId = SeciliSezon?.LogicalRef ?? hareket.SezonId;
                    hareket.Sezon = SeciliSezon?.DisplayText ?? hareket.Sezon;
                    hareket.SeleId = SeciliSele?.LogicalRef;
                    hareket.PlakaId = SeciliPlaka?.LogicalRef;
                    hareket.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef;
                    hareket.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu ?? hareket.LojistikFirmaKodu;
                    hareket.MakineId = SeciliMakine?.LogicalRef;
                    hareket.Aciklama = Aciklama;
                    hareket.BelgeNo = BelgeNo;
                    hareket.GuncellemeZamani = DateTime.Now;
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // After saving, the change is logged with stock and net weight; the grid is
                    // refreshed and the form is reset for the next pallet.
                    context.SaveChanges();
                    LogServisi.Aksiyon("MarketUretim", "Guncelleme", "IXVONOR_HAREKETLER",
                        hareket.LogicalRef, hareket.EtiketNumarasi,
                        $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

                    StatusMessage = "Hareket başarıyla güncellendi.";
                    BilgiMesajWindow.Goster("Güncellendi", "Kayıt başarıyla güncellendi.",
                        BilgiMesajWindow.BilgiTipi.Basari);
                    // Reload first, then reset the mode and clear weights so the form does not
                    // keep pointing at the updated row.
                    LoadHareketOzeti();
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Clearing SelectedHareketOzeti there also puts the mode back to new record.
                    YazdirSonrasiHazirla();
                }
            }
            catch (Exception ex)
            {
                // On failure nothing is reset; the form keeps the operator's values.
                StatusMessage = "Güncelleme hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Güncelleme Hatası", "Kayıt güncellenemedi:\n\n" + ex.Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
        /// <summary>
        /// Etiket yazdırma
        /// </summary>
        private void EtiketYazdir()
        {
            // Çift tıklama koruması (3 sn)
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // The timestamp is written before any check, so even a rejected click blocks another
            // attempt for 3 seconds. Example: a click at 0 s rejected for a missing depot, then a
            // click at 2 s, is ignored silently.
            _sonEtiketBasmaZamani = DateTime.Now;

            // Checks run cheapest first: deleted label, stock and depot, weights, then the work
            // order remaining quantity.
            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;
            if (StokVeDepoZorunluUyar()) return;
            if (TartimZorunluUyar()) return;
            if (IsEmriMiktarAsimiUyar()) return;

            try
            {
                // Inside the try so that errors in the confirmation dialogs are reported like
                // other failures.
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır")) return;

                var etiketWindow = new MarketUretimEtiketiWindow();
                // All form values go to the label view model, which does the saving. OrjNet and
                // OrjBrut fall back to the current net and brut when they are 0.
                var viewModel = new MarketUretimEtiketiViewModel(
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
                    null, // Makine gönderilmez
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

                // Sipariş/müşteri bilgilerini ViewModel'e aktar
                viewModel.UretimIsEmriId = null;
                // Work order id, number and detail id go as null, while order and customer come
                // from SeciliSiparis and SeciliMusteri.
                viewModel.UretimIsEmriNo = null;
                viewModel.UretimSiparisMasterId = SeciliSiparis?.LogicalRef;
                viewModel.UretimSiparisDetayId = null;
                viewModel.UretimMusteriId = SeciliMusteri?.LogicalRef;
                viewModel.UretimSiparisNo = SeciliSiparis?.FisNo ?? "";
                viewModel.UretimMusteriNo = SeciliMusteri?.Kodu ?? "";
                viewModel.UretimMusteriUnvan = SeciliMusteri?.Unvan ?? "";

                // Güncel dara ve sele sayısı
                viewModel.Dara = HesaplananDara;
                viewModel.SeleSayisi = SeleSayisi;
                // Runs after the label window reports a saved record, and prepares the form for
                // the next pallet.
                viewModel.OnKaydedildi = () =>
                {
                    // Captured before the reload, because the reload and the reselection can
                    // change _uretimIsEmriId.
                    int? oncekiIsEmriId = _uretimIsEmriId;

                    // Reloading refreshes the work order's produced quantity and may drop it from
                    // the list once it is completed.
                    LoadUretimIsEmirleri(); // İş emri satırının güncel üretilen miktarı yansısın

                    // Bir sonraki kayıt için yeni kayıt moduna geç
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;

                    // Only when a work order was selected before saving.
                    if (oncekiIsEmriId.HasValue)
                    {
                        // Yenilenen listede önceki iş emrini tekrar seç
                        var yeniSatir = UretimIsEmirleri?.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        if (yeniSatir != null)
                        {
                            // Reselected under the flag so the planned-quantity dialogs stay
                            // quiet; OnUretimIsEmriSecildi still refills stock, unit, dara and
                            // sets Miktar to 1.
                            _otomatikIsEmriSecim = true;
                            SeciliUretimIsEmri = yeniSatir;
                            _otomatikIsEmriSecim = false;
                        }
                        else
                        {
                            // İş emri listeden düştü (tamamlandı); seçimi temizle
                            if (SeciliUretimIsEmri != null) { _otomatikIsEmriSecim = true; SeciliUretimIsEmri = null; _otomatikIsEmriSecim = false; }
                            // The work order is gone from the visible list, so the stored work
                            // order and order ids are cleared too.
                            _uretimIsEmriId = null;
                            _uretimIsEmriNo = null;
                            _uretimSiparisId = null;
                            _uretimSiparisDetayId = null;
                            _uretimMusteriId = null;
                        }

                        // Looked up in the unfiltered list so the remaining quantity is found even
                        // when the parti filter hides the row.
                        var guncelSatir = _tumUretimIsEmirleri?.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        // The low-remaining window appears only for a remaining quantity above 0
                        // and up to 3. Example: 2.5 shows it, while 0 or 4 do not.
                        if (guncelSatir != null && guncelSatir.KalanMiktar > 0 && guncelSatir.KalanMiktar <= 3)
                            KalanUyariWindow.Goster(guncelSatir.KalanMiktar, guncelSatir.StokAdi, guncelSatir.BirimKodu);
                    }

                    // Stok ve iş emri seçimi korunur
                    Miktar          = 1;
                    // Setting brut to 0 recomputes net, and net is then forced to 0 through its
                    // field.
                    BrutAgirlik     = 0;
                    _netAgirlik     = 0;
                    OnPropertyChanged(nameof(NetAgirlik));
                    OrjNet          = 0;
                    OrjBrut         = 0;
                    // Clearing the selected row returns to new-record mode and clears
                    // TeraziOkundu.
                    SelectedHareketOzeti = null;
                    StatusMessage   = "Etiket kaydedildi. Sıradaki palet için hazır (stok ve iş emri seçili).";
                };

                etiketWindow.DataContext = viewModel;
                // The dialog is modal; the callback above runs while it is still open, when the
                // label view model reports a save.
                etiketWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Formu temizle
        /// </summary>
        private void FormuTemizle()
        {
            // Cleared first, so the dara calculations triggered by the null stock and unit go back
            // to recipe values.
            _daraManuelGirildi = false;
            // Clearing the stock also empties partiler and birimler.
            SeciliStok = null;
            Miktar = 1; // Varsayılan 1
            SeleSayisi = 1; // Varsayılan 1
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            // The shift is picked by SecVardiya instead of being left empty.
            SeciliVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar); // Saate göre vardiya
            SeciliCesit = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            SeciliUretici = null;
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            BrutAgirlik = 0;
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            // Clearing the selected row also resets label mode and TeraziOkundu.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// Kayıttan sonra formu bir sonraki palet için hazırla (tartım alanları sıfırlanır)
        /// </summary>
        private void YazdirSonrasiHazirla()
        {
            // Only weight-related fields reset; stock, unit, depot and the other lookups stay for
            // the next pallet.
            Miktar = 1;
            SeleSayisi = 1;
            BrutAgirlik = 0;
            // Net is forced to 0 through its field after BrutAgirlik = 0 has recomputed it from
            // the other inputs.
            _netAgirlik = 0;
            OnPropertyChanged(nameof(NetAgirlik));
            OrjNet = 0;
            OrjBrut = 0;
            // Leaves update mode, so the next label is a new record.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// Yeni kayıt moduna geç
        /// </summary>
        private void YeniKayit()
        {
            // Mode is reset before the form is cleared.
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;
            // FormuTemizle nulls every lookup selection, so the single-entry auto-selects below
            // are applied again.
            FormuTemizle();
            // Clearing the work order empties the order lines and reloads movements.
            SeciliUretimIsEmri = null; // İş emri seçimi sıfırlanır
            
            // Tek elemanlı listelerde değer otomatik seçilir
            if (Depolar.Count == 1) SeciliDepo = Depolar[0];
            // Lists with exactly one entry get it selected again, as a load would do; single-entry
            // lists override FormuTemizle's shift choice.
            if (Seleler.Count == 1) SeciliSele = Seleler[0];
            if (Transpaletler.Count == 1) SeciliTranspalet = Transpaletler[0];
            if (Paletler.Count == 1) SeciliPalet = Paletler[0];
            if (Bolgeler.Count == 1) SeciliBolge = Bolgeler[0];
            if (Kaliteler.Count == 1) SeciliKalite = Kaliteler[0];
            // A single shift overrides the SecVardiya choice made in FormuTemizle.
            if (Vardiyalar.Count == 1) SeciliVardiya = Vardiyalar[0];
            if (Cesitler.Count == 1) SeciliCesit = Cesitler[0];
            if (GgnLotNolar.Count == 1) SeciliGgnLotNo = GgnLotNolar[0];
            if (LojistikFirmalari.Count == 1) SeciliLojistikFirma = LojistikFirmalari[0];
            if (Plakalar.Count == 1) SeciliPlaka = Plakalar[0];
            if (Ureticiler.Count == 1) SeciliUretici = Ureticiler[0];
            StatusMessage = "Yeni kayıt moduna geçildi.";
        }

        /// <summary>
        /// Hareket işlemlerini yükle
        /// </summary>
        private void LoadHareketler()
        {
            try
            {
                // Errors are swallowed, so the grid keeps its previous list.
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                var list = new List<HareketOzeti>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();

                    // The date range is always applied through parameters; season and customer are
                    // added only when selected.
                    string filterClause = "";
                    // Season and customer ids are appended as integers from the selected items.
                    // With neither selected, all EVRAKTIPI 15 movements in the date range are listed.
                    filterClause += " AND h.TARIH BETWEEN @TarihBas AND @TarihBit";
                    // Season and customer LogicalRefs are integers, so they are written into the
                    // SQL text.
                    if (SeciliSezon != null)
                    {
                        filterClause += $" AND h.SEZONID = {SeciliSezon.LogicalRef}";
                    }
                    if (SeciliMusteri != null)
                    {
                        filterClause += $" AND h.MUSTERIID = {SeciliMusteri.LogicalRef}";
                    }

                    // {0} becomes the firm number in the stock view name and {1} the filter
                    // clause; rows come newest first by KAYITZAMANI.
                    string query = @"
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
                            h.DARA
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{0} s ON h.STOKID = s.LOGICALREF
                        WHERE h.EVRAKTIPI = 15
                        {1}
                        ORDER BY h.KAYITZAMANI DESC";

                    // The firm number falls back to 126 when no firm is selected in the session.
                    int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                    using (var cmd = new System.Data.SqlClient.SqlCommand(string.Format(query, firmaNo, filterClause), conn))
                    {
                        // DateTime2 keeps the full tick precision, so the end of day up to
                        // 23:59:59.9999999 is included.
                        cmd.Parameters.Add("@TarihBas", System.Data.SqlDbType.DateTime2).Value = _tarihFiltreBaslangic;
                        cmd.Parameters.Add("@TarihBit", System.Data.SqlDbType.DateTime2).Value = _tarihFiltreBitis;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The "as int?" casts turn DBNull into null for optional ids. A
                                // DBNull SILINIDIMI counts as not deleted, and a DBNull DARA as 0.
                                list.Add(new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                    StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                    DepoId = reader["DEPOID"] as int?,
                                    AdresId = reader["ADRESID"] as int?,
                                    SeleId = reader["SELEID"] as int?,
                                    SeleSayisi = reader["SELESAYISI"] as int?,
                                    PaletId = reader["PALETID"] as int?,
                                    TransPaletId = reader["TRANSPALETID"] as int?,
                                    BolgeId = reader["BOLGEID"] as int?,
                                    KaliteId = reader["KALITEID"] as int?,
                                    MakineId = reader["MAKINEID"] as int?,
                                    VardiyaId = reader["VARDIYAID"] as int?,
                                    GgnLotNoId = reader["GGNLOTNOID"] as int?,
                                    CesitId = reader["CESITID"] as int?,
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
                                    Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
                                    SezonId = reader["SEZONID"] as int?,
                                    HareketSayisi = 1
                                });
                            }
                    }
                    }

                    // A new collection replaces the old one, and the setter recalculates the
                    // footer totals.
                    HareketOzetiListesi = new ObservableCollection<HareketOzeti>(list);
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
        }
        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            // The document number check runs first; a false result cancels without further
            // dialogs.
            if (!Services.BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo)) return false;
            // The operator confirms the unit together with the net and brut shown, and can cancel
            // here.
            if (!BirimOnayWindow.Onayla(SeciliBirim?.BirimKodu, $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;

            // These ten fields are optional but checked: if any is empty, the operator must
            // confirm before continuing.
            var validation = new ValidationOnayViewModel();
            validation.Ekle("Miktar", Miktar > 0, Miktar > 0 ? Miktar.ToString("N2") : "");
            validation.Ekle("Transpalet", SeciliTranspalet != null, SeciliTranspalet?.DisplayText ?? "");
            validation.Ekle("Depo", SeciliDepo != null, SeciliDepo?.DisplayText ?? "");
            validation.Ekle("Bölge", SeciliBolge != null, SeciliBolge?.DisplayText ?? "");
            validation.Ekle("Kalite", SeciliKalite != null, SeciliKalite?.DisplayText ?? "");
            validation.Ekle("Vardiya", SeciliVardiya != null, SeciliVardiya?.DisplayText ?? "");
            validation.Ekle("Çeşit", SeciliCesit != null, SeciliCesit?.DisplayText ?? "");
            validation.Ekle("GGN Lot No", SeciliGgnLotNo != null, SeciliGgnLotNo?.DisplayText ?? "");
            validation.Ekle("Parti", SeciliParti != null, SeciliParti?.DisplayText ?? "");
            validation.Ekle("Üretici", SeciliUretici != null, SeciliUretici?.DisplayText ?? "");

            // When every field is set, no dialog opens and the action proceeds.
            if (validation.TumuSeciliMi()) return true;

            // The dialog's title names the action; the view model gets a close callback so it can
            // close the window itself.
            var window = new ValidationOnayWindow { DataContext = validation, Title = $"{islemAdi} - Alan Kontrolü" };
            validation.CloseWindow = () => window.Close();
            window.ShowDialog();
            // DevamEt decides the result after the modal dialog closes; closing without confirming
            // is treated as a cancel unless the view model sets it.
            return validation.DevamEt;
        }

        #region Hareket Özeti Sınıfı

        /// <summary>
        /// Row model for the movement grid, filled by LoadHareketler from the movement and stock
        /// tables. SelectedHareketOzeti loads it into the form, a positive numeric EtiketNumarasi
        /// turns on update mode, and Silindi rows are left out of the footer totals and blocked
        /// from update, reweighing and printing.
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
            public int HareketSayisi { get; set; }
            public bool Aktarildi { get; set; }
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
        }
        #endregion
    }
}
