/*
 * Backs a dialog that creates or edits one order master record. Either constructor opens a private
 * DbContext, fills the bound properties (defaults for a new record, values copied from the given
 * entity otherwise), wires the commands and loads three lookup lists: active integrations through
 * LINQ, and customers and warehouses through raw SQL against views whose names end in the
 * session's firm number. The UI edits the flat properties; Save copies them back onto Siparis,
 * stamps creation or update fields, passes the entity to the repository and raises RequestClose.
 * Quick-create opens an integration dialog, reloads the lookups and selects the new entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Each instance opens its own DbContext from the IxvonorConnection connection string, so
    /// lookups and saves in this screen do not share tracking with other view models.
    /// </summary>
    public class SiparisMasterEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        /// <summary>
        /// Shares _context, so entities it adds or updates are tracked by the same context used for
        /// the lookups.
        /// </summary>
        private readonly GenericRepository<IxvonorSiparisMaster> _repository;

        /// <summary>
        /// The entity being edited; the separate properties below hold the user's values and are
        /// written back to it only in Save.
        /// </summary>
        private IxvonorSiparisMaster _siparis;
        public IxvonorSiparisMaster Siparis { get => _siparis; set { _siparis = value; OnPropertyChanged(nameof(Siparis)); } }

        private int _entegrasyonId;
        public int EntegrasyonId { get => _entegrasyonId; set { _entegrasyonId = value; OnPropertyChanged(nameof(EntegrasyonId)); } }

        private DateTime _tarih;
        public DateTime Tarih { get => _tarih; set { _tarih = value; OnPropertyChanged(nameof(Tarih)); } }

        private DateTime _teslimTarihi;
        public DateTime TeslimTarihi { get => _teslimTarihi; set { _teslimTarihi = value; OnPropertyChanged(nameof(TeslimTarihi)); } }

        private string _fisNo;
        public string FisNo { get => _fisNo; set { _fisNo = value; OnPropertyChanged(nameof(FisNo)); } }

        private string _belgeNo;
        public string BelgeNo { get => _belgeNo; set { _belgeNo = value; OnPropertyChanged(nameof(BelgeNo)); } }

        private int _musteriId;
        public int MusteriId { get => _musteriId; set { _musteriId = value; OnPropertyChanged(nameof(MusteriId)); } }

        private int _depoId;
        public int DepoId { get => _depoId; set { _depoId = value; OnPropertyChanged(nameof(DepoId)); } }

        private bool _aktarildi;
        public bool Aktarildi { get => _aktarildi; set { _aktarildi = value; OnPropertyChanged(nameof(Aktarildi)); } }

        private bool _aktif;
        public bool Aktif { get => _aktif; set { _aktif = value; OnPropertyChanged(nameof(Aktif)); } }

        /// <summary>
        /// Raised after a save that passes validation, or on cancel; a failed validation leaves the
        /// dialog open.
        /// </summary>
        public event Action RequestClose;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateEntegrasyonCommand { get; }

        private ObservableCollection<EntegrasyonDisplayItem> _entegrasyonList;
        public ObservableCollection<EntegrasyonDisplayItem> EntegrasyonList
        {
            get => _entegrasyonList;
            set { _entegrasyonList = value; OnPropertyChanged(nameof(EntegrasyonList)); }
        }

        private ObservableCollection<MusteriDisplayItem> _musteriList;
        public ObservableCollection<MusteriDisplayItem> MusteriList
        {
            get => _musteriList;
            set { _musteriList = value; OnPropertyChanged(nameof(MusteriList)); }
        }

        private ObservableCollection<DepoDto> _depoList;
        public ObservableCollection<DepoDto> DepoList
        {
            get => _depoList;
            set { _depoList = value; OnPropertyChanged(nameof(DepoList)); }
        }

        public SiparisMasterEditViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSiparisMaster>(_context);

            Siparis = new IxvonorSiparisMaster();
            // New records default to today, with delivery seven days later.
            Tarih = DateTime.Now;
            TeslimTarihi = DateTime.Now.AddDays(7);
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateEntegrasyonCommand = new RelayCommand(QuickCreateEntegrasyon);

            // Runs last so the lookup status message replaces anything set earlier.
            LoadLookups();
        }

        /// <summary>
        /// Nothing to load asynchronously; both constructors already call LoadLookups
        /// synchronously.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void LoadLookups()
        {
            try 
            {
                // ToList runs before Select so the formatted DisplayText is built in memory rather
                // than inside the database query.
                var entList = _context.Entegrasyonlar
                    .Where(e => e.Aktif == true)
                    .ToList()
                    .Select(e => new EntegrasyonDisplayItem 
                    { 
                        LogicalRef = e.LogicalRef, 
                        DisplayText = $"Firma: {e.FirmaId} - Dönem: {e.DonemNo} (Fabrika: {e.FabrikaKodu}, Bölüm: {e.Bolum})"
                    })
                    .ToList();
                EntegrasyonList = new System.Collections.ObjectModel.ObservableCollection<EntegrasyonDisplayItem>(entList);
                // StatusMessage is overwritten by each stage, so after a full load it shows only
                // the warehouse count.
                StatusMessage = $"{EntegrasyonList.Count} entegrasyon yüklendi";

                // Falls back to 126 when the session has no selected firm number; the value
                // becomes part of both view names below.
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // Load Musteriler - Use View to get codes for display
                var customers = _context.Database.SqlQuery<MusteriDisplayItem>(
                    $"SELECT {SqlQueryHelper.GetSelectColumns<MusteriDisplayItem>("DisplayText")} FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}")
                    .ToList();
                MusteriList = new System.Collections.ObjectModel.ObservableCollection<MusteriDisplayItem>(customers);
                StatusMessage = $"{MusteriList.Count} müşteri yüklendi";
                
                // Load Depolar - Use View to get codes for display
                var warehouses = _context.Database.SqlQuery<DepoDto>(
                    $"SELECT {SqlQueryHelper.GetSelectColumns<DepoDto>("DisplayText")} FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}")
                    .ToList();
                DepoList = new System.Collections.ObjectModel.ObservableCollection<DepoDto>(warehouses);
                StatusMessage = $"{DepoList.Count} depo yüklendi";
            }
            catch (Exception ex)
            {
                // Lists set before the failing query keep their new contents, while later lists
                // keep their previous values, which are null on first load.
                StatusMessage = "Lookup Load Error: " + ex.Message;
            }
        }

        private void QuickCreateEntegrasyon()
        {
            // The new integration window gets its own view model and so its own context.
            var window = new EntegrasyonEditView();
            var viewModel = new EntegrasyonEditViewModel();
            window.DataContext = viewModel;
            // Only a dialog result of true triggers the refresh; closing or cancelling leaves the
            // current selection unchanged.
            if (window.ShowDialog() == true)
            {
                // Reloads before assigning EntegrasyonId so the list already contains an item with
                // the new LogicalRef when the selection changes.
                LoadLookups();
                EntegrasyonId = viewModel.Entegrasyon.LogicalRef;
                StatusMessage = "Entegrasyon hızlıca oluşturuldu ve seçildi.";
            }
        }

        /// <summary>
        /// Edit constructor: unlike the parameterless one it sets no defaults, so all values come
        /// from the passed entity.
        /// </summary>
        public SiparisMasterEditViewModel(IxvonorSiparisMaster siparis)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSiparisMaster>(_context);

            Siparis = siparis;
            // Called before the commands and lookups are set up; a null entity leaves every
            // property at its type default.
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateEntegrasyonCommand = new RelayCommand(QuickCreateEntegrasyon);

            LoadLookups();
        }

        private void LoadFromEntity()
        {
            if (Siparis != null)
            {
                EntegrasyonId = Siparis.EntegrasyonId;
                Tarih = Siparis.Tarih;
                TeslimTarihi = Siparis.TeslimTarihi;
                FisNo = Siparis.FisNo;
                BelgeNo = Siparis.BelgeNo;
                MusteriId = Siparis.MusteriId;
                DepoId = Siparis.DepoId;
                Aktarildi = Siparis.Aktarildi;
                Aktif = Siparis.Aktif;
            }
        }

        private void Save()
        {
            // The receipt number is the only field checked; the method returns before touching the
            // entity, so nothing is changed.
            if (string.IsNullOrWhiteSpace(FisNo))
            {
                StatusMessage = "Fiş no zorunludur";
                return;
            }

            Siparis.EntegrasyonId = EntegrasyonId;
            Siparis.Tarih = Tarih;
            Siparis.TeslimTarihi = TeslimTarihi;
            Siparis.FisNo = FisNo;
            Siparis.BelgeNo = BelgeNo;
            Siparis.MusteriId = MusteriId;
            Siparis.DepoId = DepoId;
            Siparis.Aktarildi = Aktarildi;
            Siparis.Aktif = Aktif;

            // A LogicalRef of 0 marks a record not yet stored, so it is added; any other value
            // updates the existing row.
            if (Siparis.LogicalRef == 0)
            {
                Siparis.KayitZamani = DateTime.Now;
                // Falls back to 0 when no user is logged in.
                Siparis.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Siparis);
            }
            else
            {
                // Update stamps only the update fields, leaving the original creation time and
                // user as they were.
                Siparis.GuncellemeZamani = DateTime.Now;
                Siparis.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Siparis);
            }

            // Set just before RequestClose, so it may not be seen if the window closes at once.
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            // Edits are not copied back, so the entity keeps its earlier values.
            RequestClose?.Invoke();
        }
    }
}
