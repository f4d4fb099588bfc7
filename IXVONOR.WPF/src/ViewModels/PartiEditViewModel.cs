/*
 * Runs the dialog that creates or edits a single parti record and keeps the record's editable
 * values in separate bindable fields until saving. Either constructor opens its own database
 * context and loads the lookup lists the dialog picks from. The stock list is read from a view
 * whose name depends on the selected firm, and a full copy is kept for fuzzy filtering.
 * Quick-create commands add a missing lookup record, reload every list and select the new entry.
 * Save validates the fields, copies them onto the entity, adds or updates it through the
 * repository, then raises RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    public class PartiEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorPartiler> _repository;
        /// <summary>
        /// Created inline, so both constructors share the same quick-create service without
        /// assigning it themselves.
        /// </summary>
        private readonly IXVONOR.WPF.Services.IQuickCreateService _quickCreateService = new IXVONOR.WPF.Services.QuickCreateService();

        /// <summary>
        /// The entity being edited; it is only written to in Save, so cancelling leaves a passed-in
        /// entity unchanged.
        /// </summary>
        private IxvonorPartiler _parti;
        public IxvonorPartiler Parti
        {
            get => _parti;
            set { _parti = value; OnPropertyChanged(nameof(Parti)); }
        }

        private int _entegrasyonId;
        public int EntegrasyonId
        {
            get => _entegrasyonId;
            set { _entegrasyonId = value; OnPropertyChanged(nameof(EntegrasyonId)); }
        }

        private int _stokId;
        public int StokId
        {
            get => _stokId;
            set { _stokId = value; OnPropertyChanged(nameof(StokId)); }
        }

        private string _partiKodu;
        public string PartiKodu
        {
            get => _partiKodu;
            set { _partiKodu = value; OnPropertyChanged(nameof(PartiKodu)); }
        }

        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        private int? _cesitId;
        public int? CesitId
        {
            get => _cesitId;
            set { _cesitId = value; OnPropertyChanged(nameof(CesitId)); }
        }

        private int? _renkId;
        public int? RenkId
        {
            get => _renkId;
            set { _renkId = value; OnPropertyChanged(nameof(RenkId)); }
        }

        private int? _kaliteId;
        public int? KaliteId
        {
            get => _kaliteId;
            set { _kaliteId = value; OnPropertyChanged(nameof(KaliteId)); }
        }

        // Lookup lists - EntegrasyonDisplayItem kullan
        private ObservableCollection<EntegrasyonDisplayItem> _entegrasyonList;
        public ObservableCollection<EntegrasyonDisplayItem> EntegrasyonList
        {
            get => _entegrasyonList;
            set { _entegrasyonList = value; OnPropertyChanged(nameof(EntegrasyonList)); }
        }

        private ObservableCollection<StokDto> _stokList;
        public ObservableCollection<StokDto> StokList
        {
            get => _stokList;
            set { _stokList = value; OnPropertyChanged(nameof(StokList)); }
        }

        private ObservableCollection<CesitDisplayItem> _cesitList;
        public ObservableCollection<CesitDisplayItem> CesitList
        {
            get => _cesitList;
            set { _cesitList = value; OnPropertyChanged(nameof(CesitList)); }
        }

        private ObservableCollection<RenkDisplayItem> _renkList;
        public ObservableCollection<RenkDisplayItem> RenkList
        {
            get => _renkList;
            set { _renkList = value; OnPropertyChanged(nameof(RenkList)); }
        }

        private ObservableCollection<KaliteDisplayItem> _kaliteList;
        public ObservableCollection<KaliteDisplayItem> KaliteList
        {
            get => _kaliteList;
            set { _kaliteList = value; OnPropertyChanged(nameof(KaliteList)); }
        }

        /// <summary>
        /// Unfiltered copy of every stock row from the last lookup load, used as the source each
        /// time the search text changes.
        /// </summary>
        private List<StokDto> _allStokList = new List<StokDto>();
        private string _stokSearchText;
        public string StokSearchText
        {
            get => _stokSearchText;
            // Setting the text immediately re-filters, so StokList follows every keystroke bound
            // to it.
            set { _stokSearchText = value; OnPropertyChanged(nameof(StokSearchText)); FilterStokList(); }
        }

        public event Action RequestClose;
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateEntegrasyonCommand { get; }
        public ICommand QuickCreateCesitCommand { get; }
        public ICommand QuickCreateRenkCommand { get; }
        public ICommand QuickCreateKaliteCommand { get; }

        /// <summary>
        /// Used for a new record: the fresh entity has the default LogicalRef, which makes Save
        /// take the add branch, and Aktif starts as true.
        /// </summary>
        public PartiEditViewModel()
        {
            // Initialize DbContext
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPartiler>(_context);

            Parti = new IxvonorPartiler();
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            
            QuickCreateEntegrasyonCommand = new RelayCommand(QuickCreateEntegrasyon);
            QuickCreateCesitCommand = new RelayCommand(QuickCreateCesit);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);
            QuickCreateKaliteCommand = new RelayCommand(QuickCreateKalite);

            // Load Lookup Data
            LoadLookups();
        }

        /// <summary>
        /// Each block below overwrites StatusMessage, so after a full load only the quality-code
        /// count is shown. An exception stops the remaining blocks, leaving earlier lists refreshed
        /// and later ones as they were, with the error shown instead.
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                // Load Entegrasyon List
                var entegrasyonListTemp = _context.Entegrasyonlar
                    .Where(e => e.Aktif == true)
                    .ToList()
                    .Select(e => new EntegrasyonDisplayItem
                    {
                        LogicalRef = e.LogicalRef,
                        DisplayText = $"Firma: {e.FirmaId} - Dönem: {e.DonemNo} (Fabrika: {e.FabrikaKodu}, Bölüm: {e.Bolum})"
                    })
                    .ToList();
                EntegrasyonList = new ObservableCollection<EntegrasyonDisplayItem>(entegrasyonListTemp);
                StatusMessage = $"{EntegrasyonList.Count} entegrasyon yüklendi";

                // Load Stok List
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var allStoklar = _context.Database.SqlQuery<StokDto>(
                    $"SELECT {SqlQueryHelper.GetSelectColumns<StokDto>("DisplayText")} FROM VIEW_IXVONOR_STOKLAR_{firmaNo}"
                ).ToList();
                // The full result is stored separately because FilterStokList replaces StokList
                // with a filtered subset.
                _allStokList = allStoklar;
                StokList = new ObservableCollection<StokDto>(allStoklar);
                StatusMessage = $"{StokList.Count} stok yüklendi";

                // Load Cesit List
                var cesitListTemp = _context.Cesitler
                    .Where(c => c.Aktif == true)
                    .ToList()
                    .Select(c => new CesitDisplayItem
                    {
                        LogicalRef = c.LogicalRef,
                        DisplayText = c.Kodu + " - " + c.Adi
                    })
                    .ToList();
                CesitList = new ObservableCollection<CesitDisplayItem>(cesitListTemp);
                StatusMessage = $"{CesitList.Count} çeşit yüklendi";

                // Load Renk List
                var renkListTemp = _context.Renkler
                    .Where(r => r.Aktif == true)
                    .ToList()
                    .Select(r => new RenkDisplayItem
                    {
                        LogicalRef = r.LogicalRef,
                        DisplayText = r.Kodu
                    })
                    .ToList();
                RenkList = new ObservableCollection<RenkDisplayItem>(renkListTemp);
                StatusMessage = $"{RenkList.Count} renk yüklendi";

                // Load Kalite List
                var kaliteListTemp = _context.KaliteKodlari
                    .Where(k => k.Aktif == true)
                    .ToList()
                    .Select(k => new KaliteDisplayItem
                    {
                        LogicalRef = k.LogicalRef,
                        DisplayText = k.Kodu + " - " + k.Adi
                    })
                    .ToList();
                KaliteList = new ObservableCollection<KaliteDisplayItem>(kaliteListTemp);
                StatusMessage = $"{KaliteList.Count} kalite kodu yüklendi";
            }
            catch (Exception ex)
            {
                StatusMessage = "Lookup Load Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Matches on stock code, name and display text and keeps at most 100 results, so a search
        /// over thousands of stocks shows only the first 100 matches in the order FuzzySearch
        /// returns them.
        /// </summary>
        private void FilterStokList()
        {
            var filtered = FuzzySearch.Search(_allStokList, _stokSearchText,
                s => s.StokKodu ?? "",
                s => s.StokAdi ?? "",
                s => s.DisplayText ?? ""
            ).Take(100).ToList();

            StokList = new ObservableCollection<StokDto>(filtered);
        }

        /// <summary>
        /// A null result leaves everything untouched. Otherwise the lists are reloaded first, so
        /// the new record is present in the list the id is then selected from. The reload also
        /// rebuilds the stock list and discards any current stock filter.
        /// </summary>
        private void QuickCreateEntegrasyon()
        {
            var result = _quickCreateService.QuickCreate<IxvonorEntegrasyon>("Yeni Entegrasyon Tanımla");
            if (result != null)
            {
                LoadLookups();
                EntegrasyonId = result.LogicalRef;
                StatusMessage = "Entegrasyon hızlıca oluşturuldu ve seçildi.";
            }
        }

        private void QuickCreateCesit()
        {
            var result = _quickCreateService.QuickCreate<IxvonorCesitler>("Yeni Çeşit Tanımla");
            if (result != null)
            {
                LoadLookups();
                CesitId = result.LogicalRef;
                StatusMessage = "Çeşit hızlıca oluşturuldu ve seçildi.";
            }
        }

        private void QuickCreateRenk()
        {
            var result = _quickCreateService.QuickCreate<IxvonorRenkler>("Yeni Renk Tanımla");
            if (result != null)
            {
                LoadLookups();
                RenkId = result.LogicalRef;
                StatusMessage = "Renk hızlıca oluşturuldu ve seçildi.";
            }
        }

        private void QuickCreateKalite()
        {
            var result = _quickCreateService.QuickCreate<IxvonorKaliteKodlari>("Yeni Kalite Kodu Tanımla");
            if (result != null)
            {
                LoadLookups();
                KaliteId = result.LogicalRef;
                StatusMessage = "Kalite kodu hızlıca oluşturuldu ve seçildi.";
            }
        }

        /// <summary>
        /// Does nothing, because all lookup data is already loaded synchronously in the
        /// constructors.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // Constructor for editing existing record
        public PartiEditViewModel(IxvonorPartiler parti)
        {
            // Initialize DbContext
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPartiler>(_context);

            Parti = parti;
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);

            QuickCreateEntegrasyonCommand = new RelayCommand(QuickCreateEntegrasyon);
            QuickCreateCesitCommand = new RelayCommand(QuickCreateCesit);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);
            QuickCreateKaliteCommand = new RelayCommand(QuickCreateKalite);

            // Load Lookup Data
            LoadLookups();
        }

        /// <summary>
        /// Only the integration, stock, code and active fields are copied; a null entity leaves
        /// them at their defaults.
        /// </summary>
        private void LoadFromEntity()
        {
            if (Parti != null)
            {
                EntegrasyonId = Parti.EntegrasyonId;
                StokId = Parti.StokId;
                PartiKodu = Parti.PartiKodu;
                Aktif = Parti.Aktif;
            }
        }

        /// <summary>
        /// Validation failures only set StatusMessage and return without closing the dialog. A
        /// StokId of 0 is treated as no stock chosen, while a missing integration is not checked.
        /// </summary>
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(PartiKodu))
            {
                StatusMessage = "Parti kodu zorunludur";
                return;
            }

            if (StokId == 0)
            {
                StatusMessage = "Stok seçimi zorunludur";
                return;
            }

            // Update entity
            Parti.EntegrasyonId = EntegrasyonId;
            Parti.StokId = StokId;
            Parti.PartiKodu = PartiKodu;
            Parti.Aktif = Aktif;

            // A LogicalRef of 0 marks an unsaved record. A new entity from the parameterless
            // constructor takes the add path and gets creation audit fields, and an entity loaded
            // from the list takes the update path.
            if (Parti.LogicalRef == 0)
            {
                Parti.KayitZamani = DateTime.Now;
                // Without a logged-in user the audit field is set to 0.
                Parti.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Parti);
            }
            else
            {
                Parti.GuncellemeZamani = DateTime.Now;
                Parti.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Parti);
            }

            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Closes without touching the entity, since the field values are only copied onto it in
        /// Save.
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
