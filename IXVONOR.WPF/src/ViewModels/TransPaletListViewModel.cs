/*
 * Backs a list screen of trans pallet records. It reads every row through a generic repository
 * over its own database context, refills an observable collection that the view binds to, and
 * reports counts or errors through StatusMessage. Add and Edit open a modal TransPaletEditView
 * with a TransPaletEditViewModel, and they reload the list only when the dialog returns true.
 * Delete marks the selected record inactive and records who changed it and when, then reloads.
 * Every change to SearchText queries again on the weight's text form, and blank text falls back to
 * the full list.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class TransPaletListViewModel : BaseViewModel
    {
        /// <summary>
        /// Created once in the constructor and shared with the repository, so all loads, filters
        /// and updates from this screen go through the same context instance.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorTransPaletler> _repository;
        
        /// <summary>
        /// Load and FilterData clear and refill this instance in place, so bound views get item
        /// notifications rather than a new collection.
        /// </summary>
        private ObservableCollection<IxvonorTransPaletler> _transPaletler;
        private IxvonorTransPaletler _selectedTransPalet;
        private string _searchText;

        public ObservableCollection<IxvonorTransPaletler> TransPaletler
        {
            get => _transPaletler;
            set
            {
                _transPaletler = value;
                OnPropertyChanged(nameof(TransPaletler));
            }
        }

        public IxvonorTransPaletler SelectedTransPalet
        {
            get => _selectedTransPalet;
            set
            {
                _selectedTransPalet = value;
                OnPropertyChanged(nameof(SelectedTransPalet));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Every assignment runs FilterData, which queries the database again.
                FilterData();
            }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public TransPaletListViewModel()
        {
            // Connection string'ten context oluştur
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            // The connection string is looked up by name in the application configuration; if no
            // entry has that name, the indexer returns null and construction throws.
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorTransPaletler>(_context);
            
            TransPaletler = new ObservableCollection<IxvonorTransPaletler>();

            // Commands
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete share CanEditOrDelete, so both are enabled only while a record is
            // selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            // Refresh runs the same method as Load.
            RefreshCommand = new RelayCommand(Load);
        }

        /// <summary>
        /// Meets the base class's asynchronous load contract by running Load synchronously and
        /// returning a task that is already complete.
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
                // AsNoTracking returns entities that the shared context does not track.
                var transPaletler = _repository.GetAll().AsNoTracking().ToList();

                TransPaletler.Clear();
                foreach (var palet in transPaletler)
                {
                    TransPaletler.Add(palet);
                }

                // If 12 rows come back, the status message shows 12.
                StatusMessage = $"{TransPaletler.Count} trans palet yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // Both catch blocks swallow the exception and only set a message. If the query
                // fails before Clear runs, the previous rows stay on screen.
                StatusMessage = $"Veritabanı bağlantı hatası: {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void Add()
        {
            var editWindow = new TransPaletEditView();
            var viewModel = new TransPaletEditViewModel();
            editWindow.DataContext = viewModel;

            // ShowDialog blocks until the edit window closes. Only a true result triggers a
            // reload, so a cancelled dialog leaves the list unchanged.
            if (editWindow.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        private void Edit()
        {
            if (SelectedTransPalet == null) return;

            var editWindow = new TransPaletEditView();
            // The selected entity instance itself is handed to the edit view model.
            var viewModel = new TransPaletEditViewModel(SelectedTransPalet);
            editWindow.DataContext = viewModel;

            if (editWindow.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        private void Delete()
        {
            if (SelectedTransPalet == null) return;

            // Deletion is soft: the row stays in the database with Aktif false and the update time
            // and user filled in. The user reference is 0 when no user is signed in.
            SelectedTransPalet.Aktif = false;
            SelectedTransPalet.GuncellemeZamani = DateTime.Now;
            SelectedTransPalet.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

            _repository.Update(SelectedTransPalet);

            // Load runs before the message is set, so this message replaces the count message that
            // Load writes.
            Load();
            StatusMessage = "Trans palet silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedTransPalet != null;
        }

        private void FilterData()
        {
            // Blank or whitespace-only text restores the full list through Load, including its
            // status message.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // Each weight is converted to text, and a record is kept when that text contains the
            // untrimmed search string. For example, a search for 25 matches weights whose text
            // form includes 25, such as 125 or 250.
            var transPaletler = _repository.GetAll()
                .AsNoTracking()
                .Where(t => t.Agirlik.ToString().Contains(SearchText))
                .ToList();

            // Unlike Load, this path has no error handling and sets no status message.
            TransPaletler.Clear();
            foreach (var palet in transPaletler)
            {
                TransPaletler.Add(palet);
            }
        }
    }
}
