/*
 * Backs the GGN lot list screen. LoadAsync pulls all records sorted by Kodu into _tumu, and
 * Filtrele copies the ones matching SearchText into the bound GgnLotNolar collection. Add and Edit
 * open GgnLotNoEditView modally and reload only when the dialog returns true. Delete soft-deletes
 * the selection through the repository and reloads. One context, created in the constructor,
 * serves both loading and soft delete for the view model's lifetime.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// GGN lot numarası listesi: GGN, müşteri kodu ve ünvanda arama; ekleme, düzenleme ve
    /// pasife alma (kayıt silinmez, Aktif=false olur).
    /// </summary>
    public class GgnLotNoListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorGgnLotNolar> _repository;
        /// <summary>
        /// Full loaded list; the bound collection is cleared and rebuilt from it on each filter.
        /// </summary>
        private System.Collections.Generic.List<IxvonorGgnLotNolar> _tumu = new System.Collections.Generic.List<IxvonorGgnLotNolar>();
        private string _searchText;
        private IxvonorGgnLotNolar _selectedGgnLotNo;

        public ObservableCollection<IxvonorGgnLotNolar> GgnLotNolar { get; } = new ObservableCollection<IxvonorGgnLotNolar>();

        public string SearchText
        {
            get => _searchText;
            // Every change to the text re-filters in memory right away.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); Filtrele(); }
        }

        public IxvonorGgnLotNolar SelectedGgnLotNo
        {
            get => _selectedGgnLotNo;
            set { _selectedGgnLotNo = value; OnPropertyChanged(nameof(SelectedGgnLotNo)); }
        }

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public GgnLotNoListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorGgnLotNolar>(_context);

            AddCommand = new RelayCommand(Add);
            // Edit and Delete can run only while a row is selected.
            EditCommand = new RelayCommand(Edit, () => SelectedGgnLotNo != null);
            DeleteCommand = new RelayCommand(Delete, () => SelectedGgnLotNo != null);
            RefreshCommand = new RelayCommand(async () => await LoadAsync());
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. A failure is reported in StatusMessage
        /// instead of being rethrown, and IsBusy is cleared either way.
        /// </summary>
        public override Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                // Arama her tuşta veritabanına gitmez; yüklenen liste bellekte süzülür.
                // Sorgu UI iş parçacığında çalışır: menü ve görünümün Loaded olayı LoadAsync'i art arda
                // çağırır; aynı DbContext iki iş parçacığında aynı anda sorgulanamaz.
                _tumu = _repository.GetAll().AsNoTracking()
                    .OrderBy(g => g.Kodu).ToList();
                Filtrele();
                StatusMessage = $"{GgnLotNolar.Count} GGN lot no yüklendi";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
            return Task.CompletedTask;
        }

        private void Filtrele()
        {
            // Case-insensitive substring match on code, customer code or title after trimming. An
            // empty search shows every record and null fields count as empty; for example, "ab"
            // matches a Kodu of "XABC".
            var aranan = (SearchText ?? "").Trim().ToLowerInvariant();
            GgnLotNolar.Clear();
            foreach (var kayit in _tumu.Where(g => aranan.Length == 0
                                    || (g.Kodu ?? "").ToLowerInvariant().Contains(aranan)
                                    || (g.MusteriKodu ?? "").ToLowerInvariant().Contains(aranan)
                                    || (g.Unvan ?? "").ToLowerInvariant().Contains(aranan)))
                GgnLotNolar.Add(kayit);
        }

        private async void Add()
        {
            var view = new GgnLotNoEditView { DataContext = new GgnLotNoEditViewModel() };
            if (view.ShowDialog() == true) await LoadAsync();
        }

        private async void Edit()
        {
            if (SelectedGgnLotNo == null) return;
            var view = new GgnLotNoEditView { DataContext = new GgnLotNoEditViewModel(SelectedGgnLotNo) };
            if (view.ShowDialog() == true) await LoadAsync();
        }

        /// <summary>
        /// The code is captured before the reload replaces the list the selection came from. The
        /// status is set after LoadAsync so that it replaces the load's count message.
        /// </summary>
        private async void Delete()
        {
            if (SelectedGgnLotNo == null) return;
            var kod = SelectedGgnLotNo.Kodu;
            _repository.SoftDelete(SelectedGgnLotNo.LogicalRef, CurrentUserSession.User?.LogicalRef ?? 0);
            await LoadAsync();
            StatusMessage = $"GGN lot no pasif edildi: {kod}";
        }
    }
}
