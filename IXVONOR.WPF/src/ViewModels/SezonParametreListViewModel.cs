/*
 * Lists season parameter records and can filter them by a code substring. Unlike the season list,
 * it sets no sort order and shows active and inactive rows alike. Refresh, and the reloads after
 * add, edit and delete, go through Yenile, which keeps the current search applied. Add and Edit
 * open SezonParametreEditView with a matching view model and requery only when the dialog returns
 * true. Delete marks the record inactive instead of removing it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using System.Data.Entity;
using System.Data.SqlClient;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class SezonParametreListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSezonParametreleri> _repository;
        private ObservableCollection<IxvonorSezonParametreleri> _sezonParametreleri;
        private IxvonorSezonParametreleri _selectedSezonParametre;
        private string _searchText;

        public ObservableCollection<IxvonorSezonParametreleri> SezonParametreleri
        {
            get => _sezonParametreleri;
            set { _sezonParametreleri = value; OnPropertyChanged(nameof(SezonParametreleri)); }
        }

        public IxvonorSezonParametreleri SelectedSezonParametre
        {
            get => _selectedSezonParametre;
            set { _selectedSezonParametre = value; OnPropertyChanged(nameof(SelectedSezonParametre)); }
        }

        public string SearchText
        {
            get => _searchText;
            // Every change to the text runs a query at once.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public SezonParametreListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSezonParametreleri>(_context);
            SezonParametreleri = new ObservableCollection<IxvonorSezonParametreleri>();

            // LoadCommand always reloads everything, while Refresh keeps the filter through
            // Yenile.
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Yenile);
        }

        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example: with SearchText "YAZ", Yenile runs FilterData again, so the list stays narrowed
        /// to codes containing "YAZ"; with empty text it runs a full Load.
        /// </summary>
        private void Yenile()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
                Load();
            else
                FilterData();
        }

        private void Load()
        {
            try
            {
                // No OrderBy is applied, so rows appear in the order the database returns them.
                var list = _repository.GetAll()
                    .AsNoTracking()
                    .ToList();

                // The query runs before Clear, so when it fails the previous rows stay on screen.
                SezonParametreleri.Clear();
                foreach (var item in list)
                {
                    SezonParametreleri.Add(item);
                }
                StatusMessage = $"{SezonParametreleri.Count} sezon parametresi yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // SQL errors get a connection-error prefix, and any other exception gets a generic
                // error prefix.
                StatusMessage = $"Veritabanı bağlantı hatası: {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void Add()
        {
            var view = new SezonParametreEditView();
            var vm = new SezonParametreEditViewModel();
            view.DataContext = vm;

            if (view.ShowDialog() == true)
            {
                // Dispatcher.Invoke waits until Yenile has finished on the UI thread before Add
                // returns.
                Application.Current.Dispatcher.Invoke(new Action(()=> { Yenile(); }));
            }
        }

        private void Edit()
        {
            if (SelectedSezonParametre == null) return;

            var view = new SezonParametreEditView();
            // The selected record came from a no-tracking query; the edit view model uses its
            // LogicalRef to fetch its own tracked copy.
            var vm = new SezonParametreEditViewModel(SelectedSezonParametre);
            view.DataContext = vm;

            if (view.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(new Action(()=> { Yenile(); }));
            }
        }

        private void Delete()
        {
            if (SelectedSezonParametre == null) return;

            // Soft delete: the row stays with Aktif false, an update time and the user ref, which
            // is 0 without a session user. The record remains in the list because neither query
            // filters on Aktif.
            SelectedSezonParametre.Aktif = false;
            SelectedSezonParametre.GuncellemeZamani = DateTime.Now;
            SelectedSezonParametre.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedSezonParametre);
            Yenile();
            // This overwrites the count message that Load sets when no search is active.
            StatusMessage = "Sezon parametresi silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete() => SelectedSezonParametre != null;

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            var list = _repository.GetAll()
                .AsNoTracking()
                .Where(s => s.Kodu.Contains(SearchText))
                .ToList();

            SezonParametreleri.Clear();
            foreach (var item in list)
            {
                SezonParametreleri.Add(item);
            }
        }
    }
}
