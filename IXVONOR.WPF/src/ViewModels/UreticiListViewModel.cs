/*
 * Backs the producer list screen. It loads producers sorted by name through a generic repository
 * over its own database context, keeps them in a bound observable collection, and reports counts
 * and errors through StatusMessage. Add and Edit open a modal UreticiEditView bound to an
 * UreticiEditViewModel, and they reload when the dialog returns true. Delete sets the selected
 * producer inactive with update audit data, then reloads. Search text filters by name or customer
 * code, and blank text returns to the full list.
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
    public class UreticiListViewModel : BaseViewModel
    {
        /// <summary>
        /// Created in the constructor and shared with the repository for every read and for the
        /// soft delete.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorUreticiler> _repository;
        
        /// <summary>
        /// Load and FilterData refill this instance in place, so the bound view keeps the same
        /// collection.
        /// </summary>
        private ObservableCollection<IxvonorUreticiler> _ureticiler;
        private IxvonorUreticiler _selectedUretici;
        private string _searchText;

        public ObservableCollection<IxvonorUreticiler> Ureticiler
        {
            get => _ureticiler;
            set
            {
                _ureticiler = value;
                OnPropertyChanged(nameof(Ureticiler));
            }
        }

        public IxvonorUreticiler SelectedUretici
        {
            get => _selectedUretici;
            set
            {
                _selectedUretici = value;
                OnPropertyChanged(nameof(SelectedUretici));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Each assignment queries the database again through FilterData.
                FilterData();
            }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public UreticiListViewModel()
        {
            // If no configuration entry has this name, the lookup returns null and construction
            // throws.
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorUreticiler>(_context);
            
            Ureticiler = new ObservableCollection<IxvonorUreticiler>();

            // Commands
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete are enabled only while a producer is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            // Refresh runs the same method as Load.
            RefreshCommand = new RelayCommand(Load);
        }

        /// <summary>
        /// Runs Load synchronously and returns a task that is already complete.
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
                // The query returns untracked rows that the database has already sorted by Adi, so
                // the list appears in name order.
                var ureticiler = _repository.GetAll()
                    .AsNoTracking()
                    .OrderBy(u => u.Adi)
                    .ToList();

                Ureticiler.Clear();
                foreach (var uretici in ureticiler)
                {
                    Ureticiler.Add(uretici);
                }

                // For example, 30 loaded rows produce a message with the count 30.
                StatusMessage = $"{Ureticiler.Count} üretici yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // Errors are swallowed and shown only as a status message. If the query fails
                // before Clear, the old rows remain.
                StatusMessage = $"Veritabanı bağlantı hatası: {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void Add()
        {
            var editWindow = new UreticiEditView();
            var viewModel = new UreticiEditViewModel();
            editWindow.DataContext = viewModel;

            // Only a true dialog result reloads the list; cancelling leaves it as it was.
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
            if (SelectedUretici == null) return;

            var editWindow = new UreticiEditView();
            // The selected item is passed as is. The edit view model copies its values into form
            // fields and writes them back onto this instance only on its normal save path.
            var viewModel = new UreticiEditViewModel(SelectedUretici);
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
            if (SelectedUretici == null) return;

            // Soft delete: the row stays in the database with Aktif false and update time and user
            // recorded, where the user is 0 without a session.
            SelectedUretici.Aktif = false;
            SelectedUretici.GuncellemeZamani = DateTime.Now;
            SelectedUretici.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

            _repository.Update(SelectedUretici);

            // This message is set after Load, so it replaces the count message.
            Load();
            StatusMessage = "Üretici silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedUretici != null;
        }

        private void FilterData()
        {
            // Blank or whitespace-only text reloads the full list.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // The text is trimmed first, so leading or trailing spaces do not change the matches.
            string arama = SearchText.Trim();
            // A producer matches when its name or its customer code contains the text, and null
            // values are skipped. For example, " 12 " becomes 12 and matches a customer code such
            // as A120 even when the name has no 12. Results keep the name order.
            var ureticiler = _repository.GetAll()
                .AsNoTracking()
                .Where(u => (u.Adi != null && u.Adi.Contains(arama)) || 
                           (u.MusteriKodu != null && u.MusteriKodu.Contains(arama)))
                .OrderBy(u => u.Adi)
                .ToList();

            // This path has no error handling and leaves StatusMessage unchanged.
            Ureticiler.Clear();
            foreach (var uretici in ureticiler)
            {
                Ureticiler.Add(uretici);
            }
        }
    }
}
