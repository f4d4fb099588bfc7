/*
 * Drives the list screen for IxvonorCesitler records. Records come from the repository without
 * change tracking and can be narrowed to the selected season; choosing a season reloads the list,
 * and typing in SearchText runs a separate search on Kodu and Adi. Add and Edit open CesitEditView
 * modally with a CesitEditViewModel and reload when the dialog returns true. Delete does not
 * remove rows: it marks the selected record inactive and saves it through the repository.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class CesitListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorCesitler> _repository;

        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        /// <summary>
        /// Setting a season reloads at once, including setting it back to null, which shows every
        /// season.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                Load();
            }
        }

        private ObservableCollection<IxvonorCesitler> _cesitler;
        public ObservableCollection<IxvonorCesitler> Cesitler
        {
            get => _cesitler;
            set { _cesitler = value; OnPropertyChanged(nameof(Cesitler)); }
        }

        private IxvonorCesitler _selectedCesit;
        public IxvonorCesitler SelectedCesit
        {
            get => _selectedCesit;
            set { _selectedCesit = value; OnPropertyChanged(nameof(SelectedCesit)); }
        }

        private string _searchText;
        /// <summary>
        /// Each change runs FilterData immediately, so every keystroke bound here causes one
        /// database query.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public CesitListViewModel()
        {
            // Throws NullReferenceException if the "IxvonorConnection" entry is missing from the
            // config file.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorCesitler>(_context);

            Cesitler = new ObservableCollection<IxvonorCesitler>();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete are only enabled while a record is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);

            // Only seasons load here; the record list waits for LoadAsync or LoadCommand.
            LoadSezonlar();
        }

        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Fetches every record, then filters by SezonId in memory, so records with no season never
        /// match a selected season. The current SearchText is not applied. The collection is
        /// cleared and refilled in place and the status message reports the count; on failure it
        /// reports the error text and the previous rows stay.
        /// </summary>
        private void Load()
        {
            try
            {
                var items = _repository.GetAll().AsNoTracking().ToList();

                if (SeciliSezon != null)
                {
                    items = items.Where(c => c.SezonId == SeciliSezon.LogicalRef).ToList();
                }

                Cesitler.Clear();
                foreach (var item in items) Cesitler.Add(item);
                StatusMessage = $"{Cesitler.Count} çeşit yüklendi";
            }
            catch (SqlException ex)
            {
                StatusMessage = "Veritabanı bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Same season query as CesitEditViewModel uses: active, visible rows ordered by KODU,
        /// collected into a list before Sezonlar is touched, with any error ignored.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var items = new System.Collections.Generic.List<SezonDisplayItem>();

                using (var sqlConn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    sqlConn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", sqlConn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(new SezonDisplayItem
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    DisplayText = reader["KODU"]?.ToString()
                                });
                            }
                        }
                    }
                }

                Sezonlar.Clear();
                foreach (var item in items) Sezonlar.Add(item);
            }
            catch { }
        }

        /// <summary>
        /// The edit view model opens its own context, so the reload after a true dialog result is
        /// what brings the new record into this list.
        /// </summary>
        private void Add()
        {
            var view = new CesitEditView();
            var viewModel = new CesitEditViewModel();
            view.DataContext = viewModel;
            if (view.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        private void Edit()
        {
            if (SelectedCesit == null) return;
            var view = new CesitEditView();
            // SelectedCesit came from an untracked query, so the edit view model receives a
            // detached instance and saves it through its own context.
            var viewModel = new CesitEditViewModel(SelectedCesit);
            view.DataContext = viewModel;
            if (view.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        /// <summary>
        /// Soft delete: sets Aktif to false, stamps the update time and user (0 without a session
        /// user), then saves through the repository. Load does not filter on Aktif, so the record
        /// is still listed afterwards, now inactive.
        /// </summary>
        private void Delete()
        {
            if (SelectedCesit == null) return;
            SelectedCesit.Aktif = false;
            SelectedCesit.GuncellemeZamani = DateTime.Now;
            SelectedCesit.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedCesit);
            Load();
            StatusMessage = "Çeşit silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete() => SelectedCesit != null;

        /// <summary>
        /// Blank or whitespace text falls back to Load, which brings back the season filter.
        /// Otherwise Entity Framework turns Contains on Kodu or Adi into a SQL LIKE search and
        /// SeciliSezon is ignored; for example "AB" matches Kodu "XAB1" in any season. The status
        /// message is not updated here.
        /// </summary>
        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText)) { Load(); return; }
            var items = _repository.GetAll().AsNoTracking()
                .Where(c => c.Kodu.Contains(SearchText) || c.Adi.Contains(SearchText)).ToList();
            Cesitler.Clear();
            foreach (var item in items) Cesitler.Add(item);
        }
    }
}
