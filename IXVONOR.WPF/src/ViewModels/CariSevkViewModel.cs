/*
 * Drives a WPF screen that lists label entry rows still open for sale, adds chosen ones to a sales
 * document for a buying account, and prints and then locks that document. Choosing a season loads
 * customers and work orders and relists labels, and choosing a customer reloads work orders and
 * relists. SevkEtAsync copies each source row into an outgoing row that carries the active
 * document number and marks the source sold in one transaction, and GeriAlAsync reverses this;
 * both run under one semaphore. Satilanlar holds the document lines added on this screen, and
 * _evrakSatinAlanRef pins the buying account from the first line until the document is emptied or
 * restarted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Cari sevk işlemleri - etiket bazlı, cariye satış evrakı.
    /// Müşteri filtresi + sevk edilebilir etiketler + evrak yazdırma/kilitleme.
    /// </summary>
    public abstract class CariSevkViewModel : BaseViewModel
    {
        // ==================== ALTTAN TÜREYEN SINIFLAR İÇİN ====================
        protected readonly NorveliaVeLogoEvrakTipi EvrakTipi;
        /// <summary>
        /// Text form of EvrakTipi, set from the enum's ToString. It is written into each cloned
        /// row, used as the log category and included in the key passed to KriterGuvenlik.Temizle.
        /// </summary>
        protected readonly string EvrakTipiAdi;
        protected readonly int? IsEmriTipiFiltre;  // null = filtre yok
        /// <summary>
        /// When set, LoadSezonlar reads only this season code and SezonSecilebilir turns false, so
        /// the season picker is meant to be fixed.
        /// </summary>
        protected readonly string SabitSezonKodu;

        private SezonDisplayItem _seciliSezon;
        public string Baslik { get; }
        /// <summary>
        /// True only when no fixed season code was passed to the constructor.
        /// </summary>
        public bool SezonSecilebilir => string.IsNullOrEmpty(SabitSezonKodu);
        public string SabitSezonBilgi => string.IsNullOrEmpty(SabitSezonKodu) ? "" : $"Sezon: {SabitSezonKodu}";
        /// <summary>
        /// An override returning false switches ListeleAsync to the query filtered by
        /// UretimEvrakTipiFiltre, empties the work-order list and lets listing run without a
        /// season.
        /// </summary>
        protected virtual bool IsEmriBazli => true;
        public bool IsEmriListesiGorunur => IsEmriBazli;
        protected virtual int UretimEvrakTipiFiltre => 0;
        // ======================================================

        public ObservableCollection<SezonDisplayItem> Sezonlar { get; } = new ObservableCollection<SezonDisplayItem>();

        /// <summary>
        /// Every assignment, even of the same item, runs SezonDegisti, which reloads customers and
        /// work orders and starts a relist.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Runs after the change notification, so bindings already show the new season
                // while the dependent lists reload.
                SezonDegisti();
            }
        }

        /// <summary>
        /// While true, FiltreleMusteri returns at once. This lets code write the search text or
        /// reset the selection without rebuilding MusteriList in the middle of the change.
        /// </summary>
        private bool _isFilteringMusteri = false;
        private MusteriDisplayItem _seciliMusteri;
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // Only a real selection made outside a programmatic reset copies its text into the
                // search box. A null selection leaves the typed search text as it is.
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    // Goes through the MusteriArama setter, whose FiltreleMusteri call returns
                    // early because the flag is set, so the list keeps the chosen item.
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
                // Runs for null too, so clearing the selection also reloads work orders and
                // relists labels for all customers.
                MusteriDegisti();
            }
        }

        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();

        private string _musteriArama;
        /// <summary>
        /// Setting the current value again returns before notifying or filtering. Each real change
        /// filters MusteriList against _allMusteri.
        /// </summary>
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged(nameof(MusteriArama));
                FiltreleMusteri();
            }
        }

        /// <summary>
        /// Full customer list from the last LoadMusteriList. Both search filters read from this
        /// list rather than from the filtered collections, and the list is replaced on each reload,
        /// never edited.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();

        public ObservableCollection<UretimIsEmriSatiri> IsEmirleri { get; } = new ObservableCollection<UretimIsEmriSatiri>();
        public ObservableCollection<SevkEdilebilirEtiket> Etiketler { get; } = new ObservableCollection<SevkEdilebilirEtiket>();
        /// <summary>
        /// Filled from the same _allMusteri as MusteriList but filtered on its own, so the
        /// producing customer and the buying account can be picked independently.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> SatinAlanList { get; } = new ObservableCollection<MusteriDisplayItem>();
        /// <summary>
        /// Lines sold into the current document during this session. These lines feed the totals,
        /// the printed document, the lock state and the one-buyer rule.
        /// </summary>
        public ObservableCollection<SatilanSevkSatiri> Satilanlar { get; } = new ObservableCollection<SatilanSevkSatiri>();

        /// <summary>
        /// Plays the same role for the buyer picker as _isFilteringMusteri plays for the customer
        /// picker.
        /// </summary>
        private bool _isFilteringSatinAlan = false;
        private MusteriDisplayItem _seciliSatinAlan;

        // Atomik sevk kontrolü — eş zamanlı sevk/geri al yarışını engeller.
        private readonly System.Threading.SemaphoreSlim _sevkKilidi = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Unlike SeciliMusteri, changing the buyer triggers no reload. It only mirrors the buyer's
        /// DisplayText into the buyer search box.
        /// </summary>
        public MusteriDisplayItem SeciliSatinAlan
        {
            get => _seciliSatinAlan;
            set
            {
                _seciliSatinAlan = value;
                OnPropertyChanged(nameof(SeciliSatinAlan));
                if (value != null && !_isFilteringSatinAlan)
                {
                    _isFilteringSatinAlan = true;
                    SatinAlanArama = value.DisplayText;
                    OnPropertyChanged(nameof(SatinAlanArama));
                    _isFilteringSatinAlan = false;
                }
            }
        }

        private string _satinAlanArama;
        public string SatinAlanArama
        {
            get => _satinAlanArama;
            set
            {
                if (_satinAlanArama == value) return;
                _satinAlanArama = value;
                OnPropertyChanged(nameof(SatinAlanArama));
                FiltreleSatinAlan();
            }
        }

        /// <summary>
        /// LogicalRef of the buyer pinned to the current document, with 0 meaning none. The first
        /// successful SevkEtAsync sets it, and it is cleared when GeriAlAsync empties Satilanlar or
        /// when YeniEvrak runs.
        /// </summary>
        int _evrakSatinAlanRef;

        /// <summary>
        /// Case-insensitive substring match on Kodu or Unvan after trimming. For example, the text
        /// " ab " becomes "ab" and matches code "AB01". Empty or whitespace text restores the full
        /// list.
        /// </summary>
        private void FiltreleSatinAlan()
        {
            // Skipped while the buyer's own text is being written from a selection, so
            // SatinAlanList is not cleared under the chosen item.
            if (_isFilteringSatinAlan || _allMusteri == null) return;
            string arama = SatinAlanArama?.Trim().ToLower();
            var src = !string.IsNullOrWhiteSpace(arama)
                ? _allMusteri.Where(m => (m.Kodu?.ToLower().Contains(arama) == true) || (m.Unvan?.ToLower().Contains(arama) == true))
                : _allMusteri;
            SatinAlanList.Clear();
            foreach (var c in src) SatinAlanList.Add(c);
        }

        private SevkEdilebilirEtiket _seciliEtiket;
        public SevkEdilebilirEtiket SeciliEtiket
        {
            get => _seciliEtiket;
            set { _seciliEtiket = value; OnPropertyChanged(nameof(SeciliEtiket)); }
        }

        private long _aktifEvrakNo;            // 0 = henüz kalem eklenmedi
        /// <summary>
        /// Also raises AktifEvrakBilgi, because that text is computed from _aktifEvrakNo.
        /// </summary>
        public long AktifEvrakNo
        {
            get => _aktifEvrakNo;
            set { _aktifEvrakNo = value; OnPropertyChanged(nameof(AktifEvrakNo)); OnPropertyChanged(nameof(AktifEvrakBilgi)); }
        }
        public string AktifEvrakBilgi => _aktifEvrakNo > 0 ? $"Evrak No: {_aktifEvrakNo}" : "Yeni evrak (henüz kalem yok)";

        /// <summary>
        /// These four totals are only written by HesaplaToplamlar, which recomputes them from
        /// Satilanlar.
        /// </summary>
        private double _toplamNet; public double ToplamNet { get => _toplamNet; set { _toplamNet = value; OnPropertyChanged(nameof(ToplamNet)); } }
        private double _toplamBrut; public double ToplamBrut { get => _toplamBrut; set { _toplamBrut = value; OnPropertyChanged(nameof(ToplamBrut)); } }
        private int _toplamSatir; public int ToplamSatir { get => _toplamSatir; set { _toplamSatir = value; OnPropertyChanged(nameof(ToplamSatir)); } }
        private string _birimKirilim; public string BirimKirilim { get => _birimKirilim; set { _birimKirilim = value; OnPropertyChanged(nameof(BirimKirilim)); } }

        /// <summary>
        /// The default range covers one month back through today. FiltreleriTemizle restores the
        /// same values.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddMonths(-1);
        private DateTime _tarihBitis = DateTime.Today;
        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }

        public ICommand ListeleCommand { get; }
        public ICommand TopluSevkEtCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand SevkEtCommand { get; }
        public ICommand GeriAlCommand { get; }
        public ICommand BelgeYazdirCommand { get; }
        public ICommand YeniEvrakCommand { get; }

        /// <summary>
        /// Read on every access, so a connection string changed in the session is used on the next
        /// query.
        /// </summary>
        private string ConnStr => CurrentUserSession.ConnectionString;
        /// <summary>
        /// Without a chosen firm, 126 is used; it forms the view names VIEW_IXVONOR_*_{FirmaNo}.
        /// </summary>
        private int FirmaNo => CurrentUserSession.SeciliFirmaNo ?? 126;
        /// <summary>
        /// Falls back to 0 when no user is logged in. It is used as the updating and recording user
        /// on every written row.
        /// </summary>
        private int KullaniciId => CurrentUserSession.User?.LogicalRef ?? 0;
        private string KullaniciKodu => CurrentUserSession.User?.KullaniciAdi;

        // ==================== PROTECTED CTOR (türeyen sınıflar) ====================

        protected CariSevkViewModel(
            NorveliaVeLogoEvrakTipi evrakTipi,
            string baslik,
            int? isEmriTipi = null,
            string sabitSezonKodu = null)        // null = UI'dan seçilsin
        {
            EvrakTipi = evrakTipi;
            // Turns the enum value into the name stored on cloned rows and used in logs.
            EvrakTipiAdi = evrakTipi.ToString();
            IsEmriTipiFiltre = isEmriTipi;
            SabitSezonKodu = sabitSezonKodu;
            Baslik = baslik;

            // Async methods are bound through async lambdas. The command starts the task and does
            // not wait for it to finish.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            // Reads SeciliEtiket when the command executes, not when it is created.
            SevkEtCommand = new RelayCommand(async () => await SevkEtAsync(SeciliEtiket));
            TopluSevkEtCommand = new RelayCommand(async () => await TopluSevkEtAsync());
            // The line to undo arrives as the command parameter, typically the row the button sits
            // on.
            GeriAlCommand = new RelayCommand<SatilanSevkSatiri>(async s => await GeriAlAsync(s));
            BelgeYazdirCommand = new RelayCommand(async () => await BelgeYazdirAsync());
            YeniEvrakCommand = new RelayCommand(YeniEvrak);
        }

        /// <summary>
        /// Loading runs synchronously on the calling thread. The await of a completed task only
        /// satisfies the async signature.
        /// </summary>
        public override async Task LoadAsync()
        {
            LoadSezonlar();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Selecting the first season goes through the SeciliSezon setter. That setter starts the
        /// customer, work-order and label loads, so this method also starts the whole screen load.
        /// </summary>
        private void LoadSezonlar()
        {
            // Sabit sezon kodu verilmişse yalnız o sezon, aksi halde görünür tüm aktif sezonlar yüklenir.
            // İlk sezon otomatik seçilir.
            try
            {
                var tumSezonlar = new List<SezonDisplayItem>();

                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // The open flow lists active and visible seasons ordered by code. The fixed
                    // flow matches an active season by exact code and ignores the visibility flag.
                    string sql = string.IsNullOrEmpty(SabitSezonKodu)
                        // Açık (UI seçimi) akış
                        ? "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU"
                        // Sabit sezon — yalnız ilgili kayıt
                        : "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND KODU = @kodu";

                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // Only the fixed-season query text contains @kodu, so the parameter is
                        // added only in that case.
                        if (!string.IsNullOrEmpty(SabitSezonKodu))
                            cmd.Parameters.AddWithValue("@kodu", SabitSezonKodu);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                tumSezonlar.Add(new SezonDisplayItem
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    DisplayText = reader["KODU"]?.ToString()
                                });
                            }
                        }
                    }
                }

                // The collection is refilled only after the reader and connection close. A failure
                // during the read therefore leaves the old seasons in place.
                Sezonlar.Clear();
                foreach (var sezon in tumSezonlar) Sezonlar.Add(sezon);

                // If the open flow finds no rows, nothing is selected and no message is shown, so
                // customers, work orders and labels stay unloaded.
                if (Sezonlar.Count > 0)
                    SeciliSezon = Sezonlar[0];
                else if (!string.IsNullOrEmpty(SabitSezonKodu))
                    StatusMessage = $"'{SabitSezonKodu}' sezonu IXVONOR_SEZONLAR'da bulunamadı.";
            }
            catch (Exception ex) { StatusMessage = "Sezon yükleme hatası: " + ex.Message; }
        }

        /// <summary>
        /// Customers load first. The selection is then reset through the fields rather than the
        /// setter, which avoids MusteriDegisti running a second reload. Work orders then reload for
        /// all customers and the relist starts without being awaited.
        /// </summary>
        private void SezonDegisti()
        {
            LoadMusteriList();
            // Holds FiltreleMusteri off while the empty search text is announced, so the freshly
            // loaded MusteriList is not rebuilt.
            _isFilteringMusteri = true;
            _seciliMusteri = null; _musteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri)); OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            LoadIsEmirleri();
            // The returned task is discarded. ListeleAsync reports its own errors in StatusMessage
            // and does nothing if a listing is already running.
            _ = ListeleAsync();
        }

        private void MusteriDegisti()
        {
            LoadIsEmirleri();
            _ = ListeleAsync();
        }

        /// <summary>
        /// Builds the customer list from the firm's customer view, narrowed by an optional extra
        /// SQL condition taken from the season parameters for this document type.
        /// </summary>
        private void LoadMusteriList()
        {
            try
            {
                int? sezonId = SeciliSezon?.LogicalRef;
                string ekKriter;
                using (var ctx = new IxvonorDbContext(ConnStr))
                {
                    // Picks an active parameter row for this document type whose SezonId equals
                    // the current season or is null. Sorting SezonId descending puts the
                    // season-specific row ahead of the generic null row. For example, with rows
                    // for season 5 and for null, season 5 gets its own criterion.
                    ekKriter = ctx.Set<IxvonorSezonParametreleri>()
                        .Where(sp => (int)sp.EvrakTipi == (int)EvrakTipi && sp.Aktif && (sp.SezonId == sezonId || sp.SezonId == null))
                        .OrderByDescending(sp => sp.SezonId)
                        .Select(sp => sp.MusteriEkKriter)
                        .FirstOrDefault();
                }
                // The criterion passes through KriterGuvenlik.Temizle, under a key naming this
                // screen and document type, before it is appended to the SQL text.
                ekKriter = Services.KriterGuvenlik.Temizle(ekKriter, "CariSevk." + EvrakTipiAdi + ".MusteriEkKriter");

                var items = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // The WHERE 1=1 lets any extra criterion be appended with a leading AND. The
                    // firm number is part of the view name, not a parameter.
                    string sql = $"SELECT LOGICALREF, KODU, UNVAN, IL, VERGI_NUMARASI, TELEFON FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} WHERE 1=1";

                    if (!string.IsNullOrWhiteSpace(ekKriter))
                    {
                        string kriterTemiz = ekKriter.Trim();
                        // A leading AND or WHERE keyword is stripped so the text can be joined as
                        // a single AND clause. For example, "AND IL = 'X'" becomes "IL = 'X'" and
                        // is appended as " AND IL = 'X'".
                        if (kriterTemiz.StartsWith("AND", StringComparison.OrdinalIgnoreCase)) kriterTemiz = kriterTemiz.Substring(3).Trim();
                        else if (kriterTemiz.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase)) kriterTemiz = kriterTemiz.Substring(5).Trim();
                        sql += $" AND {kriterTemiz}";
                    }
                    sql += " ORDER BY UNVAN";

                    using (var cmd = new SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            items.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString(),
                                Il = reader["IL"]?.ToString(),
                                VergiNumarasi = reader["VERGI_NUMARASI"]?.ToString(),
                                Telefon = reader["TELEFON"]?.ToString()
                            });
                }

                // Both pickers start from the full list after a reload. On failure, the previous
                // lists and _allMusteri stay as they were.
                _allMusteri = items;
                MusteriList.Clear();
                foreach (var i in items) MusteriList.Add(i);
                SatinAlanList.Clear();
                foreach (var i in items) SatinAlanList.Add(i);
            }
            catch (Exception ex) { StatusMessage = "Müşteri yükleme hatası: " + ex.Message; }
        }

        /// <summary>
        /// Works the same way as FiltreleSatinAlan but for MusteriList. It does not touch
        /// SeciliMusteri, so a filtered-out selection stays selected.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteri == null) return;
            string arama = MusteriArama?.Trim().ToLower();
            var src = !string.IsNullOrWhiteSpace(arama)
                ? _allMusteri.Where(m => (m.Kodu?.ToLower().Contains(arama) == true) || (m.Unvan?.ToLower().Contains(arama) == true))
                : _allMusteri;
            MusteriList.Clear();
            foreach (var c in src) MusteriList.Add(c);
        }

        /// <summary>
        /// Clears the customer through the fields, so MusteriDegisti does not run. It then
        /// refilters explicitly to show every customer, reloads work orders without a customer
        /// filter and relists.
        /// </summary>
        private void MusteriTemizle()
        {
            _isFilteringMusteri = true;
            _seciliMusteri = null; _musteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri)); OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
            LoadIsEmirleri();
            _ = ListeleAsync();
        }

        /// <summary>
        /// The dates are reset through their setters so bindings update before the customer is
        /// cleared and the relist starts.
        /// </summary>
        private void FiltreleriTemizle()
        {
            TarihBaslangic = DateTime.Today.AddMonths(-1);
            TarihBitis = DateTime.Today;
            MusteriTemizle();
        }

        /// <summary>
        /// Fills IsEmirleri with this season's active work orders, optionally narrowed by
        /// work-order type and customer, and resolves stock, customer and order text from lookups
        /// loaded in bulk.
        /// </summary>
        private void LoadIsEmirleri()
        {
            try
            {
                // The list is cleared first, so every early return, and any exception, leaves it
                // empty rather than stale.
                IsEmirleri.Clear();
                // İş emri bazlı olmayan akışta iş emri listesi yok.
                if (!IsEmriBazli) return;
                int? sezonId = SeciliSezon?.LogicalRef; int? musteriId = SeciliMusteri?.LogicalRef;
                if (sezonId == null) return;

                using (var ctx = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    int? tip = IsEmriTipiFiltre;
                    // A null type or customer filter drops that condition. Rows come newest first
                    // by LogicalRef.
                    var isEmirleri = ctx.Set<IxvonorIsEmri>()
                        .Where(x => x.Aktif && x.SezonId == sezonId.Value && (!tip.HasValue || x.IsEmriTipi == tip.Value) && (!musteriId.HasValue || x.MusteriId == musteriId.Value))
                        .OrderByDescending(x => x.LogicalRef).ToList();

                    if (isEmirleri.Count == 0) return;

                    // Loads the whole stock and customer views once into dictionaries, so each
                    // work order is resolved in memory. A repeated LOGICALREF keeps the last row
                    // read.
                    var stokDict = new Dictionary<int, KeyValuePair<string, string>>();
                    var musteriDict = new Dictionary<int, KeyValuePair<string, string>>();
                    using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{FirmaNo}", conn))
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) stokDict[Convert.ToInt32(reader["LOGICALREF"])] = new KeyValuePair<string, string>(reader["STOKKODU"]?.ToString(), reader["STOKADI"]?.ToString());

                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo}", conn))
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) musteriDict[Convert.ToInt32(reader["LOGICALREF"])] = new KeyValuePair<string, string>(reader["KODU"]?.ToString(), reader["UNVAN"]?.ToString());
                    }

                    // Maps every order master's LogicalRef to its FisNo for the SiparisNo column.
                    var siparisDict = ctx.Set<IxvonorSiparisMaster>().ToList().ToDictionary(m => m.LogicalRef, m => m.FisNo);
                    var uretilmisDict = Helpers.UretilenMiktarTablosu.Yukle(CurrentUserSession.ConnectionString);   // tek toplu okuma, satır başına sorgu yok

                    foreach (var ie in isEmirleri)
                    {
                        // A missed lookup leaves a default KeyValuePair whose Key and Value are
                        // null, which the initializer below turns into empty text.
                        stokDict.TryGetValue(ie.StokId, out var stok);
                        musteriDict.TryGetValue(ie.MusteriId, out var musteri);
                        siparisDict.TryGetValue(ie.SiparisId, out var siparisNo);

                        // SiparisNo shows "Serbest" when SiparisId is 0. Otherwise it shows the
                        // order's FisNo, or empty text if that order was not found.
                        IsEmirleri.Add(new UretimIsEmriSatiri
                        {
                            IsEmriId = ie.LogicalRef,
                            IsEmriNo = ie.IsEmriNo,
                            SiparisId = ie.SiparisId,
                            SiparisDetayId = ie.SiparisDetayId,
                            MusteriId = ie.MusteriId,
                            MusteriKodu = musteri.Key ?? "",
                            StokId = ie.StokId,
                            StokKodu = stok.Key ?? "",
                            StokAdi = stok.Value ?? "",
                            MusteriAdi = musteri.Value ?? "",
                            SiparisNo = ie.SiparisId != 0 ? (siparisNo ?? "") : "Serbest",
                            Miktar = ie.Miktar,
                            UretilenMiktar = uretilmisDict.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            PartiNo = ie.PartiNo,
                            BirimId = ie.BirimId, BirimKodu = ie.BirimKodu
                        });
                    }
                }
            }
            catch (Exception ex) { StatusMessage = "İş emri yükleme hatası: " + ex.Message; }
        }

        /// <summary>
        /// Lists entry rows still open for sale into Etiketler. While IsBusy is set, a further call
        /// returns at once and is not queued, so a reload fired during a running list is dropped.
        /// </summary>
        private async Task ListeleAsync()
        {
            if (IsBusy) return;
            bool isEmriBazli = IsEmriBazli;
            int? sezonId = SeciliSezon?.LogicalRef;
            if (isEmriBazli && sezonId == null) { Etiketler.Clear(); SeciliEtiket = null; return; }  // İş emri bazlı olmayan akışta sezon zorunlu değil
            // The value -1 stands for no customer. The SQL compares @m against -1 to turn the
            // customer conditions off.
            int mid = SeciliMusteri?.LogicalRef ?? -1;

            IsBusy = true; StatusMessage = "Etiketler yükleniyor...";
            // The dates become an inclusive whole-day range. For example, 1 to 10 March gives a
            // start of 1 March 00:00 and an end of 10 March 23:59:59.9999999.
            try
            {
                // Sorgu arka planda çalıştırılır; UI thread'i bloklanmaz.
                DateTime bas = TarihBaslangic.Date; DateTime bit = TarihBitis.Date.AddDays(1).AddTicks(-1);
                // Every view-model value the query needs is copied into locals here, so the
                // background task does not read bound properties.
                string connStr = ConnStr; int firmaNo = FirmaNo;
                int tip = IsEmriTipiFiltre ?? -1;
                int sezon = sezonId ?? -1;
                int uretimTipi = UretimEvrakTipiFiltre;
                // The query runs on a thread-pool thread. Etiketler is only changed after the
                // await, back on the calling context.
                var sonuc = await Task.Run(() =>
                {
                    var list = new List<SevkEdilebilirEtiket>();
                    string sql;
                    if (isEmriBazli)
                    {
                        // Both branches return entry rows with GIRISCIKISTIPI 'G' that are not
                        // deleted, sold or locked and fall within the date range. This branch
                        // keeps rows whose work order is in the season and matches @tip and @m,
                        // plus, when a customer is chosen, rows with no work order that carry that
                        // customer directly. The customer shown comes from the row, or from its
                        // work order if the row has none.
                        sql = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.TARIH, h.STOKID, h.MIKTAR, h.BIRIMKODU,
                               h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.ISEMRINO, h.EVRAKTIPIADI,
                               COALESCE(h.MUSTERIID, ie.MUSTERIID) AS MUSTERIID,
                               s.STOKKODU, s.STOKADI, p.PARTIKODU AS PARTI, b.KODU AS BOLGE,
                               m.KODU AS MUSTERIKODU, m.UNVAN AS MUSTERIUNVAN
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN IXVONOR_ISEMIRLERI ie ON h.ISEMRIID = ie.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER b ON h.BOLGEID = b.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON COALESCE(h.MUSTERIID, ie.MUSTERIID) = m.LOGICALREF
                        WHERE h.GIRISCIKISTIPI = 'G' AND ISNULL(h.SILINIDIMI,0) = 0 AND ISNULL(h.SATILDI,0) = 0
                          AND ISNULL(h.KILITLI,0) = 0 AND h.TARIH BETWEEN @bas AND @bit
                          AND ( h.ISEMRIID IN (SELECT LOGICALREF FROM IXVONOR_ISEMIRLERI
                                               WHERE SEZONID = @sezon AND (@tip = -1 OR ISEMRITIPI = @tip)
                                                 AND (@m = -1 OR MUSTERIID = @m))
                                OR (@m <> -1 AND ISNULL(h.ISEMRIID,0) = 0 AND h.MUSTERIID = @m) )
                        ORDER BY h.ETIKETNUMARASI DESC";
                    }
                    else
                    {
                        // İş emrine bağlı olmayan akış: üretim evrak tipindeki, satılmamış girişler;
                        // carisi boş olanlar ya da seçili cariye ait olanlar.
                        sql = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.TARIH, h.STOKID, h.MIKTAR, h.BIRIMKODU,
                               h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.ISEMRINO, h.EVRAKTIPIADI,
                               h.MUSTERIID,
                               s.STOKKODU, s.STOKADI, p.PARTIKODU AS PARTI, b.KODU AS BOLGE,
                               m.KODU AS MUSTERIKODU, m.UNVAN AS MUSTERIUNVAN
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER b ON h.BOLGEID = b.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON h.MUSTERIID = m.LOGICALREF
                        WHERE h.EVRAKTIPI = @uretim AND h.GIRISCIKISTIPI = 'G'
                          AND ISNULL(h.SILINIDIMI,0) = 0 AND ISNULL(h.SATILDI,0) = 0 AND ISNULL(h.KILITLI,0) = 0
                          AND h.TARIH BETWEEN @bas AND @bit
                          AND ( ISNULL(h.MUSTERIID,0) = 0 OR (@m <> -1 AND h.MUSTERIID = @m) )
                        ORDER BY h.ETIKETNUMARASI DESC";
                    }

                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            // Both query texts receive all six parameters, and each uses only its
                            // own subset.
                            cmd.Parameters.AddWithValue("@bas", bas);
                            // Typed DateTime2 so the last-tick end of day keeps its precision
                            // rather than going through the coarser datetime type.
                            cmd.Parameters.Add("@bit", SqlDbType.DateTime2).Value = bit;
                            cmd.Parameters.AddWithValue("@m", mid);
                            cmd.Parameters.AddWithValue("@tip", tip);
                            cmd.Parameters.AddWithValue("@sezon", sezon);
                            cmd.Parameters.AddWithValue("@uretim", uretimTipi);
                            using (var reader = cmd.ExecuteReader())
                            while (reader.Read())
                            {
                                // Null numeric columns read as 0. Null TARIH and MUSTERIID stay
                                // null so the grid can show them as blank.
                                list.Add(new SevkEdilebilirEtiket
                                {
                                    HareketId = Convert.ToInt32(reader["LOGICALREF"]),
                                    EtiketNumarasi = reader["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(reader["ETIKETNUMARASI"]) : 0,
                                    Tarih = reader["TARIH"] == DBNull.Value ? null : Convert.ToDateTime(reader["TARIH"]),
                                    StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                    Miktar = reader["MIKTAR"] != DBNull.Value ? Convert.ToDouble(reader["MIKTAR"]) : 0,
                                    Birim = reader["BIRIMKODU"]?.ToString(),
                                    NetAgirlik = reader["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(reader["NETAGIRLIK"]) : 0,
                                    BrutAgirlik = reader["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(reader["BRUTAGIRLIK"]) : 0,
                                    Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
                                    IsEmriNo = reader["ISEMRINO"]?.ToString(),
                                    MusteriId = reader["MUSTERIID"] == DBNull.Value ? null : Convert.ToInt32(reader["MUSTERIID"]),
                                    MusteriKodu = reader["MUSTERIKODU"]?.ToString(),
                                    MusteriUnvan = reader["MUSTERIUNVAN"]?.ToString(),
                                    EvrakTipiAdi = reader["EVRAKTIPIADI"]?.ToString(),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString(),
                                    Parti = reader["PARTI"]?.ToString(),
                                    Bolge = reader["BOLGE"]?.ToString()
                                });
                            }
                        }
                    }
                    return list;
                });

                // Replacing the list also clears SeciliEtiket, because an earlier item may no
                // longer be present.
                Etiketler.Clear();
                foreach (var e in sonuc) Etiketler.Add(e);
                SeciliEtiket = null;
                StatusMessage = $"{sonuc.Count} sevk edilebilir etiket listelendi.";
            }
            catch (Exception ex) { StatusMessage = "Etiket yükleme hatası: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Checks both accounts once up front, then sends each checked row through SevkEtAsync one
        /// after another. The first row that gets a document number sets the number the later rows
        /// reuse.
        /// </summary>
        private async Task TopluSevkEtAsync()
        {
            if (SeciliMusteri == null)
            {
                Views.BilgiMesajWindow.Goster("Cari Seçilmedi",
                    "Toplu sevk için önce yukarıdaki listeden bir müşteri (cari) seçin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                StatusMessage = "Toplu sevk için müşteri (cari) seçin.";
                return;
            }
            if (SeciliSatinAlan == null)
            {
                Views.BilgiMesajWindow.Goster("Satın Alan Cari Seçilmedi",
                    "Toplu sevk için 'Satın Alan Cari' seçilmesi zorunludur.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                StatusMessage = "Satın alan cari seçin (zorunlu).";
                return;
            }

            // Listedeki işaretli etiketleri topla
            var secilenler = Etiketler.Where(e => e.IsSelected).ToList();
            // The checked rows are copied to a list first, because SevkEtAsync removes each row
            // from Etiketler while the loop runs.
            if (secilenler.Count == 0) { StatusMessage = "Toplu sevk için en az bir satır işaretleyin."; return; }

            int basarili = 0;
            foreach (var sec in secilenler)
            {
                await SevkEtAsync(sec);
                // The counter goes up after each awaited call returns.
                basarili++;
            }
            StatusMessage = $"{basarili} etiket toplu sevk edildi.";
        }

        /// <summary>
        /// Moves one label into the active document. It first checks the label, the producing
        /// customer, the buying account and the document's pinned buyer, then does the database
        /// work under _sevkKilidi and records the line in Satilanlar only after the commit
        /// succeeds.
        /// </summary>
        private async Task SevkEtAsync(SevkEdilebilirEtiket etiket)
        {
            // A null label means nothing was selected. The method returns before any database or
            // UI change.
            if (etiket == null) { StatusMessage = "Önce sevk edilecek etiketi seçin."; return; }
            if (SeciliMusteri == null)
            {
                Views.BilgiMesajWindow.Goster("Cari Seçilmedi",
                    "Sevk için önce yukarıdaki listeden bir müşteri (cari) seçin.\nAksi halde farklı carilerin etiketleri birleştirilir.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                StatusMessage = "Sevk için müşteri (cari) seçin.";
                return;
            }
            if (!Etiketler.Contains(etiket)) return;               // hızlı çift tıklama koruması
            if (SeciliSatinAlan == null)
            {
                Views.BilgiMesajWindow.Goster("Satın Alan Cari Seçilmedi",
                    "Sevk için 'Satın Alan Cari' seçilmesi zorunludur.\nEtiketler üretilen müşteriye göre listelenir; satış, satın alan cariye yapılır.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                StatusMessage = "Satın alan cari seçin (zorunlu).";
                return;
            }
            // Evrak carisi tutarlılığı: bir evrakta tek satın alan cari olur.
            if (Satilanlar.Count > 0 && _evrakSatinAlanRef != 0 && _evrakSatinAlanRef != SeciliSatinAlan.LogicalRef)
            {
                // Once a document has lines, it keeps its first buyer. For example, after selling
                // to buyer 17, switching the picker to 23 and selling again stops here until Yeni
                // Evrak runs or every line is undone.
                Views.BilgiMesajWindow.Goster("Evrak Carisi Değiştirilemez",
                    $"Bu evrağa ({AktifEvrakNo}) daha önce başka bir satın alan cariyle kalem eklendi.\n" +
                    "Aynı evrakta birden fazla cari olamaz. Farklı cariye satış için önce 'Yeni Evrak' başlatın.",
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            int satisMusteriId = SeciliSatinAlan.LogicalRef;      // SNAPSHOT — sonraki async'te değişse bile korunur
            string satisMusteriKodu = SeciliSatinAlan.Kodu;
            string satisMusteriUnvan = SeciliSatinAlan.Unvan;

            await _sevkKilidi.WaitAsync();   // eş zamanlı sevk/geri al yarışı engeli
            try
            {

            // Optimistic UI: listeden hemen sil
            Etiketler.Remove(etiket);

            // Veritabanı işlemi arka planda yapılır; UI thread'i bloklanmaz.
            await System.Threading.Tasks.Task.Run(() =>
            {
                // Reads the source, may draw a new document number, adds the clone, updates the
                // source, then saves and commits. The number is read with UPDLOCK and HOLDLOCK
                // inside this transaction, so the lock lasts until Commit. If any step throws,
                // Commit is skipped, disposal discards the transaction and the catch below puts
                // the label back in the list.
                using (var ctx = new IxvonorDbContext(ConnStr))
                using (var tx = ctx.Database.BeginTransaction())
                {
                    var orjinal = ctx.Set<IxvonorHareketler>().FirstOrDefault(h => h.LogicalRef == etiket.HareketId);
                    if (orjinal == null) throw new Exception("Orijinal etiket bulunamadı.");
                    // Rechecked from the database because another user may have sold or deleted
                    // the row after it was listed.
                    if (orjinal.Satisildi || orjinal.Silindimi) throw new Exception("Etiket zaten satılmış/silinmiş.");
                    // A row produced for another customer is refused. For example, a row with
                    // customer 5 while customer 8 is selected throws here, while a row with a null
                    // or 0 customer passes and later gets 8 written onto it.
                    if (orjinal.MusteriId.HasValue && orjinal.MusteriId.Value != 0 && orjinal.MusteriId.Value != SeciliMusteri.LogicalRef)
                        throw new Exception("Bu etiket başka bir müşteriye üretilmiş; üstteki müşteri filtresiyle uyuşmuyor.");

                    // Evrak no önce (Klonla'ya verilecek)
                    if (AktifEvrakNo <= 0) AktifEvrakNo = EvrakNoUret(ctx);

                    // Evrak kalemi aynı etiket numarasıyla, satın alan cariye çıkış olarak yazılır
                    var yeni = Klonla(orjinal, AktifEvrakNo);
                    // The clone's customer is replaced by the buyer snapshot, so the outgoing row
                    // belongs to the buyer while the source row keeps the producing customer.
                    yeni.MusteriId = satisMusteriId;
                    ctx.Set<IxvonorHareketler>().Add(yeni);

                    // Kaynak etiket satıldı olarak işaretlenir.
                    orjinal.Satisildi = true;
                    // Carisi boş olan kaynak etikete seçili müşteri yazılır.
                    if (!orjinal.MusteriId.HasValue || orjinal.MusteriId.Value == 0) orjinal.MusteriId = SeciliMusteri.LogicalRef;
                    // Audit stamps are written only on the source row. The clone sets its own
                    // recording fields in Klonla.
                    orjinal.GuncellemeZamani = DateTime.Now;
                    orjinal.GuncelleyenKullanici = KullaniciId;

                    // Changes are saved first and then committed. A failure in SaveChanges leaves
                    // the transaction uncommitted.
                    ctx.SaveChanges();
                    tx.Commit();
                }
            });

            // The document line is built from the in-memory label rather than reread from the
            // database, with the buyer as its customer and marked as unlocked.
            Satilanlar.Add(new SatilanSevkSatiri
            {
                HareketId = etiket.HareketId,
                EtiketNumarasi = etiket.EtiketNumarasi,
                StokKodu = etiket.StokKodu, StokAdi = etiket.StokAdi,
                Miktar = etiket.Miktar, Birim = etiket.Birim,
                NetAgirlik = etiket.NetAgirlik, BrutAgirlik = etiket.BrutAgirlik,
                Parti = etiket.Parti,
                MusteriId = satisMusteriId,                 // satıldığı cari (evrak carisinin kalemi)
                MusteriKodu = satisMusteriKodu, MusteriUnvan = satisMusteriUnvan,
                Kilitli = false
            });
            // Only the first successful line pins the buyer. Later lines already passed the
            // same-buyer check above.
            if (_evrakSatinAlanRef == 0) _evrakSatinAlanRef = satisMusteriId;   // evrak carisi kilidi
            // Refreshes the line count, weight totals and unit breakdown for the new line.
            HesaplaToplamlar();
            // Logs the sale with the source movement id, the label number, the buyer, the document
            // number and the net weight.
            Services.LogServisi.Aksiyon(EvrakTipiAdi, "Sevk", "IXVONOR_HAREKETLER", etiket.HareketId, etiket.EtiketNumarasi,
                $"{Baslik}: {satisMusteriKodu} - {satisMusteriUnvan} cariye satıldı (Evrak {AktifEvrakNo}, Net {etiket.NetAgirlik:N2}).");

            StatusMessage = $"Etiket {etiket.EtiketNumarasi} sevke eklendi. {AktifEvrakBilgi}.";
            }
            catch (Exception ex)
            {
                // The label is put back only if it is missing from the list. Satilanlar and the
                // totals stay unchanged, because they are only updated after a successful commit.
                StatusMessage = "Sevk hatası: " + ex.Message;
                // Geri al
                if (!Etiketler.Contains(etiket)) Etiketler.Add(etiket);
            }
            finally { _sevkKilidi.Release(); }
        }

        /// <summary>
        /// Undoes one unlocked line under the same semaphore as SevkEtAsync. It marks the outgoing
        /// copy deleted, clears the sold flag on the source and saves once. Either row may be
        /// missing, and a missing row is skipped without error.
        /// </summary>
        private async Task GeriAlAsync(SatilanSevkSatiri satir)
        {
            if (satir == null) return;
            // A locked line belongs to a printed document and is refused before any database work.
            if (satir.Kilitli) { StatusMessage = "Kilitli evrak satırı geri alınamaz."; return; }

            await _sevkKilidi.WaitAsync();   // eş zamanlı sevk/geri al yarışı engeli
            try
            {

            await System.Threading.Tasks.Task.Run(() =>
            {
                using (var ctx = new IxvonorDbContext(ConnStr))
                {
                    // Evrak kalemi (çıkış) soft-delete
                    var evrakKalemi = ctx.Set<IxvonorHareketler>().FirstOrDefault(h => h.EtiketNumarasi == satir.EtiketNumarasi && (int)h.EvrakTipi == (int)EvrakTipi && h.GirisCikisTipi == "C" && !h.Silindimi && !h.Kilitli);
                    // The match takes the first outgoing row of this document type with the same
                    // label number that is neither deleted nor locked. BelgeNo is not part of the
                    // filter.
                    if (evrakKalemi != null) { evrakKalemi.Silindimi = true; evrakKalemi.GuncellemeZamani = DateTime.Now; evrakKalemi.GuncelleyenKullanici = KullaniciId; }

                    var orjinal = ctx.Set<IxvonorHareketler>().FirstOrDefault(h => h.LogicalRef == satir.HareketId);
                    // Only the sold flag is cleared. A customer written onto the source row during
                    // the sale stays in place.
                    if (orjinal != null) { orjinal.Satisildi = false; orjinal.GuncellemeZamani = DateTime.Now; orjinal.GuncelleyenKullanici = KullaniciId; }

                    ctx.SaveChanges();
                }
            });

            // When the last line is removed, the document number and buyer pin reset, so the next
            // sale draws a fresh number and may use any buyer.
            Satilanlar.Remove(satir);
            HesaplaToplamlar();
            if (Satilanlar.Count == 0) { AktifEvrakNo = 0; _evrakSatinAlanRef = 0; }
            Services.LogServisi.Aksiyon(EvrakTipiAdi, "GeriAl", "IXVONOR_HAREKETLER", satir.HareketId, satir.EtiketNumarasi, $"{Baslik}: Sevk geri alındı (Evrak {AktifEvrakNo}).");
            StatusMessage = $"Etiket {satir.EtiketNumarasi} geri alındı.";
            // The relist is awaited while the semaphore is still held, so the restored label shows
            // again before another sale or undo can start. If a listing is already running, this
            // call does nothing.
            await ListeleAsync();
            }
            catch (Exception ex) { StatusMessage = "Geri alma hatası: " + ex.Message; }
            finally { _sevkKilidi.Release(); }
        }

        /// <summary>
        /// Prints the current document from Satilanlar. On the first print it asks for confirmation
        /// and locks every line once the preview reports a print. A document that is already fully
        /// locked is reprinted without asking or locking again.
        /// </summary>
        private async Task BelgeYazdirAsync()
        {
            if (Satilanlar.Count == 0) { StatusMessage = "Yazdırılacak satılan kalem yok."; return; }

            // Evrak/sevk belgesi satın alan cariyi gösterir
            var belgeCari = (SeciliSatinAlan?.LogicalRef == _evrakSatinAlanRef ? SeciliSatinAlan : null) ?? _allMusteri?.FirstOrDefault(m => m.LogicalRef == _evrakSatinAlanRef);
            // The header account is the buyer picker if it matches the pinned buyer, otherwise the
            // pinned buyer looked up in _allMusteri. Failing both, the header uses the first
            // non-blank code and title found on the lines, and city, tax number and phone stay
            // empty.
            string belgeMusteriKodu = belgeCari?.Kodu ?? Satilanlar.Select(s => s.MusteriKodu).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            string belgeMusteriUnvan = belgeCari?.Unvan ?? Satilanlar.Select(s => s.MusteriUnvan).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            string belgeMusteriIl = belgeCari?.Il;
            string belgeMusteriVergiNo = belgeCari?.VergiNumarasi;
            string belgeMusteriTelefon = belgeCari?.Telefon;
            // This only warns. The header still shows the account chosen above.
            if (SeciliMusteri == null && Satilanlar.Select(s => s.MusteriId).Distinct().Count() > 1)
                StatusMessage = "Uyarı: Evrakta birden fazla cariye ait kalem var; belge başlığı ilk cariyi gösterir.";

            // True only when every line is already locked. Satilanlar has at least one line at
            // this point.
            bool wasAlreadyLocked = Satilanlar.All(s => s.Kilitli);

            if (!wasAlreadyLocked)
            {
                if (!Views.OnayMesajWindow.Onayla("Sevk Belgesi",
                    "Yazdırdıktan sonra bu evrak KİLİTLENECEKTİR. Lütfen kontrol ediniz.\n\n" +
                    $"{Baslik}\nEvrak No: {AktifEvrakNo}\nKalem: {Satilanlar.Count}\nToplam Net: {ToplamNet:N2} kg\n\nYazdırılsın mı?",
                    "EVET, YAZDIR ve KİLİTLE"))
                    return;
            }

			// The print model is built from Satilanlar and the header fields above. The title
			// comes from EtiketBaslikHelper using the document type and this screen's title.
			var model = new Helpers.CariSevkBelgeModel
			{
				EvrakNo = AktifEvrakNo,
				Baslik = Helpers.EtiketBaslikHelper.Baslik((int)EvrakTipi, Baslik),
				EvrakTipiAdi = Baslik,
				Tarih = DateTime.Now,
				MusteriKodu = belgeMusteriKodu,
				MusteriUnvan = belgeMusteriUnvan,
				MusteriIl = belgeMusteriIl,
				MusteriVergiNo = belgeMusteriVergiNo,
				MusteriTelefon = belgeMusteriTelefon,
				KullaniciAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi,
				KayitBilgisi = Helpers.EtiketKayitBilgisi.Olustur(CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi, DateTime.Now),
				Satirlar = Satilanlar.Select(s => new Helpers.CariSevkBelgeSatiri
				{
					EtiketNo = s.EtiketNumarasi,
					StokKodu = s.StokKodu,
					StokAdi = s.StokAdi,
					Miktar = s.Miktar,
					Birim = s.Birim,
					NetAgirlik = s.NetAgirlik,
					BrutAgirlik = s.BrutAgirlik,
					Parti = s.Parti
				}).ToList()
			};
            // Önizlemede yazdırılmadıysa evrak kilitlenmez.
            if (!Views.EtiketOnizlemeWindow.GosterVeYazdirildiMi(
                    () => Helpers.CariSevkBelgeYazici.BuildVisual(model),
                    Baslik, $"Cari Sevk Belgesi {AktifEvrakNo}", 1))
            {
                // A preview closed without printing leaves every line unlocked, so lines can still
                // be undone or added.
                StatusMessage = "Yazdırılmadı (önizleme kapatıldı); evrak kilitlenmedi.";
                return;
            }

            if (!wasAlreadyLocked)
            {
                try
                {
                    // Evrak kalemlerini aynı belge no ile toplu kilitle
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // One UPDATE locks every outgoing, non-deleted row of this document type
                        // whose BELGENO equals the active number, including rows that Satilanlar
                        // does not show.
                        using (var conn = new System.Data.SqlClient.SqlConnection(ConnStr))
                        {
                            conn.Open();
                            using (var cmd = new System.Data.SqlClient.SqlCommand(
                                "UPDATE IXVONOR_HAREKETLER SET KILITLI = 1, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul " +
                                "WHERE EVRAKTIPI = @tip AND GIRISCIKISTIPI = 'C' AND BELGENO = @evrak AND ISNULL(SILINIDIMI,0) = 0", conn))
                            {
                                cmd.Parameters.AddWithValue("@now", DateTime.Now);
                                cmd.Parameters.AddWithValue("@kul", KullaniciId);
                                cmd.Parameters.AddWithValue("@tip", (int)EvrakTipi);
                                // BELGENO is stored as text, because Klonla writes
                                // evrakNo.ToString(), so the number is sent as a string.
                                cmd.Parameters.AddWithValue("@evrak", AktifEvrakNo.ToString());
                                cmd.ExecuteNonQuery();
                            }
                        }
                    });
                    // The in-memory lines are marked locked only after the UPDATE returns. On
                    // failure they stay unlocked, the status shows the error and printing can be
                    // retried.
                    foreach (var s in Satilanlar) s.Kilitli = true;
                    // Recomputed after locking so the totals match the locked lines.
                    HesaplaToplamlar();
                    Services.LogServisi.Aksiyon(EvrakTipiAdi, "Yazdirma", "IXVONOR_HAREKETLER", null, null,
                        $"{Baslik}: Evrak {AktifEvrakNo} yazdırıldı ve KİLİTLENDİ. {Satilanlar.Count} kalem, Toplam Net {ToplamNet:N2} kg, Müşteri {belgeMusteriUnvan}.");
                    StatusMessage = $"Evrak {AktifEvrakNo} yazdırıldı ve kilitlendi. (Yeni evrak için 'Yeni Evrak')";
                }
                catch (Exception ex) { StatusMessage = "Kilitleme hatası: " + ex.Message; }
            }
            else StatusMessage = $"Evrak {AktifEvrakNo} yeniden yazdırıldı.";
        }

        /// <summary>
        /// Starting a new document requires that no line is unlocked, meaning each line was either
        /// printed and locked or undone.
        /// </summary>
        private void YeniEvrak()
        {
            // Aktif evrak kilitli değilse uyar
            if (Satilanlar.Any(s => !s.Kilitli))
            {
                StatusMessage = "Kilitlenmemiş kalemler var. Önce yazdırıp kilitleyin ya da geri alın.";
                return;
            }
            // Clearing the lines, the number and the buyer pin lets the next sale draw a new
            // number through EvrakNoUret and pin a new buyer.
            Satilanlar.Clear();
            AktifEvrakNo = 0;
            _evrakSatinAlanRef = 0;
            HesaplaToplamlar();
            StatusMessage = "Yeni evrak başlatıldı.";
            _ = ListeleAsync();
        }

        /// <summary>
        /// Net and gross weights are summed and rounded to 2 decimals. For example, net weights
        /// 10.126 and 5.5 give 15.63.
        /// </summary>
        private void HesaplaToplamlar()
        {
            ToplamSatir = Satilanlar.Count;
            ToplamNet = Math.Round(Satilanlar.Sum(s => s.NetAgirlik), 2);
            ToplamBrut = Math.Round(Satilanlar.Sum(s => s.BrutAgirlik), 2);
            // Birim bazlı miktar kırılımı
            var kirilimlar = Satilanlar.GroupBy(s => string.IsNullOrWhiteSpace(s.Birim) ? "?" : s.Birim)
                .Select(g => $"{g.Sum(x => x.Miktar):N2} {g.Key}");
            BirimKirilim = string.Join(", ", kirilimlar);
        }

        // Evrak no: tüm kullanıcılarda ortak sıra (BELGENO MAX+1), UPDLOCK+HOLDLOCK ile okunur.
        private long EvrakNoUret(IxvonorDbContext ctx)
        {
            // Takes the highest numeric BELGENO among outgoing rows of the listed types and adds
            // one. TRY_CONVERT turns text that is not numeric into NULL, so that text is ignored,
            // and when no rows exist the null becomes 0 and the first number is 1. For example, a
            // highest number of 1042 gives 1043.
            var max = ctx.Database.SqlQuery<long?>(
                "SELECT MAX(TRY_CONVERT(BIGINT, BELGENO)) FROM IXVONOR_HAREKETLER WITH (UPDLOCK, HOLDLOCK) WHERE EVRAKTIPI IN (21,22,23,29) AND GIRISCIKISTIPI = 'C'").FirstOrDefault() ?? 0;
            return max + 1;
        }

        // Kaynak etiketin niteliklerini (numara, miktar, ağırlık, özellikler) koruyan çıkış kopyası.
        private IxvonorHareketler Klonla(IxvonorHareketler o, long evrakNo) => new IxvonorHareketler
        {
            EtiketNumarasi = o.EtiketNumarasi, BagliEtiketNumarasi = o.BagliEtiketNumarasi,
            KayitZamani = DateTime.Now, KayitEdenKullanici = KullaniciId, KullaniciId = KullaniciId, KullaniciKodu = KullaniciKodu,
            DepoId = o.DepoId, DepoNo = o.DepoNo, AdresId = o.AdresId, AdresKodu = o.AdresKodu,
            StokId = o.StokId, PartiId = o.PartiId, Tarih = DateTime.Now,
            BirimId = o.BirimId, BirimKodu = o.BirimKodu, Miktar = o.Miktar,
            GirisCikisTipi = "C", NormalIade = o.NormalIade,
            EvrakTipi = EvrakTipi, EvrakTipiAdi = EvrakTipiAdi,
            EntegrasyonId = o.EntegrasyonId, KioskId = o.KioskId, FisNo = o.FisNo, BelgeNo = evrakNo.ToString(),
            MusteriId = o.MusteriId, SiparisMasterId = o.SiparisMasterId, SiparisDetayId = o.SiparisDetayId,
            IsEmriId = o.IsEmriId, IsEmriNo = o.IsEmriNo,
            LojistikFirmaId = o.LojistikFirmaId, LojistikFirmaKodu = o.LojistikFirmaKodu,
            BolgeId = o.BolgeId, KaliteId = o.KaliteId, MakineId = o.MakineId,
            Vardiya = o.Vardiya, VardiyaId = o.VardiyaId, VardiyaKodu = o.VardiyaKodu,
            PlakaId = o.PlakaId, SeleSayisi = o.SeleSayisi, SeleId = o.SeleId,
            GgnLotNoId = o.GgnLotNoId, CesitId = o.CesitId, UreticiId = o.UreticiId,
            RenkId = o.RenkId, Aciklama = o.Aciklama,
            LogoFisNo = o.LogoFisNo, OrjNet = o.OrjNet, OrjBrut = o.OrjBrut,
            NetAgirlik = o.NetAgirlik, BrutAgirlik = o.BrutAgirlik, Dara = o.Dara,
            PaletId = o.PaletId, PaletAgirlik = o.PaletAgirlik,
            TransPaletId = o.TransPaletId, TransPaletAgirlik = o.TransPaletAgirlik,
            ManuelKayit = false, Satisildi = true, Silindimi = false,
            Kilitli = false, Aktarildi = true, AktarimId = o.LogicalRef,
            Firmano = o.Firmano, Donemno = o.Donemno, SezonId = o.SezonId, Sezon = o.Sezon
        };
    }
}
