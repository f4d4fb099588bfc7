/*
 * Backs a work-order list screen. At construction it loads seasons and customers for two filter
 * pickers. LoadAsync then runs the LOGO market order transfer and rebuilds the work-order list on
 * a background thread. Orders are filtered in the database query by the chosen customer id and
 * season, then joined in memory with stock names, order numbers, produced quantities, season codes
 * and customer titles into rows kept in _tumIsEmirleri. The visible IsEmirleri is rebuilt from
 * that list by the GenelArama text filter. The _isFilteringMusteri and _sezonlarYukleniyor flags
 * stop setters from refiltering or reloading while the code itself changes the pickers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Data.SqlClient;
using System.Configuration;
using System.Windows.Input;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using System.Data.Entity;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class IsEmriListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;

        #region ObservableCollection

        private ObservableCollection<IsEmriDisplayItem> _isEmirleri;
        /// <summary>
        /// UygulaGenelFiltre replaces this with a new collection instead of editing it, so bindings
        /// see a property change rather than item changes.
        /// </summary>
        public ObservableCollection<IsEmriDisplayItem> IsEmirleri
        {
            get { return _isEmirleri; }
            set { _isEmirleri = value; OnPropertyChanged(); }
        }

        private IsEmriDisplayItem _seciliIsEmri;
        public IsEmriDisplayItem SeciliIsEmri
        {
            get { return _seciliIsEmri; }
            set { _seciliIsEmri = value; OnPropertyChanged(); }
        }

        #endregion

        #region Müşteri ComboBox

        /// <summary>
        /// Never reassigned after construction, so it raises no change notification. Its items are
        /// replaced in place by LoadMusteriler and FiltreleMusteri.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; }

        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// Holds the customer filter that LoadIsEmirleri reads. A null SeciliMusteri coming from
        /// the picker leaves it unchanged; only MusteriFiltresiniTemizle sets it back to null.
        /// </summary>
        private int? _seciliMusteriId;
        /// <summary>
        /// Guard flag: while it is true, FiltreleMusteri returns at once and the SeciliMusteri
        /// setter skips its side effects. It is set around code that writes MusteriArama or
        /// rebuilds MusteriList, so selection changes raised by those writes are ignored.
        /// </summary>
        private bool _isFilteringMusteri;
        public MusteriDisplayItem SeciliMusteri
        {
            get { return _seciliMusteri; }
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged();
                // A real selection stores its id and copies its text into the search box under the
                // guard. This keeps FiltreleMusteri from narrowing the list to that text. The work
                // orders are then reloaded for that customer.
                if (value != null && !_isFilteringMusteri)
                {
                    _seciliMusteriId = value.LogicalRef;
                    _isFilteringMusteri = true;
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged("MusteriArama");
                    _isFilteringMusteri = false;
                    ListeyiYenile();
                }
            }
        }

        private string _musteriArama;
        public string MusteriArama
        {
            get { return _musteriArama; }
            // The equality check means assigning the same text again does not refilter the
            // customer list.
            set { if (_musteriArama == value) return; _musteriArama = value; OnPropertyChanged(); FiltreleMusteri(); }
        }

        #endregion

        #region Sezon ComboBox

        private ObservableCollection<SezonDisplayItem> _sezonlar;
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get { return _sezonlar; }
            set { _sezonlar = value; OnPropertyChanged(); }
        }

        private SezonDisplayItem _seciliSezon;
        public SezonDisplayItem SeciliSezon
        {
            get { return _seciliSezon; }
            set
            {
                // Selecting the same instance again is ignored, so it starts no reload.
                if (_seciliSezon == value) return;
                _seciliSezon = value;
                OnPropertyChanged();
                // During LoadSezonlar's refill, or while LoadAsync is busy, the new season is
                // stored but no reload starts. A running LoadAsync reads SeciliSezon only when its
                // list query begins.
                if (_sezonlarYukleniyor || IsBusy) return;
                ListeyiYenile();
            }
        }

        /// <summary>
        /// True only while LoadSezonlar refills Sezonlar. Adding items must not count as a user
        /// choice.
        /// </summary>
        private bool _sezonlarYukleniyor;

        private string _genelArama;
        public string GenelArama
        {
            get { return _genelArama; }
            // There is no equality check, so every assignment filters _tumIsEmirleri again.
            set { _genelArama = value; OnPropertyChanged(); UygulaGenelFiltre(); }
        }

        /// <summary>
        /// Splits the search text into whitespace-separated tokens and keeps a row only if every
        /// token occurs in its joined, lower-cased fields. For example, "vida 12" keeps a row whose
        /// StokAdi contains "vida" and whose IsEmriNo contains "12". Empty or blank text shows
        /// every row. Null fields join as empty strings.
        /// </summary>
        private void UygulaGenelFiltre()
        {
            var metin = _genelArama?.Trim().ToLowerInvariant();
            IEnumerable<IsEmriDisplayItem> liste = _tumIsEmirleri;
            if (!string.IsNullOrWhiteSpace(metin))
            {
                var tokenlar = metin.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                liste = _tumIsEmirleri.Where(x =>
                {
                    var alanlar = string.Join(" ",
                        x.IsEmriNo, x.SiparisNo, x.BelgeNumarasi, x.PartiNo, x.StokKodu, x.StokAdi, x.MusteriAdi)
                        .ToLowerInvariant();
                    // Both sides are lower-cased with the invariant culture, so matching ignores
                    // case. The lazy Where is evaluated when the new collection is built below.
                    return tokenlar.All(t => alanlar.Contains(t));
                });
            }
            IsEmirleri = new ObservableCollection<IsEmriDisplayItem>(liste);
        }

        #endregion

        #region Commands

        public ICommand YeniCommand { get; }
        public ICommand YenileCommand { get; }
        public ICommand DetayCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand SezonSecCommand { get; }

        /// <summary>
        /// Full customer list from LoadMusteriler, the source that FiltreleMusteri narrows. Starts
        /// empty so filtering works before any load.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();
        /// <summary>
        /// Unfiltered rows from the last LoadIsEmirleri, the source for UygulaGenelFiltre. It is
        /// replaced only on the UI thread.
        /// </summary>
        private List<IsEmriDisplayItem> _tumIsEmirleri = new List<IsEmriDisplayItem>();


        #endregion

        #region Constructor

        /// <summary>
        /// Reading "IxvonorConnection" throws if that entry is missing from config. Seasons and
        /// customers load synchronously here. Work orders wait for LoadAsync or a filter change.
        /// </summary>
        public IsEmriListViewModel()
        {
            // WPF bağlantı string'ini config'den al
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);

            IsEmirleri = new ObservableCollection<IsEmriDisplayItem>();
            MusteriList = new ObservableCollection<MusteriDisplayItem>();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();

            YeniCommand = new RelayCommand(Yeni);
            // YenileCommand and GuncelleCommand both run the full LoadAsync, LOGO transfer
            // included.
            YenileCommand = new RelayCommand(async () => await LoadAsync());
            DetayCommand = new RelayCommand<IsEmriDisplayItem>(Detay);
            KapatCommand = new RelayCommand(Kapat);
            GuncelleCommand = new RelayCommand(async () => await LoadAsync());
            MusteriTemizleCommand = new RelayCommand(() => MusteriFiltresiniTemizle());
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);

            LoadSezonlar();
            LoadMusteriler();
        }
        
        /// <summary>
        /// Uses the session connection string; if it is blank, the season picker stays empty. Only
        /// active, visible seasons are loaded, ordered by code. The query is materialised before
        /// projecting to display items, so the projection runs in memory.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var cs = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs)) return;
                List<SezonDisplayItem> list;
                using (var context = new IXVONOR.Data.Context.IxvonorDbContext(cs))
                {
                    list = context.Set<IXVONOR.Core.Entities.IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Gorunsun)
                        .OrderBy(s => s.Kodu)
                        .ToList()
                        .Select(s => new SezonDisplayItem { LogicalRef = s.LogicalRef, DisplayText = s.Kodu, IsSelected = false })
                        .ToList();
                }
                // The flag is raised around the refill so SeciliSezon cannot start a reload
                // mid-way.
                _sezonlarYukleniyor = true;
                Sezonlar.Clear();
                foreach (var item in list)
                    Sezonlar.Add(item);
                _sezonlarYukleniyor = false;
            }
            catch (Exception) { _sezonlarYukleniyor = false; }
        }

        /// <summary>
        /// Radio-style choice: every season's IsSelected is cleared, the chosen one is marked, and
        /// assigning SeciliSezon triggers the reload unless that season was already selected.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;
            foreach (var s in Sezonlar)
                s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }

        /// <summary>
        /// Writes the backing fields directly under the guard so neither setter runs its side
        /// effects, then notifies the bindings. It then restores the full customer list and reloads
        /// work orders with no customer filter.
        /// </summary>
        private void MusteriFiltresiniTemizle()
        {
            _isFilteringMusteri = true;
            _seciliMusteri = null;
            _seciliMusteriId = null;
            _musteriArama = "";
            OnPropertyChanged("SeciliMusteri");
            OnPropertyChanged("MusteriArama");
            _isFilteringMusteri = false;
            FiltreleMusteri();
            ListeyiYenile();
        }

        /// <summary>
        /// Starts LoadIsEmirleri on the thread pool without awaiting it and without setting IsBusy.
        /// Its results reach the screen through LoadIsEmirleri's dispatcher call.
        /// </summary>
        private void ListeyiYenile()
        {
            System.Threading.Tasks.Task.Run(() => LoadIsEmirleri());
        }

        /// <summary>
        /// First reads the extra customer criterion from the active "MARKET" season parameter of
        /// the market production document type. It passes it through KriterGuvenlik.Temizle and
        /// appends it with WhereEkle to a query on the firm-specific customer view. The firm number
        /// falls back to 126 when the session has none. On any error the customer list stays as it
        /// was.
        /// </summary>
        private void LoadMusteriler()
        {
            try
            {
                // ✓ Session ConnectionString kullan
                string connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                string ekKriter;
                using (var ctx = new IxvonorDbContext(connectionString))
                {
                    ekKriter = ctx.Set<IXVONOR.Core.Entities.IxvonorSezonParametreleri>()
                        .Where(sp => sp.Kodu == "MARKET" && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.MarketUretim && sp.Aktif)
                        .Select(sp => sp.MusteriEkKriter)
                        .FirstOrDefault();
                }
                ekKriter = WPF.Services.KriterGuvenlik.Temizle(ekKriter, "SezonParametreleri.MusteriEkKriter");

                var liste = new List<MusteriDisplayItem>();
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string sql = WPF.Services.KriterGuvenlik.WhereEkle(
                        $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", ekKriter);
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            liste.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }
                }
                // Assigned before the UI update so FiltreleMusteri always narrows the full set,
                // not a filtered one.
                _allMusteriList = liste;
                // Collections bound to the UI are changed through the dispatcher. From the
                // constructor this already runs on the UI thread, so Invoke runs the action
                // directly.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MusteriList.Clear();
                    foreach (var m in liste)
                        MusteriList.Add(m);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the same all-tokens rule as UygulaGenelFiltre over Kodu and Unvan, but with
        /// culture-sensitive ToLower. For example, "ab 5" keeps a customer whose code contains "5"
        /// and whose title contains "ab". Blank text restores the full list. The rebuild runs under
        /// the guard so selection changes caused by clearing are ignored.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteriList == null) return;
            var metin = MusteriArama?.Trim().ToLower();
            List<MusteriDisplayItem> filtered;
            if (string.IsNullOrWhiteSpace(metin))
            {
                filtered = _allMusteriList;
            }
            else
            {
                var tokenlar = metin.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                filtered = _allMusteriList.Where(m =>
                {
                    var alanlar = (m.Kodu + " " + m.Unvan).ToLower();
                    return tokenlar.All(t => alanlar.Contains(t));
                }).ToList();
            }
            _isFilteringMusteri = true;
            MusteriList.Clear();
            foreach (var m in filtered)
                MusteriList.Add(m);
            _isFilteringMusteri = false;
        }

        #endregion

        #region Load

        /// <summary>
        /// IsBusy stays true for the whole run, which also blocks season-triggered reloads. An
        /// exception from the transfer skips the reload and is shown as a status message.
        /// LoadIsEmirleri catches its own errors, so they do not reach this catch.
        /// </summary>
        public override async System.Threading.Tasks.Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                StatusMessage = "LOGO Market siparişleri aktarılıyor...";
                var sonuc = await System.Threading.Tasks.Task.Run(() => LogoSiparisAktarici.Aktar());
                StatusMessage = sonuc.Mesaj;

                await System.Threading.Tasks.Task.Run(() => LoadIsEmirleri());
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
        /// Runs off the UI thread. Stock names come from the firm's stock view. Work orders come
        /// through Entity Framework, where a null customer or season adds no constraint, newest
        /// first. Produced quantities, season codes and customer titles are then loaded once each
        /// and joined per row in memory. Missing lookups become empty strings.
        /// </summary>
        private void LoadIsEmirleri()
        {
            IxvonorDbContext context = null;
            try
            {
                // ✓ Session ConnectionString kullan
                string connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                context = new IxvonorDbContext(connectionString);
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Stok isimlerini ayrı bağlantıdan al
                var stokList = new List<StokDto>();
                using (var stokConn = new SqlConnection(connectionString))
                {
                    stokConn.Open();
                    using (var stokCmd = new SqlCommand(
                        $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKKODU", stokConn))
                    using (var readerStok = stokCmd.ExecuteReader())
                    {
                        while (readerStok.Read())
                        {
                            stokList.Add(new StokDto
                            {
                                LogicalRef = Convert.ToInt32(readerStok["LOGICALREF"]),
                                StokKodu = readerStok["STOKKODU"]?.ToString(),
                                StokAdi = readerStok["STOKADI"]?.ToString()
                            });
                        }
                    }
                }

                // ✓ Entity Framework ile filtrele (Aktif + Müşteri + Sezon filtresi)
                int? musteriFiltre = _seciliMusteriId;
                int? sezonRef = SeciliSezon?.LogicalRef;
                // 0 is only a placeholder for the captured value. When sezonRef is null, the first
                // half of the condition is true and the season comparison is skipped.
                int sezonIdFiltre = sezonRef ?? 0;

                // Yeni şema: Sezon kolon bazlı geliyor (kod/ref karışıklığı yok).
                var isEmirleri = context.Set<IxvonorIsEmri>()
                    .Where(ie => ie.Aktif &&
                                 (musteriFiltre == null || ie.MusteriId == musteriFiltre.Value) &&
                                 (sezonRef == null || ie.SezonId == sezonIdFiltre))
                    .OrderByDescending(ie => ie.KayitZamani)
                    .ToList();

                // ✓ Kayıtları Display Items'a dönüştür
                // Üretilen miktar VERILEN FIFO tablosundan (üretimde oluşan parti/serialler).
                var uretilenlerTablo = WPF.Helpers.UretilenMiktarTablosu.Yukle(connectionString);

                // Sezon adlarını tek seferden al (kod okunabilirliği)
                var sezonAdiBySezonId = context.Set<IxvonorSezonlar>()
                    .Where(s => s.Aktif)
                    .ToList()
                    .ToDictionary(s => s.LogicalRef, s => s.Kodu);

                // Müşteri unvanlarını tek query ile al
                var musteriAdlari = new Dictionary<int, string>();
                // Failure here is swallowed, so rows get an empty MusteriAdi instead of the whole
                // load failing.
                try
                {
                    using (var musteriConn = new SqlConnection(connectionString))
                    {
                        musteriConn.Open();
                        string musteriSqlMaster = string.Format("SELECT LOGICALREF, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{0}", firmaNo);
                        using (var musteriCmd = new SqlCommand(musteriSqlMaster, musteriConn))
                        using (var reader = musteriCmd.ExecuteReader())
                        {
                            while (reader.Read())
                                musteriAdlari[Convert.ToInt32(reader["LOGICALREF"])] = reader["UNVAN"]?.ToString();
                        }
                    }
                }
                catch { }

                var items = new ObservableCollection<IsEmriDisplayItem>();
                foreach (var ie in isEmirleri)
                {
                    // Linear search over all stocks for each row. An unmatched StokId yields empty
                    // code and name.
                    var stok = stokList.FirstOrDefault(s => s.LogicalRef == ie.StokId);
                    // Runs one order lookup query per work order. A SiparisId with no matching
                    // order, such as 0 for free work orders, gives an empty SiparisNo.
                    var siparis = context.Set<IxvonorSiparisMaster>().FirstOrDefault(sm => sm.LogicalRef == ie.SiparisId);

                    items.Add(new IsEmriDisplayItem
                    {
                        LogicalRef = ie.LogicalRef,
                        SiparisId = ie.SiparisId,
                        IsEmriNo = ie.IsEmriNo,
                        SiparisNo = siparis?.FisNo ?? "",
                        BelgeNumarasi = ie.BelgeNumarasi,
                        UretimNoktasi = ie.UretimNoktasi,
                        PartiNo = ie.PartiNo,
                        StokKodu = stok?.StokKodu ?? "",
                        StokAdi = stok?.StokAdi ?? "",
                        Miktar = ie.Miktar,
                        UretilenMiktar = uretilenlerTablo.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                        BirimKodu = ie.BirimKodu,
                        SezonAdi = (ie.SezonId.HasValue && sezonAdiBySezonId.TryGetValue(ie.SezonId.Value, out var sAdi)) ? sAdi : "",
                        Tarih = ie.KayitZamani,
                        Aktarildi = ie.Aktarildi,
                        LogoFisNo = ie.LogoFisNo,
                        IsEmriTipi = ie.IsEmriTipi,
                        MusteriId = ie.MusteriId,
                        MusteriAdi = musteriAdlari.TryGetValue(ie.MusteriId, out var unvan) ? unvan : ""
                    });
                }

                // Both replacing the full list and reapplying GenelArama run on the UI thread, so
                // a reload keeps the user's current text filter.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _tumIsEmirleri = items.ToList();
                    UygulaGenelFiltre();
                });
            }
            catch (Exception ex)
            {
                // On error the previous rows stay on screen and only the status message changes.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // Null when the failure happened before the context was created. Otherwise the
                // context is disposed whether or not loading succeeded.
                context?.Dispose();
            }
        }

        #endregion

        #region Yeni

        /// <summary>
        /// Opens the create window modelessly and starts its LoadAsync without awaiting it. The
        /// catch handles only an UnauthorizedAccessException thrown synchronously while building
        /// the window or view model, or in the synchronous start of LoadAsync.
        /// </summary>
        private void Yeni()
        {
            try
            {
                var olusturWindow = new IsEmriOlusturWindow();
                var olusturVm = new IsEmriOlusturViewModel();
                olusturWindow.DataContext = olusturVm;
                olusturWindow.Show();
                _ = olusturVm.LoadAsync();
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: İş emri oluşturma yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "İş emri oluşturma yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        #endregion

        #region Kapat

        /// <summary>
        /// If a top-level window uses this view model as its DataContext, that window is closed.
        /// Otherwise the screen is taken to be hosted in the main window, which navigates back to
        /// the dashboard.
        /// </summary>
        private void Kapat()
        {
            var pencere = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
            if (pencere != null)
            {
                pencere.Close();
                return;
            }

            // MainWindow'dan Dashboard'a dön
            var mainWindowVM = System.Windows.Application.Current.MainWindow?.DataContext as MainWindowViewModel;
            mainWindowVM?.NavigateToDashboard();
        }

        #endregion

        #region Detay

        /// <summary>
        /// Being async void, all errors must be caught here. SiparisId 0 picks the free work-order
        /// window; any other value picks the order-based one. The window is shown, its LoadAsync is
        /// awaited, and only then is DuzenlemeAc called, so edit mode opens on loaded data.
        /// </summary>
        private async void Detay(IsEmriDisplayItem item)
        {
            if (item == null) return;

            try
            {
                // SiparisId = 0 → her zaman serbest (manuel) iş emri penceresi
                if (item.SiparisId == 0)
                {
                    var serbestWindow = new SerbestIsEmriOlusturWindow();
                    var serbestVm = new SerbestIsEmriOlusturViewModel();
                    serbestWindow.DataContext = serbestVm;
                    serbestWindow.Show();
                    await serbestVm.LoadAsync();
                    serbestVm.DuzenlemeAc(item.LogicalRef);
                    StatusMessage = "Serbest iş emri açıldı: " + item.IsEmriNo;
                    return;
                }

                // Sipariş bağlı → normal iş emri (sipariş seçerek) penceresi
                var detayWindow = new IsEmriOlusturWindow();
                var viewModel = new IsEmriOlusturViewModel();
                detayWindow.DataContext = viewModel;
                detayWindow.Show();
                await viewModel.LoadAsync();
                viewModel.DuzenlemeAc(item.LogicalRef);
                StatusMessage = "İş emri açıldı: " + item.IsEmriNo;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Detay açılırken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        #endregion
    }
}
