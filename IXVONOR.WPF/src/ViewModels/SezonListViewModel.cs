/*
 * Shows seasons from the database sorted by code, with a search box that narrows the list to rows
 * whose code or name contains the typed text. Add and Edit open a SezonEditView dialog and requery
 * only when the dialog returns true, while Delete marks the selected season inactive instead of
 * removing it. Every reload clears and refills the same Sezonlar collection, so bindings keep one
 * collection instance. The constructor creates one DbContext, which the repository shares.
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
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class SezonListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSezonlar> _repository;

        private ObservableCollection<IxvonorSezonlar> _sezonlar;
        private IxvonorSezonlar _selectedSezon;
        private string _searchText;

        public ObservableCollection<IxvonorSezonlar> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        public IxvonorSezonlar SelectedSezon
        {
            get => _selectedSezon;
            set { _selectedSezon = value; OnPropertyChanged(nameof(SelectedSezon)); }
        }

        public string SearchText
        {
            get => _searchText;
            // Every change to the text runs a query at once, and empty or whitespace text falls
            // back to a full Load.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public SezonListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSezonlar>(_context);
            Sezonlar = new ObservableCollection<IxvonorSezonlar>();

            AddCommand = new RelayCommand(Add);
            // Edit and Delete are enabled only while a season is selected; Add and Refresh have no
            // condition.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }

        /// <summary>
        /// Loading is synchronous, so the returned task has already completed.
        /// </summary>
        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        private void Load()
        {
            try
            {
                // AsNoTracking means the listed entities are not tracked by _context, so later
                // edits to them need an explicit repository call.
                var list = _repository.GetAll()
                    .AsNoTracking()
                    .OrderBy(s => s.Kodu)
                    .ToList();

                // The query runs before Clear, so a failing query leaves the previous rows on
                // screen and only the status message changes.
                Sezonlar.Clear();
                foreach (var item in list)
                {
                    Sezonlar.Add(item);
                }
                StatusMessage = $"{Sezonlar.Count} sezon yüklendi";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void Add()
        {
            var view = new SezonEditView();
            var vm = new SezonEditViewModel();
            view.DataContext = vm;
            // Cancelling or closing the dialog without a true result skips the reload.
            if (view.ShowDialog() == true) Load();
        }

        private void Edit()
        {
            if (SelectedSezon == null) return;
            var view = new SezonEditView();
            // The selected season comes from the no-tracking query, so the edit dialog receives a
            // detached object.
            var vm = new SezonEditViewModel(SelectedSezon);
            view.DataContext = vm;
            if (view.ShowDialog() == true) Load();
        }

        private void Delete()
        {
            if (SelectedSezon == null) return;
            // Soft delete: the row stays in the table with Aktif false, an update time and the
            // user ref, which is 0 when no user is signed in.
            SelectedSezon.Aktif = false;
            SelectedSezon.GuncellemeZamani = DateTime.Now;
            SelectedSezon.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedSezon);
            // Load shows inactive rows too and ignores SearchText, so the season stays visible and
            // any filter is dropped; the next line replaces Load's count message.
            Load();
            StatusMessage = "Sezon pasif yapıldı";
        }

        private bool CanEditOrDelete() => SelectedSezon != null;

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }
            // Null codes or names count as empty text, so they never match. Unlike Load, this path
            // sets no status message and has no try/catch.
            var list = _repository.GetAll()
                .AsNoTracking()
                .Where(s => (s.Kodu ?? "").Contains(SearchText) || (s.Adi ?? "").Contains(SearchText))
                .OrderBy(s => s.Kodu)
                .ToList();

            Sezonlar.Clear();
            foreach (var item in list)
            {
                Sezonlar.Add(item);
            }
        }
    }
}
