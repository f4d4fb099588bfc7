/*
 * Loads every order record into a bindable list, fills in customer, lot and warehouse names from
 * per-firm lookup views, and lets the view expand an order to show its detail lines with stock and
 * unit codes. Load and FilterData both re-read all orders, run MapRelations and then refill the
 * same ObservableCollection, so the bound collection instance never changes after construction.
 * Setting SearchText filters at once, and a blank search reloads everything. Edit and Delete act
 * on SelectedSiparis, and Delete only marks the order inactive before reloading. Two small display
 * classes at the end hold order type names and editable detail rows that raise change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Sipariş Listesi ViewModel
    /// </summary>
    public class SiparisMasterListViewModel : BaseViewModel
    {
        /// <summary>
        /// One context instance serves the repository, the entity sets and the raw SQL queries, and
        /// it lives as long as the view model.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSiparisMaster> _repository;
        /// <summary>
        /// Assigned once in the constructor; later loads clear and refill it rather than replacing
        /// it.
        /// </summary>
        private ObservableCollection<IxvonorSiparisMaster> _siparisler;
        private IxvonorSiparisMaster _selectedSiparis;
        private string _searchText;

        /// <summary>
        /// Raised at the end of every toggle, after Detaylar and IsExpanded are updated, carrying
        /// the order that was toggled.
        /// </summary>
        public event Action<IxvonorSiparisMaster> DetayToggled;

        public ObservableCollection<IxvonorSiparisMaster> Siparisler
        {
            get => _siparisler;
            set { _siparisler = value; OnPropertyChanged(nameof(Siparisler)); }
        }

        public IxvonorSiparisMaster SelectedSiparis
        {
            get => _selectedSiparis;
            set { _selectedSiparis = value; OnPropertyChanged(nameof(SelectedSiparis)); }
        }

        public string SearchText
        {
            get => _searchText;
            // Each assignment runs FilterData synchronously, which re-queries all orders, so every
            // change costs a full database round trip.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        #region Commands

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ToggleDetayCommand { get; }

        #endregion

        public SiparisMasterListViewModel()
        {
            // ConnectionStrings returns null for a missing entry, so an absent "IxvonorConnection"
            // throws here and the view model cannot be built.
            var connStr = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorSiparisMaster>(_context);

            Siparisler = new ObservableCollection<IxvonorSiparisMaster>();

            // Refresh and Load run the same method; Edit and Delete are enabled only when
            // CanEditOrDelete allows it.
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
            ToggleDetayCommand = new RelayCommand<IxvonorSiparisMaster>(ToggleDetay);
        }

        /// <summary>
        /// Runs the whole load on the caller's thread and returns an already completed task.
        /// </summary>
        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Details are queried only when the order goes from collapsed to expanded, and every
        /// expand queries them again; collapsing only flips the flag and leaves the previous
        /// Detaylar in place.
        /// </summary>
        private void ToggleDetay(IxvonorSiparisMaster siparis)
        {
            if (siparis == null) return;
            ErrorLogger.Info($"ToggleDetay: SiparisId={siparis.LogicalRef}, IsExpanded={siparis.IsExpanded}", "ToggleDetay");
            
            if (!siparis.IsExpanded)
            {
                try
                {
                    // The detail rows are untracked, so filling in StokKodu, StokAdi and BirimKodu
                    // below only changes the objects in memory.
                    var rawDetaylar = _context.Set<IxvonorSiparisDetay>().AsNoTracking()
                        .Where(d => d.SiparisId == siparis.LogicalRef && d.Aktif)
                        .ToList();

                    ErrorLogger.Info($"ToggleDetay: {rawDetaylar.Count} detay bulundu", "ToggleDetay");

                    // StokAdi ve BirimKodu lookup
                    var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                    // Duplicates are removed so each id appears once in the IN list; details with
                    // StokId 5, 5 and 9 produce "5,9".
                    var stokIds = rawDetaylar.Select(d => d.StokId).Distinct().ToList();
                    // The query is skipped when there are no details, so the statement never ends
                    // with an empty IN ().
                    if (stokIds.Any())
                    {
                        var stokIdsStr = string.Join(",", stokIds);
                        var stoklar = _context.Database.SqlQuery<StokDto>(
                            $"SELECT LOGICALREF AS LogicalRef, STOKKODU AS StokKodu, STOKADI AS StokAdi " +
                            $"FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF IN ({stokIdsStr})"
                        ).ToList();
                        ErrorLogger.Info($"ToggleDetay: {stoklar.Count} stok bulundu", "ToggleDetay");

                        // Grouping and taking the first row keeps ToDictionary from throwing if
                        // the view returns the same LogicalRef twice.
                        var stokDict = stoklar.GroupBy(s => s.LogicalRef).ToDictionary(g => g.Key, g => g.First());
                        foreach (var d in rawDetaylar)
                        {
                            // A detail whose stock is not found keeps whatever StokKodu and
                            // StokAdi it already had.
                            if (stokDict.TryGetValue(d.StokId, out var st))
                            {
                                d.StokKodu = st.StokKodu;
                                d.StokAdi = st.StokAdi;
                            }
                        }
                    }

                    // Details with a null BirimId are left out of the unit lookup and keep their
                    // existing BirimKodu.
                    var birimIds = rawDetaylar.Where(d => d.BirimId.HasValue).Select(d => d.BirimId.Value).Distinct().ToList();
                    if (birimIds.Any())
                    {
                        var birimIdsStr = string.Join(",", birimIds);
                        var birimler = _context.Database.SqlQuery<StokBirimDto>(
                            $"SELECT LOGICALREF AS LogicalRef, BIRIMKODU AS BirimKodu " +
                            $"FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} WHERE LOGICALREF IN ({birimIdsStr})"
                        ).ToList();

                        var birimDict = birimler.GroupBy(b => b.LogicalRef).ToDictionary(g => g.Key, g => g.First().BirimKodu);
                        foreach (var d in rawDetaylar)
                        {
                            if (d.BirimId.HasValue && birimDict.TryGetValue(d.BirimId.Value, out var kod))
                            {
                                d.BirimKodu = kod;
                            }
                        }
                    }

                    // The collection is assigned only after both lookups have run, so the view
                    // never sees half-enriched rows.
                    siparis.Detaylar = new ObservableCollection<IxvonorSiparisDetay>(rawDetaylar);
                    ErrorLogger.Info($"ToggleDetay: Detaylar atandı. Count={siparis.Detaylar.Count}", "ToggleDetay");
                }
                catch (Exception ex)
                {
                    ErrorLogger.Error($"ToggleDetay HATA: {ex.Message}", ex, "ToggleDetay");
                    // On any failure the order still expands, but it shows an empty detail list.
                    siparis.Detaylar = new ObservableCollection<IxvonorSiparisDetay>();
                }
            }
            // The flag flips whether or not loading succeeded.
            siparis.IsExpanded = !siparis.IsExpanded;
            ErrorLogger.Info($"ToggleDetay: IsExpanded={siparis.IsExpanded}, DetayToggled invoke ediliyor", "ToggleDetay");
            DetayToggled?.Invoke(siparis);
        }

        /// <summary>
        /// Reads the full customer, lot and warehouse lookups on each call and writes display
        /// fields onto the given orders in place. Each lookup has its own try, so one failure
        /// leaves only that dictionary empty and the other fields still fill. Only a customer
        /// failure reports through StatusMessage.
        /// </summary>
        private void MapRelations(IEnumerable<IxvonorSiparisMaster> list)
        {
            try
            {
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                
                // Müşteri eşleme
                var musteriDict = new Dictionary<int, MusteriDisplayItem>();
                try
                {
                    // If the view returns a duplicate LogicalRef, ToDictionary throws, the
                    // assignment never happens, and the customer dictionary stays empty.
                    musteriDict = _context.Database.SqlQuery<MusteriDisplayItem>(
                        $"SELECT LOGICALREF AS LogicalRef, KODU AS Kodu, UNVAN AS Unvan FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}"
                    ).ToList().ToDictionary(m => m.LogicalRef, m => m);
                }
                catch (Exception ex) { StatusMessage = "Müşteri yüklenemedi: " + ex.Message; }

                // Parti eşleme
                var partiDict = new Dictionary<int, string>();
                try
                {
                    // Only active lots are loaded, so an order pointing at an inactive lot keeps
                    // its current PartiKodu.
                    partiDict = _context.Set<IxvonorSiparisPartiler>()
                        .Where(p => p.Aktif)
                        .ToList()
                        .ToDictionary(p => p.LogicalRef, p => p.PartiKodu);
                }
                catch (Exception) { }

                // Depo eşleme
                var depoDict = new Dictionary<int, string>();
                try
                {
                    depoDict = _context.Database.SqlQuery<DepoDto>(
                        $"SELECT LOGICALREF AS LogicalRef, DEPONO AS DepoNo, DEPOADI AS DepoAdi, TIPI AS Tipi " +
                        $"FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}"
                    ).ToList().ToDictionary(d => d.LogicalRef, d => d.DepoAdi);
                }
                catch (Exception) { }

                foreach (var item in list)
                {
                    // Orders with no match in a dictionary keep their existing values for that
                    // field.
                    if (musteriDict.TryGetValue(item.MusteriId, out var musteri))
                    {
                        item.MusteriKodu = musteri.Kodu;
                        item.MusteriUnvan = musteri.Unvan;
                    }
                    if (item.SiparisPartiId.HasValue && partiDict.TryGetValue(item.SiparisPartiId.Value, out var partiKodu))
                    {
                        item.PartiKodu = partiKodu;
                    }
                    if (depoDict.TryGetValue(item.DepoId, out var depoAdi))
                    {
                        item.DepoAdi = depoAdi;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error message set by MapRelations is overwritten by Load's count message when
                // Load succeeds.
                StatusMessage = "İlişki yükleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the whole list into memory before touching the collection. If reading fails, the
        /// collection keeps its previous contents and StatusMessage shows the error.
        /// </summary>
        private void Load()
        {
            try
            {
                // Entities come back untracked by the context.
                var list = _repository.GetAll().AsNoTracking().ToList();
                MapRelations(list);
                
                Siparisler.Clear();
                foreach (var item in list)
                    Siparisler.Add(item);

                StatusMessage = $"{Siparisler.Count} siparis yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                StatusMessage = "Veritabanı bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void Add()
        {
            // Ana pencereyi bul ve sipariş oluşturma sayfasına yönlendir
            var mainWindow = System.Windows.Application.Current.Windows.OfType<Views.MainWindow>()
                .FirstOrDefault();
            // If no MainWindow is open or its DataContext is a different type, nothing happens.
            if (mainWindow?.DataContext is MainWindowViewModel mainVm)
            {
                mainVm.NavigateToSiparisOlustur();
            }
        }

        private void Edit()
        {
            // Checks for a selection again, so a direct call without one returns quietly.
            if (SelectedSiparis == null) return;

            var mainWindow = System.Windows.Application.Current.Windows.OfType<Views.MainWindow>()
                .FirstOrDefault();
            if (mainWindow?.DataContext is MainWindowViewModel mainVm)
            {
                // Only the order's LogicalRef is passed to the create page, which opens in edit
                // mode.
                mainVm.NavigateToSiparisOlusturWithSiparis(SelectedSiparis.LogicalRef);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: transferred, then approved, then linked active work orders,
        /// then user confirmation. Only after all of these pass is the order soft-deleted and the
        /// list reloaded.
        /// </summary>
        private void Delete()
        {
            if (SelectedSiparis == null) return;

            // Aktarılmış veya onaylanmış sipariş silinemez
            if (SelectedSiparis.Aktarildi)
            {
                StatusMessage = "Hata: Aktarılmış sipariş silinemez!";
                BilgiMesajWindow.Goster("Silme Engellendi", "Aktarılmış sipariş silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (SelectedSiparis.Onay)
            {
                StatusMessage = "Hata: Onaylanmış sipariş silinemez!";
                BilgiMesajWindow.Goster("Silme Engellendi", "Onaylanmış sipariş silinemez. Önce onayı kaldırın.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // İş emrine bağlı mı kontrol et (güvenli)
            try
            {
                // The SQL returns 0 when the work order table does not exist; @p0 is bound to the
                // order's LogicalRef. Any exception here is swallowed by the catch below, and
                // deletion continues.
                var isEmriCount = _context.Database.SqlQuery<int>(
                    "IF OBJECT_ID('IXVONOR_ISEMIRLERI') IS NOT NULL " +
                    "SELECT COUNT(*) FROM IXVONOR_ISEMIRLERI WHERE SIPARISID = @p0 AND AKTIF = 1 " +
                    "ELSE SELECT 0", SelectedSiparis.LogicalRef).FirstOrDefault();
                if (isEmriCount > 0)
                {
                    StatusMessage = "Hata: Bu siparişe bağlı iş emri var, silinemez!";
                    BilgiMesajWindow.Goster("Silme Engellendi", "Bu siparişe bağlı iş emirleri bulunuyor. Önce iş emirlerini silin.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }
            }
            catch { /* Tablo yoksa geç */ }

            // A cancel returns without changing anything.
            if (!OnayMesajWindow.Onayla("Silme Onayı", $"'{SelectedSiparis.FisNo}' numaralı sipariş silinecek. Emin misiniz?", "EVET, SİL"))
                return;

            // The row is kept and marked inactive with an update stamp rather than removed.
            SelectedSiparis.Aktif = false;
            SelectedSiparis.GuncellemeZamani = DateTime.Now;
            // Records 0 as the updater when no user is logged in.
            SelectedSiparis.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

            _repository.Update(SelectedSiparis);
            // Load fills the collection with new objects, so SelectedSiparis still points at the
            // old instance afterwards.
            Load();
            // Replaces the count message that Load has just set.
            StatusMessage = "Sipariş silindi (pasif yapıldı)";
        }

        /// <summary>
        /// Uses the same transferred and approved rules as the first two checks in Delete.
        /// </summary>
        private bool CanEditOrDelete()
        {
            return SelectedSiparis != null && !SelectedSiparis.Aktarildi && !SelectedSiparis.Onay;
        }

        /// <summary>
        /// A blank or whitespace search falls back to a full Load. Otherwise it re-reads and maps
        /// all orders, then fuzzy-matches across seven display fields, treating nulls as empty
        /// strings. It does not update StatusMessage itself.
        /// </summary>
        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            var list = _repository.GetAll().AsNoTracking().ToList();
            MapRelations(list);
            var filtered = IXVONOR.WPF.Helpers.FuzzySearch.Search(list, SearchText,
                s => s.FisNo ?? "",
                s => s.BelgeNo ?? "",
                s => s.MusteriKodu ?? "",
                s => s.MusteriUnvan ?? "",
                s => s.SiparisTipiAdi ?? "",
                s => s.PartiKodu ?? "",
                s => s.DepoAdi ?? "");
            Siparisler.Clear();
            foreach (var item in filtered) Siparisler.Add(item);
        }
    }

    /// <summary>
    /// Sipariş tipi display item
    /// </summary>
    public class SiparisTipiItem
    {
        public SiparisTipi Tipi { get; set; }
        public string Adi { get; set; }
        /// <summary>
        /// Returns the same text as Adi; none of these properties raise change notifications.
        /// </summary>
        public string TipiAdi => Adi;
    }

    /// <summary>
    /// Sipariş detay display item (INotifyPropertyChanged ile editlenebilir)
    /// </summary>
    public class SiparisDetayDisplayItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when none is passed, but every setter below
        /// passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Plain auto-property, so changing LogicalRef raises no notification, unlike the other
        /// properties.
        /// </summary>
        public int LogicalRef { get; set; }

        private bool _aktarildi;
        public bool Aktarildi { get => _aktarildi; set { _aktarildi = value; OnPropertyChanged(nameof(Aktarildi)); } }

        private int? _partiId;
        public int? PartiId { get => _partiId; set { _partiId = value; OnPropertyChanged(nameof(PartiId)); } }

        private int _stokId;
        public int StokId { get => _stokId; set { _stokId = value; OnPropertyChanged(nameof(StokId)); } }

        private string _stokKodu;
        public string StokKodu { get => _stokKodu; set { _stokKodu = value; OnPropertyChanged(nameof(StokKodu)); } }

        private string _stokAdi;
        public string StokAdi { get => _stokAdi; set { _stokAdi = value; OnPropertyChanged(nameof(StokAdi)); } }

        private double _miktar;
        public double Miktar { get => _miktar; set { _miktar = value; OnPropertyChanged(nameof(Miktar)); } }

        private int? _birimId;
        public int? BirimId { get => _birimId; set { _birimId = value; OnPropertyChanged(nameof(BirimId)); } }

        private string _birimKodu;
        public string BirimKodu { get => _birimKodu; set { _birimKodu = value; OnPropertyChanged(nameof(BirimKodu)); } }

        private string _aciklama;
        public string Aciklama { get => _aciklama; set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); } }
    }
}
