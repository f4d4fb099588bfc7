/*
 * Shows region records (IxvonorBolgeler) in a bindable list, narrowed either by the selected
 * season or by a search text, and opens a modal dialog to add or edit a region. Seasons come from
 * a direct SQL query run once in the constructor, while regions come through a generic repository
 * over one context created per view model. Choosing a season, clearing the search or closing a
 * dialog with OK all call Load again, which rebuilds Bolgeler in place. Deleting is a soft delete
 * that marks the record inactive and saves it through the same repository.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Depo Yönetimi ekranı için ViewModel
    /// </summary>
    public class BolgeListViewModel : BaseViewModel
    {
        /// <summary>
        /// Created once in the constructor and shared with _repository, so every read and update in
        /// this view model goes through the same context.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorBolgeler> _repository;

        private ObservableCollection<IxvonorBolgeler> _bolgeler;
        private IxvonorBolgeler _selectedBolge;
        private string _searchText;
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;

        public ObservableCollection<IxvonorBolgeler> Bolgeler
        {
            get => _bolgeler;
            set
            {
                _bolgeler = value;
                OnPropertyChanged(nameof(Bolgeler));
            }
        }

        public IxvonorBolgeler SelectedBolge
        {
            get => _selectedBolge;
            set
            {
                _selectedBolge = value;
                OnPropertyChanged(nameof(SelectedBolge));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Every change of the search text runs a new database query right away.
                FilterData();
            }
        }

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set
            {
                _sezonlar = value;
                OnPropertyChanged(nameof(Sezonlar));
            }
        }

        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Assigning null also reloads, then with no season filter.
                Load();
            }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public BolgeListViewModel()
        {
            // Database context
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorBolgeler>(_context);

            Bolgeler = new ObservableCollection<IxvonorBolgeler>();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();

            // Commands
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);

            // Sezonları yükle
            LoadSezonlar();
        }

        /// <summary>
        /// Runs the synchronous Load and returns an already completed task, so awaiting it adds no
        /// asynchrony.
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
                // AsNoTracking keeps the listed entities out of the context's change tracking, and
                // all rows are fetched before the season filter below is applied in memory.
                var items = _repository.GetAll().AsNoTracking().ToList();

                // Sezon filtresi uygula
                if (SeciliSezon != null)
                {
                    // For example, if 40 rows come back and 15 of them carry the selected season's
                    // LogicalRef as SezonId, Bolgeler ends with 15 entries and the status reads
                    // "15 bölge yüklendi".
                    items = items.Where(b => b.SezonId == SeciliSezon.LogicalRef).ToList();
                }

                Bolgeler.Clear();
                foreach (var item in items)
                    Bolgeler.Add(item);

                StatusMessage = $"{Bolgeler.Count} bölge yüklendi";
            }
            catch (SqlException ex)
            {
                StatusMessage = $"Veritabanı bağlantı hatası: {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Fills Sezonlar with active, visible seasons ordered by KODU, using LOGICALREF as the key
        /// that Load compares with SezonId.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var list = new List<SezonDisplayItem>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string sql = "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU";
                    using (var cmd = new SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new SezonDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DisplayText = reader["KODU"]?.ToString()
                            });
                        }
                    }
                }

                // Sezonlar is touched only after all rows are read, so a failure while reading
                // leaves its previous contents in place; a failure on the first call leaves it
                // empty with no status message.
                Sezonlar.Clear();
                foreach (var s in list)
                    Sezonlar.Add(s);
            }
            catch (Exception)
            {
                // Sezon tablosu yoksa sessizce devam et
            }
        }

        private void Add()
        {
            var window = new Views.BolgeEditView();
            var viewModel = new BolgeEditViewModel();
            window.DataContext = viewModel;

            // Only a true dialog result triggers a reload; cancelling leaves the list as it is.
            if (window.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Edit()
        {
            if (SelectedBolge == null) return;

            var window = new Views.BolgeEditView();
            var viewModel = new BolgeEditViewModel(SelectedBolge);
            window.DataContext = viewModel;

            if (window.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Delete()
        {
            if (SelectedBolge == null) return;

            // The record stays in the database with Aktif set to false instead of being removed.
            SelectedBolge.Aktif = false;
            SelectedBolge.GuncellemeZamani = DateTime.Now;
            // Falls back to 0 when no user is logged in.
            SelectedBolge.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedBolge);
            Load();
            // Set after Load so that it replaces the count message Load writes.
            StatusMessage = "Bölge silindi (pasif yapıldı)";
        }

        /// <summary>
        /// Serves as the can-execute check for both EditCommand and DeleteCommand, true only while
        /// a region is selected.
        /// </summary>
        private bool CanEditOrDelete()
        {
            return SelectedBolge != null;
        }

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // The search matches Kodu or Adi as a substring and does not use SeciliSezon, so the
            // season filter from Load is not applied while a search text is set.
            var items = _repository.GetAll()
                .AsNoTracking()
                .Where(b => b.Kodu.Contains(SearchText) || b.Adi.Contains(SearchText))
                .ToList();

            Bolgeler.Clear();
            foreach (var item in items)
                Bolgeler.Add(item);
        }
    }
}
