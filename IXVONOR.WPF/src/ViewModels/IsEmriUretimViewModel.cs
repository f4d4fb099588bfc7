/*
 * Drives a production screen where labels are printed against open work orders that belong to
 * customer orders in the selected season. Choosing a season reloads stocks, producers, lookup
 * lists and the work-order list. Choosing a work order fills in stock, unit, crate count, party
 * and the order-line table. The weight comes from a serial-port scale or is typed in, and net and
 * gross are kept in step through NetAgirlikHesabi. Printing and updating go through validation and
 * confirmation dialogs, and the movement grid below is reloaded after each change. Several private
 * flags shared between setters stop cascading side effects while lists are refilled or a saved
 * movement is loaded into the form.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// StatusMessage, IsBusy, OnPropertyChanged and the LoadAsync override come from BaseViewModel.
    /// Nearly every loader here opens its own short-lived IxvonorDbContext or SqlConnection from
    /// CurrentUserSession.ConnectionString. Each loader builds its data first and then changes the
    /// bound collections inside Dispatcher.Invoke, so it can run from LoadAsync's background task
    /// as well as from UI-thread setters.
    /// </summary>
    public class IsEmriUretimViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Season code passed to the constructor. LoadSezonlar compares it with each season's Kodu
        /// by exact string equality, and the matching season becomes the initial selection.
        /// </summary>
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
        /// True only while TerazidenOku owns the serial port. It disables TerazidenOkuCommand and
        /// stops the weight setters from switching IsManuelKayit back on.
        /// </summary>
        private bool _teraziOkuyor;
        /// <summary>
        /// Passed to the label window. SelectedHareketOzeti switches it to Guncelle when the chosen
        /// movement has a positive label number, and to YeniKayit when the selection is cleared.
        /// </summary>
        private EtiketIslemModu _etiketIslemModu;
        /// <summary>
        /// Label number of the movement being edited, or null in new-record mode. It is handed to
        /// the label window together with EtiketIslemModu.
        /// </summary>
        private long? _mevcutEtiketNumarasi;

        // Dinamik filtreleme için flag'ler (ComboBox seçimini engellememek için)
        private bool _isFilteringBolgeler;
        /// <summary>
        /// Also makes UreticiyeGoreGgnSec return at once, so when a refilled list auto-selects its
        /// only producer, no GGN lookup or popup runs.
        /// </summary>
        private bool _isFilteringUreticiler;
        private bool _isSettingUreticiFromHareket; // Hareket yükleniyor -> üreticiye göre GGN seçimi atlanır
        /// <summary>
        /// Set while Plakalar is cleared and refilled, so SeciliPlaka ignores a null from the
        /// ComboBox and FiltrelePlakalar does not re-enter.
        /// </summary>
        private bool _isFilteringPlakalar;
        /// <summary>
        /// Set while Stoklar is cleared and refilled. SeciliStok then ignores a null pushed by the
        /// ComboBox, and FiltreleStoklar returns early. This breaks the loop where a selection
        /// writes StokArama and StokArama filters the list again.
        /// </summary>
        private bool _isFilteringStoklar;
        private bool _isSettingStokFromHareket; // Hareketten stok set edilirken event'ları engelle
        private bool _isLoadingHareketToForm; // Hareket formuya yüklenirken manuel flag işlemini atla
        // Cached eager-load verileri
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Set only by LoadUreticiler. FiltreleUreticiler searches this list, so it stays null and
        /// search does nothing until LoadUreticiler has succeeded once.
        /// </summary>
        private List<MusteriDisplayItem> _cachedUreticiler;
        /// <summary>
        /// Set by LoadLookupVerileri and searched by FiltreleBolgeler.
        /// </summary>
        private List<IxvonorBolgeler> _cachedBolgeler;
        /// <summary>
        /// Plates of the selected logistics firm, set by LoadPlakalar. It is null when no firm is
        /// selected, and FiltrelePlakalar then does nothing.
        /// </summary>
        private List<IxvonorPlakalar> _cachedPlakalar;

        // Müşteri siparişlerine bağlı açık iş emirleri
        private ObservableCollection<UretimIsEmriSatiri> _uretimIsEmirleri;

        /// <summary>
        /// The visible subset of _tumUretimIsEmirleri after PartiFiltreUygula. LoadHareketler uses
        /// the IDs of these rows when no single work order is selected, so changing this list
        /// changes which movements appear.
        /// </summary>
        public ObservableCollection<UretimIsEmriSatiri> UretimIsEmirleri
        {
            get => _uretimIsEmirleri;
            set { _uretimIsEmirleri = value; OnPropertyChanged(nameof(UretimIsEmirleri)); }
        }

        private UretimIsEmriSatiri _seciliUretimIsEmri;
        /// <summary>
        /// The setter calls OnUretimIsEmriSecildi on every assignment, even when the same row is
        /// assigned again. Assigning null clears the order-line table and the work-order link
        /// fields that EtiketYazdir passes to the label window.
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

        // Seçili iş emrinin sipariş detay satırları
        public ObservableCollection<SiparisSatirDetay> SiparisSatirlari { get; } = new ObservableCollection<SiparisSatirDetay>();

        private string _siparisDetayOzet;
        /// <summary>
        /// One-line caption over the order-line table. LoadSiparisSatirlari builds it from the
        /// order number, customer, line count and total quantity.
        /// </summary>
        public string SiparisDetayOzet
        {
            get => _siparisDetayOzet;
            set { _siparisDetayOzet = value; OnPropertyChanged(nameof(SiparisDetayOzet)); }
        }

        // Parti filtresi uygulanmadan önceki tüm iş emirleri
        private List<UretimIsEmriSatiri> _tumUretimIsEmirleri = new List<UretimIsEmriSatiri>();
        // Dinamik parti listesi — bekleyen iş emirlerindeki partiler
        public ObservableCollection<string> PartiFiltreListesi { get; } = new ObservableCollection<string> { "(Tümü)" };

        private string _seciliPartiFiltre = "(Tümü)";
        /// <summary>
        /// The setter reapplies the filter at once. LoadUretimIsEmirleri writes the backing field
        /// directly and then calls PartiFiltreUygula itself, so that the filter runs only once per
        /// reload.
        /// </summary>
        public string SeciliPartiFiltre
        {
            get => _seciliPartiFiltre;
            set { _seciliPartiFiltre = value; OnPropertyChanged(nameof(SeciliPartiFiltre)); PartiFiltreUygula(); }
        }

        /// <summary>
        /// Rebuilds UretimIsEmirleri from the full list. Rows whose Tamamlandi is true are always
        /// left out. A null, empty or "(Tümü)" filter keeps every remaining row; any other value
        /// keeps only rows whose PartiNo is exactly equal, case included. For example, with pending
        /// rows in parties P1 and P2 and filter "P1", only the P1 rows stay, and the movement grid
        /// narrows to them when no single work order is selected.
        /// </summary>
        private void PartiFiltreUygula()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Reads the backing field, not the property, so the value is the one
                // LoadUretimIsEmirleri may have just corrected to "(Tümü)".
                string sec = _seciliPartiFiltre;
                // Clears and refills the existing collection instead of replacing it, so bindings
                // to UretimIsEmirleri keep the same instance.
                UretimIsEmirleri.Clear();
                foreach (var s in _tumUretimIsEmirleri
                    .Where(x => !x.Tamamlandi &&
                                (string.IsNullOrEmpty(sec) || sec == "(Tümü)" || x.PartiNo == sec)))
                    UretimIsEmirleri.Add(s);

                // İş emri listesi değiştiğinde üretim özetini de yenile
                LoadHareketler();
            });
        }

        /// <summary>
        /// Setting a season starts a full reload in a fixed order: stocks, producers and lookups
        /// are read with the new season's parameter criteria, the old stock is dropped, and then
        /// the work orders and their movements are loaded. UreticiEkKriteriOku and LoadStoklar read
        /// SeciliSezon, which is why the field is assigned before any of these calls.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Without a selected season, LoadStoklar leaves both Stoklar and _cachedStoklar
                // unchanged.
                LoadStoklar();
                LoadUreticiler();
                LoadLookupVerileri();
                // Sezon değiştiğinde elde kalan stok yeni sezona ait olmayabilir — stoğu boşalt
                _isSettingStokFromHareket = true;
                // Setting null still runs LoadPartiler and LoadBirimler, and both clear their
                // lists when no stock is selected. Because the stock's LogicalRef changes to null,
                // the manual-tare lock is also released.
                SeciliStok = null;
                _isSettingStokFromHareket = false;
                // Runs last because it finishes by reloading the movement grid, and that grid
                // depends on the new work-order list.
                LoadUretimIsEmirleri();
            }
        }

        /// <summary>
        /// Only a real change of text runs the fuzzy producer search. Setting the same text again
        /// does nothing.
        /// </summary>
        public string UreticiArama
        {
            get => _ureticiArama;
            set { if (_ureticiArama != value) { _ureticiArama = value; OnPropertyChanged(nameof(UreticiArama)); FiltreleUreticiler(); } }
        }

        public string BolgeArama
        {
            get => _bolgeArama;
            set { if (_bolgeArama != value) { _bolgeArama = value; OnPropertyChanged(nameof(BolgeArama)); FiltreleBolgeler(); } }
        }

        public string PlakaArama
        {
            get => _plakaArama;
            set { if (_plakaArama != value) { _plakaArama = value; OnPropertyChanged(nameof(PlakaArama)); FiltrelePlakalar(); } }
        }

        /// <summary>
        /// The SeciliStok setter writes the chosen stock's code here, which runs FiltreleStoklar
        /// and narrows the list to stocks whose code or name contains that code.
        /// </summary>
        public string StokArama
        {
            get => _stokArama;
            set { if (_stokArama != value) { _stokArama = value; OnPropertyChanged(nameof(StokArama)); FiltreleStoklar(); } }
        }

        private bool _isManuelKayit = true;
        /// <summary>
        /// Starts true. It becomes false only after a stable, positive scale reading. Any later
        /// typed gross or net sets it back to true, because TeraziOkuyor is false by then.
        /// </summary>
        public bool IsManuelKayit
        {
            get => _isManuelKayit;
            set { _isManuelKayit = value; OnPropertyChanged(nameof(IsManuelKayit)); }
        }

        public EtiketIslemModu EtiketIslemModu
        {
            get => _etiketIslemModu;
            set { _etiketIslemModu = value; OnPropertyChanged(nameof(EtiketIslemModu)); }
        }

        /// <summary>
        /// Parsed from HareketOzeti.EtiketNumarasi when a movement is selected. For example "00123"
        /// gives 123, while an empty or zero value leaves the mode and number unchanged.
        /// </summary>
        public long? MevcutEtiketNumarasi
        {
            get => _mevcutEtiketNumarasi;
            set { _mevcutEtiketNumarasi = value; OnPropertyChanged(nameof(MevcutEtiketNumarasi)); }
        }

        /// <summary>
        /// The setter only notifies the view. The movement query reads this value, but only
        /// UygulaTarihFiltresi triggers a reload.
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
        /// Set by the four date commands. Any value other than "Bugun", "Son2Gun", "BuHafta" or
        /// "Son15Gun" keeps the current range but still reloads the grid.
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
        /// Central point for stock changes. It resets the tare lock, may take the crate count from
        /// the stock card, updates the search text, and reloads the stock's parties and units. Two
        /// flags change this flow: _isSettingStokFromHareket skips the crate-count lookup and the
        /// search-text update, and _isLoadingHareketToForm skips the crate-count lookup.
        /// </summary>
        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                // Writes to the diagnostic log file on every assignment, including those from
                // typing in the stock box.
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");
                
                // Filtreleme sırasında ComboBox clear etmeye çalışırsa engelle
                if (_isFilteringStoklar && value == null) return;

                // Stok değişiyorsa manuel takılan dara artık geçerli değil —
                // yeni stoğun reçete darası (yoksa 0) otomatik devreye girsin.
                if (_seciliStok?.LogicalRef != value?.LogicalRef)
                    _daraManuelGirildi = false;

                // Üretilecek stok değişirse stok kartındaki sele sayısını varsay.
                if (_seciliStok?.LogicalRef != value?.LogicalRef && value != null
                    && !_isSettingStokFromHareket && !_isLoadingHareketToForm)
                    SeleSayisiniStoktanAyarla(value.LogicalRef);

                // The field is assigned before LoadBirimler runs, so the first unit it selects
                // triggers DaraHesapla with the new stock's code.
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));
                // Stok kodu/adı alanı seçilen stoktan türetilir
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));
                
                // ComboBox'a text'i set etmek için StokArama'yı güncelle
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    // Assigning StokArama runs FiltreleStoklar. If that leaves exactly one match,
                    // the same stock is assigned again on a later dispatcher pass. The LogicalRef
                    // is then unchanged, so the tare lock and crate count are not touched a second
                    // time.
                    StokArama = _seciliStok.StokKodu;
                    OnPropertyChanged(nameof(StokArama));
                }
                // Parties load before units. The first unit may set Miktar to 1 for PALET, and
                // that recomputes net.
                LoadPartiler();
                LoadBirimler();
            }
        }

        /// <summary>
        /// Seçili stoğun koduyla türetilen salt-okunur gösterim değeri.
        /// </summary>
        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";

        /// <summary>
        /// Seçili stoğun adıyla türetilen salt-okunur gösterim değeri.
        /// </summary>
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";

        /// <summary>
        /// A stock counts as chosen only when its LogicalRef is greater than 1 and its code is not
        /// blank. A code typed into the box but never picked from the list fails this test. The
        /// test gates TerazidenOku, EtiketYazdirCommand and the save check in
        /// StokVeDepoZorunluUyar.
        /// </summary>
        public bool IsStockSelected => SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        /// <summary>
        /// Every change recomputes net from gross, because the quantity is one of
        /// NetAgirlikHesabi's inputs.
        /// </summary>
        public double Miktar
        {
            get => _miktar;
            set { _miktar = value; OnPropertyChanged(nameof(Miktar)); HesaplaAgirlik(); }
        }

        private int _seleSayisi = 1;
        /// <summary>
        /// Recomputes net at once. The count reaches the formula only through EtkinSeleSayisi,
        /// which may replace it with 1.
        /// </summary>
        public int SeleSayisi
        {
            get => _seleSayisi;
            set { _seleSayisi = value; OnPropertyChanged(nameof(SeleSayisi)); HesaplaAgirlik(); }
        }

        // Sezon parametresindeki "sele net hesabına dahil" ayarı (sezon başına bir kez okunur)
        private bool _seleNetHesabaDahil = true;
        /// <summary>
        /// Season LogicalRef for which _seleNetHesabaDahil was last read. While it matches,
        /// SeleNetDahilMi answers from the cached value without a query.
        /// </summary>
        private int? _seleNetSezonRef;

        /// <summary>
        /// Tells whether the crate count should take part in the net calculation for the current
        /// season. It is called on every weight recalculation, so the result is cached per season.
        /// </summary>
        private bool SeleNetDahilMi()
        {
            // With no season selected, the answer is true and nothing is cached.
            var sezonRef = SeciliSezon?.LogicalRef;
            if (!sezonRef.HasValue) return true;
            // Returning from the cache here keeps HesaplaAgirlik from opening a database
            // connection on every keystroke in the weight fields.
            if (_seleNetSezonRef == sezonRef) return _seleNetHesabaDahil;

            // Sezon değiştiyse varsayılan: net'e DAHİL
            _seleNetHesabaDahil = true;
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Reads the newest active production-type parameter row whose trimmed KODU
                    // equals the trimmed season display text. The bit column is cast to INT so
                    // that ExecuteScalar returns a number that Convert.ToInt32 can compare with 1.
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI " +
                        "WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.Uretim);
                        var o = cmd.ExecuteScalar();
                        // A missing row or a NULL value leaves the default of true in place.
                        if (o != null && o != DBNull.Value)
                            _seleNetHesabaDahil = Convert.ToInt32(o) == 1;
                    }
                }
            }
            catch (Exception) { /* okunamazsa varsayım geçerli */ }

            // This runs even after a caught error, so a failed read is cached as "included" and is
            // not retried until another season is selected.
            _seleNetSezonRef = sezonRef;
            return _seleNetHesabaDahil;
        }

        /// <summary>
        /// When the season parameter leaves crates out of the net, NetAgirlikHesabi receives 1
        /// instead of the entered count. For example, with SeleSayisi 5 and the setting off, the
        /// formula gets 1. The entered value stays visible and is still saved as it is.
        /// </summary>
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        /// <summary>
        /// Seçili sezonun üretim parametresindeki URETICIEKKRITER değeri —
        /// üretici listesine ek filtre olarak uygulanır.
        /// </summary>
        private string UreticiEkKriteriOku()
        {
            // Any error, including a missing season, makes the method return null. Callers pass
            // that on to KriterGuvenlik.WhereEkle together with their base query.
            try
            {
                // Without a season there is no parameter row to match, so no extra producer
                // criterion applies.
                if (SeciliSezon == null) return null;
                using (var conn = new System.Data.SqlClient.SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI " +
                        "WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 " +
                        "AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.Uretim);
                        // Only rows with a non-empty URETICIEKKRITER are considered. The raw text
                        // goes through KriterGuvenlik.Temizle, tagged "UreticiEkKriter", before
                        // any caller adds it to SQL.
                        return Services.KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Takes the default crate count from the stock card's PAYDA4 column. It is skipped while a
        /// saved movement is loading, because that movement brings its own count.
        /// </summary>
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            try
            {
                // When no firm is selected the view suffix falls back to 126. The same fallback
                // appears in every firm-specific query in this class.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (var conn = new System.Data.SqlClient.SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Firm-specific view names cannot be SQL parameters, so the firm number is put
                    // into the text. Only the stock reference is passed as a parameter.
                    string sql = $"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF=@Ref";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        // A missing row gives null from ExecuteScalar, which becomes 0 here. A
                        // NULL column is already turned into 0 by ISNULL in the query.
                        double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        // Only a positive value replaces the current count, and any fraction is
                        // dropped. For example, 4 gives 4, 2.7 gives 2, and 0 keeps the earlier
                        // count.
                        if (payda4 > 0)
                            SeleSayisi = (int)payda4;
                    }
                }
            }
            catch (Exception) { /* hata olursa mevcut değeri koru */ }
        }

        // Brüt → net
        private void HesaplaAgirlik()
        {
            // Writes the backing field rather than the NetAgirlik setter. The setter would compute
            // gross from net again and loop back, and it would also flag the entry as manual.
            // Pallet and transpallet weights count as 0 when none is selected. The selected
            // crate's own weight is not an input here; only the effective count is.
            _netAgirlik = Core.Helpers.NetAgirlikHesabi.Net(BrutAgirlik, Miktar, _hesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(NetAgirlik));
        }

        // Net → brüt
        private void HesaplaAgirlikTers()
        {
            // The reverse of HesaplaAgirlik. It fills the gross backing field from a typed net
            // with the same tare, count and pallet inputs, without going back through the
            // BrutAgirlik setter.
            _brutAgirlik = Core.Helpers.NetAgirlikHesabi.Brut(NetAgirlik, Miktar, _hesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(BrutAgirlik));
        }

        /// <summary>
        /// Every change recomputes net. The crate's weight itself reaches only the label window,
        /// through EtiketYazdir.
        /// </summary>
        public IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set { _seciliSele = value; OnPropertyChanged(nameof(SeciliSele)); HesaplaAgirlik(); }
        }

        public IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set { _seciliTranspalet = value; OnPropertyChanged(nameof(SeciliTranspalet)); HesaplaAgirlik(); }
        }

        public IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set { _seciliPalet = value; OnPropertyChanged(nameof(SeciliPalet)); HesaplaAgirlik(); }
        }

        /// <summary>
        /// Loaders and LoadHareketToForm assign this directly. Changing the stock reloads Partiler
        /// but leaves the previous party selected unless the new list has exactly one entry.
        /// </summary>
        public IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set { _seciliParti = value; OnPropertyChanged(nameof(SeciliParti)); }
        }

        /// <summary>
        /// A unit change first recomputes the recipe tare for the current stock and unit, and then
        /// applies the PALET quantity rule.
        /// </summary>
        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
                // If the tare was typed by hand, DaraHesapla updates ReceteDara only and leaves
                // HesaplananDara alone.
                DaraHesapla(); // Birim değişince reçeteden dara otomatik gelsin

                // PALET birimi seçilince miktar 1 olsun
                // (Hareket yüklenirken Miktar zaten kayıttan okunuyor; override etmesin)
                if (!_isLoadingHareketToForm && value != null)
                {
                    // The unit code is trimmed and compared without regard to case, so " palet "
                    // also counts as PALET. While a saved movement is loading, its stored quantity
                    // wins and this rule is skipped.
                    var birimKodu = (value.BirimKodu ?? "").Trim();
                    if (string.Equals(birimKodu, "PALET", StringComparison.OrdinalIgnoreCase) && Miktar != 1)
                        Miktar = 1;
                }
            }
        }

        // Seçili stok + birim için reçeteden gelen sabit dara (kg)
        private double _receteDara;
        /// <summary>
        /// Shows the recipe tare even when a typed tare in HesaplananDara is the one actually used.
        /// </summary>
        public double ReceteDara
        {
            get => _receteDara;
            set { _receteDara = value; OnPropertyChanged(nameof(ReceteDara)); }
        }

        private double _hesaplananDara;
        /// <summary>
        /// The tare that is used in the net calculation and saved with the movement. Any assignment
        /// from outside DarayiKoddanAyarla counts as a manual entry. For example, typing 2.5 locks
        /// that value until the stock changes or FormuTemizle runs.
        /// </summary>
        public double HesaplananDara
        {
            get => _hesaplananDara;
            set
            {
                // Assigning the current value returns here, so it neither sets the manual flag nor
                // recomputes net.
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // Kod/birim yüklemesi dışındaki tüm atamalar manuel giriş sayılır
                if (!_daraKoddanAyarlaniyor)
                    _daraManuelGirildi = true;
                OnPropertyChanged(nameof(HesaplananDara));
                HesaplaAgirlik(); // Dara UI'dan editlenince net'e yansıtılsın
            }
        }

        /// <summary>
        /// Dara'yı kod/birim kaynağından (reçete) atar —
        /// bu atamalar kullanıcı müdahalesi değildir, _daraManuelGirildi değişmez.
        /// </summary>
        private void DarayiKoddanAyarla(double deger)
        {
            // Marks the next assignment as coming from the recipe, so the HesaplananDara setter
            // does not lock it as manual. The finally block clears the mark even if the
            // recalculation throws.
            _daraKoddanAyarlaniyor = true;
            try
            {
                HesaplananDara = deger;
            }
            finally
            {
                _daraKoddanAyarlaniyor = false;
            }
        }

        // Elle girilen dara, stok değişene kadar reçete darasıyla ezilmez
        private bool _daraKoddanAyarlaniyor;
        /// <summary>
        /// Set by any manual tare entry and by LoadHareketToForm. It is cleared when SeciliStok
        /// changes to a different LogicalRef and in FormuTemizle. While it is set, unit changes
        /// update only ReceteDara.
        /// </summary>
        private bool _daraManuelGirildi;

        /// <summary>
        /// Seçili stok ve birime göre reçeteden darayı hesaplar; elle girilmiş dara korunur.
        /// </summary>
        private void DaraHesapla()
        {
            // While a saved movement is loading, its stored tare has to survive, so the recipe
            // lookup is skipped completely.
            if (_isLoadingHareketToForm) return;

            // The recipe is looked up by stock code and unit code, not by their references.
            var stokKodu = SeciliStok?.StokKodu;
            var birimKodu = SeciliBirim?.BirimKodu;
            // With no stock or no unit the recipe tare is 0. The working tare also falls to 0
            // unless it was typed by hand.
            if (string.IsNullOrWhiteSpace(stokKodu) || string.IsNullOrWhiteSpace(birimKodu))
            {
                ReceteDara = 0;
                if (!_daraManuelGirildi) DarayiKoddanAyarla(0);
                return;
            }

            // UrunDaraHesaplayici reads the tare from the recipe for this stock and unit pair. Its
            // value is shown even when it is not applied.
            double dara = Helpers.UrunDaraHesaplayici.UrunDaraHesaplaLogoReceteden(stokKodu, birimKodu);
            ReceteDara = dara;
            // The recipe value replaces the working tare only while no manual value is locked in.
            if (!_daraManuelGirildi)
                DarayiKoddanAyarla(dara);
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

        public IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set { _seciliDepo = value; OnPropertyChanged(nameof(SeciliDepo)); }
        }

        /// <summary>
        /// Besides the filter guard, LoadHareketToForm may assign this twice: first from the
        /// movement's AdresId and then from its BolgeId, and the second match wins.
        /// </summary>
        public IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set
            {
                // Filtreleme sırasında ComboBox clear etmeye çalışırsa engelle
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
            set { _seciliGgnLotNo = value; OnPropertyChanged(nameof(SeciliGgnLotNo)); }
        }

        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set { _seciliLojistikFirma = value; OnPropertyChanged(nameof(SeciliLojistikFirma)); LoadPlakalar(); }
        }

        /// <summary>
        /// Loading a firm's plates does not clear the previous plate selection unless the firm has
        /// exactly one plate.
        /// </summary>
        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                // Refilling Plakalar during a search makes the ComboBox push null. That null is
                // dropped so the chosen plate survives the search.
                if (_isFilteringPlakalar && value == null) return;
                _seciliPlaka = value;
                OnPropertyChanged(nameof(SeciliPlaka));
            }
        }

        // Üretici seçilince kayıtlı GGN'lerine göre GGN Lot No seçimi yapılır
        public MusteriDisplayItem SeciliUretici
        {
            // After each accepted assignment the GGN rule runs. It decides nothing during list
            // refills or while a saved movement is being loaded.
            get => _seciliUretici;
            set
            {
                // Clearing and refilling Ureticiler during a search or reload makes the ComboBox
                // push null, and this guard drops it.
                if (_isFilteringUreticiler && value == null) return;
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                // Assigning null, as FormuTemizle does, reaches UreticiyeGoreGgnSec and stops
                // there because the producer code is blank.
                UreticiyeGoreGgnSec();
            }
        }

        /// <summary>
        /// Üreticinin kayıtlı GGN'si tekse otomatik seçilir; birden fazlaysa listenin başına
        /// alınır ve kullanıcıdan seçim istenir; önceki üreticiye ait GGN temizlenir.
        /// </summary>
        private void UreticiyeGoreGgnSec()
        {
            // Skipped during bulk refills, so that auto-selecting a lone producer does not raise a
            // popup. Also skipped while a saved movement loads, so that its stored GGN is not
            // replaced.
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket) return;

            // The producer is matched to GGN rows by its trimmed Kodu against each row's
            // MusteriKodu.
            var uretici = _seciliUretici?.Kodu?.Trim();
            // With no GGN list or a blank producer code, the current GGN selection is left as it
            // is.
            if (string.IsNullOrWhiteSpace(uretici) || GgnLotNolar == null) return;

            // Karar decides from the full list, the producer code and the current selection. It
            // returns the outcome, the single matching GGN when there is one, and all matching
            // GGNs in the order they should be listed.
            var sonuc = Core.Helpers.GgnSecimKurali.Karar(GgnLotNolar,
                g => g.MusteriKodu, uretici, SeciliGgnLotNo,
                out var dogru, out var dogrularTepede);

            // Üreticinin GGN'leri listenin başına alınır
            Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(GgnLotNolar,
                g => g.MusteriKodu, g => g.Kodu, uretici);

            // Any outcome not handled below leaves the current GGN selection untouched.
            switch (sonuc)
            {
                case Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = dogru;
                    break;
                // With several GGNs the choice is left to the user: the selection is cleared and a
                // warning lists each code with its description.
                case Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{uretici} üreticisinin {dogrularTepede.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    BilgiMesajWindow.Goster("GGN Seçin",
                        $"{uretici} - {_seciliUretici?.Unvan} üreticisinin {dogrularTepede.Count} GGN numarası var:\n\n" +
                        string.Join("\n", dogrularTepede.Select(g => "• " + g.Kodu
                            + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) +
                        "\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                // The previous GGN belonged to another producer and this producer has none, so the
                // selection is cleared rather than left pointing at the wrong owner.
                case Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Typed or read gross weight. The setter recomputes net from it.
        /// </summary>
        public double BrutAgirlik
        {
            get => _brutAgirlik;
            set
            {
                _brutAgirlik = value;
                OnPropertyChanged(nameof(BrutAgirlik));
                // TerazidenOku assigns this while TeraziOkuyor is still true, so a scale reading
                // is not marked manual. That method then sets IsManuelKayit to false itself.
                HesaplaAgirlik();
                // Manuel girildiğinde takibi kapat
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        /// <summary>
        /// A typed net weight, from which gross is worked out backwards.
        /// </summary>
        public double NetAgirlik
        {
            get => _netAgirlik;
            set
            {
                _netAgirlik = value;
                OnPropertyChanged(nameof(NetAgirlik));
                // Goes through HesaplaAgirlikTers, which writes only the gross backing field, so
                // net and gross do not keep recomputing each other.
                HesaplaAgirlikTers(); // NetAgirlik'ten BrutAgirlik hesapla
                // Manuel girildiğinde takibi kapat
                if (!TeraziOkuyor) IsManuelKayit = true;
            }
        }

        /// <summary>
        /// Net weight before the first update of a movement. EtiketYazdir sends the current net
        /// instead whenever this is 0, and the same holds for OrjBrut.
        /// </summary>
        public double OrjNet
        {
            get => _orjNet;
            set { _orjNet = value; OnPropertyChanged(nameof(OrjNet)); }
        }

        public double OrjBrut
        {
            get => _orjBrut;
            set { _orjBrut = value; OnPropertyChanged(nameof(OrjBrut)); }
        }

        /// <summary>
        /// Gross weight being read from the scale.
        /// </summary>
        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            // Asks WPF to re-evaluate command availability, so the scale button turns off and on
            // with this flag without waiting for user input.
            set { _teraziOkuyor = value; OnPropertyChanged(nameof(TeraziOkuyor)); CommandManager.InvalidateRequerySuggested(); }
        }

        private bool _teraziOkundu;
        /// <summary>
        /// True after a stable positive reading, or when a selected movement already has a gross
        /// weight above 0. It is reset after printing, updating and clearing the form.
        /// </summary>
        public bool TeraziOkundu
        {
            get => _teraziOkundu;
            set { _teraziOkundu = value; OnPropertyChanged(nameof(TeraziOkundu)); CommandManager.InvalidateRequerySuggested(); }
        }

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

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
        /// Replaced as a whole collection by LoadHareketler, and each replacement recomputes the
        /// totals. Adding to or removing from the existing collection would not update them.
        /// </summary>
        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            set
            {
                _hareketOzetiListesi = value;
                OnPropertyChanged(nameof(HareketOzetiListesi));
                // Totals count only rows that are not deleted.
                CalculateTotals();
            }
        }

        /// <summary>
        /// Selecting a row copies its stored values into the form and may switch to update mode.
        /// Clearing the selection returns to new-record mode and marks the scale as not read.
        /// </summary>
        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set
            {
                _selectedHareketOzeti = value;
                OnPropertyChanged(nameof(SelectedHareketOzeti));

                // EtiketYazdir's save callback, YazdirSonrasiHazirla and FormuTemizle set null
                // here to leave update mode.
                if (value != null)
                {
                    // Seçilen hareketi form alanlarına yükle
                    LoadHareketToForm(value);

                    // Eğer etiket numarası varsa güncelleme moduna geç
                    if (long.TryParse(value.EtiketNumarasi, out long etiketNo) && etiketNo > 0)
                    {
                        // Only a label number that parses as a positive long switches to update
                        // mode. Otherwise the mode stays whatever it was before.
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = etiketNo;
                    }

                    // Terazi okundu durumunu güncelle - ağırlık varsa okunmuş
                    TeraziOkundu = value.BrutAgirlik > 0;
                }
                else
                {
                    // Clearing the selection forgets the label number too, so the next label is
                    // printed as a new record.
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    TeraziOkundu = false;
                }
            }
        }

        /// <summary>
        /// Sum of net weights of the listed rows that are not deleted, as set by CalculateTotals.
        /// </summary>
        private double _toplamNetAgirlik;
        public double ToplamNetAgirlik
        {
            get => _toplamNetAgirlik;
            set { _toplamNetAgirlik = value; OnPropertyChanged(nameof(ToplamNetAgirlik)); }
        }

        private double _toplamBrutAgirlik;
        public double ToplamBrutAgirlik
        {
            get => _toplamBrutAgirlik;
            set { _toplamBrutAgirlik = value; OnPropertyChanged(nameof(ToplamBrutAgirlik)); }
        }

        private HareketOzeti _selectedHareketOzeti;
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
        private string _ureticiArama;
        private string _bolgeArama;
        private string _plakaArama;

        #region Üretim İş Emirleri (gerçek form)

        /// <summary>
        /// The work order the next label is tied to, copied from the selected row in
        /// OnUretimIsEmriSecildi. The order, order-line and customer IDs are stored as null when
        /// the row has 0. All five fields are cleared together when the selection is removed or the
        /// order disappears after a save.
        /// </summary>
        private int? _uretimIsEmriId;
        private string _uretimIsEmriNo;
        private int? _uretimSiparisId;
        private int? _uretimSiparisDetayId;
        private int? _uretimMusteriId;

        /// <summary>
        /// Set only around the reselection done in EtiketYazdir's save callback, so
        /// OnUretimIsEmriSecildi skips its overrun and completion popups after each printed label.
        /// </summary>
        private bool _otomatikIsEmriSecim;

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor only creates empty collections and commands and sets the season code.
        /// Database loading waits for LoadAsync.
        /// </summary>
        public IsEmriUretimViewModel(string sezon)
        {
            // This context is created here, but the loaders shown open their own contexts per
            // call.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            // Kept for LoadSezonlar, which selects the season with this exact code once the list
            // arrives.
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

            // Üretim iş emirleri — sezon seçilince siparişlerden yüklenir
            UretimIsEmirleri = new ObservableCollection<UretimIsEmriSatiri>();

            // While a reading is running the scale button is off. TeraziOkuyor re-queries commands
            // whenever it changes.
            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            // Printing also needs a positive gross weight in the command's availability check, and
            // EtiketYazdir checks it again with a message.
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            BugunCommand = new RelayCommand(() => { SeciliTarihFiltre = "Bugun"; });
            Son2GunCommand = new RelayCommand(() => { SeciliTarihFiltre = "Son2Gun"; });
            BuHaftaCommand = new RelayCommand(() => { SeciliTarihFiltre = "BuHafta"; });
            Son15GunCommand = new RelayCommand(() => { SeciliTarihFiltre = "Son15Gun"; });
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            BolgeEkleCommand = new RelayCommand(() => TanimEkle("BOLGE"));
            KaliteEkleCommand = new RelayCommand(() => TanimEkle("KALITE"));
            CesitEkleCommand = new RelayCommand(() => TanimEkle("CESIT"));
            PartiEkleCommand = new RelayCommand(PartiEkle);
            // Update needs a selected movement row. Guncelle still warns if the selection is
            // missing when it runs.
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(HareketSil);
            YeniKayitCommand = new RelayCommand(YeniKayit);

            // The date fields are assigned directly instead of through SeciliTarihFiltre, so the
            // constructor does not start a movement query before any season is loaded.
            DateTime bugun = DateTime.Today;
            _tarihFiltreBaslangic = bugun;
            // One tick before midnight makes "today" inclusive. For example, a movement stamped
            // 23:59:59.9 today is inside the range.
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }

        #endregion

        #region Load Methods

        /// <summary>
        /// The database-heavy loads run on a worker thread. Each loader moves its collection
        /// changes onto the UI thread itself. IsBusy is turned off in finally, whatever happens.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Yükleniyor...";

            try
            {
                // If LoadSezonlar finds the constructor's season, setting SeciliSezon already runs
                // the stock, producer, lookup and work-order loads on the UI thread. The three
                // calls after it then run those loads again on the worker thread.
                await Task.Run(() =>
                {
                    LoadSezonlar();
                    LoadStoklar();
                    LoadUreticiler();
                    LoadLookupVerileri();
                });
                // Runs after the await, back on the caller's context, and uses the date range set
                // in the constructor.
                LoadHareketOzeti(); StatusMessage = "Hazır";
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
        /// Sezonlar tablosundan görünür sezonları yükler.
        /// </summary>
        private void LoadSezonlar()
        {
            // Any failure is swallowed, leaving Sezonlar empty and no season selected.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var sezonlar = new List<SezonDisplayItem>();

                using (var context = new IxvonorDbContext(connStr))
                {
                    // Only seasons that are both active and marked visible are offered, ordered by
                    // code.
                    var dbSezonlar = context.Set<IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Gorunsun)
                        .OrderBy(s => s.Kodu)
                        .ToList();

                    foreach (var sez in dbSezonlar)
                    {
                        var item = new SezonDisplayItem
                        {
                            LogicalRef = sez.LogicalRef,
                            DisplayText = sez.Kodu,
                            IsSelected = false
                        };

                        // Eğer constructor'dan gelen sezon ile sezon kodu eşleşirse, seçili olarak işaretle
                        if (!string.IsNullOrWhiteSpace(_seciliSezonKodu) &&
                            sez.Kodu == _seciliSezonKodu)
                        {
                            item.IsSelected = true;
                        }

                        sezonlar.Add(item);
                    }

                    // UI thread'ine marshall et
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var item in sezonlar)
                            Sezonlar.Add(item);

                        // Assigning SeciliSezon inside this Invoke runs its whole reload chain on
                        // the UI thread before LoadSezonlar returns.
                        var selected = sezonlar.FirstOrDefault(s => s.IsSelected);
                        if (selected != null)
                        {
                            // When no season matches the constructor's code nothing is selected,
                            // and the later loaders find SeciliSezon null.
                            SeciliSezon = selected;
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Hata durumunda sessizce devam et
            }
        }

        /// <summary>
        /// Handles a click on a season. Exactly one season keeps IsSelected. Assigning SeciliSezon,
        /// even to the same season, reloads everything that depends on it.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            // A command fired without a parameter does nothing.
            if (sezon == null) return;

            // Tüm sezonları unselect et
            foreach (var s in Sezonlar)
                s.IsSelected = false;

            // Tıklanan sezonu select et
            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }

        /// <summary>
        /// Seçili sezonun açık, müşteri siparişine bağlı iş emirlerini yükler.
        /// </summary>
        private void LoadUretimIsEmirleri()
        {
            // Errors are swallowed. The previous lists stay on screen and the trailing movement
            // reload does not run.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                // Firm number for the stock and customer views.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // Work orders are filtered by the season's LogicalRef, not by its code.
                var sezonId = SeciliSezon?.LogicalRef;
                // Without a season the visible list is emptied. LoadHareketler then finds no IDs
                // and shows no movements.
                if (sezonId == null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        UretimIsEmirleri.Clear();
                    });
                }
                else
                {
                    using (var context = new IxvonorDbContext(connStr))
                    {
                        // Keeps active work orders of this season that are neither approved for
                        // shipment nor marked as fully loaded, newest first.
                        var isEmriler = context.Set<IxvonorIsEmri>()
                            .Where(x => x.Aktif
                                      && !x.SevkiyatOnay
                                      && !x.YuklemeTamamlandimi
                                      && x.SezonId == sezonId.Value)
                            .OrderByDescending(x => x.LogicalRef)
                            .ToList();

                        // Lookup tables from LOGICALREF to code and name, built with the indexer,
                        // so a repeated reference overwrites the earlier entry instead of
                        // throwing.
                        var stokIdMap = new Dictionary<int, KeyValuePair<string, string>>();
                        var musteriMap = new Dictionary<int, KeyValuePair<string, string>>();
                        using (var conn = new SqlConnection(connStr))
                        {
                            conn.Open();
                            // The whole stock view is read into memory once, instead of querying
                            // per work order.
                            string sqlStok = $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}";
                            using (var cmd = new SqlCommand(sqlStok, conn))
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read())
                                    stokIdMap[Convert.ToInt32(rd["LOGICALREF"])] = new KeyValuePair<string, string>(
                                        rd["STOKKODU"]?.ToString(), rd["STOKADI"]?.ToString());

                            // Müşteri kodu/ünvanı üretici listesiyle aynı view'dan
                            string sqlMusteri = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                            using (var cmd = new SqlCommand(sqlMusteri, conn))
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read())
                                    musteriMap[Convert.ToInt32(rd["LOGICALREF"])] = new KeyValuePair<string, string>(
                                        rd["KODU"]?.ToString(), rd["UNVAN"]?.ToString());
                        } // conn closes

                        // Every order master is loaded, so a work order's order number and type
                        // can be found by SiparisId.
                        var siparisler = context.Set<IxvonorSiparisMaster>().ToList();
                        // Order numbers by master LogicalRef, used for the SiparisNo column.
                        var siparisNoMap = siparisler.ToDictionary(m => m.LogicalRef, m => m.FisNo);
                        // Yalnız MÜŞTERİ siparişlerine bağlı iş emirlerini göster
                        var siparisTipleri = siparisler.ToDictionary(m => m.LogicalRef,
                            m => (int)m.SiparisTipi);
                        // Only work orders tied to an order of type 1 stay. Rows with SiparisId 0
                        // are dropped here, so the later branches for SiparisId 0 ("Serbest",
                        // empty customer) do not apply to anything that reaches the list.
                        isEmriler = isEmriler.Where(ie => ie.SiparisId != 0 &&
                            siparisTipleri.TryGetValue(ie.SiparisId, out int tip) &&
                            tip == 1 /* SevkiyatSiparisTipi.MusteriSiparisi */).ToList();

                        // İş emri bazında üretilen miktarlar
                        var uretilenTablo = Helpers.UretilenMiktarTablosu.Yukle(connStr);

                        // Rows are built in the database order, newest work order first.
                        var list = new List<UretimIsEmriSatiri>();
                        // Each row combines the work order with the stock names, customer, order
                        // number and produced quantity looked up above.
                        foreach (var ie in isEmriler)
                        {
                            // An unknown stock leaves the default pair, with null key and value,
                            // which the row turns into empty code and name.
                            stokIdMap.TryGetValue(ie.StokId, out var stok);

                            // Siparişe bağlı iş emirlerinde gerçek müşteri
                            string musteriKod = "", musteriEno = "";
                            // The customer is looked up only for order-bound rows with a non-zero
                            // MusteriId. A missing customer leaves both fields empty.
                            if (ie.SiparisId != 0 && ie.MusteriId != 0
                                && musteriMap.TryGetValue(ie.MusteriId, out var musteri))
                            {
                                musteriKod = musteri.Key ?? "";
                                musteriEno = musteri.Value ?? "";
                            }

                            // A missing order number gives null, which the row shows as an empty
                            // string.
                            siparisNoMap.TryGetValue(ie.SiparisId, out var ad);
                            // UretilenMiktar comes from the produced-quantity table, keyed by work
                            // order, stock, order and order line.
                            list.Add(new UretimIsEmriSatiri
                            {
                                IsEmriId    = ie.LogicalRef,
                                IsEmriNo    = ie.IsEmriNo,
                                SiparisId   = ie.SiparisId,
                                SiparisDetayId = ie.SiparisDetayId,
                                MusteriId   = ie.MusteriId,
                                // Serbest iş emri (SiparisId=0) → müşteri YOK, boş bırak
                                MusteriKodu = ie.SiparisId != 0 ? (musteriKod ?? "") : "",
                                StokId      = ie.StokId,
                                StokKodu    = stok.Key ?? "",
                                StokAdi     = stok.Value ?? "",
                                MusteriAdi  = ie.SiparisId != 0 ? (musteriEno ?? "") : "",
                                SiparisNo   = ie.SiparisId != 0 ? (ad ?? "") : "Serbest",
                                Miktar      = ie.Miktar,
                                UretilenMiktar = uretilenTablo.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                                PartiNo     = ie.PartiNo,
                                BirimId     = ie.BirimId,
                                BirimKodu   = ie.BirimKodu
                            });
                        }

                        // The list and the party filter are changed together on the UI thread, so
                        // the visible list is never rebuilt against a stale filter list.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Replaced as a whole list. EtiketYazdir's callback reads it
                            // afterwards to find the remaining quantity of the order it just
                            // printed for.
                            _tumUretimIsEmirleri = list;

                            // Parti filtresini bekleyen iş emirlerinin partileriyle güncelle;
                            // mevcut seçili filtre yeni listede yoksa "(Tümü)" yap
                            var sec = _seciliPartiFiltre;
                            // Parties are offered only from pending rows, in sorted order, each
                            // listed once, and blank party numbers are left out.
                            PartiFiltreListesi.Clear();
                            PartiFiltreListesi.Add("(Tümü)");
                            // Rows already marked completed do not add their party, so the filter
                            // offers only parties that still have work.
                            foreach (var p in list
                                .Where(x => !x.Tamamlandi)
                                .Select(x => x.PartiNo)
                                .Where(p => !string.IsNullOrWhiteSpace(p))
                                .Distinct()
                                .OrderBy(p => p))
                            {
                                PartiFiltreListesi.Add(p);
                            }
                            // Keeps the user's party choice when it is still offered and otherwise
                            // falls back to "(Tümü)". For example, a filter of "P7" whose last
                            // pending order was completed becomes "(Tümü)". The field is written
                            // directly so the setter does not apply the filter a second time.
                            _seciliPartiFiltre = PartiFiltreListesi.Contains(sec) ? sec : "(Tümü)";
                            OnPropertyChanged(nameof(SeciliPartiFiltre));

                            // Filtreyi uygula (parti=(Tümü) ise tümü görünür)
                            PartiFiltreUygula();
                        });
                    }
                }

                // İş emri listesi yenilendiği anda hareket özetini de yenile
                LoadHareketler();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Kullanıcı iş emri seçtiğinde ilgili stok/birim/parti otomatik doldurulur.
        /// </summary>
        private void OnUretimIsEmriSecildi()
        {
            // Moves the chosen work order's data into the form and links future labels to that
            // order.
            var row = SeciliUretimIsEmri;
            // Deselecting removes the link to the work order, so the next label is not written
            // against it.
            if (row == null)
            {
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";
                // Seçim kalkınca iş emri bağlantısı da düşer; sonraki etiket eski iş emrine yazılmaz
                _uretimIsEmriId = null; _uretimIsEmriNo = null;
                _uretimSiparisId = null; _uretimSiparisDetayId = null; _uretimMusteriId = null;
                // With no order selected, the grid falls back to the movements of every listed
                // work order.
                LoadHareketler();  // boş seçimde de özeti yenile
                return;
            }

            // The stock is built from the row's own ID, code and name. The flag stops the setter
            // from replacing StokArama with the code and from reading the crate count; the count
            // is set explicitly just below.
            _isSettingStokFromHareket = true;
            // Assigning the stock reloads Partiler and Birimler before the next lines run. The
            // lookups below depend on those fresh lists.
            SeciliStok = new StokDto { LogicalRef = row.StokId, StokKodu = row.StokKodu, StokAdi = row.StokAdi };
            _isSettingStokFromHareket = false;

            // The crate count is taken from the stock card even if the stock did not change.
            // Picking the same stock's order again therefore resets a hand-edited count.
            SeleSayisiniStoktanAyarla(row.StokId);

            // The unit comes from the fresh Birimler list by LogicalRef. If it is missing, the
            // first unit that LoadBirimler selected stays.
            if (row.BirimId.HasValue)
            {
                // Assigning a unit recomputes the tare and, for PALET, sets the quantity to 1.
                var birim = Birimler.FirstOrDefault(b => b.LogicalRef == row.BirimId.Value);
                if (birim != null) SeciliBirim = birim;
            }

            // Miktar varsayılan olarak 1 gelir
            Miktar = 1;
            // Recomputes the tare for the stock and unit that are now in place, after the quantity
            // reset.
            DaraHesapla();

            // The party is matched by trimmed code, ignoring case, against the stock's freshly
            // loaded parties. No match leaves the current party.
            if (!string.IsNullOrWhiteSpace(row.PartiNo))
            {
                // For example, a row with PartiNo " p12 " matches a party with code "P12".
                var parti = Partiler.FirstOrDefault(p => string.Equals(p.PartiKodu?.Trim(), row.PartiNo.Trim(), StringComparison.OrdinalIgnoreCase));
                if (parti != null) SeciliParti = parti;
            }

            // These fields are read by EtiketYazdir and passed to the label window.
            _uretimIsEmriId     = row.IsEmriId;
            _uretimIsEmriNo     = row.IsEmriNo;
            // An ID of 0 means there is no link, and it is stored as null.
            _uretimSiparisId    = row.SiparisId != 0 ? row.SiparisId : null;
            _uretimSiparisDetayId = row.SiparisDetayId != 0 ? row.SiparisDetayId : null;
            _uretimMusteriId    = row.MusteriId != 0 ? row.MusteriId : null;

            // With an order selected, the grid shows only that order's movements.
            LoadHareketler();

            // Seçili siparişin satırlarını yükle
            LoadSiparisSatirlari(row);

            // Otomatik seçimde (etiket kaydı sonrası liste yenileme) bilgi penceresi açılmaz
            if (_otomatikIsEmriSecim)
                return;

            // İş emri miktarı aşıldı / tamamlandı bilgilendirmesi
            if (row.UretilenMiktar > row.Miktar)
            {
                // Produced above planned shows a warning, but only as information. It is
                // EtiketYazdir that refuses to go past the remaining quantity. For example,
                // planned 10 and produced 12 shows this popup.
                BilgiMesajWindow.Goster("Planlanan Miktar Aşılıyor",
                    $"Bu iş emri için planlanan miktar aşılıyor.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}\n\nÜretime devam edebilirsiniz; bu yalnızca bir bilgilendirmedir.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
            else if (row.Miktar > 0 && row.UretilenMiktar == row.Miktar)
            {
                // Shown only when the plan is positive and the produced amount equals it exactly.
                // For example, 10 of 10 shows this, while 0 of 0 shows nothing.
                BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"Bu iş emri için planlanan miktar tamamlandı.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}",
                    BilgiMesajWindow.BilgiTipi.Basari);
            }
        }

        /// <summary>
        /// Sezonun stoklarını yükler.
        /// </summary>
       private void LoadStoklar()
{
    // Any failure leaves the previous stock list in place. The finally block clears the filtering
    // flag in every case.
    try
    {
        // Connection string of the current session.
        var connStr = CurrentUserSession.ConnectionString;
        // Firm number used in the stock view name.
        int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
        var stoklar = new List<StokDto>();
        // Null when no season parameter exists or the criterion is rejected. The base query is
        // then used without extra filtering.
        string ekKriter = null;
        
        // With no season nothing is loaded, so Stoklar and the search cache keep their previous
        // content.
        if (SeciliSezon != null)
        {
            // Sezonun üretim parametresindeki StokEkKriter stok listesini süzer.
            // Kriter güvenlik denetiminden geçmezse null döner ve yok sayılır.
            using (var context = new IxvonorDbContext(connStr))
            {
                // The season parameter row is matched by exact code, without trimming, and only
                // production-type active rows count.
                var sezonParam = context.Set<IxvonorSezonParametreleri>()
                    .FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText
                        && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.Uretim
                        && sp.Aktif);
                // The raw criterion goes through KriterGuvenlik.Temizle before it is added to the
                // SQL.
                if (sezonParam != null && !string.IsNullOrWhiteSpace(sezonParam.StokEkKriter))
                    ekKriter = Services.KriterGuvenlik.Temizle(sezonParam.StokEkKriter, "IsEmriUretim.StokEkKriter");
            }

            // Stocks are read straight from the firm's view, ordered by name.
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                // KriterGuvenlik.WhereEkle adds the criterion to the base query.
                string sql = Services.KriterGuvenlik.WhereEkle(
                    $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKADI",
                    ekKriter);
                // Each row becomes a StokDto with reference, code and name.
                using (var cmd = new SqlCommand(sql, conn))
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

                // Cache'e ekle
                _cachedStoklar = stoklar;
                
                // UI thread'inde update
                _isFilteringStoklar = true;
                // With the flag set, a null from the ComboBox during Clear is ignored. A lone
                // stock auto-selected here also does not re-filter, because FiltreleStoklar
                // returns early.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                   Stoklar.Clear();
                   foreach (var stok in stoklar)
                       Stoklar.Add(stok);
                   // A season with a single stock selects it at once. Parties, units, tare and
                   // crate count then follow through the setter.
                   if (stoklar.Count == 1)
                       SeciliStok = stoklar[0];
                });
                // Cleared here and again in finally, so an exception during the UI update cannot
                // leave stock search switched off.
                _isFilteringStoklar = false;
            }
        }
    }
    catch (Exception)
    {
    }
    finally
    {
        // Makes sure stock search is not left switched off after any failure.
        _isFilteringStoklar = false;
    }
}

        /// <summary>
        /// Üretici combo box arama - cache'den filtrele ve UI thread'inde update.
        /// </summary>
        private void FiltreleUreticiler()
        {
            // Errors are shown in StatusMessage instead of being swallowed.
            try
            {
                // A nested call during a refill returns at once.
                if (_isFilteringUreticiler) return;
                // Nothing happens until LoadUreticiler has filled the cache.
                if (_cachedUreticiler == null) return;
                // Bulanık (karakter sırası korunarak) arama
                var filtrelenmis = FuzzySearch.Search(_cachedUreticiler, UreticiArama,
                    u => u.Kodu ?? "",
                    u => u.Unvan ?? "",
                    u => u.DisplayText ?? "");

                // While set, the ComboBox's null during Clear is ignored, and a lone match is
                // selected without running the GGN rule.
                _isFilteringUreticiler = true;
                // The filtered producers replace the visible list on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();
                    foreach (var u in filtrelenmis)
                        Ureticiler.Add(u);
                    // A search that leaves one producer selects it.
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
                // Always cleared, including after the early returns above.
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Bölge combo box arama - cache'den filtrele ve UI thread'inde update.
        /// </summary>
        private void FiltreleBolgeler()
        {
            try
            {
                // A nested call during a refill returns at once.
                if (_isFilteringBolgeler) return;
                // Nothing happens until LoadLookupVerileri has filled the region cache.
                if (_cachedBolgeler == null) return;
                // Bulanık arama
                var filtrelenmis = FuzzySearch.Search(_cachedBolgeler, BolgeArama,
                    b => b.Kodu ?? "",
                    b => b.Adi ?? "");

                // While set, SeciliBolge ignores the null the ComboBox pushes while the list is
                // cleared.
                _isFilteringBolgeler = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();
                    foreach (var b in filtrelenmis)
                        Bolgeler.Add(b);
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
        /// Plaka combo box arama - cache'den filtrele ve UI thread'inde update.
        /// </summary>
        private void FiltrelePlakalar()
        {
            try
            {
                // A nested call during a refill returns at once.
                if (_isFilteringPlakalar) return;
                // With no firm selected the cache is null, and typing in the plate box changes
                // nothing.
                if (_cachedPlakalar == null) return;
                // Case-insensitive substring search on the plate code and, when present, the
                // description. For example, "ab" matches "34AB123". Blank text restores the firm's
                // full plate list.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama)
                    ? _cachedPlakalar
                    : _cachedPlakalar.Where(p => p.Kodu.ToLower().Contains(PlakaArama.ToLower()) ||
                                               (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower())))
                            .ToList();

                // While set, SeciliPlaka ignores the null from the ComboBox during Clear.
                _isFilteringPlakalar = true;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();
                    foreach (var p in filtrelenmis)
                        Plakalar.Add(p);
                    // A search that leaves one plate selects it.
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
        /// StokKodu combo box arama - cache'den filtrele ve UI thread'inde update.
        /// </summary>
        private void FiltreleStoklar()
        {
            // Unlike the other searches, this one has no try/finally. The flag is cleared in the
            // normal flow at the end.
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");
            
            // Returns while LoadStoklar, LoadLookupVerileri or an outer call is refilling Stoklar.
            // This stops the loop where selecting a stock rewrites StokArama.
            if (_isFilteringStoklar) return;
            // No search is possible until LoadStoklar has filled the cache.
            if (_cachedStoklar == null) return;
            
            // The search text is trimmed and lower-cased once, then compared with the lower-cased
            // code and name.
            var arama = StokArama?.Trim().ToLower();
            // Blank text shows the whole cached list. For example, "elm" keeps any stock whose
            // code or name contains "elm" in any case.
            var filtrelenmis = string.IsNullOrWhiteSpace(arama)
                ? _cachedStoklar
                : _cachedStoklar.Where(s =>
                    (s.StokKodu?.ToLower().Contains(arama) ?? false) ||
                    (s.StokAdi?.ToLower().Contains(arama) ?? false))
                .ToList();

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");

            // Protects SeciliStok from the null the ComboBox pushes while Stoklar is cleared.
            _isFilteringStoklar = true;
            // The filtered stocks replace the visible list on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();
                foreach (var s in filtrelenmis)
                    Stoklar.Add(s);
                // For example, typing until only "ELMA 1KG" is left queues its selection. The
                // setter then writes its code back into StokArama, which filters again to that
                // same single stock.
                if (filtrelenmis.Count == 1)
                {
                    LogToFile("[FiltreleStoklar] Tek sonuç bulundu, SeciliStok set edilecek: " + filtrelenmis[0].StokKodu);
                    // Bir sonraki UI cycle'de ata (combo'daki Text update'ı tamamlansın)
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            SeciliStok = filtrelenmis[0];
                        }));
                }
            });
            
            // The flag is cleared before the queued Background selection runs, so that selection
            // is not taken for a refill.
            _isFilteringStoklar = false;
            LogToFile("[FiltreleStoklar] END");
        }

        /// <summary>
        /// Seçili iş emrinin siparişine ait tüm satırları Sipariş Detay tablosuna yükler.
        /// </summary>
        private void LoadSiparisSatirlari(UretimIsEmriSatiri row)
        {
            // Errors are swallowed, and the table stays empty after the clear below.
            try
            {
                // The old order's lines are cleared first, so a failed load never shows them under
                // the new order.
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";

                // A row with neither an order nor an order line has no lines to show.
                if (row == null || (row.SiparisId <= 0 && row.SiparisDetayId <= 0)) return;

                var connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var satirlar = new List<SiparisSatirDetay>();

                // When an order-line ID exists, the order is found through a subquery on that
                // line, so the line ID alone is enough. Otherwise the order ID is used directly.
                string siparisFilter = row.SiparisDetayId > 0
                    ? "(SELECT TOP 1 dd.SIPARISID FROM IXVONOR_SIPARISDETAY dd WHERE dd.LOGICALREF = @detay)"
                    : "@s";

                // Only active lines are listed, in LOGICALREF order. Stock, unit and party names
                // come through left joins, so a line without a match still appears with empty
                // names.
                string sql = $@"
                    SELECT d.LOGICALREF, s.STOKKODU, s.STOKADI, d.MIKTAR, b.BIRIMKODU, p.PARTIKODU, d.ACIKLAMA
                    FROM IXVONOR_SIPARISDETAY d
                    LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON d.STOKID = s.LOGICALREF
                    LEFT JOIN VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} b ON d.BIRIMID = b.LOGICALREF AND b.STOKID = d.STOKID
                    LEFT JOIN IXVONOR_PARTILER p ON d.PARTIID = p.LOGICALREF
                    WHERE d.SIPARISID = {siparisFilter} AND ISNULL(d.AKTIF,0) = 1
                    ORDER BY d.LOGICALREF";

                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // Both parameters are always added. Only the one named in the chosen
                        // filter is used by the query.
                        cmd.Parameters.AddWithValue("@s", row.SiparisId);
                        cmd.Parameters.AddWithValue("@detay", row.SiparisDetayId);
                        using (var rd = cmd.ExecuteReader())
                        {
                            // Lines are numbered from 1 in read order, for the SiraNo column.
                            int i = 0;
                            while (rd.Read())
                            {
                                i++;
                                satirlar.Add(new SiparisSatirDetay
                                {
                                    SiraNo      = i,
                                    StokKodu    = rd["STOKKODU"]?.ToString(),
                                    StokAdi     = rd["STOKADI"]?.ToString(),
                                    BirimKodu   = rd["BIRIMKODU"]?.ToString(),
                                    Miktar      = rd["MIKTAR"]  != DBNull.Value ? Convert.ToDouble(rd["MIKTAR"]) : 0,
                                    PartiNo     = rd["PARTIKODU"]?.ToString(),
                                    Aciklama    = rd["ACIKLAMA"]?.ToString(),
                                    MusteriGosterim = row.MusteriGosterim
                                });
                            }
                        }
                    }
                } // conn closes

                // Rows are added to the existing collection on the thread that called this method.
                foreach (var s in satirlar) SiparisSatirlari.Add(s);

                // A NULL quantity was read as 0, so it adds nothing to the total.
                double toplamMiktar = satirlar.Sum(x => x.Miktar);
                // For example, lines of 10, 20 and 5.5 give "3 satır" and a total of 35.50 in the
                // current culture's N2 format.
                SiparisDetayOzet = $"{row.SiparisNo}  ·  {row.MusteriGosterim}  ·  {satirlar.Count} satır  ·  Toplam {toplamMiktar:N2}";
            }
            catch (Exception) { /* log sessiz */ }
        }

        /// <summary>
        /// Üreticileri müşteri view'ından LOGICALREF ile birlikte yükler.
        /// </summary>
        private void LoadUreticiler()
        {
            // Errors are reported in StatusMessage, and the finally block clears the filtering
            // flag.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                // An empty connection string is reported and nothing is loaded.
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                // Seçili sezon parametresindeki üretici ek kriteri
                string ureticiEkKriter = UreticiEkKriteriOku();
                // Producers are read from the firm's customer view, ordered by title, with the
                // season's extra producer criterion added.
                string sql = Services.KriterGuvenlik.WhereEkle(
                    $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", ureticiEkKriter);

                var ureticiler = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(sql, conn))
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

                    // This is the only place where the producer search cache is refreshed.
                    _cachedUreticiler = ureticiler;
                    // While set, a lone producer is selected without running the GGN rule, and the
                    // ComboBox's null during Clear is ignored.
                    _isFilteringUreticiler = true;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();
                        foreach (var u in ureticiler)
                            Ureticiler.Add(u);
                        if (ureticiler.Count == 1)
                            SeciliUretici = ureticiler[0];

                        StatusMessage = $"{ureticiler.Count} üretici yüklendi";
                    });
                    // Cleared in the normal flow and again in finally.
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
        /// Sezon seçiliyken tüm lookup tablolarını (depo, sele, palet, bölge, kalite, vardiya, çeşit, GGN,
        /// lojistik, plaka, üretici) toplu yükler. Depo listesi sezonun üretim parametresindeki
        /// depo kriteriyle süzülür.
        /// </summary>
        public void LoadLookupVerileri()
        {
            // Errors are reported in StatusMessage. This method has no finally block for the
            // filtering flags it sets further down.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                // Firm number used in the depot and customer view names.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // Seçili sezonun üretim parametresindeki depo kriteri
                string depoKriter = null;
                string kriterOzeti = "";
                // The depot criterion is looked for only when a season is selected.
                if (SeciliSezon != null)
                {
                    string sezonKodu = (SeciliSezon.DisplayText ?? "").Trim();
                    using (var context = new IxvonorDbContext(connStr))
                    {
                        // All active production-type parameter rows are loaded, so their code can
                        // be compared in memory with trimming and case-insensitive matching.
                        var allUretimParams = context.Set<IxvonorSezonParametreleri>()
                            .Where(sp => sp.EvrakTipi == NorveliaVeLogoEvrakTipi.Uretim && sp.Aktif)
                            .ToList();
                        // The first matching row that has a non-empty depot criterion wins. Other
                        // columns of that row are not used here.
                        var sezonParam = allUretimParams
                            .Where(sp => string.Equals((sp.Kodu ?? "").Trim(), sezonKodu, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault(sp => !string.IsNullOrWhiteSpace(sp.DepoEkKriter));
                        if (sezonParam != null)
                        {
                            // Any raw criterion goes through KriterGuvenlik.Temizle before it
                            // reaches the SQL.
                            depoKriter = Services.KriterGuvenlik.Temizle(sezonParam.DepoEkKriter, "DepoEkKriter");
                        }

                        // Reported in StatusMessage at the end, so it is visible which criterion
                        // the depot list was filtered with.
                        kriterOzeti = $"Sezon='{sezonKodu}', Uretim param sayısı={allUretimParams.Count}, Kriter={(string.IsNullOrWhiteSpace(depoKriter) ? "YOK" : depoKriter)}";
                    }
                }

                // Fallback: sezon parametresinde depo kriteri yoksa, evrak tipi kriterlerinden
                // üretim için en son tanımlananı kullan
                if (string.IsNullOrWhiteSpace(depoKriter))
                {
                    // The fallback takes the newest active production-type row in
                    // EvrakTipiKriterler. Its depot criterion is used only when that row has one.
                    using (var context = new IxvonorDbContext(connStr))
                    {
                        var anyDepoKriter = context.EvrakTipiKriterler
                            .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.Uretim && x.Aktif)
                            .OrderByDescending(x => x.LogicalRef)
                            .FirstOrDefault();
                        if (anyDepoKriter != null && !string.IsNullOrWhiteSpace(anyDepoKriter.DepoEkKriter))
                        {
                            depoKriter = Services.KriterGuvenlik.Temizle(anyDepoKriter.DepoEkKriter, "DepoEkKriter");
                        }
                    }
                }

                // DEPOLAR — depo view'ından, kriterle süzülerek
                var depolar = new List<IxvonorAdresler>();
                // Depots are queried whether or not a season is selected. They reach the UI only
                // inside the season branch below.
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // Depots are read from the firm's view, ordered by name, with the chosen
                    // criterion added.
                    string sqlDepo = Services.KriterGuvenlik.WhereEkle(
                        $"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}" + " ORDER BY DEPOADI ASC", depoKriter);

                    using (var cmd = new SqlCommand(sqlDepo, conn))
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // The depot row's LOGICALREF fills both LogicalRef and DepoId. DEPONO
                            // fills both DepoNo and Code.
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
                } // conn closes

                // Without a selected season, none of the lists below is reloaded and the screen
                // keeps its previous lookups.
                if (SeciliSezon != null)
                {
                    using (var context = new IxvonorDbContext(connStr))
                    {
                        // Crates, transpallets and pallets are sorted by weight. The other lists
                        // are sorted by code.
                        var seleler = context.Set<IxvonorSeleler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        var transpaletler = context.Set<IxvonorTransPaletler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        var paletler = context.Set<IxvonorPaletler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        var bolgeler = context.Set<IxvonorBolgeler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var kaliteler = context.Set<IxvonorKaliteKodlari>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var vardiyalar = context.Set<IxvonorVardiyalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // ÇEŞİT — seçili sezona ait çeşitler
                        var cesitler = context.Set<IxvonorCesitler>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Every active GGN is loaded. UreticiyeGoreGgnSec later moves the chosen
                        // producer's GGNs to the front.
                        var ggnLotNolar = context.Set<IxvonorGgnLotNolar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var plakalar = context.Set<IxvonorPlakalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // ÜRETİCİLER — müşteri view'ından, sezonun üretici ek kriteriyle
                        var firmaNoForMusteri = CurrentUserSession.SeciliFirmaNo ?? 126;
                        // The producer list is read again here with the same criterion as in
                        // LoadUreticiler. This copy does not refresh _cachedUreticiler.
                        var allUreticiler = new List<MusteriDisplayItem>();
                        // The extra producer criterion is re-read from the season parameters on
                        // every lookup reload.
                        string ureticiEkKriter = UreticiEkKriteriOku();
                        using (var conn = new SqlConnection(connStr))
                        {
                            conn.Open();
                            // Customer view query for the producer list, with the extra criterion
                            // added.
                            string sqlMusteri = Services.KriterGuvenlik.WhereEkle(
                                $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNoForMusteri} ORDER BY UNVAN", ureticiEkKriter);
                            using (var cmdMusteri = new SqlCommand(sqlMusteri, conn))
                            using (var rdrMusteri = cmdMusteri.ExecuteReader())
                            {
                                while (rdrMusteri.Read())
                                {
                                    allUreticiler.Add(new MusteriDisplayItem
                                    {
                                        LogicalRef = Convert.ToInt32(rdrMusteri["LOGICALREF"]),
                                        Kodu = rdrMusteri["KODU"]?.ToString(),
                                        Unvan = rdrMusteri["UNVAN"]?.ToString()
                                    });
                                }
                            }
                        }

                        // Cache'e ekle (filtreleme için)
                        _cachedBolgeler = bolgeler;

                        // All four flags are raised while the lists are cleared and refilled.
                        // Nulls pushed by the ComboBoxes are then ignored, the search handlers do
                        // not run, and an auto-selected lone producer does not trigger the GGN
                        // rule.
                        _isFilteringBolgeler = true;
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;

                        // All lists are replaced in one UI-thread pass. A list with exactly one
                        // entry selects it.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // UI Collection'lara ekle (filtreleme yok)
                            Seleler.Clear(); foreach (var x in seleler) Seleler.Add(x);
                            // Auto-selecting a single crate, transpallet or pallet recomputes net
                            // through its setter.
                            if (seleler.Count == 1) SeciliSele = seleler[0];

                            Transpaletler.Clear(); foreach (var x in transpaletler) Transpaletler.Add(x);
                            if (transpaletler.Count == 1) SeciliTranspalet = transpaletler[0];

                            Paletler.Clear(); foreach (var x in paletler) Paletler.Add(x);
                            if (paletler.Count == 1) SeciliPalet = paletler[0];

                            Depolar.Clear(); foreach (var x in depolar) Depolar.Add(x);
                            if (depolar.Count == 1) SeciliDepo = depolar[0];

                            Bolgeler.Clear(); foreach (var x in bolgeler) Bolgeler.Add(x);
                            if (bolgeler.Count == 1) SeciliBolge = bolgeler[0];

                            Kaliteler.Clear(); foreach (var x in kaliteler) Kaliteler.Add(x);
                            if (kaliteler.Count == 1) SeciliKalite = kaliteler[0];

                            Vardiyalar.Clear(); foreach (var x in vardiyalar) Vardiyalar.Add(x);
                            if (vardiyalar.Count == 1) SeciliVardiya = vardiyalar[0];
                            // After the single-entry rule, VardiyaYardimcisi.SecVardiya may pick a
                            // shift from the list. Any non-null result overrides the selection.
                            var otomatikVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                            if (otomatikVardiya != null) SeciliVardiya = otomatikVardiya;

                            Cesitler.Clear(); foreach (var x in cesitler) Cesitler.Add(x);
                            if (cesitler.Count == 1) SeciliCesit = cesitler[0];

                            GgnLotNolar.Clear(); foreach (var x in ggnLotNolar) GgnLotNolar.Add(x);
                            if (ggnLotNolar.Count == 1) SeciliGgnLotNo = ggnLotNolar[0];

                            LojistikFirmalari.Clear(); foreach (var x in lojistikFirmalari) LojistikFirmalari.Add(x);
                            // Selecting a lone firm runs LoadPlakalar for it. The next line then
                            // replaces Plakalar with every active plate, while the search cache
                            // keeps that firm's plates.
                            if (lojistikFirmalari.Count == 1) SeciliLojistikFirma = lojistikFirmalari[0];

                            // Plakalar shows all active plates here, not only those of the
                            // selected firm.
                            Plakalar.Clear(); foreach (var x in plakalar) Plakalar.Add(x);
                            if (plakalar.Count == 1) SeciliPlaka = plakalar[0];

                            // The freshly read producers replace the visible list, but search
                            // still uses the cache from LoadUreticiler.
                            Ureticiler.Clear(); foreach (var x in allUreticiler) Ureticiler.Add(x);
                            if (allUreticiler.Count == 1) SeciliUretici = allUreticiler[0];
                        });

                        // Cleared only in the normal flow. If an exception is thrown above, these
                        // flags stay set.
                        _isFilteringBolgeler = false;
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;

                        // Shows the depot count together with the criterion summary built above.
                        StatusMessage = $"Depo: {depolar.Count} adet | {kriterOzeti}";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Lookup yükleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Sadece Lojistik Firmaları yeniler.
        /// Plakalar seçili firmaya göre LoadPlakalar() ile gelir.
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            // Errors are swallowed, and the current list stays on screen.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                using (var context = new IxvonorDbContext(connStr))
                {
                    // Refreshes the firm list only. Neither the selected firm nor the plate list
                    // is touched.
                    var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    // The list is replaced on the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        LojistikFirmalari.Clear();
                        foreach (var x in lojistikFirmalari) LojistikFirmalari.Add(x);
                    });
                }
            }
            catch (Exception) { /* sessiz */ }
        }

        /// <summary>
        /// Sadece GGN Lot No listesini yeniler.
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            // Errors are swallowed, and the current list stays on screen.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                using (var context = new IxvonorDbContext(connStr))
                {
                    var ggnLotNolar = context.Set<IxvonorGgnLotNolar>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    // The list comes back in code order, without moving the current producer's
                    // GGNs to the front.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        GgnLotNolar.Clear();
                        foreach (var x in ggnLotNolar) GgnLotNolar.Add(x);
                    });
                }
            }
            catch (Exception) { /* sessiz */ }
        }

        /// <summary>
        /// Reloads the parties of the selected stock. It is called from the SeciliStok setter and
        /// after PartiEkle closes.
        /// </summary>
        public void LoadPartiler()
        {
            try
            {
                // With no stock the list is cleared, but SeciliParti keeps its value.
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Only active parties of this stock, ordered by party code.
                    var partiler = context.Set<IxvonorPartiler>()
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var p in partiler)
                            Partiler.Add(p);
                        // A stock with a single party selects it at once.
                        if (partiler.Count == 1)
                            SeciliParti = partiler[0];
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reloads the units of the selected stock. The first unit is always selected, and that
        /// triggers the recipe tare and the PALET rule.
        /// </summary>
        private void LoadBirimler()
        {
            try
            {
                // With no stock the list is cleared, but SeciliBirim keeps its value.
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                var connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // Units are read in SIRANO order, so the first row is the unit that gets
                    // selected.
                    string sql = $@"
                        SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO
                        FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo}
                        WHERE STOKID = @StokRef
                        ORDER BY SIRANO ASC";

                    using (var cmd = new SqlCommand(sql, conn))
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

                        // The list is replaced on the UI thread.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Birimler.Clear();
                            foreach (var b in birimler)
                                Birimler.Add(b);
                            // When the stock has any units, the one with the lowest SIRANO is
                            // selected, even if another unit was selected before.
                            if (birimler.Count > 0)
                                SeciliBirim = birimler[0];
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the selected firm's plates into both the visible list and the search cache. It is
        /// called whenever SeciliLojistikFirma is set.
        /// </summary>
        public void LoadPlakalar()
        {
            try
            {
                // With no firm, the null cache turns off plate search until a firm is chosen.
                if (SeciliLojistikFirma == null)
                {
                    Plakalar.Clear();
                    _cachedPlakalar = null;
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Only active plates of the firm are loaded, in the order the database returns
                    // them.
                    var plakalar = context.Set<IxvonorPlakalar>()
                        .Where(p => p.LojistikId == SeciliLojistikFirma.LogicalRef && p.Aktif)
                        .ToList();

                    // Cache'e kaydet (arama filtreleme için)
                    _cachedPlakalar = plakalar;

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var p in plakalar)
                            Plakalar.Add(p);
                        if (plakalar.Count == 1)
                            SeciliPlaka = plakalar[0];
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns the chosen shortcut into a start and end time and reloads the grid. Every range
        /// ends one tick before tomorrow's midnight.
        /// </summary>
        private void UygulaTarihFiltresi()
        {
            // Every shortcut is measured from the start of today.
            DateTime bugun = DateTime.Today;

            switch (SeciliTarihFiltre)
            {
                // Today only, from 00:00 to the last tick of the day.
                case "Bugun":
                    _tarihFiltreBaslangic = bugun;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                // Yesterday and today.
                case "Son2Gun":
                    _tarihFiltreBaslangic = bugun.AddDays(-1);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                // This week, counted from Sunday.
                case "BuHafta":
                    // DayOfWeek is 0 on Sunday. For example, on a Wednesday it is 3, so the range
                    // starts on the Sunday three days earlier. On a Sunday the range is today
                    // only.
                    DateTime haftaBaslangic = bugun.AddDays(-(int)bugun.DayOfWeek);
                    _tarihFiltreBaslangic = haftaBaslangic;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                // Fourteen days back plus today gives fifteen calendar days.
                case "Son15Gun":
                    _tarihFiltreBaslangic = bugun.AddDays(-14);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                // An unknown shortcut keeps the current range.
                default:
                    break;
            }

            OnPropertyChanged(nameof(TarihFiltreBaslangic));
            OnPropertyChanged(nameof(TarihFiltreBitis));
            // The grid is reloaded even when the range did not change.
            LoadHareketOzeti();
        }

        /// <summary>
        /// Kept as a separate name for the movement-grid reload. Its callers go through here to
        /// LoadHareketler.
        /// </summary>
        private void LoadHareketOzeti()
        {
            LoadHareketler();
        }
        #endregion

        #region Teraziden Oku
        /// <summary>
        /// async void because it is bound to a command. The serial port is read on a worker thread
        /// until three consecutive readings agree, and the result is written back on the UI thread.
        /// Several guards show their own message and end the method before the port is opened.
        /// </summary>
        private async void TerazidenOku()
        {
            // Reading the scale for a deleted movement is refused.
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;

            // Stok seçili olmadan tartım yapılmaz.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster(
                    "Stok Seçilmedi",
                    "Tartım yapmadan önce üretilecek stoğu (iş emrini) seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Miktar 0 ile tartım yapılmaz.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster(
                    "Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // The finally block at the end clears TeraziOkuyor on every path, which turns the
            // scale button back on.
            try
            {
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // The port name comes from the user session, so each workstation can use its own
                // scale port.
                string portName = CurrentUserSession.ComPortNumarasi;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    StatusMessage = "Hata: KIOSK port numarası tanımlı değil.";
                    TeraziOkuyor = false;
                    return;
                }

                // The await keeps the UI responsive. Every UI change inside this block goes
                // through Dispatcher.Invoke.
                await Task.Run(async () =>
                {
                    // Son üç okuma; üçü birbirine eşitse değer stabil kabul edilir
                    var sonUcOlcum = new List<double>();

                    // 9600 baud, 8 data bits, no parity, one stop bit, no handshake. A 500 ms read
                    // timeout stops ReadLine from waiting forever on a silent scale.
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

                    // Failure to open the port is reported in its own dialog, with the port name
                    // and the exception message.
                    try
                    {
                        if (!sp.IsOpen) sp.Open();
                    }
                    catch (Exception ex)
                    {
                        // The exception is copied into a local so that the dispatcher lambda uses
                        // that copy.
                        Exception ex_capture = ex;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            BilgiMesajWindow.Goster(
                                "Terazi Bağlantı Hatası",
                                "Teraziye bağlanırken hata oluştu:\n\n" + ex_capture.Message +
                                "\n\nPort: " + portName +
                                "\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = "Hata: Teraziye bağlanılamadı - " + ex_capture.Message;
                            TeraziOkuyor = false;
                        });
                        // Ends the worker lambda. The outer finally still clears TeraziOkuyor.
                        return;
                    }

                    try
                    {
                        // Counts non-blank lines, whether they parse or not. Blank lines neither
                        // count nor wait.
                        int denemeSayisi = 0;
                        // At most 30 counted lines, each followed by a one-second pause, so a
                        // scale that never settles gives up after about 30 seconds.
                        while (denemeSayisi < 30)
                        {
                            // ReadLine throws when no line ends within the timeout. That exception
                            // ends the whole reading through the catch below.
                            string message = sp.ReadLine();

                            // Blank lines are skipped with no delay and are not counted as
                            // attempts.
                            if (!string.IsNullOrWhiteSpace(message))
                            {
                                // A line the parser cannot read gives null. It still counts as an
                                // attempt, but it does not change the last-three window.
                                double? okunanAgirlik = ParseTeraziDegeri(message);

                                if (okunanAgirlik.HasValue)
                                {
                                    // Only the last three parsed values are kept. The oldest one
                                    // leaves when a fourth arrives.
                                    sonUcOlcum.Add(okunanAgirlik.Value);
                                    // Removing from the front keeps the window in arrival order.
                                    if (sonUcOlcum.Count > 3)
                                        sonUcOlcum.RemoveAt(0);

                                    // Stable means each neighbouring pair differs by less than
                                    // 0.01. For example, 12.50, 12.50, 12.505 passes, while 12.40,
                                    // 12.50, 12.50 does not and needs one more 12.50.
                                    if (sonUcOlcum.Count == 3 &&
                                        Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]) < 0.01 &&
                                        Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]) < 0.01)
                                    {
                                        // The newest of the three stable values is used.
                                        double sonuc = sonUcOlcum[2];
                                        // Runs on the UI thread. A return inside this lambda only
                                        // skips the assignments, and the return after it ends the
                                        // reading.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // ≤ 0 değerler geçersiz tartım sayılır
                                            if (sonuc <= 0)
                                            {
                                                TeraziOkundu = false;
                                                StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                BilgiMesajWindow.Goster(
                                                    "Geçersiz Tartım",
                                                    "Teraziden 0 kg okundu; işleme devam edilemez.\n\n" +
                                                    "Ürünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                    BilgiMesajWindow.BilgiTipi.Uyari);
                                                return;
                                            }

                                            // Set while TeraziOkuyor is still true, so the setter
                                            // does not mark the weight as manual. It does
                                            // recompute net.
                                            BrutAgirlik = sonuc;
                                            // Marks this weight as read from the scale for the
                                            // label window.
                                            IsManuelKayit = false;
                                            TeraziOkundu = true;
                                            StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                        });
                                        // Stops reading after a stable value, valid or not. The
                                        // port is closed in finally.
                                        return;
                                    }
                                }
                                
                                // Every non-blank line counts, parsed or not.
                                denemeSayisi++;
                                // Each counted line is followed by a one-second pause before the
                                // next read.
                                await Task.Delay(1000);
                            }
                            
                            // Checked inside the loop just after the increment, so the timeout
                            // message appears as soon as the 30th attempt is used up.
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
                        // The port is closed on every path, including timeouts and read errors, so
                        // the next reading can open it again.
                        if (sp.IsOpen) sp.Close();
                    }
                });
            }
            finally
            {
                // Runs even if the worker task throws, so the scale button always comes back.
                TeraziOkuyor = false;
            }
        }

        // Virgülle ayrılmış terazi satırının 4. alanındaki ilk sayı okunur.
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                // Only the fourth comma-separated field is used, cut at its first space. For
                // example, "A,B,C, 12.50 kg" gives 12.50. Lines with fewer than four fields give
                // null. A blank fourth field makes the inner split empty, and the resulting index
                // error is caught as null. TryParse uses the invariant culture, so a dot is the decimal separator.
                string[] parcalar = message.Split(',');
                // With fewer than four comma-separated fields, the parse is never attempted and
                // the method returns null.
                if (parcalar.Length >= 4 &&
                    double.TryParse(parcalar[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0],
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                        out double deger))
                    return deger;
            }
            catch { /* ayrıştırılamayan satır atlanır */ }
            // TerazidenOku skips a null line, but counts it as one of its 30 attempts.
            return null;
        }
        #endregion

        #region Mevcut kodla çakışmayan üretim yardımcıları

        // Bölge/kalite/çeşit için hızlı tanım ekleme; kayıttan sonra lookup'lar yenilenir.
        private void TanimEkle(string tip)
        {
            // Opens the quick-add dialog for the given definition type with the current season's
            // reference. A successful save reloads every lookup list, and messages go to
            // StatusMessage.
            Helpers.TanimHizliEkle.Ac(tip, SeciliSezon?.LogicalRef, () => LoadLookupVerileri(), m => StatusMessage = m);
        }

        /// <summary>
        /// Adds a GGN for the current producer and tries to select it after the lists are reloaded.
        /// </summary>
        private void GgnLotNoEkle()
        {
            try
            {
                // The dialog is modal, so the reload below runs only after it closes.
                var window = new GgnLotNoEkleWindow();
                // The dialog is prefilled with the current producer's code and title. Either may
                // be null when no producer is selected.
                var viewModel = new GgnLotNoEkleViewModel(_seciliUretici?.Kodu, _seciliUretici?.Unvan);
                window.DataContext = viewModel;
                window.ShowDialog();
                // The reload creates new GGN objects. That is why the new entry is looked up by
                // LogicalRef and not kept by reference.
                LoadLookupVerileri();
                // Yeni eklenen GGN yenilenen listede varsa otomatik seçilir
                if (viewModel.SecilecekLogicalRef.HasValue)
                {
                    // The reload happens only with a selected season. Without one, the new GGN is
                    // not in GgnLotNolar and nothing is selected.
                    var taze = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == viewModel.SecilecekLogicalRef.Value);
                    if (taze != null)
                        SeciliGgnLotNo = taze;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Adds a party for the selected stock and then reloads that stock's parties.
        /// </summary>
        private void PartiEkle()
        {
            try
            {
                // A party belongs to a stock, so one must be chosen first.
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var window = new PartiEkleWindow();
                var viewModel = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                window.DataContext = viewModel;
                window.ShowDialog();
                // After the dialog closes the parties are reloaded. If the stock now has a single
                // party, it is selected.
                LoadPartiler();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Closes the screen hosting this view model.
        /// </summary>
        private void Kapat()
        {
            try
            {
                // Closes the first open IsEmriUretimWindow. When none is open, nothing happens.
                var window = Application.Current.Windows
                    .OfType<IsEmriUretimWindow>()
                    .FirstOrDefault();
                window?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Kayıt (yazdır/güncelle) ön koşulu: listeden gerçek bir stok ve bir depo seçilmiş olmalı.
        /// </summary>
        private bool StokVeDepoZorunluUyar()
        {
            // Returns true when it showed a warning, so callers stop when the result is true. A
            // stock typed but not chosen from the list fails here.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster(
                    "Stok Zorunlu",
                    "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                // Stock is checked before depot, so only one warning shows at a time.
                return true;
            }

            if (SeciliDepo == null)
            {
                BilgiMesajWindow.Goster(
                    "Depo Zorunlu",
                    "Kayıt için bir depo seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            // False means both requirements are met and the caller may continue.
            return false;
        }

        /// <summary>
        /// Kayıt (yazdır/güncelle) ön koşulu: miktar ve brüt ağırlık 0'dan büyük olmalı.
        /// </summary>
        private bool TartimZorunluUyar()
        {
            // Checked only before printing. Guncelle does not call this method.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster(
                    "Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            if (BrutAgirlik <= 0)
            {
                BilgiMesajWindow.Goster(
                    "Geçersiz Ağırlık",
                    "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Seçili iş emri (varsa) için miktar aşımı kontrolü. Kalan miktar 0 (veya daha az)
        /// ya da girilen miktar kalanı geçiyorsa uyarı verip işlemi durdurur.
        /// </summary>
        private bool IsEmriMiktarAsimiUyar()
        {
            // Unlike the popups in OnUretimIsEmriSecildi, this check blocks the print.
            var secili = SeciliUretimIsEmri;
            // Printing without a selected work order has no quantity limit.
            if (secili == null) return false;

            // A finished or overrun work order takes no more labels.
            if (secili.KalanMiktar <= 0)
            {
                BilgiMesajWindow.Goster(
                    "İş Emri Tamamlandı",
                    $"'{secili.IsEmriNo}' iş emri tamamlanmış (Plan: {secili.Miktar:N2} {secili.BirimKodu}, Üretilen: {secili.UretilenMiktar:N2}).\n\n" +
                    "Bu iş emrine yeni üretim yapılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            // The entered quantity may not go beyond what is left. For example, with KalanMiktar
            // 5, a quantity of 6 is refused and 5 is allowed.
            if (Miktar > secili.KalanMiktar)
            {
                BilgiMesajWindow.Goster(
                    "İş Emri Miktarı Aşılıyor",
                    $"'{secili.IsEmriNo}' iş emrinde kalan miktar {secili.KalanMiktar:N2} {secili.BirimKodu}.\n" +
                    $"Girilen miktar: {Miktar:N2}\n\n" +
                    "İş emri miktarı aşılamaz; en fazla kalan miktar kadar üretim yapabilirsiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Özet grid'de silinmiş bir hareket seçiliyken teraziden okuma /
        /// etiket yazdırma / güncelleme yapılmaz.
        /// </summary>
        private bool SeciliHareketSilindiUyar(string islem)
        {
            // Only a selected grid row that is marked deleted blocks the action. With no
            // selection, nothing is blocked.
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                BilgiMesajWindow.Goster(
                    "Silinmiş Etiket",
                    $"Bu etiket silinmiş; {islem} işlemi yapılamaz.\n\n" +
                    "Silinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the form back onto the selected saved movement. The checks run in this order: a
        /// row is selected, it is not deleted, stock and depot are chosen, and the user confirms
        /// empty fields. Unlike printing, there is no tare or work-order quantity check.
        /// </summary>
        private void Guncelle()
        {
            if (SelectedHareketOzeti == null)
            {
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                BilgiMesajWindow.Goster(
                    "Kayıt Seçilmedi",
                    "Lütfen güncellemek için Hareket Özeti listesinden bir kayıt seçin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Deleted movements cannot be updated.
            if (SeciliHareketSilindiUyar("güncelleme")) return;
            if (StokVeDepoZorunluUyar()) return;
            // The same belge-number, unit and empty-field confirmations as printing. A refusal
            // cancels the update.
            if (!ValidateAndConfirmAlanlar("Güncelle")) return;

            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // The movement is read again from the database, so the lock and transfer flags
                    // checked next are current rather than taken from the grid.
                    var hareket = context.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);

                    if (hareket == null)
                    {
                        StatusMessage = "Hareket bulunamadı.";
                        BilgiMesajWindow.Goster(
                            "Kayıt Bulunamadı",
                            "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Aktarılmış veya araç yüklemede kilitlenmiş kayıt güncellenemez.
                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        BilgiMesajWindow.Goster(
                            "Kayıt Güncellenemez",
                            hareket.Aktarildi
                                ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                                : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Orijinal net/brüt boşsa güncelleme öncesi değerlerle doldurulur.
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // The pre-update weights are kept once. If either original is still 0,
                        // both are filled from the stored values. For example, a stored net of 480
                        // and gross of 520 become OrjNet 480 and OrjBrut 520 before the new
                        // weights overwrite them.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    // The form's weights replace the stored ones.
                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.Dara = HesaplananDara;
                    hareket.SeleSayisi = SeleSayisi;
                    // A quantity of 0 or less is saved as 1.
                    hareket.Miktar = Miktar > 0 ? Miktar : 1;
                    // Stock, unit, depot and season keep their stored values when the form has
                    // none selected. Most other lookups below are overwritten, with null when
                    // nothing is selected.
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    // The unit code is replaced only when the selected unit has one.
                    if (SeciliBirim?.BirimKodu != null)
                        hareket.BirimKodu = SeciliBirim.BirimKodu;

                    // Depot ID and number are written together, or not at all when no depot is
                    // selected.
                    if (SeciliDepo != null)
                    {
                        hareket.DepoId = SeciliDepo.LogicalRef;
                        hareket.DepoNo = SeciliDepo.DepoNo;
                    }
                    // The form's region selection is written to BolgeId.
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    hareket.KaliteId = SeciliKalite?.LogicalRef;
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    // The shift code is stored as text and also as a number when it parses. For
                    // example, "2" gives 2 and "A" gives 0.
                    if (SeciliVardiya?.Kodu != null)
                    {
                        hareket.VardiyaKodu = SeciliVardiya.Kodu;
                        // A code that does not parse as an integer stores 0 in the numeric column.
                        hareket.Vardiya = int.TryParse(SeciliVardiya.Kodu, out int v) ? v : 0;
                    }
                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.CesitId = SeciliCesit?.LogicalRef;
                    if (SeciliUretici != null || (hareket.UreticiId ?? 0) >= 0)
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    hareket.PartiId = SeciliParti?.LogicalRef;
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
                    // Stored as 0 when the session has no user.
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // One SaveChanges writes all the changes above together.
                    context.SaveChanges();

                    // Logs the update with the table name, movement reference, label number and
                    // new net weight.
                    Services.LogServisi.Aksiyon(
                        "IsEmriUretim", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, hareket.EtiketNumarasi,
                        $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

                    StatusMessage = "Hareket başarıyla güncellendi.";
                    BilgiMesajWindow.Goster(
                        "Güncellendi",
                        "Kayıt başarıyla güncellendi.",
                        BilgiMesajWindow.BilgiTipi.Basari);
                    // The grid is reloaded so the updated weights and totals appear.
                    LoadHareketOzeti();
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Keeps stock, lookups and work order for the next label, while resetting
                    // weights, quantity, crate count and the grid selection.
                    YazdirSonrasiHazirla(); // Güncelle sonrası da form temizlensin
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Güncelleme hatası: " + ex.Message;
                BilgiMesajWindow.Goster(
                    "Güncelleme Hatası",
                    "Kayıt güncellenemedi:\n\n" + ex.Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        // Çift basımda ikinci yazdırma 3 saniye boyunca engellenir
        private DateTime _sonEtiketBasmaZamani = DateTime.MinValue;

        /// <summary>
        /// Opens the label window with everything on the form. When the label is saved there, the
        /// work-order list is refreshed and the form is prepared for the next pallet.
        /// </summary>
        private void EtiketYazdir()
        {
            // A second click within 3 seconds of the last attempt is ignored without a message.
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // The time is stored before the checks, so even a refused attempt starts the 3-second
            // window. For example, a click refused for a missing depot, then a second click 2
            // seconds later, does nothing.
            _sonEtiketBasmaZamani = DateTime.Now;
            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;
            // The checks run in this order: stock and depot, quantity and gross weight, then the
            // work-order remaining quantity. Only the first failing check shows its message.
            if (StokVeDepoZorunluUyar()) return;
            if (TartimZorunluUyar()) return;
            if (IsEmriMiktarAsimiUyar()) return;

            try
            {
                // A refused confirmation cancels printing before any window opens.
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır"))
                {
                    return;
                }
                // The label window runs modally, and saving happens inside it.
                var window = new Views.UretimEtiketiWindow();
                // An original weight of 0 sends the current weight instead. Crate, transpallet and
                // pallet weights count as 0 when not selected, and the dealer argument is always
                // null.
                var viewModel = new UretimEtiketiViewModel(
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
                    (OrjNet > 0 ? OrjNet : NetAgirlik),
                    (OrjBrut > 0 ? OrjBrut : BrutAgirlik),
                    SeciliSezon?.DisplayText ?? "",
                    Aciklama,
                    BelgeNo,
                    SeciliDepo,
                    SeciliBolge,
                    SeciliKalite,
                    null, // Bayi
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
                // Aktif üretim iş emri bilgisi
                viewModel.UretimIsEmriId    = _uretimIsEmriId;
                // The work-order link fields are null when no order is selected. The label is then
                // printed without an order.
                viewModel.UretimIsEmriNo    = _uretimIsEmriNo;
                viewModel.UretimSiparisMasterId = _uretimSiparisId;
                viewModel.UretimSiparisDetayId  = _uretimSiparisDetayId;
                viewModel.UretimMusteriId   = _uretimMusteriId;
                viewModel.UretimSiparisNo   = SeciliUretimIsEmri?.SiparisNo ?? "";
                viewModel.UretimMusteriNo   = SeciliUretimIsEmri?.MusteriKodu ?? "";
                viewModel.UretimMusteriUnvan = SeciliUretimIsEmri?.MusteriAdi ?? "";
                // The working tare and the entered crate count go to the label, even when the net
                // formula used 1 crate.
                viewModel.Dara = HesaplananDara;
                viewModel.SeleSayisi = SeleSayisi;
                // Called by the label window after it has saved, while that window is still open.
                viewModel.OnKaydedildi = () =>
                {
                    // The ID is saved first, because reloading the list and reselecting may change
                    // the link fields.
                    var oncekiIsEmriId = _uretimIsEmriId;
                    // İş emri listesini yenile; aynı iş emri hâlâ açıksa yeniden seç
                    LoadUretimIsEmirleri();
                    // Whatever happened before, the next label is a new record.
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Only a label tied to a work order needs the reselection and the
                    // low-remaining warning.
                    if (oncekiIsEmriId.HasValue)
                    {
                        // Matched by ID, because LoadUretimIsEmirleri builds new row objects.
                        var ayni = UretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        if (ayni != null)
                        {
                            // Reselecting refreshes stock, unit, crate count, quantity, tare,
                            // party and order lines through OnUretimIsEmriSecildi, with its popups
                            // suppressed.
                            _otomatikIsEmriSecim = true;
                            SeciliUretimIsEmri = ayni;
                            _otomatikIsEmriSecim = false;
                        }
                        else
                        {
                            // İş emri listeden düştüyse seçim ve iş emri bağlantısı temizlenir
                            if (SeciliUretimIsEmri != null)
                            {
                                // The deselection is also marked automatic, although the null path
                                // of OnUretimIsEmriSecildi shows no popups anyway.
                                _otomatikIsEmriSecim = true;
                                SeciliUretimIsEmri = null;
                                _otomatikIsEmriSecim = false;
                            }
                            // The links are cleared even when nothing was selected, so the next
                            // label cannot be tied to an order that has left the list.
                            _uretimIsEmriId = null;
                            _uretimIsEmriNo = null;
                            _uretimSiparisId = null;
                            _uretimSiparisDetayId = null;
                            _uretimMusteriId = null;
                        }

                        // Kalan miktar ≤ 3 → uyarı penceresi
                        var isu = _tumUretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        // Searches the full list, which also holds completed orders. A remaining
                        // quantity from just above 0 up to 3 raises the warning, while 0 or less
                        // does not.
                        if (isu != null && isu.KalanMiktar > 0 && isu.KalanMiktar <= 3)
                        {
                            Views.KalanUyariWindow.Goster(isu.KalanMiktar, isu.StokAdi, isu.BirimKodu);
                        }
                    }

                    // Sıradaki palet için tartım değerleri sıfırlanır, miktar 1'e döner
                    Miktar = 1;
                    // Quantity is reset before gross. The gross setter marks the record manual,
                    // because the scale is not reading at this point.
                    BrutAgirlik = 0;
                    // Net is cleared through its field, so HesaplaAgirlikTers does not recompute
                    // gross.
                    _netAgirlik = 0;
                    OnPropertyChanged(nameof(NetAgirlik));
                    OrjNet = 0;
                    OrjBrut = 0;
                    // Clearing the grid selection returns to new-record mode and marks the scale
                    // as not read.
                    SelectedHareketOzeti = null;
                    StatusMessage = "Etiket kaydedildi. Sıradaki palet için hazır (stok ve iş emri seçili).";
                };
                window.DataContext = viewModel;
                // Blocks until the label window closes. OnKaydedildi may already have run inside
                // it.
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Resets every field of the form. The tare lock is released first, so clearing the unit
        /// sets the tare to 0 through DaraHesapla.
        /// </summary>
        private void FormuTemizle()
        {
            // Dara manuel kilidini sıfırla
            _daraManuelGirildi = false;

            // Clearing the stock also empties the party and unit lists.
            SeciliStok = null;
            Miktar = 1;
            SeleSayisi = 1;
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            // Vardiya saate göre otomatik seçilir
            SeciliVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
            SeciliCesit = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            // A null producer does not touch the GGN selection, which is cleared separately just
            // above.
            SeciliUretici = null;
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            // With the lock already released, the tare drops to 0 here.
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            // Gross is cleared before net. The net setter then recomputes gross backwards with the
            // inputs cleared above.
            BrutAgirlik = 0;
            // Goes through the net setter, so gross is recomputed from 0 net.
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        // Yazdır/güncelle sonrası hazırlık: miktar ve sele sayısı 1'e döner,
        // tartım değerleri sıfırlanır, seçim boşalır.
        private void YazdirSonrasiHazirla()
        {
            // Quantity and crate count go back to 1. Both recompute net from the current gross.
            Miktar = 1;
            SeleSayisi = 1;
            BrutAgirlik = 0;
            // Net is cleared through its field, so gross is not recomputed from it.
            _netAgirlik = 0;
            OnPropertyChanged(nameof(NetAgirlik));
            OrjNet = 0;
            OrjBrut = 0;
            // Also sets new-record mode and clears the label number through the
            // SelectedHareketOzeti setter.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// Starts a clean record: the form is cleared, the work-order selection and its links are
        /// dropped, and single-entry lookups are selected again.
        /// </summary>
        private void YeniKayit()
        {
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;
            // FormuTemizle leaves the lookup lists loaded, so the single-entry checks below see
            // their current contents.
            FormuTemizle();
            // Yeni kayıtta eski iş emri seçili kalmaz
            SeciliUretimIsEmri = null;

            // Tek seçenekli listelerde o seçenek otomatik seçilir
            if (Depolar.Count == 1) SeciliDepo = Depolar[0];
            // Crate, transpallet and pallet setters recompute net as each one is selected.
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

            // Status only. The movement grid is reloaded by the deselection above.
            StatusMessage = "Yeni kayıt moduna geçildi.";
        }

        #endregion

        /// <summary>
        /// Teşhis logu: uygulama klasöründeki HammaddeGirisLog.txt dosyasına yazar.
        /// </summary>
        private void LogToFile(string message)
        {
            // Logging failures are swallowed, so logging cannot break the screen.
            try
            {
                // The file sits in the application's base folder. Each call appends one
                // timestamped line.
                string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HammaddeGirisLog.txt");
                string satir = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                // Opens and closes the file on every call. Stock selection and stock search call
                // it on every change.
                System.IO.File.AppendAllText(logPath, satir + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hareketteki kayıtlı değerleri form alanlarına yükler.
        /// Tüm ID'lere göre collection'dan item bulup ata.
        /// </summary>
        private void LoadHareketToForm(HareketOzeti hareket)
        {
            // Logs the chosen label, stock, crate and season before anything is changed.
            LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
            LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");
            // While set, the stock setter skips the crate lookup, DaraHesapla keeps the stored
            // tare, and SeciliBirim skips the PALET quantity rule.
            _isLoadingHareketToForm = true;
            try
            {
                // Hareketteki sezonun eşleşen sezon item'ını bul ve seç
                bool sezonDegisti = false;
                // A movement from another season first switches the season, because the lookups,
                // stocks and producers depend on it.
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    // Seasons are matched by display text, the same value that is saved in the
                    // movement's Sezon field.
                    var sezonItem = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    // Switching the season reloads stocks, producers, lookups and work orders
                    // through its setter.
                    if (sezonItem != null && SeciliSezon != sezonItem)
                    {
                        foreach (var s in Sezonlar) s.IsSelected = false;
                        sezonItem.IsSelected = true;
                        // The same reload chain as choosing a season by hand.
                        SeciliSezon = sezonItem;
                        sezonDegisti = true;
                    }
                }

                // Sezon değiştiyse lookup'ları yeniden yükle
                if (sezonDegisti)
                {
                    // A second lookup reload after the one the season setter already did.
                    LoadLookupVerileri();
                }

                // StokId'ye göre stok ata
                if (Stoklar.Any())
                {
                    // The stock must be in the currently loaded Stoklar list. Otherwise stock,
                    // party, unit and tare are not restored.
                    var stok = Stoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    // Stock, party, unit and tare are set in a Background dispatcher pass that
                    // runs after this method has returned.
                    if (stok != null)
                    {
                        // Stok, birim ve dara sonraki dispatcher döngüsünde atanır
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                // The outer finally has already cleared the flag by the time this
                                // runs, so it is raised again here for the deferred work.
                                _isLoadingHareketToForm = true;
                                try
                                {
                                    // The flag keeps the stock setter from changing the search
                                    // text or the crate count.
                                    _isSettingStokFromHareket = true;
                                    SeciliStok = stok;
                                    _isSettingStokFromHareket = false;

                                    // Partiler yeni stok için yeniden yüklendi, kayıtlı parti yeniden eşlenir
                                    if (hareket.PartiId.HasValue)
                                    {
                                        // Assigning the stock reloaded Partiler, so the saved
                                        // party is matched again in the new list.
                                        var kayitliParti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                                        if (kayitliParti != null) SeciliParti = kayitliParti;
                                    }

                                    // Birimler was just refilled and its first unit selected. The
                                    // saved unit code, trimmed and ignoring case, replaces it when
                                    // found.
                                    if (!string.IsNullOrWhiteSpace(hareket.Birim))
                                    {
                                        // For example, a saved "kg " matches a unit with code
                                        // "KG".
                                        var birim = Birimler.FirstOrDefault(b => string.Equals(b.BirimKodu?.Trim(), hareket.Birim.Trim(), StringComparison.OrdinalIgnoreCase));
                                        if (birim != null) SeciliBirim = birim;
                                    }

                                    // Hareketin kendi kayıtlı darası korunur
                                    DarayiKoddanAyarla(hareket.Dara);
                                    // Locks the stored tare so later unit or birim changes keep
                                    // it. A different stock releases the lock again.
                                    _daraManuelGirildi = true;
                                }
                                finally
                                {
                                    // The deferred work clears its own flag, even if one of the
                                    // assignments throws.
                                    _isLoadingHareketToForm = false;
                                }
                            }));
                    }
                }

                // Miktar, Sele, Terazi ataması
                Miktar = hareket.Miktar;
                // A saved movement with no crate count shows 0.
                SeleSayisi = hareket.SeleSayisi ?? 0;
                // Net is written first and gross is computed backwards from it.
                NetAgirlik = hareket.NetAgirlik;
                // Gross is set after net, and its setter recomputes net with the tare and crate
                // inputs in place at this moment.
                BrutAgirlik = hareket.BrutAgirlik;
                BelgeNo = hareket.BelgeNo;
                Aciklama = hareket.Aciklama;

                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null)
                    {
                        SeciliDepo = depo;
                    }
                }
                // AdresId is matched against the region list. A BolgeId match below replaces it.
                if (hareket.AdresId.HasValue && Bolgeler.Any())
                {
                    // Regions are matched by LogicalRef.
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.AdresId.Value);
                    if (bolge != null)
                    {
                        SeciliBolge = bolge;
                    }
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

                // Bölge varsa set
                if (hareket.BolgeId.HasValue && Bolgeler.Any())
                {
                    // When the movement also has a BolgeId, this match replaces the one from
                    // AdresId.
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
                    var ggnLotNo = GgnLotNolar.FirstOrDefault(g => g.LogicalRef == hareket.GgnLotNoId.Value);
                    if (ggnLotNo != null) SeciliGgnLotNo = ggnLotNo;
                }

                if (hareket.CesitId.HasValue && Cesitler.Any())
                {
                    var cesit = Cesitler.FirstOrDefault(c => c.LogicalRef == hareket.CesitId.Value);
                    if (cesit != null) SeciliCesit = cesit;
                }

                // Producers are matched by LogicalRef in the visible list.
                if (hareket.UreticiId.HasValue && Ureticiler.Any())
                {
                    var uretici = Ureticiler.FirstOrDefault(u => u.LogicalRef == hareket.UreticiId.Value);
                    if (uretici != null)
                    {
                        // The flag stops the GGN rule, so the GGN stored on the movement is the
                        // one selected next.
                        _isSettingUreticiFromHareket = true;
                        SeciliUretici = uretici;
                        _isSettingUreticiFromHareket = false;
                    }
                }

                // Assigning the firm reloads Plakalar with that firm's plates before the plate is
                // matched.
                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    var lojistikFirma = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistikFirma != null) SeciliLojistikFirma = lojistikFirma;
                }

                // Firma Plakalar'ı yeniden yükler, bu yüzden plaka firmadan sonra eşlenir
                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    if (plaka != null) SeciliPlaka = plaka;
                }

                // Matched against the parties already loaded. The deferred stock step matches
                // again after the stock's own parties are loaded.
                if (hareket.PartiId.HasValue && Partiler.Any())
                {
                    var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                    if (parti != null) SeciliParti = parti;
                }

                StatusMessage = "Hareket yüklendi: " + hareket.EtiketNumarasi;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // Cleared here even though the deferred stock step is still pending. That step
                // raises the flag again on its own.
                _isLoadingHareketToForm = false;
            }
        }

        /// <summary>
        /// Hareket özeti listesindeki toplam net ve brüt ağırlıkları hesaplar.
        /// </summary>
        private void CalculateTotals()
        {
            // With no list, both totals are set to 0.
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }

            // Deleted rows stay visible in the grid but are not counted. For example, nets of 100,
            // 200 (deleted) and 50 give a total of 150.
            ToplamNetAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.NetAgirlik);
            ToplamBrutAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.BrutAgirlik);
        }

        #region Commands

        public ICommand TerazidenOkuCommand { get; }
        public ICommand EtiketYazdirCommand { get; }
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

        #endregion

            /// <summary>
            /// One row of the movement grid, with the IDs and values LoadHareketToForm needs to
            /// fill the form.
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
            /// Read from SILINIDIMI. A deleted row stays in the grid, but it is left out of the
            /// totals and refused for scale reading, printing, updating and deleting.
            /// </summary>
            public bool Silindi { get; set; }
            // Hareket formuna yükleme için ID'ler
            public int LogicalRef { get; set; }
            public int StokId { get; set; }
            public int? DepoId { get; set; }
            /// <summary>
            /// Read from ADRESID. LoadHareketToForm matches it against the region list.
            /// </summary>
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
            public int? SezonId { get; set; }  // Sezon numeric ID (SEZONID kolonu)
            public double Miktar { get; set; }
            public string BelgeNo { get; set; }
            public string Aciklama { get; set; }
        }

        /// <summary>
        /// Fills the grid with movements in the date range that belong to the selected work order
        /// or to the listed ones. Errors are swallowed, and the previous grid stays.
        /// </summary>
        private void LoadHareketler()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var liste = new List<HareketOzeti>();

                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    // İŞ EMRİ FİLTRESİ:
                    // Seçili iş emri varsa yalnız onun hareketleri; yoksa listedeki
                    // iş emirlerinin hareketleri; liste boşsa hiçbir hareket listelenmez.
                    string isemriFiltre;
                    // A selected order narrows the grid to that order alone.
                    if (SeciliUretimIsEmri != null)
                    {
                        // The ID is written into the SQL text rather than passed as a parameter.
                        isemriFiltre = $"AND h.ISEMRIID = {SeciliUretimIsEmri.IsEmriId}";
                    }
                    else
                    {
                        // Without a selection, every work order now shown after the party filter
                        // counts.
                        var ids = UretimIsEmirleri.Select(x => x.IsEmriId).Distinct().ToList();
                        // For example, IDs 12 and 15 give "AND h.ISEMRIID IN (12,15)". An empty
                        // list gives "AND 1 = 0", which returns no rows.
                        isemriFiltre = ids.Count > 0
                            ? "AND h.ISEMRIID IN (" + string.Join(",", ids) + ")"
                            : "AND 1 = 0";
                    }

                    // Firm number for the stock view join.
                    var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                    // Only rows with EVRAKTIPI 2 in the date range are read, newest KAYITZAMANI
                    // first. Stock code and name come from a left join, so a stock missing from
                    // the view shows empty text.
                    var sql = $@"
                        SELECT 
                            h.LOGICALREF, h.STOKID, h.DEPOID, h.ADRESID, h.SELEID, h.SELESAYISI, 
                            h.PALETID, h.TRANSPALETID, h.BOLGEID, h.KALITEID, h.MAKINEID, 
                            h.VARDIYAID, h.GGNLOTNOID, h.CESITID, h.URETICIID, h.PLAKAID,
                            h.LOJISTIKFIRMAID, h.PARTIID, h.SEZONID, h.MIKTAR, h.BELGENO, h.ACIKLAMA, 
                            h.AKTARILDI, h.SILINIDIMI,
                            s.STOKKODU, s.STOKADI, h.BIRIMKODU AS Birim, h.ETIKETNUMARASI, 
                            h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        WHERE h.EVRAKTIPI = 2
                        AND h.TARIH >= @Bas AND h.TARIH <= @Bit
                        {isemriFiltre}
                        ORDER BY h.KAYITZAMANI DESC";

                    // The date range is added as parameters just before the query runs.
                    using (var cmd = new SqlCommand(sql, conn))
                    using (var reader = TarihParametreleriniEkle(cmd).ExecuteReader())
                    {
                        // Each database row becomes one HareketOzeti.
                        while (reader.Read())
                        {
                            // Nullable ID columns are read with "as int?", so a NULL becomes null.
                            // The unit falls back to "ADET" and a NULL tare to 0.
                            liste.Add(new HareketOzeti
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

                        // A new collection replaces the old one, which recomputes the totals and
                        // clears the grid's selection binding.
                        HareketOzetiListesi = new ObservableCollection<HareketOzeti>(liste);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds the date range parameters and returns the same command, so that ExecuteReader can
        /// be called on it directly.
        /// </summary>
        private SqlCommand TarihParametreleriniEkle(SqlCommand cmd)
        {
            // DateTime2 keeps the last tick of the day. SQL Server's older datetime type would
            // round 23:59:59.9999999 up to the next midnight and pull in the next day's first
            // records.
            cmd.Parameters.Add("@Bas", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBaslangic;
            cmd.Parameters.Add("@Bit", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
            return cmd;
        }

        /// <summary>
        /// Özet grid'den seçili hareketi onay alındıktan sonra siler.
        /// Aktarılmış veya zaten silinmiş etiket silinemez.
        /// </summary>
        private void HareketSil(HareketOzeti hareket)
        {
            // A command fired without a row does nothing.
            if (hareket == null) return;

            // Transferred labels cannot be deleted.
            if (hareket.Aktarildi)
            {
                BilgiMesajWindow.Goster(
                    "Silinemez",
                    "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // A deleted label cannot be deleted again.
            if (hareket.Silindi)
            {
                BilgiMesajWindow.Goster(
                    "Zaten Silinmiş",
                    "Bu etiket zaten silinmiş; bir daha silinemez.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Deleting needs an explicit confirmation that shows the label, stock and net weight.
            if (!OnayMesajWindow.Onayla(
                "Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\n" +
                $"Stok: {hareket.StokKodu} - {hareket.StokAdi}\n" +
                $"Net: {hareket.NetAgirlik:N2} kg\n\n" +
                "Bu işlem geri alınamaz.",
                "EVET, SİL"))
                return;

            // HareketSilici.Sil does the actual delete by the movement's LogicalRef.
            var silSonuc = Helpers.HareketSilici.Sil(hareket.LogicalRef);

            // Any result other than Basarisiz counts as success and reloads the grid.
            if (silSonuc != Helpers.SilmeSonucu.Basarisiz)
            {
                StatusMessage = "Etiket " + hareket.EtiketNumarasi + " silindi.";
                LoadHareketler();
            }
            else
            {
                BilgiMesajWindow.Goster(
                    "Silme Hatası",
                    "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Yazdır/Güncelle öncesi kontroller: belge no, birim onayı ve boş bırakılan
        /// alanların tek pencerede onayı. Reddedilirse false (kayıt/yazdır iptal).
        /// </summary>
        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            // Belge no kontrolü
            if (!Services.BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo))
                return false;

            // Birim onayı
            if (!Views.BirimOnayWindow.Onayla(SeciliBirim?.BirimKodu,
                    $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;

            // Boş bırakılan alanlar listelenir
            var onay = new ValidationOnayViewModel();
            // Crate, pallet, plate and logistics firm are not part of this list. Only the fields
            // added here are checked for a selection.
            onay.Ekle("Transpalet",  SeciliTranspalet != null, SeciliTranspalet?.DisplayText ?? "");
            onay.Ekle("Depo",        SeciliDepo != null,       SeciliDepo?.DisplayText ?? "");
            onay.Ekle("Bölge",       SeciliBolge != null,      SeciliBolge?.DisplayText ?? "");
            onay.Ekle("Kalite",      SeciliKalite != null,     SeciliKalite?.DisplayText ?? "");
            onay.Ekle("Vardiya",     SeciliVardiya != null,    SeciliVardiya?.DisplayText ?? "");
            onay.Ekle("Çeşit",       SeciliCesit != null,      SeciliCesit?.DisplayText ?? "");
            onay.Ekle("GGN Lot No",  SeciliGgnLotNo != null,   SeciliGgnLotNo?.DisplayText ?? "");
            onay.Ekle("Parti",       SeciliParti != null,      SeciliParti?.DisplayText ?? "");
            onay.Ekle("Üretici",     SeciliUretici != null,    SeciliUretici?.DisplayText ?? "");

            // When every listed field has a value, no window is shown and the caller goes on.
            if (onay.TumuSeciliMi())
                return true;

            // The window is modal and lists the empty fields, and its title shows which action
            // asked for the check.
            var window = new Views.ValidationOnayWindow
            {
                DataContext = onay,
                Title = $"{islemAdi} - Alan Kontrolü"
            };
            // The view model closes the window through this callback once the user chooses.
            onay.CloseWindow = () => window.Close();
            window.ShowDialog();

            // Closing the window without choosing to continue gives the DevamEt value the view
            // model holds at that point.
            return onay.DevamEt;
        }
    }
}
