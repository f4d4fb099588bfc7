/*
 * Lists stock movement rows (IxvonorHareketler) narrowed by a date-time range, document type,
 * customer and stock, and exports the loaded rows to Excel or PDF. The constructor opens its own
 * IxvonorDbContext, loads the document-type list and the customer and stock lookups synchronously,
 * and then creates the commands. FilterCommand and RefreshCommand each run GetFilteredMovements
 * and then MapRelations inside Task.Run, refill Hareketler back on the calling thread, and
 * re-announce the totals. The customer and stock pickers keep a full cached list plus a visible
 * list narrowed by debounced search text, and suppression flags stop the selected id from being
 * lost while a visible list is rebuilt. Grouping is kept in GroupFields and copied into the
 * default collection view over Hareketler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using MiniExcelLibs;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace IXVONOR.WPF.ViewModels
{
    public class HareketListViewModel : BaseViewModel
    {
        /// <summary>
        /// Created in the constructor and shared by the lookup queries, the repository and
        /// MapRelations; the movement query and MapRelations reach it from worker threads through
        /// Task.Run.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorHareketler> _repository;
        private IxvonorHareketler _selectedHareket;
        private DateTime _baslangicTarihi;
        private DateTime _baslangicSaati;
        private DateTime _bitisTarihi;
        private DateTime _bitisSaati;
        private string _secilenEvrakTipi;
        private int? _secilenMusteriId;
        private int? _secilenStokId;
        /// <summary>
        /// While true, the matching id setter drops null assignments; ApplyStokFilter and
        /// ClearStokSelection set it around their rebuilds of StokList so the chosen id survives
        /// the list being emptied.
        /// </summary>
        private bool _suppressStokSelectionChange = false;
        private bool _suppressMusteriSelectionChange = false;
        /// <summary>
        /// Replaced on every search change; cancelling the previous source is what abandons a
        /// pending 300 ms wait, so only the last text entered within that window is applied.
        /// </summary>
        private System.Threading.CancellationTokenSource _stokSearchCts;
        private System.Threading.CancellationTokenSource _musteriSearchCts;
        private string _stokSearchText;
        private string _musteriSearchText;

        private ICollectionView _hareketlerView;
        /// <summary>
        /// Source rows for the grid; it is cleared and refilled in place on each load, so the view
        /// created over it in the constructor stays attached.
        /// </summary>
        public ObservableCollection<IxvonorHareketler> Hareketler { get; set; }
        public ObservableCollection<string> EvrakTipleri { get; set; }

        /// <summary>
        /// Grouping/sorting applied to the displayed movements. Consumers manipulate GroupDescriptions;
        /// the ItemsSource binds to this view, never to Hareketler directly.
        /// </summary>
        public ICollectionView HareketlerView
        {
            get { return _hareketlerView; }
            set { _hareketlerView = value; OnPropertyChanged(nameof(HareketlerView)); }
        }

        /// <summary>Ordered grouping fields selected by the user (priority = order in this list).</summary>
        public ObservableCollection<HareketGroupField> GroupFields { get; set; }

        // Toplamlar — ViewModel-computed summary.
        public double ToplamMiktar { get { return Hareketler == null ? 0 : Hareketler.Sum(h => h.Miktar); } }
        /// <summary>
        /// Each total is recomputed on every read by summing all rows of Hareketler, across all
        /// groups; nothing here listens to Hareketler, so the totals only update when
        /// RaiseToplamlar is called.
        /// </summary>
        public double ToplamNet { get { return Hareketler == null ? 0 : Hareketler.Sum(h => h.NetAgirlik); } }
        public double ToplamBrut { get { return Hareketler == null ? 0 : Hareketler.Sum(h => h.BrutAgirlik); } }
        public int ToplamSatir { get { return Hareketler?.Count ?? 0; } }

        /// <summary>
        /// Called after each refill of Hareketler so bound total fields read the new sums and row
        /// count.
        /// </summary>
        private void RaiseToplamlar()
        {
            OnPropertyChanged(nameof(ToplamMiktar));
            OnPropertyChanged(nameof(ToplamNet));
            OnPropertyChanged(nameof(ToplamBrut));
            OnPropertyChanged(nameof(ToplamSatir));
        }

        /// <summary>
        /// Appends a field at the lowest grouping priority; blank paths and paths already present
        /// are ignored, and a null display name falls back to the path. Each of these grouping
        /// methods calls RebuildGrouping after it changes GroupFields, keeping the view's
        /// GroupDescriptions in the same order.
        /// </summary>
        public void AddGroupField(string path, string display)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (GroupFields.Any(g => g.PropertyPath == path)) return;
            GroupFields.Add(new HareketGroupField { PropertyPath = path, DisplayName = display ?? path });
            RebuildGrouping();
        }

        public void RemoveGroupField(string path)
        {
            var found = GroupFields.FirstOrDefault(g => g.PropertyPath == path);
            if (found != null) { GroupFields.Remove(found); RebuildGrouping(); }
        }

        /// <summary>
        /// An out-of-range target is clamped to the last position instead of being rejected: with
        /// three fields, moving the first to index 5 or to -1 moves it to index 2. No rebuild
        /// happens when the field already sits at the target.
        /// </summary>
        public void MoveGroupField(string path, int targetIndex)
        {
            var found = GroupFields.FirstOrDefault(g => g.PropertyPath == path);
            if (found == null) return;
            int old = GroupFields.IndexOf(found);
            if (targetIndex < 0 || targetIndex >= GroupFields.Count) targetIndex = GroupFields.Count - 1;
            if (old != targetIndex) { GroupFields.Move(old, targetIndex); RebuildGrouping(); }
        }

        public void ClearGroupFields() { GroupFields.Clear(); RebuildGrouping(); }

        /// <summary>
        /// Replaces all GroupDescriptions from GroupFields in list order, so the first field
        /// becomes the outermost group. DeferRefresh holds regrouping until the using block ends,
        /// so the clear and the adds cause a single refresh rather than one per step.
        /// </summary>
        private void RebuildGrouping()
        {
            if (HareketlerView == null) return;
            using (HareketlerView.DeferRefresh())
            {
                HareketlerView.GroupDescriptions.Clear();
                foreach (var g in GroupFields)
                    HareketlerView.GroupDescriptions.Add(new PropertyGroupDescription(g.PropertyPath));
            }
        }
        /// <summary>
        /// Visible, search-narrowed picker lists bound by the UI; the unfiltered rows are held in
        /// _allMusteriList and _allStokList.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; }
        public ObservableCollection<StokDto> StokList { get; set; }

        public IxvonorHareketler SelectedHareket
        {
            get { return _selectedHareket; }
            set { _selectedHareket = value; OnPropertyChanged(nameof(SelectedHareket)); }
        }

        public DateTime BaslangicTarihi
        {
            get { return _baslangicTarihi; }
            set { _baslangicTarihi = value; OnPropertyChanged(nameof(BaslangicTarihi)); }
        }

        public DateTime BaslangicSaati
        {
            get { return _baslangicSaati; }
            set { _baslangicSaati = value; OnPropertyChanged(nameof(BaslangicSaati)); }
        }

        public DateTime BitisTarihi
        {
            get { return _bitisTarihi; }
            set { _bitisTarihi = value; OnPropertyChanged(nameof(BitisTarihi)); }
        }

        public DateTime BitisSaati
        {
            get { return _bitisSaati; }
            set { _bitisSaati = value; OnPropertyChanged(nameof(BitisSaati)); }
        }

        public DateTime SecilenBaslangicTarihVeSaat
        {
            get
            {
                // Takes the date part of one picker and the time part of the other: a
                // BaslangicTarihi on some day combined with a BaslangicSaati holding 08:15 gives
                // that day at 08:15, whatever time BaslangicTarihi itself carries.
                return BaslangicTarihi.Date.Add(BaslangicSaati.TimeOfDay);
            }
        }

        public DateTime SecilenBitisTarihVeSaat
        {
            get
            {
                // With the constructor defaults this is today at 23:59, so the default range runs
                // from the start of today up to that minute.
                return BitisTarihi.Date.Add(BitisSaati.TimeOfDay);
            }
        }

        public string SecilenEvrakTipi 
        { 
            get { return _secilenEvrakTipi; } 
            set { _secilenEvrakTipi = value; OnPropertyChanged(nameof(SecilenEvrakTipi)); } 
        }

        public int? SecilenMusteriId 
        { 
            get { return _secilenMusteriId; } 
            set 
            { 
                // Null is dropped only while a picker list is being rebuilt; any real id, or null
                // at other times, is stored and announced.
                if (_suppressMusteriSelectionChange && value == null) return;
                _secilenMusteriId = value; 
                OnPropertyChanged(nameof(SecilenMusteriId)); 
            } 
        }

        public int? SecilenStokId 
        { 
            get { return _secilenStokId; } 
            set 
            { 
                // Same rule as the customer setter: a null arriving during a stock list rebuild is
                // ignored.
                if (_suppressStokSelectionChange && value == null) return;
                _secilenStokId = value; 
                OnPropertyChanged(nameof(SecilenStokId)); 
            } 
        }

        public string StokSearchText
        {
            get { return _stokSearchText; }
            set
            {
                // Unchanged text returns early, so setting the same value again does not restart
                // the debounce.
                if (_stokSearchText == value) return;
                _stokSearchText = value;
                OnPropertyChanged(nameof(StokSearchText));
                // Starts the debounced filter; StokList changes only after 300 ms pass without
                // another change to the text.
                FilterStokListDebounced();
            }
        }

        public string MusteriSearchText
        {
            get { return _musteriSearchText; }
            set
            {
                if (_musteriSearchText == value) return;
                _musteriSearchText = value;
                OnPropertyChanged(nameof(MusteriSearchText));
                FilterMusteriListDebounced();
            }
        }

        public ICommand FilterCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Full lookup caches filled by LoadLookups; both search filters always start from these,
        /// and MapRelations uses them to fill stock and customer fields on movement rows.
        /// </summary>
        private List<StokDto> _allStokList = new List<StokDto>();
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();

        public HareketListViewModel()
        {
            // Create dedicated context for this ViewModel
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            // The IxvonorConnection entry must exist in the application configuration; if it is
            // missing, reading ConnectionString on the null entry throws and construction fails.
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorHareketler>(_context);

            Hareketler = new ObservableCollection<IxvonorHareketler>();
            EvrakTipleri = new ObservableCollection<string>();
            MusteriList = new ObservableCollection<MusteriDisplayItem>();
            StokList = new ObservableCollection<StokDto>();
            GroupFields = new ObservableCollection<HareketGroupField>();
            // Bind the grid to a CollectionView over Hareketler (grouping/sorting wrapper).
            HareketlerView = CollectionViewSource.GetDefaultView(Hareketler);

            {
                // DateTime.Today carries a zero time, so both start pickers give today at 00:00
                // and the end time becomes 23:59 of today.
                var now = DateTime.Today;
                BaslangicTarihi = now;
                BaslangicSaati = now;
                BitisTarihi = now;
                BitisSaati = now.AddHours(23).AddMinutes(59);
            }

            // Both loads run synchronously before the commands exist, so the constructor waits on
            // the two lookup queries; a lookup failure only sets StatusMessage.
            LoadEvrakTipleri();
            LoadLookups();

            // FilterCommand starts an async void method, so the command returns at once and
            // failures surface only through StatusMessage; RefreshCommand awaits LoadAsync, which
            // reports errors the same way.
            FilterCommand = new RelayCommand(() => FilterHareketlerAsync());
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportPdfCommand = new RelayCommand(ExportPdf);
            RefreshCommand = new RelayCommand(async () => await LoadAsync());
        }

        private void LoadEvrakTipleri()
        {
            EvrakTipleri.Clear();
            // Tümü stands for no document-type filter; GetFilteredMovements compares against this
            // exact text, so the two strings must stay identical.
            EvrakTipleri.Add("Tümü");
            // The remaining entries are enum member names, which Enum.TryParse in
            // GetFilteredMovements turns back into values; Yok is left out of the list.
            foreach (NorveliaVeLogoEvrakTipi evrakTipi in Enum.GetValues(typeof(NorveliaVeLogoEvrakTipi)))
            {
                if (evrakTipi == NorveliaVeLogoEvrakTipi.Yok) continue;
                EvrakTipleri.Add(evrakTipi.ToString());
            }
        }

        private void LoadLookups()
        {
            try
            {
                // The selected firm number picks which per-firm view is read, so firm 7 reads
                // VIEW_IXVONOR_MUSTERILER_7; with no firm selected it falls back to 126.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                
                // Müşterileri yükle
                var musteriSql = $@"SELECT {SqlQueryHelper.GetSelectColumns<MusteriDisplayItem>("DisplayText")} FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                // SqlQuery maps result columns onto MusteriDisplayItem properties by name, and
                // ToList runs the query right away.
                var musteriler = _context.Database.SqlQuery<MusteriDisplayItem>(musteriSql).ToList();
                // The same list becomes both the cache and the first contents of MusteriList, so
                // the picker opens unfiltered.
                _allMusteriList = musteriler;
                MusteriList.Clear();
                foreach (var m in musteriler)
                {
                    MusteriList.Add(m);
                }

                // Stokları yükle
                var stokSql = $@"SELECT {SqlQueryHelper.GetSelectColumns<StokDto>("DisplayText")} FROM VIEW_IXVONOR_STOKLAR_{firmaNo}";
                var stoklar = _context.Database.SqlQuery<StokDto>(stokSql).ToList();
                _allStokList = stoklar;
                StokList.Clear();
                foreach (var s in stoklar)
                {
                    StokList.Add(s);
                }
                
                StatusMessage = $"{MusteriList.Count} müşteri, {StokList.Count} stok yüklendi";
            }
            catch (Exception ex)
            {
                // A cache that was not yet assigned keeps its earlier value, empty at
                // construction, so MapRelations will try the stock query again on the next load.
                StatusMessage = "Lookup Load Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Declared async void so a property setter can fire it. Each call cancels the previous
        /// call's delay, so during fast typing only the last call outlives its 300 ms wait and runs
        /// ApplyStokFilter. After the await, execution resumes on the caller's synchronization
        /// context, which for a setter driven by a binding is the UI thread that owns StokList.
        /// </summary>
        private async void FilterStokListDebounced()
        {
            _stokSearchCts?.Cancel();
            _stokSearchCts = new System.Threading.CancellationTokenSource();
            var token = _stokSearchCts.Token;
            try { await Task.Delay(300, token); }
            catch (OperationCanceledException) { return; }
            // Cancellation can arrive after the delay has finished but before this line, so the
            // token is checked once more.
            if (!token.IsCancellationRequested) ApplyStokFilter();
        }

        private void ApplyStokFilter()
        {
            // Returns at once while a rebuild is already running, so a nested call triggered by
            // Clear or Add does nothing.
            if (_suppressStokSelectionChange) return;
            // The id is saved before the rebuild, because any null written to SecilenStokId
            // meanwhile, such as from a bound selector losing its item, is dropped by the flag.
            // The finally block then restores and re-announces the saved id so the selector can
            // find its item again if it is still in the narrowed list.
            var savedId = _secilenStokId;
            _suppressStokSelectionChange = true;
            try
            {
                IEnumerable<StokDto> items = _allStokList;
                if (!string.IsNullOrWhiteSpace(_stokSearchText))
                {
                    // Case-insensitive substring match on DisplayText: the text abc keeps an item
                    // whose DisplayText is XABCY. Empty or whitespace text shows every cached
                    // item.
                    items = items.Where(s =>
                        s.DisplayText.IndexOf(_stokSearchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                StokList.Clear();
                foreach (var s in items) StokList.Add(s);
            }
            finally
            {
                _suppressStokSelectionChange = false;
                _secilenStokId = savedId;
                OnPropertyChanged(nameof(SecilenStokId));
            }
        }

        /// <summary>
        /// Writes the field directly and skips the setter, so the id is stored even during a
        /// rebuild and no filtering is started.
        /// </summary>
        public void SetSecilenStok(int? logicalRef)
        {
            _secilenStokId = logicalRef;
            OnPropertyChanged(nameof(SecilenStokId));
        }

        public void ClearStokSelection()
        {
            // Selection and search text are reset through the fields rather than the setters, so
            // no debounced filter starts; the list is then refilled from the full cache under the
            // suppression flag.
            _secilenStokId = null;
            _stokSearchText = null;
            OnPropertyChanged(nameof(SecilenStokId));
            OnPropertyChanged(nameof(StokSearchText));
            _suppressStokSelectionChange = true;
            try
            {
                StokList.Clear();
                foreach (var s in _allStokList) StokList.Add(s);
            }
            finally
            {
                _suppressStokSelectionChange = false;
            }
        }

        /// <summary>
        /// Same debounce as the stock search, but with its own token source, so customer and stock
        /// typing do not cancel each other.
        /// </summary>
        private async void FilterMusteriListDebounced()
        {
            _musteriSearchCts?.Cancel();
            _musteriSearchCts = new System.Threading.CancellationTokenSource();
            var token = _musteriSearchCts.Token;
            try { await Task.Delay(300, token); }
            catch (OperationCanceledException) { return; }
            if (!token.IsCancellationRequested) ApplyMusteriFilter();
        }

        private void ApplyMusteriFilter()
        {
            // Follows ApplyStokFilter for customers: it saves the id, rebuilds MusteriList from
            // the cache with a case-insensitive substring match on DisplayText, then restores and
            // re-announces the id.
            if (_suppressMusteriSelectionChange) return;
            var savedId = _secilenMusteriId;
            _suppressMusteriSelectionChange = true;
            try
            {
                IEnumerable<MusteriDisplayItem> items = _allMusteriList;
                if (!string.IsNullOrWhiteSpace(_musteriSearchText))
                {
                    items = items.Where(m =>
                        m.DisplayText.IndexOf(_musteriSearchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                MusteriList.Clear();
                foreach (var m in items) MusteriList.Add(m);
            }
            finally
            {
                _suppressMusteriSelectionChange = false;
                _secilenMusteriId = savedId;
                OnPropertyChanged(nameof(SecilenMusteriId));
            }
        }

        public void SetSecilenMusteri(int? logicalRef)
        {
            // Writes the field directly, bypassing the suppression check and the debounce.
            _secilenMusteriId = logicalRef;
            OnPropertyChanged(nameof(SecilenMusteriId));
        }

        public void ClearMusteriSelection()
        {
            // Reset through the fields so no debounced customer filter is started; the list is
            // refilled from the full cache while the flag is set.
            _secilenMusteriId = null;
            _musteriSearchText = null;
            OnPropertyChanged(nameof(SecilenMusteriId));
            OnPropertyChanged(nameof(MusteriSearchText));
            _suppressMusteriSelectionChange = true;
            try
            {
                MusteriList.Clear();
                foreach (var m in _allMusteriList) MusteriList.Add(m);
            }
            finally
            {
                _suppressMusteriSelectionChange = false;
            }
        }

        /// <summary>
        /// Bulk-enriches a collection of hareket rows with WMS/LOGO related details
        /// (Stok, Müşteri, SİPARİŞ NO, PARTİ NO). Mutates in place, does not query DB per-row.
        /// Missing references leave the fields empty.
        /// </summary>
        private void MapRelations(IEnumerable<IxvonorHareketler> list)
        {
            // An exception not handled by the inner blocks stops mapping for the remaining rows;
            // rows already processed keep their new values and the rest stay as loaded.
            // ToDictionary throws if two stock rows share a LogicalRef, which lands here and
            // leaves every row without stock names.
            try
            {
                // Ensure _allStokList is populated or retrieved
                var stoklar = _allStokList;
                // Runs inside Task.Run. If the stock cache is empty it queries the per-firm view
                // once and stores the result in _allStokList, so later calls reuse it.
                if (stoklar == null || stoklar.Count == 0)
                {
                    int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                    var stokSql = $@"SELECT {SqlQueryHelper.GetSelectColumns<StokDto>("DisplayText")} FROM VIEW_IXVONOR_STOKLAR_{firmaNo}";
                    stoklar = _context.Database.SqlQuery<StokDto>(stokSql).ToList();
                    _allStokList = stoklar;
                }

                // Create lookup dictionaries for efficient retrieval
                var stokDict = stoklar.ToDictionary(s => s.LogicalRef, s => s);

                // Customer codes and names come only from the cached list; if LoadLookups did not
                // fill it, no row gets customer fields.
                var musteriDict = new Dictionary<int, KeyValuePair<string, string>>();
                try
                {
                    if (_allMusteriList != null && _allMusteriList.Count > 0)
                    {
                        foreach (var m in _allMusteriList)
                        {
                            musteriDict[m.LogicalRef] = new KeyValuePair<string, string>(m.Kodu, m.Unvan);
                        }
                    }
                    // No query is performed here; it relies on prepopulated dictionaries.
                }
                catch
                {
                    // Safe fallback
                }

                var siparisDict = new Dictionary<int, string>();
                try
                {
                    // Reads every order master row on each call. GroupBy keeps the first FisNo per
                    // LogicalRef so duplicate keys cannot make ToDictionary throw, and a failed
                    // read leaves the dictionary empty.
                    var siparisList = _context.Set<IxvonorSiparisMaster>().ToList();
                    siparisDict = siparisList.GroupBy(s => s.LogicalRef).ToDictionary(g => g.Key, g => g.First().FisNo);
                }
                catch { }

                var partiDict = new Dictionary<int, string>();
                try
                {
                    // Same approach for lots: the first PartiKodu per LogicalRef, or an empty
                    // dictionary if the read fails.
                    var partiList = _context.Set<IxvonorPartiler>().ToList();
                    partiDict = partiList.GroupBy(p => p.LogicalRef).ToDictionary(g => g.Key, g => g.First().PartiKodu);
                }
                catch { }

                // A row whose referenced id is absent from a dictionary keeps its existing values;
                // a null code or name found in a dictionary is stored as an empty string.
                foreach (var h in list)
                {
                    // Stok Enrichment
                    if (stokDict.TryGetValue(h.StokId, out var s))
                    {
                        h.StokKodu = s.StokKodu;
                        h.StokAdi = s.StokAdi;
                    }

                    // Müşteri Enrichment
                    if (h.MusteriId.HasValue)
                    {
                        if (musteriDict.TryGetValue(h.MusteriId.Value, out var m))
                        {
                            h.MusteriKodu = m.Key ?? "";
                            h.MusteriUnvan = m.Value ?? "";
                        }
                    }

                    // Sipariş Enrichment
                    if (h.SiparisMasterId.HasValue)
                    {
                        if (siparisDict.TryGetValue(h.SiparisMasterId.Value, out var fisNo))
                        {
                            h.SiparisNo = fisNo ?? "";
                        }
                    }

                    // Parti Enrichment
                    if (h.PartiId.HasValue)
                    {
                        if (partiDict.TryGetValue(h.PartiId.Value, out var pKod))
                        {
                            h.PartiNo = pKod ?? "";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors during relation mapping - results will just show empty cells for optional relations
            }
        }

        private List<IxvonorHareketler> GetFilteredMovements()
        {
            // Soft-deleted rows are excluded first; each later Where narrows the same query, so
            // all active filters combine with AND.
            var query = _repository.GetAll().Where(h => !h.Silindimi);

            // Tarih filtreleri
            DateTime baslangic = SecilenBaslangicTarihVeSaat;
            // Copied into a local so the query compares against a fixed value; the guard drops the
            // lower bound only when the combined value equals DateTime.MinValue.
            if (baslangic > DateTime.MinValue)
            {
                query = query.Where(h => h.Tarih >= baslangic);
            }

            DateTime bitis = SecilenBitisTarihVeSaat;
            // Both bounds are inclusive: with the defaults, a row at 23:59:00 today is included
            // but one at 23:59:30 is not.
            if (bitis > DateTime.MinValue)
            {
                query = query.Where(h => h.Tarih <= bitis);
            }

            // Evrak tipi filtresi
            if (!string.IsNullOrEmpty(SecilenEvrakTipi) && SecilenEvrakTipi != "Tümü")
            {
                // A name that fails to parse leaves the query without a type filter; both sides
                // are compared as their integer values.
                if (Enum.TryParse(SecilenEvrakTipi, out NorveliaVeLogoEvrakTipi evrakTipi))
                {
                    query = query.Where(h => (int)h.EvrakTipi == (int)evrakTipi);
                }
            }

            // Müşteri filtresi
            if (SecilenMusteriId.HasValue)
            {
                // Applied only when a customer is selected; rows with a null MusteriId never equal
                // the chosen id, so they drop out.
                query = query.Where(h => h.MusteriId == SecilenMusteriId.Value);
            }

            // Stok filtresi
            if (SecilenStokId.HasValue)
            {
                // When no stock is chosen, every stock passes.
                query = query.Where(h => h.StokId == SecilenStokId.Value);
            }

            // DB'de sırala, limit yok — tüm filtreye uyan satırlar gösterilir (en yeni önce)
            return query.OrderByDescending(h => h.EtiketNumarasi).ToList();
        }

        /// <summary>
        /// The query and the mapping run off the UI thread; after each await, execution returns to
        /// the calling context, so Hareketler, which the view observes, is changed on the UI
        /// thread. The collection is cleared and refilled rather than replaced, so HareketlerView
        /// and its grouping stay attached.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Hareketler yükleniyor...";

            try
            {
                var filtered = await Task.Run(() => GetFilteredMovements());
                await Task.Run(() => MapRelations(filtered));
                Hareketler.Clear();
                foreach (var item in filtered)
                    Hareketler.Add(item);
                // Totals are raised after the refill so bindings read sums over the new rows.
                RaiseToplamlar();
                StatusMessage = $"{Hareketler.Count} hareket yüklendi";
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
        /// Same pipeline as LoadAsync with different status texts; because FilterCommand runs it
        /// fire-and-forget as async void, its own try/catch is the only place a failure is handled.
        /// </summary>
        private async void FilterHareketlerAsync()
        {
            IsBusy = true;
            StatusMessage = "Filtreleniyor...";

            try
            {
                var filtered = await Task.Run(() => GetFilteredMovements());
                await Task.Run(() => MapRelations(filtered));
                Hareketler.Clear();
                foreach (var item in filtered)
                    Hareketler.Add(item);
                RaiseToplamlar();
                StatusMessage = $"{Hareketler.Count} hareket bulundu";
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
        /// Exports Hareketler in load order, newest EtiketNumarasi first, whatever grouping
        /// HareketlerView shows; closing the dialog without choosing a file writes nothing.
        /// </summary>
        private void ExportExcel()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    FileName = $"Hareketler_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                if (dialog.ShowDialog() == true)
                {
                    // Dates are turned into day.month.year hours:minutes text before writing, so
                    // the sheet stores them as strings.
                    var data = Hareketler.Select(h => new
                    {
                        EtiketNo = h.EtiketNumarasi,
                        Tarih = h.Tarih.ToString("dd.MM.yyyy HH:mm"),
                        StokKodu = h.StokKodu,
                        StokAdi = h.StokAdi,
                        GC = h.GirisCikisTipi,
                        EvrakTipi = h.EvrakTipi.ToString(),
                        Miktar = h.Miktar,
                        Birim = h.BirimKodu,
                        Kg = h.NetAgirlik,
                        Adet = h.BrutAgirlik,
                        FisNo = h.FisNo,
                        Aciklama = h.Aciklama
                    }).ToList();

                    // The anonymous type's property names become the header row because the third
                    // argument asks for one; overwriteFile lets the chosen path replace an
                    // existing file.
                    MiniExcel.SaveAs(dialog.FileName, data, true, overwriteFile: true);
                    StatusMessage = $"Export başarılı: {dialog.FileName}";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Export hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// The success message is set only after GeneratePdfReport returns; any exception there,
        /// including a missing font file, ends in the catch below.
        /// </summary>
        private void ExportPdf()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF Files (*.pdf)|*.pdf",
                    DefaultExt = "pdf",
                    FileName = $"Hareketler_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
                };

                if (dialog.ShowDialog() == true)
                {
                    GeneratePdfReport(dialog.FileName);
                    StatusMessage = $"Export başarılı: {dialog.FileName}";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Export hatası: " + ex.Message;
            }
        }

        private void GeneratePdfReport(string fileName)
        {
            // FileMode.Create truncates an existing file; the using block disposes the stream
            // after document.Close has written the PDF.
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                // Rotating A4 gives landscape pages; the four margins are left, right, top and
                // bottom in points.
                var document = new Document(PageSize.A4.Rotate(), 15, 15, 20, 20);
                PdfWriter.GetInstance(document, stream);
                document.Open();

                // Register Unicode compatible Arial font
                var bf = BaseFont.CreateFont(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                // The base font is Arial from the Windows fonts folder, loaded with IDENTITY_H
                // encoding and embedded so Turkish letters such as ğ and ş render; all four fonts
                // share it and differ only in size and style.
                var titleFont = new iTextSharp.text.Font(bf, 16, iTextSharp.text.Font.BOLD);
                var subFont = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.ITALIC);
                var headFont = new iTextSharp.text.Font(bf, 8.5f, iTextSharp.text.Font.BOLD);
                var cellFont = new iTextSharp.text.Font(bf, 8, iTextSharp.text.Font.NORMAL);

                // Title
                var title = new Paragraph("HAREKET RAPORU (WMS)", titleFont);
                title.Alignment = Element.ALIGN_CENTER;
                document.Add(title);

                var dateStr = new Paragraph($"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}  |  Toplam Kayıt: {Hareketler.Count}", subFont);
                dateStr.Alignment = Element.ALIGN_CENTER;
                dateStr.SpacingAfter = 15f;
                document.Add(dateStr);

                // SetWidths takes relative values, so the twelve widths are scaled to the full
                // page width and need not add up to 100.
                var table = new PdfPTable(12);
                table.WidthPercentage = 100;
                table.SetWidths(new float[] { 7f, 11f, 10f, 16f, 5f, 10f, 7f, 5f, 7f, 7f, 8f, 12f });

                // Cell helpers
                void AddHeadCell(string text)
                {
                    var cell = new PdfPCell(new Phrase(text, headFont));
                    cell.BackgroundColor = new BaseColor(230, 235, 245);
                    cell.HorizontalAlignment = Element.ALIGN_CENTER;
                    cell.Padding = 4f;
                    table.AddCell(cell);
                }
                void AddDataCell(string text, int align = Element.ALIGN_LEFT)
                {
                    // Null text becomes an empty cell, so every row still supplies exactly twelve
                    // cells.
                    var cell = new PdfPCell(new Phrase(text ?? "", cellFont));
                    cell.HorizontalAlignment = align;
                    cell.Padding = 3f;
                    table.AddCell(cell);
                }

                // PdfPTable fills cells left to right and starts a new row after every twelfth, so
                // the header and data calls must keep the same order and count.
                AddHeadCell("Etiket No");
                AddHeadCell("Tarih");
                AddHeadCell("Stok Kodu");
                AddHeadCell("Stok Adı");
                AddHeadCell("G/Ç");
                AddHeadCell("Evrak Tipi");
                AddHeadCell("Miktar");
                AddHeadCell("Birim");
                AddHeadCell("Net Ağ.");
                AddHeadCell("Brüt Ağ.");
                AddHeadCell("Fiş No");
                AddHeadCell("Açıklama");

                // Data rows
                foreach (var h in Hareketler)
                {
                    AddDataCell(h.EtiketNumarasi.ToString(), Element.ALIGN_CENTER);
                    AddDataCell(h.Tarih.ToString("dd.MM.yyyy HH:mm"), Element.ALIGN_CENTER);
                    AddDataCell(h.StokKodu, Element.ALIGN_LEFT);
                    AddDataCell(h.StokAdi, Element.ALIGN_LEFT);
                    AddDataCell(h.GirisCikisTipi, Element.ALIGN_CENTER);
                    AddDataCell(h.EvrakTipi.ToString(), Element.ALIGN_LEFT);
                    // N2 formats with two decimals and the current culture's separators.
                    AddDataCell(h.Miktar.ToString("N2"), Element.ALIGN_RIGHT);
                    AddDataCell(h.BirimKodu, Element.ALIGN_CENTER);
                    AddDataCell(h.NetAgirlik.ToString("N2"), Element.ALIGN_RIGHT);
                    AddDataCell(h.BrutAgirlik.ToString("N2"), Element.ALIGN_RIGHT);
                    AddDataCell(h.FisNo, Element.ALIGN_LEFT);
                    AddDataCell(h.Aciklama, Element.ALIGN_LEFT);
                }

                document.Add(table);
                // Close writes the remaining content and ends the PDF; without it the file is left
                // incomplete.
                document.Close();
            }
        }
    }
}
