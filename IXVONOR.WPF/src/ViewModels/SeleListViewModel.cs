/*
 * Lists IxvonorSeleler records and supports search, add, edit and a soft delete. Load reads every
 * record untracked through the repository and refills the Seleler collection. Add and Edit open
 * SeleEditView modally with a new SeleEditViewModel that has its own context, and they reload the
 * list when the dialog returns true. Delete sets Aktif to false and stamps the update instead of
 * removing the row. Each change to SearchText requeries through FilterData.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.Views;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;

namespace IXVONOR.WPF.ViewModels
{
    public class SeleListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSeleler> _repository;

        /// <summary>
        /// Created once in the constructor and only cleared and refilled afterwards, so bindings
        /// keep the same collection reference.
        /// </summary>
        private ObservableCollection<IxvonorSeleler> _seleler;
        public ObservableCollection<IxvonorSeleler> Seleler
        {
            get => _seleler;
            set { _seleler = value; OnPropertyChanged(nameof(Seleler)); }
        }

        private IxvonorSeleler _selectedSele;
        public IxvonorSeleler SelectedSele
        {
            get => _selectedSele;
            set { _selectedSele = value; OnPropertyChanged(nameof(SelectedSele)); }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Every change to the text runs a new database query.
                FilterData();
            }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public SeleListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSeleler>(_context);

            Seleler = new ObservableCollection<IxvonorSeleler>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            // Refresh calls Load, which ignores SearchText, so it shows all rows even while a
            // search is active.
            RefreshCommand = new RelayCommand(Load);
        }

        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void Load()
        {
            try
            {
                // No Aktif filter is applied, so soft-deleted rows are listed too. AsNoTracking
                // keeps the loaded entities detached from this context.
                var list = _repository.GetAll().AsNoTracking().ToList();
                Seleler.Clear();
                foreach (var r in list)
                {
                    Seleler.Add(r);
                }
                StatusMessage = $"{Seleler.Count} sele yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // SQL errors get their own message, and any other exception gets the generic one
                // below. In both cases the list keeps whatever it held before the failure point.
                StatusMessage = $"Veritabanı bağlantı hatası: {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void Add()
        {
            var view = new Views.SeleEditView();
            var vm = new SeleEditViewModel();
            view.DataContext = vm;

            // The list reloads only when ShowDialog returns true; a false or null result leaves it
            // unchanged.
            if (view.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Edit()
        {
            if (SelectedSele == null) return;

            var view = new Views.SeleEditView();
            // The untracked SelectedSele instance itself is passed, so a save in the dialog writes
            // onto the same object the list shows, through the dialog's own context.
            var vm = new SeleEditViewModel(SelectedSele);
            view.DataContext = vm;

            if (view.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Delete()
        {
            if (SelectedSele == null) return;

            // The row stays in the database and still appears after Load.
            SelectedSele.Aktif = false;
            SelectedSele.GuncellemeZamani = DateTime.Now;
            SelectedSele.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedSele);

            // Load sets its count message first, and the line below then overwrites it.
            Load();
            StatusMessage = "Sele silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedSele != null;
        }

        private void FilterData()
        {
            // Null, empty or whitespace-only text reloads everything.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
            }
            else
            {
                // Matches when the weight's string form contains the text; for example, Agirlik
                // 125 matches "25". This path does not update StatusMessage.
                var filtered = _repository.GetAll().AsNoTracking().Where(s => s.Agirlik.ToString().Contains(SearchText)).ToList();

                Seleler.Clear();
                foreach (var item in filtered)
                {
                    Seleler.Add(item);
                }
            }
        }
    }
}
