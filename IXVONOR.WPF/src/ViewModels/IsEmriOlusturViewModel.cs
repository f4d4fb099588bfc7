/*
 * Drives a WPF screen that lists approved order lines still lacking an active work order beside
 * the work orders recorded in a date range, and creates, edits and soft-deletes those work orders.
 * ListeleAsync fills the private master lists _tumAcikSiparisler and _tumIsEmirleri on a worker
 * thread, and SiparisTipiFiltreUygula copies the rows of the chosen order type into the bound
 * collections. Selecting an order line loads its batches. IsEmriOlusturAsync then writes a
 * QPRODUCT row into the LG_ tables when the order is found there, saves the local record, and
 * removes that QPRODUCT row again if the local save fails. Duzenle switches the form to edit mode,
 * where the same command runs GuncelleAsync, which changes the LG_ rows before the local ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Helpers;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Holds two modes on one form. With IsDuzenlemeModu false, the save command creates a work
    /// order from SeciliSiparis and SeciliParti. With it true, the same command updates the record
    /// whose id is in _duzenlenenIsEmriId. Most setters announce the read-only properties that
    /// depend on them and refresh the two RelayCommand CanExecute states by hand.
    /// </summary>
    public class IsEmriOlusturViewModel : BaseViewModel
    {
        /// <summary>
        /// Long-lived context built from the IxvonorConnection config entry. Duzenle, Sil,
        /// TekIsEmriGoster, GuncelleAsync and IsEmriOlusturAsync load or add entities through it,
        /// so its SaveChanges calls write whatever it is tracking. Listing and batch loading open
        /// short-lived contexts of their own.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly IQuickCreateService _quickCreateService = new QuickCreateService();

        private ObservableCollection<SiparisDetayIsEmriItem> _acikSiparisler;
        private ObservableCollection<IsEmriDisplayItem> _isEmirleri;
        private SiparisDetayIsEmriItem _seciliSiparis;
        private string _nokta;
        private string _partiNo;
        private ObservableCollection<IxvonorPartiler> _partiler;
        private ObservableCollection<IxvonorPartiler> _filtrelenenPartiler;
        private IxvonorPartiler _seciliParti;
        private string _yeniPartiKodu;
        private string _partiArama;
        private double _duzenlenenMiktar;
        private StokBirimDto _seciliDuzenlenenBirim;
        private bool _duzenlemeSiparisAktarildi;
        private StokDto _seciliDuzenlenenStok;
        /// <summary>
        /// While true, the SeciliDuzenlenenStok setter only stores the value. This lets code fill
        /// the stock choice without reloading units and overwriting the unit that came from the
        /// work order.
        /// </summary>
        private bool _stokSecimYukleniyor;
        /// <summary>
        /// Stock rows from the firm's stock view, written by LoadStokCache on a worker thread and
        /// read by listing, mapping and the edit-mode stock list. It stays null until the first
        /// successful load, and until then lookups fall back to empty codes and names.
        /// </summary>
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Customer rows written by LoadMusteriler and read by ListeleAsync to fill customer code
        /// and title. It is null until the first successful load.
        /// </summary>
        private List<MusteriDisplayItem> _musteriler;
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Stays false until LoadAsync has finished its first loads, so a SeciliSezon set before
        /// then does not start a listing.
        /// </summary>
        private bool _sezonReloadEnabled;
        /// <summary>
        /// Id of the work order open in edit mode, and null outside it. GuncelleAsync refuses to
        /// run while it is null.
        /// </summary>
        private int? _duzenlenenIsEmriId;
        private string _duzenlenenIsEmriNo;
        private int _duzenlenenStokId;
        private bool _isDuzenlemeModu;
        private bool _duzenlenenIsEmriAktarildi;
        /// <summary>
        /// Produced quantity captured from the display row when editing starts. GuncelleAsync asks
        /// for confirmation when the new quantity falls below it.
        /// </summary>
        private double _duzenlenenUretilenMiktar;
        private ObservableCollection<StokBirimDto> _duzenlenenBirimler = new ObservableCollection<StokBirimDto>();
        private ObservableCollection<StokDto> _duzenlenenStoklar = new ObservableCollection<StokDto>();

        private SiparisTipiFiltreItem _seciliSiparisTipiFiltre;
        /// <summary>
        /// Filters the rows already loaded at once, then reloads the extra criteria, the stock
        /// cache and the customers on a worker thread for the new type. The order matters because
        /// both caches are queried with the criteria LoadIsEmriEkKriterler has just set. No new
        /// listing runs, so the new criteria only shape the rows after the next ListeleAsync.
        /// </summary>
        public SiparisTipiFiltreItem SeciliSiparisTipiFiltre { get => _seciliSiparisTipiFiltre; set { _seciliSiparisTipiFiltre = value; OnPropertyChanged(); SiparisTipiFiltreUygula(); _ = Task.Run(() => { LoadIsEmriEkKriterler(); LoadStokCache(); LoadMusteriler(); }); } }

        // Sipariş listesi filtrelenirken her seferinde tüm listeyi bellekten yeniden çekmemek için önbellek
        private void SiparisTipiFiltreUygula()
        {
            // A null Tipi (the first filter entry) keeps every row. Otherwise only order lines and
            // work orders whose SiparisTipi equals that int value are copied.
            var tipi = SeciliSiparisTipiFiltre?.Tipi;
            // Both bound collections are rebuilt on the UI thread. When this is called on the UI
            // thread, as from ListeleAsync's own Invoke, the delegate runs inline.
            Application.Current.Dispatcher.Invoke(() =>
            {
                AcikSiparisler.Clear();
                foreach (var s in _tumAcikSiparisler.Where(x => !tipi.HasValue || x.SiparisTipi == tipi.Value)) AcikSiparisler.Add(s);
                IsEmirleri.Clear();
                foreach (var ie in _tumIsEmirleri.Where(x => !tipi.HasValue || x.SiparisTipi == tipi.Value)) IsEmirleri.Add(ie);
            });
        }
        /// <summary>
        /// Unfiltered results of the last listing. ListeleAsync replaces them as a whole on the UI
        /// thread, and everything else only reads them, so the type filter can change without a new
        /// query.
        /// </summary>
        private List<SiparisDetayIsEmriItem> _tumAcikSiparisler = new();
        private List<IsEmriDisplayItem> _tumIsEmirleri = new();
        /// <summary>
        /// The first entry has a null Tipi, meaning no type filter, and the constructor selects it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SiparisTipiFiltreItem> SiparisTipiFiltreListesi { get; } = new()
        {
            new SiparisTipiFiltreItem { Ad = "Tümü", Tipi = null },
            new SiparisTipiFiltreItem { Ad = "Stok", Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Stok },
            new SiparisTipiFiltreItem { Ad = "İhracat", Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Ihracat },
            new SiparisTipiFiltreItem { Ad = "Market", Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Market },
            new SiparisTipiFiltreItem { Ad = "Hal", Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Hal }
        };
        /// <summary>
        /// When true, a new work order reuses the number of the newest active work order of the
        /// same order. The exception is an order found in the LG_ tables whose number is already
        /// present in QPRODUCT; that case gets a fresh number.
        /// </summary>
        private bool _ayniSiparisAyniNo = true;
        /// <summary>
        /// Inclusive day range used by ListeleAsync. Only the Date parts are used, and the end
        /// becomes an exclusive bound at the next midnight.
        /// </summary>
        private DateTime _baslangicTarihi, _bitisTarihi;
        public DateTime BaslangicTarihi { get => _baslangicTarihi; set { _baslangicTarihi = value; OnPropertyChanged(); } }
        public DateTime BitisTarihi { get => _bitisTarihi; set { _bitisTarihi = value; OnPropertyChanged(); } }

        public ObservableCollection<SezonDisplayItem> Sezonlar { get => _sezonlar; set { _sezonlar = value; OnPropertyChanged(); } }
        /// <summary>
        /// A season change re-lists only after startup loading and while nothing else is running.
        /// Code that must change the season without a listing writes _seciliSezon and raises the
        /// notice itself, as LoadSezonlar and TekIsEmriGoster do.
        /// </summary>
        public SezonDisplayItem SeciliSezon { get => _seciliSezon; set { _seciliSezon = value; OnPropertyChanged(); if (_sezonReloadEnabled && !IsBusy) _ = ListeleAsync(); } }
        public ObservableCollection<SiparisDetayIsEmriItem> AcikSiparisler { get => _acikSiparisler; set { _acikSiparisler = value; OnPropertyChanged(); } }
        public ObservableCollection<IsEmriDisplayItem> IsEmirleri { get => _isEmirleri; set { _isEmirleri = value; OnPropertyChanged(); } }
        public SiparisDetayIsEmriItem SeciliSiparis
        {
            get => _seciliSiparis;
            set
            {
                _seciliSiparis = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SecilenSiparisNumarasi));
                OnPropertyChanged(nameof(IsOrderSelected));
                // Picking an order line leaves edit mode. The edited id and number are dropped
                // first, so the next save takes the create path instead of the update path.
                if (_seciliSiparis != null)
                {
                    if (IsDuzenlemeModu)
                    {
                        _duzenlenenIsEmriId = null;
                        _duzenlenenIsEmriNo = null;
                        IsDuzenlemeModu = false;
                    }
                    // The order's BelgeNo becomes the default batch number, and the order's
                    // batches load in the background.
                    PartiNo = _seciliSiparis.BelgeNo;
                    LoadPartilerForSelectedStok();
                }
                else
                {
                    // Clearing the selection also empties the batch list and its choice, so no
                    // batch of a previous order stays selected.
                    PartiNo = "";
                    Partiler?.Clear();
                    SeciliParti = null;
                }
                (IsEmriOlusturCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (QuickCreatePartiCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Shows the order line's FisNo, or in edit mode the edited work order number, or otherwise
        /// a placeholder. For example, with no line selected and edit mode on, it shows
        /// _duzenlenenIsEmriNo.
        /// </summary>
        public string SecilenSiparisNumarasi => SeciliSiparis?.FisNo ?? (IsDuzenlemeModu ? _duzenlenenIsEmriNo : "Sipariş seçilmedi");
        /// <summary>
        /// True when either mode has something to save. The same condition, plus not busy, enables
        /// the create and quick-batch commands.
        /// </summary>
        public bool IsOrderSelected => SeciliSiparis != null || IsDuzenlemeModu;
        public string Nokta { get => _nokta; set { _nokta = value; OnPropertyChanged(); } }

        // ===== DÜZENLEME MODU özellikleri =====
        public bool IsDuzenlemeModu { get => _isDuzenlemeModu; set
            {
                // Entering or leaving edit mode changes the button text, the selection flag and
                // the two order-line notes, so each is re-announced here together with both
                // command states.
                _isDuzenlemeModu = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(KaydetButonMetni));
                OnPropertyChanged(nameof(IsOrderSelected));
                OnPropertyChanged(nameof(DuzenlemeSiparisGuncellenebilir));
                OnPropertyChanged(nameof(MiktarBirimDuzenlenebilirNot));
                (IsEmriOlusturCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (QuickCreatePartiCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
        public string KaydetButonMetni => IsDuzenlemeModu ? "İŞ EMRİNİ GÜNCELLE" : "İŞ EMRİ OLUŞTUR";

        public ObservableCollection<StokDto> DuzenlenenStoklar { get => _duzenlenenStoklar; set { _duzenlenenStoklar = value; OnPropertyChanged(); } }
        public StokDto SeciliDuzenlenenStok { get => _seciliDuzenlenenStok; set
            {
                _seciliDuzenlenenStok = value;
                OnPropertyChanged();
                // A user pick made outside programmatic loading records the new stock and reloads
                // its units with no preferred unit. The first unit by SIRANO then becomes
                // selected.
                if (!_stokSecimYukleniyor && value != null)
                {
                    _duzenlenenStokId = value.LogicalRef;
                    BirimleriYukleVeSec(value.LogicalRef, null, null);
                }
            }
        }
        public double DuzenlenenMiktar { get => _duzenlenenMiktar; set { _duzenlenenMiktar = value; OnPropertyChanged(); } }
        /// <summary>
        /// Each unit load replaces this collection with a new one, so bindings follow the property
        /// change rather than collection changes.
        /// </summary>
        public ObservableCollection<StokBirimDto> DuzenlenenBirimler { get => _duzenlenenBirimler; set { _duzenlenenBirimler = value; OnPropertyChanged(); } }
        public StokBirimDto SeciliDuzenlenenBirim { get => _seciliDuzenlenenBirim; set { _seciliDuzenlenenBirim = value; OnPropertyChanged(); } }
        public bool DuzenlemeSiparisAktarildi { get => _duzenlemeSiparisAktarildi; set { _duzenlemeSiparisAktarildi = value; OnPropertyChanged(); OnPropertyChanged(nameof(DuzenlemeSiparisGuncellenebilir)); OnPropertyChanged(nameof(MiktarBirimDuzenlenebilirNot)); } }
        /// <summary>
        /// The linked order line can be changed only in edit mode and only when it is not marked as
        /// transferred.
        /// </summary>
        public bool DuzenlemeSiparisGuncellenebilir => IsDuzenlemeModu && !_duzenlemeSiparisAktarildi;
        public string MiktarBirimDuzenlenebilirNot
        {
            get
            {
                if (!IsDuzenlemeModu) return string.Empty;
                // Duzenle also treats a work order with no linked order line as transferred, so
                // such records show the second note.
                if (!_duzenlemeSiparisAktarildi)
                    return "Sipariş aktarılmadı: miktar/birim değişikliği bağlı sipariş satırına da uygulanır.";
                return "Sipariş Logo'ya aktarıldı: değişiklik iş emrine, sipariş satırına ve Logo siparişine uygulanır.";
            }
        }
        public bool AyniSiparisAyniNo { get => _ayniSiparisAyniNo; set { _ayniSiparisAyniNo = value; OnPropertyChanged(); } }
        public string PartiNo { get => _partiNo; set { _partiNo = value; OnPropertyChanged(); } }
        public ObservableCollection<IxvonorPartiler> Partiler { get => _partiler; set { _partiler = value; OnPropertyChanged(); } }
        public IxvonorPartiler SeciliParti { get => _seciliParti; set { _seciliParti = value; OnPropertyChanged(); (IsEmriOlusturCommand as RelayCommand)?.RaiseCanExecuteChanged(); (QuickCreatePartiCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
        public string YeniPartiKodu { get => _yeniPartiKodu; set { _yeniPartiKodu = value; OnPropertyChanged(); } }
        /// <summary>
        /// Every change runs a database search. Fewer than two non-blank characters reload the
        /// order's full batch list instead.
        /// </summary>
        public string PartiArama { get => _partiArama; set { _partiArama = value; OnPropertyChanged(); SearchPartilerFromDatabase(); } }
        public ObservableCollection<IxvonorPartiler> FiltrelenenPartiler { get => _filtrelenenPartiler; set { _filtrelenenPartiler = value; OnPropertyChanged(); } }

        public ICommand ListeleCommand { get; }
        public ICommand IsEmriOlusturCommand { get; }
        public ICommand QuickCreatePartiCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand DuzenleCommand { get; }
        public ICommand SilCommand { get; }
        public ICommand DuzenlemeIptalCommand { get; }

        private string _stokEkKriter = "", _musteriEkKriter = "";
        public IsEmriOlusturViewModel()
        {
            // The permission check comes first, so an unauthorised user gets an exception before
            // any connection is made.
            if (!PermissionService.HasPermission("IsEmriOlustur"))
                throw new UnauthorizedAccessException("İş emri oluşturma yetkiniz yok.");
            // A missing IxvonorConnection entry makes the indexer return null, so reading
            // ConnectionString throws here.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            BaslangicTarihi = DateTime.Today.AddDays(-30);
            BitisTarihi = DateTime.Today;
            // The filter is written to the field, not the property. The setter would clear
            // AcikSiparisler and IsEmirleri, which are still null at this point, and would start
            // background loads.
            _seciliSiparisTipiFiltre = SiparisTipiFiltreListesi.FirstOrDefault();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            AcikSiparisler = new ObservableCollection<SiparisDetayIsEmriItem>();
            IsEmirleri = new ObservableCollection<IsEmriDisplayItem>();
            Partiler = new ObservableCollection<IxvonorPartiler>();
            FiltrelenenPartiler = new ObservableCollection<IxvonorPartiler>();
            // The production point defaults to "1", and FormuTemizle restores the same value.
            Nokta = "1";
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            // The create and quick-batch commands are enabled with an order line selected or in
            // edit mode, and never while busy.
            IsEmriOlusturCommand = new RelayCommand(async () => await IsEmriOlusturAsync(), () => (SeciliSiparis != null || IsDuzenlemeModu) && !IsBusy);
            QuickCreatePartiCommand = new RelayCommand(QuickCreateParti, () => (SeciliSiparis != null || IsDuzenlemeModu) && !IsBusy);
            KapatCommand = new RelayCommand(Kapat);
            DuzenleCommand = new RelayCommand<IsEmriDisplayItem>(Duzenle);
            SilCommand = new RelayCommand<IsEmriDisplayItem>(Sil);
            DuzenlemeIptalCommand = new RelayCommand(FormuTemizle);
        }

        /// <summary>
        /// Loads seasons, criteria, stocks and customers on one worker thread in that order,
        /// because the stock and customer queries use the criteria, then lists once. The loaders
        /// swallow their own errors, so a failed cache load shows up only as empty codes and names.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Önbellek yükleniyor...";
            try
            {
                await Task.Run(() =>
                {
                    LoadSezonlar();
                    LoadIsEmriEkKriterler();
                    LoadStokCache();
                    LoadMusteriler();
                });
                _sezonReloadEnabled = true; // otomatik seçim/yenilemelere karşı ilk açılış boyunca listeleme kapalı
                await ListeleAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = "Yükleme Hatası: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Fills Sezonlar with the active, visible seasons ordered by Kodu. The first season is
        /// chosen only when none is chosen yet, and it is written to the field so no listing
        /// starts; the notice is raised by hand so the picker shows it. Any failure leaves the list
        /// as it was.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                using var logoDb = new IxvonorDbContext(CurrentUserSession.ConnectionString);
                // The first ToList runs the query, so the mapping to display items happens in
                // memory.
                var dtList = logoDb.Set<IxvonorSezonlar>().Where(s => s.Aktif && s.Gorunsun).OrderBy(s => s.Kodu).ToList()
                    .Select(s => new SezonDisplayItem { LogicalRef = s.LogicalRef, DisplayText = s.Kodu }).ToList();
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Sezonlar.Clear();
                    foreach (var s in dtList) Sezonlar.Add(s);
                    
                    if (_seciliSezon == null)
                    {
                        _seciliSezon = Sezonlar.FirstOrDefault();
                        OnPropertyChanged(nameof(SeciliSezon));
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The criteria are reset first, so the Tümü entry, a type without an active criterion row,
        /// or a failed query all leave no extra criteria. For a given type, the active row with the
        /// highest LogicalRef is used, and both texts pass through KriterGuvenlik.Temizle before
        /// they are kept.
        /// </summary>
        private void LoadIsEmriEkKriterler()
        {
            _stokEkKriter = "";
            _musteriEkKriter = "";
            var tip = SeciliSiparisTipiFiltre?.Tipi;
            if (tip == null) return; // Tümü seçili → ek kriter yok
            try
            {
                using var logoDb = new IxvonorDbContext(CurrentUserSession.ConnectionString);
                var kriter = logoDb.Set<IxvonorIsEmirleriEkKriter>()
                    .Where(x => x.Aktif && x.SiparisTipi == tip.Value)
                    .OrderByDescending(x => x.LogicalRef)
                    .FirstOrDefault();
                if (kriter != null)
                {
                    _stokEkKriter = KriterGuvenlik.Temizle(kriter.StokEkKriter, "IsEmirleriEkKriter.StokEkKriter");
                    _musteriEkKriter = KriterGuvenlik.Temizle(kriter.MusteriEkKriter, "IsEmirleriEkKriter.MusteriEkKriter");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the whole stock view of the selected firm, or of firm number 126 when the session
        /// has none. The SQL is combined with _stokEkKriter through KriterGuvenlik.WhereEkle. The
        /// cache is replaced only after every row is read, so a failure keeps the previous cache.
        /// </summary>
        private void LoadStokCache()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var stoklar = new List<StokDto>();
                using var conn = new SqlConnection(connStr);
                conn.Open();
                // The view name carries the firm number; for example, firm 200 reads
                // VIEW_IXVONOR_STOKLAR_200.
                var sql = KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKKODU", _stokEkKriter);
                using var cmd = new SqlCommand(sql, conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    stoklar.Add(new StokDto
                    {
                        LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                        StokKodu = reader["STOKKODU"]?.ToString(),
                        StokAdi = reader["STOKADI"]?.ToString()
                    });
                }
                _cachedStoklar = stoklar;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Customer rows with a non-null UNVAN, shaped by _musteriEkKriter. As with the stock
        /// cache, the list is swapped in only after a complete read, and the same firm fallback
        /// applies.
        /// </summary>
        private void LoadMusteriler()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var tbl = $"VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                var list = new List<MusteriDisplayItem>();
                using var conn = new SqlConnection(connStr);
                conn.Open();
                var sql = KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, KODU, UNVAN FROM {tbl} WHERE UNVAN IS NOT NULL ORDER BY KODU", _musteriEkKriter);
                using var cmd = new SqlCommand(sql, conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new MusteriDisplayItem
                    {
                        LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                        Kodu = reader["KODU"]?.ToString(),
                        Unvan = reader["UNVAN"]?.ToString()
                    });
                }
                _musteriler = list;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs two queries on a worker thread with its own context: order lines still open for
        /// work orders, and work orders recorded in the range, each filtered by date and season.
        /// Both results are completed from the caches and extra lookups before they replace the
        /// master lists on the UI thread. A failed listing therefore leaves the previous rows in
        /// place and only sets the error status.
        /// </summary>
        public async Task ListeleAsync()
        {
            IsBusy = true;
            StatusMessage = "Siparişler listeleniyor...";
            var sezonRef = SeciliSezon?.LogicalRef;
            // Non-nullable copy used in the season comparisons. With no season selected, sezonRef
            // is null and the comparison is skipped, so the 0 is never the effective filter.
            int sezonIdFiltre = sezonRef ?? 0;

            try
            {
                await Task.Run(() =>
                {
                    using var db = new IxvonorDbContext(System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString);
                    // Exclusive upper bound. Records at any time of the end day pass, up to its
                    // midnight, while the lower bound compares against BaslangicTarihi.Date.
                    var bitisTarihiErtesi = BitisTarihi.Date.AddDays(1);
                    // A line qualifies when header and line are active, the header is approved,
                    // its date is in range, its season matches or is null, and no active work
                    // order points at the line. A line therefore drops out once a work order is
                    // created for it, and comes back when that work order is soft-deleted.
                    var pending = db.SiparisDetay
                        .Join(db.SiparisMaster, detail => detail.SiparisId, master => master.LogicalRef, (detail, master) => new { detail, master })
                        .Where(x => x.master.Onay && x.master.Aktif && x.detail.Aktif && x.master.Tarih >= BaslangicTarihi.Date && x.master.Tarih < bitisTarihiErtesi && (sezonRef == null || x.master.SezonId == sezonIdFiltre || x.master.SezonId == null) && !db.IsEmirleri.Any(ie => ie.SiparisDetayId == x.detail.LogicalRef && ie.Aktif))
                        .Select(x => new SiparisDetayIsEmriItem
                        {
                            LogicalRef = x.detail.LogicalRef,
                            SiparisId = x.master.LogicalRef,
                            FisNo = x.master.FisNo,
                            BelgeNo = x.master.BelgeNo,
                            CariId = x.master.MusteriId,
                            StokId = x.detail.StokId,
                            Miktar = x.detail.Miktar,
                            BirimId = x.detail.BirimId,
                            DepoId = x.master.DepoId,
                            EntegrasyonId = x.master.EntegrasyonId,
                            Aciklama = x.detail.Aciklama,
                            SiparisTipi = (int)x.master.SiparisTipi
                        }).ToList();

                    foreach (var p in pending)
                    {
                        // Codes and names come from the caches. A stock or customer that is not
                        // cached, or a cache that is still null, gives empty strings instead of an
                        // error.
                        var st = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == p.StokId);
                        p.StokKodu = st?.StokKodu ?? "";
                        p.StokAdi = st?.StokAdi ?? "";

                        var mu = _musteriler?.FirstOrDefault(c => c.LogicalRef == p.CariId);
                        p.CariKodu = mu?.Kodu ?? "";
                        p.CariUnvan = mu?.Unvan ?? "";

                        // Unit codes are looked up one row at a time, with a new connection for
                        // each line that has a BirimId. Lines without one keep BirimKodu unset.
                        if (p.BirimId.HasValue)
                        {
                            var sql = $"SELECT TOP 1 BIRIMKODU FROM VIEW_IXVONOR_STOKBIRIMLERI_{CurrentUserSession.SeciliFirmaNo ?? 126} WHERE LOGICALREF = @BirimId";
                            using var conn = new SqlConnection(CurrentUserSession.ConnectionString);
                            conn.Open();
                            using var cmd = new SqlCommand(sql, conn);
                            cmd.Parameters.AddWithValue("@BirimId", p.BirimId.Value);
                            p.BirimKodu = cmd.ExecuteScalar()?.ToString() ?? "";
                        }
                    }

                    // Work orders are filtered by their own KayitZamani and SezonId, not by the
                    // order's. The inner join drops any work order whose SiparisId matches no
                    // order header.
                    var localIsEmirleri = db.IsEmirleri
                        .Join(db.SiparisMaster, ie => ie.SiparisId, master => master.LogicalRef, (ie, master) => new { ie, master })
                        .Where(x => x.ie.Aktif && x.ie.KayitZamani >= BaslangicTarihi.Date && x.ie.KayitZamani < bitisTarihiErtesi && (sezonRef == null || x.ie.SezonId == sezonIdFiltre || x.ie.SezonId == null))
                        .OrderByDescending(x => x.ie.LogicalRef)
                        .Select(x => new IsEmriDisplayItem
                        {
                            LogicalRef = x.ie.LogicalRef,
                            IsEmriNo = x.ie.IsEmriNo,
                            UretimNoktasi = x.ie.UretimNoktasi,
                            PartiNo = x.ie.PartiNo,
                            SiparisNo = x.master.FisNo,
                            BelgeNumarasi = x.ie.BelgeNumarasi,
                            StokKodu = "",
                            StokAdi = "",
                            Miktar = x.ie.Miktar,
                            BirimKodu = x.ie.BirimKodu,
                            Tarih = x.ie.KayitZamani,
                            IsEmriTipi = x.ie.IsEmriTipi,
                            SiparisTipi = (int)x.master.SiparisTipi
                        }).ToList();

                    // Loaded once per listing, then queried per work order below by id, stock,
                    // order and order line.
                    var uretimTablosu = UretilenMiktarTablosu.Yukle(CurrentUserSession.ConnectionString);
                    // Üretim/miktar artık iş emri başına: aynı siparişten çoklu (parça/bölme) iş emri açildiginda her birinin kendi uretilenini göstersin
                    var dictSezon = db.Set<IxvonorSezonlar>().Where(s => s.Aktif)
                        .ToList().ToDictionary(s => s.LogicalRef, s => s.Kodu);
                    foreach (var ie in localIsEmirleri)
                    {
                        // Each row reloads its entity to reach StokId, SezonId and the order ids,
                        // which the projection above does not carry.
                        var localEntity = db.IsEmirleri.FirstOrDefault(x => x.LogicalRef == ie.LogicalRef);
                        if (localEntity != null)
                        {
                            var st = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == localEntity.StokId);
                            ie.StokKodu = st?.StokKodu ?? "";
                            ie.StokAdi = st?.StokAdi ?? "";
                            ie.UretilenMiktar = uretimTablosu.Getir(localEntity.LogicalRef, localEntity.StokId, localEntity.SiparisId, localEntity.SiparisDetayId);
                            // A null SezonId, or one that is not among the active seasons, gives
                            // an empty name.
                            ie.SezonAdi = localEntity.SezonId != null && dictSezon.TryGetValue(localEntity.SezonId.Value, out var sezKodu) ? sezKodu : "";
                        }
                    }
                    // The master lists are swapped and the type filter re-applied in one UI-thread
                    // step, so the bound collections never hold a mix of old and new rows.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _tumAcikSiparisler = pending;
                        _tumIsEmirleri = localIsEmirleri;
                        SiparisTipiFiltreUygula();
                    });
                });
                StatusMessage = "Hazır";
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
        /// Only the order's active batches are listed, newest first. The selected stock id is
        /// written on each of them and LogicalRef is 0, so these are display items, not
        /// IXVONOR_PARTILER records.
        /// </summary>
        private void LoadPartilerForSelectedStok()
        {
            // With no order line, the lists are cleared at once on the calling thread and nothing
            // is queried.
            if (SeciliSiparis == null) { Partiler.Clear(); FiltrelenenPartiler.Clear(); SeciliParti = null; return; }

            var siparisId = SeciliSiparis.SiparisId;
            var stokId = SeciliSiparis.StokId;
            var connStr = CurrentUserSession.ConnectionString;

            // The order and stock ids are copied from SeciliSiparis before the worker starts, so
            // the query uses the line that was selected when it began. The results are applied on
            // the UI thread.
            _ = Task.Run(() =>
            {
                try
                {
                    using var db = new IxvonorDbContext(connStr);
                    // ISNULL(AKTIF, 1) treats a batch with no AKTIF value as active, both in the
                    // filter and in the mapped result.
                    var sql = @"SELECT 
                                            LOGICALREF AS LogicalRef, 
                                            SIPARISID AS SiparisId, 
                                            PARTIKODU AS PartiKodu, 
                                            ISNULL(AKTIF, 1) AS Aktif, 
                                            KAYITZAMANI AS KayitZamani, 
                                            KAYITEDENKULLANICI AS KayitEdenKullanici, 
                                            GUNCELLEMEZAMANI AS GuncellemeZamani, 
                                            GUNCELLEYENKULLANICI AS GuncelleyenKullanici
                                        FROM IXVONOR_SIPARISPARTILER 
                                        WHERE SIPARISID = @SiparisId AND ISNULL(AKTIF, 1) = 1 
                                        ORDER BY LOGICALREF DESC";

                    var siparisPartiListesi = db.Database.SqlQuery<IxvonorSiparisPartiler>(sql, new SqlParameter("@SiparisId", siparisId)).ToList();

                    var siparisPartileri = siparisPartiListesi.Select(p => new IxvonorPartiler
                    {
                        LogicalRef = 0,
                        PartiKodu = p.PartiKodu,
                        StokId = stokId,
                        Aktif = true,
                        KayitZamani = p.KayitZamani,
                        Aciklama = ""
                    }).ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear(); FiltrelenenPartiler.Clear();
                        foreach (var p in siparisPartileri) { Partiler.Add(p); FiltrelenenPartiler.Add(p); }
                        // The newest batch, by highest LOGICALREF, becomes the selection, or null
                        // when the order has no batches.
                        SeciliParti = siparisPartileri.FirstOrDefault();
                    });
                }
                catch (Exception ex) { ErrorLogger.Log(ex, "IsEmriOlusturViewModel.LoadPartilerForSelectedStok"); }
            });
        }

        /// <summary>
        /// Searches the selected order's batches by a part of PartiKodu. For example, PartiArama "
        /// ab " is trimmed to "ab" and sent as the LIKE parameter "%ab%", while "a" or a blank
        /// value falls back to the full list. Results replace both lists and select the newest
        /// match.
        /// </summary>
        private void SearchPartilerFromDatabase()
        {
            if (SeciliSiparis == null) return;
            var arama = PartiArama?.Trim();
            if (string.IsNullOrWhiteSpace(arama) || arama.Length < 2) { LoadPartilerForSelectedStok(); return; }

            var siparisId = SeciliSiparis.SiparisId;
            var stokId = SeciliSiparis.StokId;
            var connStr = CurrentUserSession.ConnectionString;

            _ = Task.Run(() =>
            {
                try
                {
                    using var db = new IxvonorDbContext(connStr);
                    var sql = @"SELECT 
                                            LOGICALREF AS LogicalRef, 
                                            SIPARISID AS SiparisId, 
                                            PARTIKODU AS PartiKodu, 
                                            ISNULL(AKTIF, 1) AS Aktif, 
                                            KAYITZAMANI AS KayitZamani, 
                                            KAYITEDENKULLANICI AS KayitEdenKullanici, 
                                            GUNCELLEMEZAMANI AS GuncellemeZamani, 
                                            GUNCELLEYENKULLANICI AS GuncelleyenKullanici
                                        FROM IXVONOR_SIPARISPARTILER 
                                        WHERE SIPARISID = @SiparisId AND PARTIKODU LIKE @Arama AND ISNULL(AKTIF, 1) = 1 
                                        ORDER BY LOGICALREF DESC";

                    var siparisPartiListesi = db.Database.SqlQuery<IxvonorSiparisPartiler>(sql,
                        new SqlParameter("@SiparisId", siparisId),
                        new SqlParameter("@Arama", "%" + arama + "%")).ToList();

                    var siparisPartileri = siparisPartiListesi.Select(p => new IxvonorPartiler
                    {
                        LogicalRef = 0,
                        PartiKodu = p.PartiKodu,
                        StokId = stokId,
                        Aktif = true,
                        KayitZamani = p.KayitZamani,
                        Aciklama = ""
                    }).ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear(); FiltrelenenPartiler.Clear();
                        foreach (var p in siparisPartileri) { Partiler.Add(p); FiltrelenenPartiler.Add(p); }
                        SeciliParti = siparisPartileri.FirstOrDefault();
                    });
                }
                catch (Exception ex) { ErrorLogger.Log(ex, "IsEmriOlusturViewModel.SearchPartilerFromDatabase"); }
            });
        }

        /// <summary>
        /// Creates a batch code for the selected order in one transaction. It adds an
        /// IXVONOR_SIPARISPARTILER row when the order lacks the code, and an IxvonorPartiler row
        /// for each active line's stock that lacks it. A code that is blank after
        /// MetinYardimcisi.BuyukHarf, or no selected line, does nothing. Any failure rolls back and
        /// is shown as a warning.
        /// </summary>
        private void QuickCreateParti()
        {
            if (SeciliSiparis == null) return;
            var partiKodu = MetinYardimcisi.BuyukHarf(YeniPartiKodu);
            if (string.IsNullOrWhiteSpace(partiKodu)) return;

            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                // EntegrasyonId falls back to 0 when the session has no firm LogicalRef.
                int entegrasyonId = CurrentUserSession.SeciliFirmaLogicalRef ?? 0;
                using var db = new IxvonorDbContext(connectionString);
                using var transaction = db.Database.BeginTransaction();
                try
                {
                    // Matching uses only the order and the exact code, so an inactive row with the
                    // same code also counts as existing and no row is added.
                    var existingPartiInOrder = db.Set<IxvonorSiparisPartiler>().FirstOrDefault(p => p.SiparisId == SeciliSiparis.SiparisId && p.PartiKodu == partiKodu);
                    if (existingPartiInOrder == null)
                    {
                        db.Set<IxvonorSiparisPartiler>().Add(new IxvonorSiparisPartiler
                        {
                            SiparisId = SeciliSiparis.SiparisId,
                            PartiKodu = partiKodu,
                            Aktif = true,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                        });
                    }

                    // Every active line of the order gets the batch for its stock, not only the
                    // selected line.
                    var detaylar = db.SiparisDetay.Where(d => d.SiparisId == SeciliSiparis.SiparisId && d.Aktif).ToList();
                    foreach (var detay in detaylar)
                    {
                        var existingParti = db.Set<IxvonorPartiler>().FirstOrDefault(p => p.StokId == detay.StokId && p.PartiKodu == partiKodu);
                        if (existingParti == null)
                        {
                            db.Set<IxvonorPartiler>().Add(new IxvonorPartiler
                            {
                                StokId = detay.StokId,
                                PartiKodu = partiKodu,
                                EntegrasyonId = entegrasyonId,
                                Aktif = true,
                                KayitZamani = DateTime.Now,
                                KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                            });
                        }
                    }

                    // Nothing reaches the database before this single SaveChanges, and Commit
                    // makes the order-level and stock-level rows appear together.
                    db.SaveChanges();
                    transaction.Commit();

                    YeniPartiKodu = string.Empty;
                    // The reload runs in the background, so the next line chooses SeciliParti from
                    // the list as it stands at that moment. Setting PartiArama then starts a
                    // search on the new code, whose results replace the list and select their
                    // first match when they arrive.
                    LoadPartilerForSelectedStok();
                    SeciliParti = Partiler.FirstOrDefault(p => p.PartiKodu == partiKodu);
                    PartiArama = partiKodu;
                    StatusMessage = $"'{partiKodu}' partisi oluşturuldu ve seçildi.";
                }
                catch
                {
                    GuvenliRollback.Dene(transaction);
                    throw;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Parti oluşturulurken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        // ========== IS EMRI NUMBERING ==========
        private string GetNextIsEmriNo() => IsEmriNoUretici.GetNext(_context, CurrentUserSession.ConnectionString, QProductTabloAdi());

        /// <summary>QPRODUCT'ta bu FICHENO ile satır var mı?</summary>
        private static bool LogoQProductVarMi(string connectionString, int firmaNo, string donemStr, string ficheNo)
        {
            using var conn = new SqlConnection(connectionString);
            conn.Open();
            // The period table name is built from firmaNo and donemStr, which the caller passes
            // already padded to two digits; only the number is a parameter.
            using var cmd = new SqlCommand($"SELECT COUNT(*) FROM [dbo].[LG_{firmaNo}_{donemStr}_QPRODUCT] WHERE FICHENO = @No", conn);
            cmd.Parameters.AddWithValue("@No", ficheNo);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>Bir iş emrini bu ekranda düzenleme modunda açar; sezon filtresi de kaydın sezonuna getirilir.</summary>
        public void DuzenlemeAc(int isEmriLogicalRef)
        {
            // The season filter follows the record's season, so the list and the edit form agree.
            // A missing or inactive record only sets the status text.
            var item = TekIsEmriGoster(isEmriLogicalRef, sezonuSec: true);
            if (item == null) { StatusMessage = "Kayıt bulunamadı."; return; }
            Duzenle(item);
        }

        /// <summary>Tek bir iş emri kaydını listede gösterilecek öğeye dönüştürür ve listeyi aynı partinin
        /// iş emirleriyle doldurur. sezonuSec=true: ekrandaki sezon filtresi de o kaydın sezonuna getirilir.</summary>
        private IsEmriDisplayItem TekIsEmriGoster(int isEmriLogicalRef, bool sezonuSec)
        {
            // An inactive or missing record gives null, which DuzenlemeAc reports as not found.
            var ie = _context.IsEmirleri.FirstOrDefault(y => y.LogicalRef == isEmriLogicalRef && y.Aktif);
            if (ie == null) return null;
            var uretimTablosu = UretilenMiktarTablosu.Yukle(CurrentUserSession.ConnectionString);

            // Each mapped row queries its order header for FisNo. A missing header gives an empty
            // SiparisNo.
            IsEmriDisplayItem MapItem(IxvonorIsEmri x)
            {
                var st = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == x.StokId);
                var master = _context.SiparisMaster.FirstOrDefault(m => m.LogicalRef == x.SiparisId);
                return new IsEmriDisplayItem
                {
                    LogicalRef = x.LogicalRef,
                    SiparisId = x.SiparisId,
                    IsEmriNo = x.IsEmriNo,
                    UretimNoktasi = x.UretimNoktasi,
                    PartiNo = x.PartiNo,
                    SiparisNo = master?.FisNo ?? "",
                    BelgeNumarasi = x.BelgeNumarasi,
                    StokKodu = st?.StokKodu ?? "",
                    StokAdi = st?.StokAdi ?? "",
                    Miktar = x.Miktar,
                    UretilenMiktar = uretimTablosu.Getir(x.LogicalRef, x.StokId, x.SiparisId, x.SiparisDetayId),
                    BirimKodu = x.BirimKodu,
                    SezonAdi = Sezonlar.FirstOrDefault(s => s.LogicalRef == x.SezonId)?.DisplayText ?? "",
                    Tarih = x.KayitZamani,
                    LogoFisNo = x.LogoFisNo,
                    Aktarildi = x.Aktarildi,
                    IsEmriTipi = x.IsEmriTipi
                };
            }

            var item = MapItem(ie);

            if (sezonuSec)
            {
                // Written to the field so the SeciliSezon setter does not start a listing that
                // would replace the list built below. A record with no season, or with one that is
                // not in Sezonlar, leaves no season selected and therefore no season filter.
                _seciliSezon = Sezonlar.FirstOrDefault(s => s.LogicalRef == ie.SezonId);
                OnPropertyChanged(nameof(SeciliSezon));
            }
            int? sezonRef = SeciliSezon?.LogicalRef;
            int sezonIdFiltre = sezonRef ?? 0;

            // The list is rebuilt directly rather than through the master lists. It shows every
            // active work order sharing the batch code, newest first, whatever the type filter,
            // and the opened record reuses its already mapped item.
            IsEmirleri.Clear();
            if (!string.IsNullOrWhiteSpace(ie.PartiNo))
            {
                foreach (var r in _context.IsEmirleri.Where(x => x.Aktif && x.PartiNo == ie.PartiNo && (sezonRef == null || x.SezonId == sezonIdFiltre || x.SezonId == null)).OrderByDescending(x => x.KayitZamani).ToList())
                    IsEmirleri.Add(r.LogicalRef == ie.LogicalRef ? item : MapItem(r));
            }
            else
            {
                // Without a batch code, only the record itself is shown.
                IsEmirleri.Add(item);
            }
            return item;
        }

        /// <summary>
        /// Loads a work order into edit mode. It stores the id, number, stock and produced
        /// quantity, fills the stock, unit and batch choices from the stored values, and works out
        /// whether the linked order line can still change. A record that is no longer active gets a
        /// warning and leaves the form as it was.
        /// </summary>
        private void Duzenle(IsEmriDisplayItem? item)
        {
            if (item == null) return;
            var ie = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == item.LogicalRef && x.Aktif);
            if (ie == null)
            {
                StatusMessage = "Kayıt bulunamadı.";
                BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Düzenlenecek iş emri kaydı bulunamadı. Listeyi yenileyip tekrar deneyin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            _duzenlenenIsEmriAktarildi = ie.Aktarildi;
            _duzenlenenUretilenMiktar = item.UretilenMiktar;
            _duzenlenenIsEmriId = ie.LogicalRef;
            _duzenlenenIsEmriNo = ie.IsEmriNo;
            _duzenlenenStokId = ie.StokId;

            // SeciliSiparis setter'ı tetiklenmeden temizlenip düzenleme moduna geçiliyor
            _seciliSiparis = null;
            OnPropertyChanged(nameof(SeciliSiparis));

            // Edit mode is switched on after the field is cleared, so SecilenSiparisNumarasi falls
            // back to _duzenlenenIsEmriNo.
            IsDuzenlemeModu = true;
            Nokta = ie.UretimNoktasi;
            OnPropertyChanged(nameof(SecilenSiparisNumarasi));

            // Stok listesi + mevcut stoğu seç
            _stokSecimYukleniyor = true;
            // The guard stops the stock setter from loading units with no preferred unit. Units
            // are loaded once below, with the stored BirimId and BirimKodu instead.
            DuzenlenenStoklar = new ObservableCollection<StokDto>(_cachedStoklar ?? new List<StokDto>());
            SeciliDuzenlenenStok = DuzenlenenStoklar.FirstOrDefault(s => s.LogicalRef == ie.StokId);
            _stokSecimYukleniyor = false;

            DuzenlenenMiktar = ie.Miktar;
            BirimleriYukleVeSec(ie.StokId, ie.BirimId, ie.BirimKodu);

            // A SiparisDetayId of 0 or less means there is no linked line. No line, or a
            // transferred line, marks the order side as not directly editable.
            var sipariDetay = ie.SiparisDetayId > 0
                ? _context.SiparisDetay.FirstOrDefault(d => d.LogicalRef == ie.SiparisDetayId)
                : null;
            DuzenlemeSiparisAktarildi = sipariDetay == null || sipariDetay.Aktarildi;

            // Runs synchronously on the calling thread, unlike the order-line batch load, so the
            // stored batch is selected before this method returns.
            PartileriYukleVeSec(ie.SiparisId, ie.StokId, ie.PartiNo);
            StatusMessage = $"'{ie.IsEmriNo}' düzenleniyor.";
        }

        /// <summary>
        /// Soft-deletes a work order that is not marked as transferred, after confirmation. The
        /// matching QPRODUCT rows are deleted first; if that throws, the local record stays active
        /// and the error is shown. The list reloads afterwards, except after the early returns.
        /// </summary>
        private void Sil(IsEmriDisplayItem? item)
        {
            if (item == null) return;
            var entity = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == item.LogicalRef && x.Aktif);
            if (entity == null) { StatusMessage = "Kayıt bulunamadı."; return; }
            if (entity.Aktarildi)
            {
                BilgiMesajWindow.Goster("İşlem Engellendi", "Bu iş emri aktarıldığı için silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (!OnayMesajWindow.Onayla("Silme Onayı", $"'{entity.IsEmriNo}' numaralı iş emri silinsin mi?", "EVET, SİL")) return;

            try
            {
                IsBusy = true;
                // Logo'da karşılığı varsa onu da sil (yarım silmeyi önle)
                LogoQProductSil(entity.IsEmriNo, entity.StokId);

                // Setting Aktif to false is the delete. The queries here filter on Aktif, so the
                // record leaves the lists and its order line becomes open again.
                entity.Aktif = false;
                entity.GuncellemeZamani = DateTime.Now;
                entity.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _context.SaveChanges();

                // If the deleted record is the one being edited, the form leaves edit mode so it
                // no longer points at it.
                if (_duzenlenenIsEmriId == entity.LogicalRef) FormuTemizle();
                StatusMessage = $"'{entity.IsEmriNo}' silindi.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Silme hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "İş emri silinirken hata oluştu: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally
            {
                IsBusy = false;
            }

            _ = ListeleAsync();
        }

        /// <summary>
        /// Returns the form to create mode with defaults. IsDuzenlemeModu is turned off before
        /// SeciliSiparis is cleared through its setter, and that setter also empties PartiNo,
        /// Partiler and SeciliParti.
        /// </summary>
        private void FormuTemizle()
        {
            _duzenlenenIsEmriId = null;
            _duzenlenenIsEmriNo = null;
            _duzenlenenStokId = 0;
            IsDuzenlemeModu = false;
            SeciliSiparis = null;
            Nokta = "1";
            YeniPartiKodu = string.Empty;
            DuzenlenenMiktar = 0;
            DuzenlenenBirimler = new ObservableCollection<StokBirimDto>();
            SeciliDuzenlenenBirim = default;
            DuzenlemeSiparisAktarildi = false;
            // The guard brackets the stock reset, although with a null value the setter would not
            // load units anyway.
            _stokSecimYukleniyor = true;
            DuzenlenenStoklar = new ObservableCollection<StokDto>();
            SeciliDuzenlenenStok = null;
            _stokSecimYukleniyor = false;
            OnPropertyChanged(nameof(SecilenSiparisNumarasi));
        }

        /// <summary>
        /// Example: with no selected firm and period "3", the name is LG_126_03_QPRODUCT. A missing
        /// or non-numeric period becomes "01".
        /// </summary>
        private string QProductTabloAdi()
        {
            int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
            string donemStr = CurrentUserSession.SeciliDonemNo ?? "01";
            donemStr = int.TryParse(donemStr, out int i) ? i.ToString("00") : "01";
            return $"LG_{firmaNo}_{donemStr}_QPRODUCT";
        }

        /// <summary>Yerel iş emri silindiğinde Logo QPRODUCT'ta bu fiş numarası (FICHENO) ve stokla (ITEMREF)
        /// eşleşen, siparişe bağlı satırları siler.</summary>
        private void LogoQProductSil(string ficheNo, int stokId)
        {
            // A blank number deletes nothing, and every row matching the number, the stock and a
            // non-zero ORDERREF is removed, not just one.
            if (string.IsNullOrWhiteSpace(ficheNo)) return;
            using var conn = new SqlConnection(CurrentUserSession.ConnectionString);
            conn.Open();
            using var cmd = new SqlCommand($"DELETE FROM [dbo].[{QProductTabloAdi()}] WHERE FICHENO = @FicheNo AND ITEMREF = @StokId AND ORDERREF <> 0", conn);
            // FICHENO + ITEMREF: amaçlanan satırı kesin eşleştir (başka fiş/malların satırlarını yakalamasın)
            cmd.Parameters.AddWithValue("@FicheNo", ficheNo);
            cmd.Parameters.AddWithValue("@StokId", stokId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds the batch list for an order the same way as the background load, but on the
        /// calling thread. It then selects the work order's own code using a trimmed,
        /// case-insensitive comparison, so a stored "p-12 " matches an entry "P-12". Failures are
        /// logged and leave the lists as they were at that point.
        /// </summary>
        private void PartileriYukleVeSec(int siparisId, int stokId, string secilecekPartiKodu)
        {
            try
            {
                using var db = new IxvonorDbContext(CurrentUserSession.ConnectionString);
                var sql = @"SELECT
                                        LOGICALREF AS LogicalRef, SIPARISID AS SiparisId, PARTIKODU AS PartiKodu,
                                        ISNULL(AKTIF, 1) AS Aktif, KAYITZAMANI AS KayitZamani,
                                        KAYITEDENKULLANICI AS KayitEdenKullanici, GUNCELLEMEZAMANI AS GuncellemeZamani,
                                        GUNCELLEYENKULLANICI AS GuncelleyenKullanici
                                     FROM IXVONOR_SIPARISPARTILER
                                     WHERE SIPARISID = @SiparisId AND ISNULL(AKTIF, 1) = 1
                                     ORDER BY LOGICALREF DESC";
                var siparisPartiListesi = db.Database.SqlQuery<IxvonorSiparisPartiler>(sql, new SqlParameter("@SiparisId", siparisId)).ToList();
                var siparisPartileri = siparisPartiListesi.Select(p => new IxvonorPartiler
                {
                    LogicalRef = 0, PartiKodu = p.PartiKodu, StokId = stokId, Aktif = true,
                    KayitZamani = p.KayitZamani, Aciklama = ""
                }).ToList();

                Partiler.Clear(); FiltrelenenPartiler.Clear();
                foreach (var p in siparisPartileri) { Partiler.Add(p); FiltrelenenPartiler.Add(p); }

                var secilen = Partiler.FirstOrDefault(p => string.Equals(p.PartiKodu?.Trim(), secilecekPartiKodu?.Trim(), StringComparison.OrdinalIgnoreCase));
                // Sipariş partilerinde yoksa iş emrinin kendi parti kodu listeye eklenip seçilir
                if (secilen == null && !string.IsNullOrWhiteSpace(secilecekPartiKodu))
                {
                    secilen = new IxvonorPartiler { LogicalRef = 0, PartiKodu = secilecekPartiKodu, StokId = stokId, Aktif = true };
                    Partiler.Insert(0, secilen);
                    FiltrelenenPartiler.Insert(0, secilen);
                }
                // With no stored code and no match, the newest batch is selected, or null when the
                // list is empty.
                SeciliParti = secilen ?? Partiler.FirstOrDefault();
            }
            catch (Exception ex) { ErrorLogger.Log(ex, "IsEmriOlusturViewModel.PartileriYukleVeSec"); }
        }

        /// <summary>
        /// Loads the stock's units ordered by SIRANO, reading a missing PAY or PAYDA as 1 and a
        /// missing SIRANO as 0, and replaces DuzenlenenBirimler with a new collection. The
        /// selection prefers the id, then the trimmed code ignoring case, then the first unit. For
        /// example, a null BirimId with the code " kg" picks a unit coded "KG"; no units leaves the
        /// selection null.
        /// </summary>
        private void BirimleriYukleVeSec(int stokId, int? secilecekBirimId, string secilecekBirimKodu)
        {
            try
            {
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using var cmd = new SqlCommand($@"SELECT LOGICALREF AS LogicalRef, STOKID AS StokId, BIRIMKODU AS BirimKodu,
                                        ISNULL(PAY,1) AS Pay, ISNULL(PAYDA,1) AS Payda, ISNULL(SIRANO,0) AS SiraNo
                                 FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} WHERE STOKID = @StokId ORDER BY SIRANO", conn);
                    cmd.Parameters.AddWithValue("@StokId", stokId);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        birimler.Add(new StokBirimDto
                        {
                            LogicalRef = Convert.ToInt32(rd["LogicalRef"]),
                            StokId = Convert.ToInt32(rd["StokId"]),
                            BirimKodu = rd["BirimKodu"]?.ToString(),
                            Pay = Convert.ToDouble(rd["Pay"]),
                            Payda = Convert.ToDouble(rd["Payda"]),
                            SiraNo = Convert.ToInt32(rd["SiraNo"])
                        });
                    }
                }

                DuzenlenenBirimler = new ObservableCollection<StokBirimDto>(birimler);
                var secilen = birimler.FirstOrDefault(b => secilecekBirimId.HasValue && b.LogicalRef == secilecekBirimId.Value)
                           ?? birimler.FirstOrDefault(b => string.Equals(b.BirimKodu?.Trim(), secilecekBirimKodu?.Trim(), StringComparison.OrdinalIgnoreCase))
                           ?? birimler.FirstOrDefault();
                SeciliDuzenlenenBirim = secilen;
            }
            catch (Exception ex) { ErrorLogger.Log(ex, "IsEmriOlusturViewModel.BirimleriYukleVeSec"); }
        }

        /// <summary>
        /// Applies the edit to the QPRODUCT row in the LG_ tables first, then to the local work
        /// order and its linked order line, and saves them once. If a transferred work order's
        /// QPRODUCT row is not matched, nothing local changes. If a transferred order line's
        /// ORFLINE row is not matched, the work order is still updated but the line is not. After
        /// success the form is cleared and the list shows the record's batch.
        /// </summary>
        private async Task GuncelleAsync()
        {
            if (_duzenlenenIsEmriId == null)
            {
                BilgiMesajWindow.Goster("Seçim Yok", "Güncellenecek iş emri seçili değil. Önce listeden bir iş emrini 'Düzenle' ile açın.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            IsBusy = true;
            StatusMessage = "İş emri güncelleniyor...";
            try
            {
                var ie = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == _duzenlenenIsEmriId.Value && x.Aktif);
                if (ie == null) { BilgiMesajWindow.Goster("Hata", "Güncellenecek iş emri bulunamadı.", BilgiMesajWindow.BilgiTipi.Uyari); return; }

                // The required fields are checked only after the record is found. These early
                // returns still reach the finally block, which clears IsBusy.
                if (string.IsNullOrWhiteSpace(Nokta) || SeciliParti == null || string.IsNullOrWhiteSpace(SeciliParti.PartiKodu))
                {
                    BilgiMesajWindow.Goster("Eksik Bilgi", "Üretim noktası ve parti zorunludur.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }
                if (DuzenlenenMiktar <= 0)
                {
                    BilgiMesajWindow.Goster("Eksik Bilgi", "Miktar sıfırdan büyük olmalıdır.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }
                // Üretilmiş miktarın altına düşürmede onay iste
                if (_duzenlenenUretilenMiktar > 0d && DuzenlenenMiktar < _duzenlenenUretilenMiktar)
                {
                    // Example: with 120 produced, a new quantity of 100 asks for confirmation.
                    // With nothing produced (0), any positive quantity passes.
                    var onay = OnayMesajWindow.Onayla("Üretilenin Altında Miktar",
                        $"Bu iş emri için şu ana kadar {_duzenlenenUretilenMiktar:N2} üretilmiş.\n" +
                        $"Yeni miktar ({DuzenlenenMiktar:N2}) bunun ALTINDA.\n\n" +
                        "İş emri aşılmış görünecek. Devam edilsin mi?",
                        "EVET, DEVAM ET");
                    if (!onay) { IsBusy = false; StatusMessage = "Güncelleme iptal edildi."; return; }
                }
                // Logo'ya gitmiş iş emrinin miktar/birimi de değişiyor — operatör haberdar edilmeli
                if (ie.Aktarildi)
                {
                    var onay = OnayMesajWindow.Onayla("Logo'ya Aktarılmış İş Emri",
                        $"'{ie.IsEmriNo}' numaralı iş emri Logo'ya aktarılmış durumda.\n\n" +
                        $"Miktar: {ie.Miktar:N2} → {DuzenlenenMiktar:N2}\n\n" +
                        "Değişiklik HEM Logo üretim emri satırında HEM IXVONOR tarafında uygulanacak. Devam edilsin mi?",
                        "EVET, GÜNCELLE");
                    if (!onay) { IsBusy = false; StatusMessage = "Güncelleme iptal edildi."; return; }
                }

                // Missing picks fall back to the stored values. A unit id of 0 is used when there
                // is neither a pick nor a stored BirimId.
                var yeniStokId = SeciliDuzenlenenStok?.LogicalRef ?? ie.StokId;
                var yeniBirimId = SeciliDuzenlenenBirim?.LogicalRef ?? ie.BirimId ?? 0;
                bool stokDegisti = yeniStokId != ie.StokId;

                // Yeni stokun birim seti (UNITSETREF) — Logo üretim emri satırındaki USETREF
                int yeniStokUsetRef = 0;
                string connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string qProductTablo = QProductTabloAdi();
                // The number comes from the value stored when editing began, with the entity's
                // current number as the fallback.
                string ficheNo = _duzenlenenIsEmriNo ?? ie.IsEmriNo;
                int eskiStokId = ie.StokId;
                double yeniMiktar = DuzenlenenMiktar;
                string yeniNokta = Nokta ?? "";
                int logoEtkilenenSatir = 0;
                // The needed values are copied into locals before the worker starts, so the
                // background code reads no view-model properties.
                await Task.Run(() =>
                {
                    using (var connStok = new SqlConnection(connectionString))
                    {
                        connStok.Open();
                        using var stmtSel = new SqlCommand($"SELECT UNITSETREF FROM LG_{firmaNo}_ITEMS WHERE LOGICALREF = @StokId", connStok);
                        stmtSel.Parameters.AddWithValue("@StokId", yeniStokId);
                        // A missing item row yields null, which becomes 0 and aborts the whole
                        // update below before any row changes.
                        yeniStokUsetRef = Convert.ToInt32(stmtSel.ExecuteScalar() ?? 0);
                    }
                    // The unit-set check and the QPRODUCT update run whether or not the work order
                    // is transferred. The affected-row count is checked afterwards only for a
                    // transferred work order.
                    if (yeniStokUsetRef == 0)
                        throw new Exception("Malzemenin Logo birim seti bulunamadı. Lütfen stok kartını kontrol edin.");
                    using var conn = new SqlConnection(connectionString);
                    conn.Open();
                    using var cmd = new SqlCommand($@"UPDATE [dbo].[{qProductTablo}]
                                     SET ITEMREF = @ITEMREF, UOMREF = @UOMREF, USETREF = @USETREF,
                                         AMOUNT = @AMOUNT, CYPHCODE = @Nokta
                                     WHERE FICHENO = @FicheNo AND ITEMREF = @StokId AND ORDERREF <> 0", conn);
                    cmd.Parameters.AddWithValue("@ITEMREF", yeniStokId);
                    cmd.Parameters.AddWithValue("@UOMREF", yeniBirimId);
                    cmd.Parameters.AddWithValue("@USETREF", yeniStokUsetRef);
                    cmd.Parameters.AddWithValue("@AMOUNT", yeniMiktar);
                    cmd.Parameters.AddWithValue("@Nokta", yeniNokta);
                    cmd.Parameters.AddWithValue("@FicheNo", ficheNo);
                    // ITEMREF = eski stok: stok değiştirilse de güncellenecek satır doğru bulunur
                    cmd.Parameters.AddWithValue("@StokId", eskiStokId);
                    // The number of matched QPRODUCT rows decides below whether the local side may
                    // change.
                    logoEtkilenenSatir = cmd.ExecuteNonQuery();
                });

                // Logo'ya aktarılmış satır eşleşmediyse IXVONOR tarafını da DEĞİŞTİRME
                // — aksi hâlde Logo ve IXVONOR sessizce birbirini tutmaz hâle gelir
                if (ie.Aktarildi && logoEtkilenenSatir == 0)
                {
                    StatusMessage = $"'{ie.IsEmriNo}' güncellenmedi: Logo kaydı eşleşmedi.";
                    BilgiMesajWindow.Goster("Logo Kaydı Bulunamadı",
                        $"'{ie.IsEmriNo}' numaralı iş emrinin Logo üretim emri satırı bulunamadı; değişiklik UYGULANMADI.\n\n" +
                        "İki sistemin çelişmemesi için IXVONOR tarafı da değiştirilmedi. Lütfen Logo tarafındaki iş emri kaydını kontrol edin.",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                // ===== Önceki miktarı (log için) — ie henüz değiştirilmedi =====
                double oncekiMiktar = ie.Miktar;

                // ===== IXVONOR tarafı: iş emri =====
                ie.StokId = yeniStokId;
                ie.UretimNoktasi = Nokta ?? "";
                ie.PartiNo = SeciliParti.PartiKodu;
                ie.Miktar = DuzenlenenMiktar;
                // The season is taken from the current season filter, so saving with no season
                // selected clears the work order's season.
                ie.SezonId = SeciliSezon?.LogicalRef;
                // The unit id and code change only when a unit is picked; otherwise the stored
                // pair stays.
                if (SeciliDuzenlenenBirim != null) { ie.BirimId = SeciliDuzenlenenBirim.LogicalRef; ie.BirimKodu = SeciliDuzenlenenBirim.BirimKodu; }
                ie.GuncellemeZamani = DateTime.Now;
                ie.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                // ===== Bağlı sipariş satırı varsa miktar/birim da senkron — Logo'ya aktarılmışsa ORFLINE'a da yaz =====
                bool siparisGuncellendi = false;
                bool logoSiparisBulunamadi = false;
                int logoSiparisEtkilenen = 0;
                // Only an active linked order line is synchronised; a missing or inactive one
                // leaves siparisGuncellendi false.
                if (ie.SiparisDetayId > 0)
                {
                    var detay = _context.SiparisDetay.FirstOrDefault(d => d.LogicalRef == ie.SiparisDetayId && d.Aktif);
                    if (detay != null)
                    {
                        bool dogrudanGuncelle = true;
                        // ORFLINE is updated only for a transferred line with a positive
                        // LogoLogicalRef. A transferred line without one keeps
                        // logoSiparisEtkilenen at 0, so it is treated as not found below.
                        if (detay.Aktarildi && detay.LogoLogicalRef.HasValue && detay.LogoLogicalRef.Value > 0)
                        {
                            var ddonemId = CurrentUserSession.SeciliDonemNo ?? "01";
                            // The same two-digit period rule as QProductTabloAdi: "4" becomes
                            // "04", and a non-numeric value becomes "01".
                            ddonemId = int.TryParse(ddonemId, out int ddp) ? ddp.ToString("00") : "01";
                            // LINETYPE = 0: yalnızca malzeme satırı güncellenir
                            using var connDetay = new SqlConnection(connectionString);
                            connDetay.Open();
                            using var cmdDetay = new SqlCommand($@"UPDATE LG_{firmaNo}_{ddonemId}_ORFLINE
                                                    SET STOCKREF = @Stok, AMOUNT = @Miktar, UOMREF = @Uom, USREF = @Uset
                                                    WHERE LOGICALREF = @Ref AND LINETYPE = 0", connDetay);
                            cmdDetay.Parameters.AddWithValue("@Stok", yeniStokId);
                            cmdDetay.Parameters.AddWithValue("@Miktar", yeniMiktar);
                            cmdDetay.Parameters.AddWithValue("@Uom", yeniBirimId);
                            cmdDetay.Parameters.AddWithValue("@Uset", yeniStokUsetRef);
                            cmdDetay.Parameters.AddWithValue("@Ref", detay.LogoLogicalRef.Value);
                            logoSiparisEtkilenen = cmdDetay.ExecuteNonQuery();
                        }
                        if (detay.Aktarildi && logoSiparisEtkilenen == 0)
                        {
                            // Sipariş Logo'ya aktarılmış ama ORFLINE'da satır bulunamadı → IXVONOR tarafını DA değiştirme
                            // ki iki sistem sessizce birbirini tutmaz hâle gelmesin.
                            logoSiparisBulunamadi = true;
                            dogrudanGuncelle = false;
                        }
                        // An untransferred line, or a transferred line whose ORFLINE row was
                        // changed, gets the new stock and quantity, and the unit when one is
                        // picked.
                        if (dogrudanGuncelle)
                        {
                            detay.StokId = yeniStokId;
                            detay.Miktar = DuzenlenenMiktar;
                            if (SeciliDuzenlenenBirim != null) detay.BirimId = SeciliDuzenlenenBirim.LogicalRef;
                            detay.GuncellemeZamani = DateTime.Now;
                            detay.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                            siparisGuncellendi = true;
                        }
                    }
                }

                // One save writes the work order and the order-line changes together. The LG_
                // updates above already ran on their own connections before this point.
                _context.SaveChanges();

                // ===== Audit log =====
                try
                {
                    // Logging failures are ignored, so a saved update is still reported as
                    // successful.
                    IXVONOR.WPF.Services.LogServisi.Aksiyon("IsEmriDegistir", "Guncelleme",
                        "IXVONOR_ISEMIRLERI", ie.LogicalRef, null,
                        $"İş emri {ie.IsEmriNo} güncellendi. Miktar {oncekiMiktar:N2} → {ie.Miktar:N2}. " +
                        $"Logo satırı: {(ie.Aktarildi ? logoEtkilenenSatir.ToString() + " satır güncellendi" : "yok (aktarılmamış)")}.");
                }
                catch { /* log hata vermesin */ }

                // The id is kept for TekIsEmriGoster, which runs after FormuTemizle has reset the
                // edit state.
                int itemRefForPartiPercent = ie.LogicalRef;
                StatusMessage = $"'{ie.IsEmriNo}' güncellendi.";
                // Example: a transferred line whose ORFLINE row changed gives the first note, and
                // an untransferred line gives the second. A line that was not changed shows only a
                // stock-change note, and only when the stock changed.
                var siparisNotu = siparisGuncellendi
                    ? (logoSiparisEtkilenen > 0
                        ? "\nBağlı sipariş satırı IXVONOR'de ve Logo siparişinde (ORFLINE) güncellendi."
                        : "\nBağlı sipariş satırı da güncellendi (sipariş henüz aktarılmamış).")
                    : (stokDegisti ? "\n(Stok kartı değiştirildi.)" : "");
                if (logoSiparisBulunamadi)
                    siparisNotu += "\nDİKKAT: Sipariş Logo'ya aktarılmış ama Logo sipariş satırı bulunamadı; sipariş tarafı DEĞİŞTİRİLMEDİ (yalnızca iş emri güncellendi).";
                var baslik = $"İş emri '{ie.IsEmriNo}' güncellendi.{siparisNotu}";
                // For a transferred work order the count printed here is at least 1, because a
                // count of 0 returned earlier.
                var logoNotu = ie.Aktarildi ? $"\nLogo üretim emri satırı da güncellendi ({logoEtkilenenSatir} satır)." : "\n(İş emri Logo'ya aktarılmamış; yalnızca IXVONOR tarafı güncellendi.)";
                BilgiMesajWindow.Goster("Güncellendi", baslik + logoNotu, BilgiMesajWindow.BilgiTipi.Basari);
                FormuTemizle();
                TekIsEmriGoster(itemRefForPartiPercent, sezonuSec: false); // düzenlenen kaydı ve aynı partinin iş emirlerini listede tazele
            }
            catch (Exception ex)
            {
                StatusMessage = "Güncelleme hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "İş emri güncellenirken hata oluştu: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves the form. In edit mode it hands off to GuncelleAsync. Otherwise it validates the
        /// line, batch, production point and season, finds the order line in the LG_ order tables,
        /// picks a work order number, writes QPRODUCT when the order is found there, and saves the
        /// local record in a transaction. On success the selection is cleared and the lists reload.
        /// </summary>
        private async Task IsEmriOlusturAsync()
        {
            if (IsDuzenlemeModu)
            {
                await GuncelleAsync();
                return;
            }

            if (SeciliSiparis == null || SeciliParti == null)
            {
                BilgiMesajWindow.Goster("Hata", "Lütfen önce listeden bir sipariş kalemi ve bir parti seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (string.IsNullOrWhiteSpace(Nokta))
            {
                BilgiMesajWindow.Goster("Hata", "Üretim noktası (Nokta) boş olamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (string.IsNullOrWhiteSpace(SeciliParti?.PartiKodu))
            {
                BilgiMesajWindow.Goster("Hata", "Parti kodu boş olamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // A season is required when creating a work order, but an update accepts none.
            if (SeciliSezon == null)
            {
                BilgiMesajWindow.Goster("Hata", "Sezon seçilmeden iş emri oluşturulamaz. Lütfen sağ panelden bir sezon seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            IsBusy = true;
            StatusMessage = "İş emri oluşturuluyor...";

            try
            {
                // These stay 0 when the order line is not found in the LG_ tables, and a 0
                // ordersLogicalRef marks the work order as not transferred.
                int ordersLogicalRef = 0;
                int uomRef = 0;
                int usRef = 0;
                int sourceIndex = 0;

                // Retrieve Logo ORDERS header IDs
                string connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string donemStr = CurrentUserSession.SeciliDonemNo ?? "01";
                // Example: period "7" becomes "07", and "x" becomes "01".
                donemStr = int.TryParse(donemStr, out int dInt) ? dInt.ToString("00") : "01";

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // SourceIndex is obtained from the order header - trcode 1
                    string sqlOrderInfo = $@"
                        SELECT TOP 1 SH.LOGICALREF, SH.UOMREF, SH.USREF, FM.SOURCEINDEX 
                        FROM LG_{firmaNo}_{donemStr}_ORFICHE FM WITH(NOLOCK)
                        JOIN LG_{firmaNo}_{donemStr}_ORFLINE SH WITH(NOLOCK) ON FM.LOGICALREF = SH.ORDFICHEREF
                        WHERE FM.FICHENO = @FisNo AND SH.STOCKREF = @StokId AND SH.LINETYPE = 0 AND FM.TRCODE = 1";
                    // Matched by the order's FisNo and the selected line's stock, reading only
                    // material lines (LINETYPE 0) under TRCODE 1 headers. The row read supplies
                    // the line's LOGICALREF, unit and unit set, and the header's SOURCEINDEX.
                    using var cmdOrder = new SqlCommand(sqlOrderInfo, conn);
                    cmdOrder.Parameters.AddWithValue("@FisNo", SeciliSiparis.FisNo);
                    cmdOrder.Parameters.AddWithValue("@StokId", SeciliSiparis.StokId);
                    using var readerOrder = cmdOrder.ExecuteReader();
                    if (readerOrder.Read())
                    {
                        ordersLogicalRef = Convert.ToInt32(readerOrder["LOGICALREF"]);
                        uomRef = Convert.ToInt32(readerOrder["UOMREF"]);
                        usRef = Convert.ToInt32(readerOrder["USREF"]);
                        sourceIndex = Convert.ToInt32(readerOrder["SOURCEINDEX"]);
                    }
                }

                // Determine Logo record state
                bool aktarildi = (ordersLogicalRef != 0);

                // "Aynı Sipariş, Aynı Fiş No": siparişin önceki iş emri numarası kullanılır; o numara Logo QPRODUCT'ta
                // zaten varsa yeni numara alınır (Logo bir iş emri numarasına tek ürün kabul eder).
                string isEmriNo;
                string eskiIsEmriNo = null;
                if (AyniSiparisAyniNo)
                {
                    var mevcutNo = _context.IsEmirleri.Where(x => x.Aktif && x.SiparisId == SeciliSiparis.SiparisId && x.IsEmriNo != null)
                        .OrderByDescending(x => x.LogicalRef).Select(x => x.IsEmriNo).FirstOrDefault();
                    // Example: the order's last work order is numbered N, the order is found in
                    // the LG_ tables, and N is already in QPRODUCT. Then N goes into eskiIsEmriNo
                    // for the message and a fresh number is drawn. For an order not found there, N
                    // is reused as it is.
                    if (!string.IsNullOrEmpty(mevcutNo) && aktarildi && LogoQProductVarMi(connectionString, firmaNo, donemStr, mevcutNo))
                    {
                        eskiIsEmriNo = mevcutNo;
                        mevcutNo = null; // bu satır yeni numara alsın
                    }
                    isEmriNo = string.IsNullOrEmpty(mevcutNo) ? GetNextIsEmriNo() : mevcutNo;
                }
                else
                {
                    isEmriNo = GetNextIsEmriNo();
                }

                // ===== Step 1: Insert into LG_XXX_QPRODUCT (if Aktarildi) =====
                if (aktarildi)
                {
                    // FTIME: Logo saat biçimi (saat, dakika, saniye ayrı baytlarda)
                    const string insertQProductSql = @"
                        INSERT INTO [dbo].[{0}] (
                            FICHENO, DATE_, FTIME, SPECODE, CYPHCODE, ITEMREF, UOMREF, USETREF,
                            UINFO1, UINFO2, UINFO3, UINFO4, UINFO5, UINFO6, UINFO7, UINFO8,
                            ORDERREF, AMOUNT, SOURCEINDEX, CAPIBLOCK_CREATEDBY, CAPIBLOCK_CREADEDDATE,
                            CAPIBLOCK_CREATEDHOUR, CAPIBLOCK_CREATEDMIN, CAPIBLOCK_CREATEDSEC,
                            SITEID, RECSTATUS, ORGLOGICREF, WFSTATUS, PRODTYPE, LOSTFACTOR, STATUS
                        ) VALUES (
                            @FICHENO, GETDATE(), @FTIME, 'MBT', @CYPHCODE, @ITEMREF, @UOMREF, @USETREF,
                            0, 0, 0, 0, 0, 0, 0, 0,
                            @ORDERREF, @AMOUNT, @SOURCEINDEX, @USERREF, GETDATE(),
                            @HOUR, @MIN, @SEC,
                            0, 0, 0, 0, 1, 0, 1
                        )";
                    string qPrTablo = QProductTabloAdi();
                    bool qInserted = false;
                    using (var connQ = new SqlConnection(connectionString))
                    {
                        connQ.Open();
                        // Up to five numbers are tried. A number already present moves on to a new
                        // one before any insert. A duplicate-key error on insert (SQL Server
                        // errors 2601 and 2627) does the same, which covers rows added between the
                        // check and the insert. eskiIsEmriNo keeps only the first number that was
                        // displaced.
                        for (int attempt = 0; attempt < 5 && !qInserted; attempt++)
                        {
                            using (var checkCmd = new SqlCommand($"SELECT COUNT(*) FROM [dbo].[{qPrTablo}] WHERE FICHENO = @No", connQ))
                            {
                                checkCmd.Parameters.AddWithValue("@No", isEmriNo);
                                if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                                {
                                    eskiIsEmriNo = eskiIsEmriNo ?? isEmriNo;
                                    isEmriNo = GetNextIsEmriNo();
                                    continue;
                                }
                            }
                            try
                            {
                                using var cmd = new SqlCommand(string.Format(insertQProductSql, qPrTablo), connQ);
                                var now = DateTime.Now;
                                // Packs hour, minute and second into separate bytes. For example,
                                // 14:30:15 gives 14*16777216 + 30*65536 + 15*256 = 236850944.
                                long formattedTime = now.Hour * 65536L * 256 + now.Minute * 65536 + now.Second * 256;
                                cmd.Parameters.AddWithValue("@FICHENO", isEmriNo);
                                cmd.Parameters.AddWithValue("@FTIME", formattedTime);
                                cmd.Parameters.AddWithValue("@CYPHCODE", Nokta ?? "");
                                cmd.Parameters.AddWithValue("@ITEMREF", SeciliSiparis.StokId);
                                cmd.Parameters.AddWithValue("@UOMREF", uomRef);
                                cmd.Parameters.AddWithValue("@USETREF", usRef);
                                cmd.Parameters.AddWithValue("@ORDERREF", ordersLogicalRef);
                                // The stock and quantity come from the selected order line as
                                // listed.
                                cmd.Parameters.AddWithValue("@AMOUNT", SeciliSiparis.Miktar);
                                cmd.Parameters.AddWithValue("@SOURCEINDEX", sourceIndex);
                                cmd.Parameters.AddWithValue("@USERREF", CurrentUserSession.User?.LogicalRef ?? 0);
                                cmd.Parameters.AddWithValue("@HOUR", now.Hour);
                                cmd.Parameters.AddWithValue("@MIN", now.Minute);
                                cmd.Parameters.AddWithValue("@SEC", now.Second);
                                cmd.ExecuteNonQuery();
                                qInserted = true;
                            }
                            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
                            {
                                eskiIsEmriNo = eskiIsEmriNo ?? isEmriNo;
                                isEmriNo = GetNextIsEmriNo();
                            }
                        }
                        // After five failed attempts nothing was inserted, and this exception
                        // stops the flow before any local record is written.
                        if (!qInserted)
                            throw new InvalidOperationException("Logo iş emri (QPRODUCT) kaydı 5 denemede oluşturulamadı — numara havuzu sürekli çakışıyor. Lütfen tekrar deneyin.");
                    }
                }

                // Insert into IXVONOR_ISEMIRLERI
                using (var transaction = _context.Database.BeginTransaction())
                {
                    try
                    {
                        // FabrikaKodu - Entegrasyon tablosundan
                        var fabrikaKodu = _context.Set<IxvonorEntegrasyon>().FirstOrDefault(e => e.LogicalRef == SeciliSiparis.EntegrasyonId)?.FabrikaKodu;

                        // NormalMiktar starts equal to Miktar. DonemNo is null when the session
                        // period is missing or not a number. Aktarildi records whether the
                        // QPRODUCT row was written.
                        var yeniIsEmri = new IxvonorIsEmri
                        {
                            IsEmriNo = isEmriNo,
                            UretimNoktasi = Nokta ?? "",
                            PartiNo = SeciliParti?.PartiKodu ?? "",
                            SiparisId = SeciliSiparis.SiparisId,
                            SiparisDetayId = SeciliSiparis.LogicalRef,
                            StokId = SeciliSiparis.StokId,
                            Miktar = SeciliSiparis.Miktar,
                            BirimId = SeciliSiparis.BirimId,
                            BirimKodu = SeciliSiparis.BirimKodu,
                            NormalMiktar = SeciliSiparis.Miktar,
                            MusteriId = SeciliSiparis.CariId,
                            DepoId = SeciliSiparis.DepoId,
                            SezonId = SeciliSezon?.LogicalRef,
                            FabrikaKodu = fabrikaKodu,
                            FirmaNo = CurrentUserSession.SeciliFirmaNo,
                            DonemNo = int.TryParse(CurrentUserSession.SeciliDonemNo, out var dnIeEdit) ? dnIeEdit : null,
                            IsEmriTipi = (int)IXVONOR.Core.Enums.IsEmriTipi.SipariseBagli,
                            SevkiyatOnay = false,
                            BeyannameOnay = false,
                            YuklemeTamamlandimi = false,
                            BelgeNumarasi = SeciliSiparis.BelgeNo,
                            Aktarildi = aktarildi,
                            Aktif = true,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                        };
                        _context.Set<IxvonorIsEmri>().Add(yeniIsEmri);

                        // The work order is saved and committed inside the transaction before any
                        // success message appears.
                        _context.SaveChanges();
                        transaction.Commit();
                    }
                    catch
                    {
                        GuvenliRollback.Dene(transaction);
                        // The QPRODUCT row inserted above is removed so it is not left without a local record.
                        if (aktarildi) try { LogoQProductSil(isEmriNo, SeciliSiparis.StokId); } catch { }
                        // The unsaved work order is dropped from the context so a later save does not insert it.
                        foreach (var en in _context.ChangeTracker.Entries<IxvonorIsEmri>().Where(en => en.State == System.Data.Entity.EntityState.Added).ToList())
                            en.State = System.Data.Entity.EntityState.Detached;
                        // Rethrown so the outer catch shows the error and the success messages
                        // below are skipped.
                        throw;
                    }
                }

                // aktarildi decides which message appears: a success note, extended when a number
                // had to be replaced, or a warning that only the local record exists.
                if (aktarildi)
                {
                    StatusMessage = "İş emri başarıyla oluşturuldu.";
                    var mesaj = $"İş emri '{isEmriNo}' başarıyla oluşturuldu.";
                    if (eskiIsEmriNo != null)
                        mesaj += $"\n\nNot: '{eskiIsEmriNo}' numarası Logo'da başka bir ürün satırı tarafından kullanıldığı için bu satıra yeni numara verildi (Logo bir iş emri numarasına tek ürün kabul eder).";
                    BilgiMesajWindow.Goster("İş Emri Oluşturuldu", mesaj, BilgiMesajWindow.BilgiTipi.Basari);
                }
                else
                {
                    StatusMessage = "İş emri yerel olarak kaydedildi (sipariş henüz Logo'ya aktarılmamış).";
                    BilgiMesajWindow.Goster("İş Emri Yerel Kaydedildi", $"İş emri '{isEmriNo}' yerel olarak kaydedildi.\n\nSipariş henüz Logo'ya aktarılmadığı için Logo iş emri (QPRODUCT) kaydı oluşturulmadı.\nSipariş Logo'ya aktarıldıktan sonra bu iş emri koddan Logo ile bağlanacaktır.", BilgiMesajWindow.BilgiTipi.Uyari);
                }

                // Formu temizle ve listeyi yenile
                SeciliSiparis = null;
                Partiler?.Clear();
                // The SeciliSiparis setter does not touch FiltrelenenPartiler, so it is cleared
                // here.
                FiltrelenenPartiler?.Clear();
                SeciliParti = null;
                // Re-listing drops the used order line, since it now has an active work order.
                await ListeleAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "İş emri oluşturulurken hata oluştu: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Closes whichever open window has this view model as its DataContext. Nothing happens
        /// when there is none.
        /// </summary>
        private void Kapat()
        {
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
            window?.Close();
        }
    }
}
