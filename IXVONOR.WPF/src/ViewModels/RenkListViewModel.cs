/*
 * A list screen for colour records. Load reads every record untracked, keeps only the selected
 * season's rows when one is chosen, and refills Renkler. A non-blank SearchText instead runs a
 * separate database query on codes containing the text, without the season filter. Add and Edit
 * open RenkEditView modally with a RenkEditViewModel and reload when the dialog returns true.
 * Delete only sets Aktif to false. Choosing a season or clearing the search text reloads the list.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Configuration;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Windows;
using IXVONOR.Data.Repositories;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Renk listesi yönetimi ViewModel
    /// </summary>
    public class RenkListViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared by Load, FilterData and Delete for the lifetime of the list.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorRenkler> _repository;
        private ObservableCollection<IxvonorRenkler> _renkler;
        private IxvonorRenkler _selectedRenk;
        private string _searchText;

        // Sezon filtresi
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;

        /// <summary>
        /// Renk listesi
        /// </summary>
        public ObservableCollection<IxvonorRenkler> Renkler
        {
            get => _renkler;
            set
            {
                _renkler = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Seçili renk
        /// </summary>
        public IxvonorRenkler SelectedRenk
        {
            get => _selectedRenk;
            set
            {
                _selectedRenk = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Arama metni
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged();
                // Each assignment runs a database query through FilterData, so how often this
                // setter fires sets how often the table is queried.
                FilterData();
            }
        }

        /// <summary>
        /// Sezon tablosundaki tüm aktif sezonlar
        /// </summary>
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Şu an filtrelediğimiz sezon (null ise filtresiz)
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged();
                // Each season change reloads from the database. Setting null removes the season
                // filter; any search text is not reapplied.
                Load(); // Filtre Uygula ve Yeniden Yükle
            }
        }

        // Commands
        public System.Windows.Input.ICommand LoadCommand { get; }
        public System.Windows.Input.ICommand AddCommand { get; }
        public System.Windows.Input.ICommand EditCommand { get; }
        public System.Windows.Input.ICommand DeleteCommand { get; }
        public System.Windows.Input.ICommand RefreshCommand { get; }

        /// <summary>
        /// Default constructor - XAML Designer için
        /// </summary>
        public RenkListViewModel()
        {
            // Initialize Database Context
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorRenkler>(_context);

            // Initialize Collections
            Renkler = new ObservableCollection<IxvonorRenkler>();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();

            // Commands
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete are enabled only while a row is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);

            // Only the seasons are loaded here; Renkler stays empty until LoadAsync or a load
            // command runs.
            LoadSezonlar();
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Verileri yükle
        /// </summary>
        private void Load()
        {
            try
            {
                // The whole table is read, inactive rows included, and filtered in memory. With
                // season LogicalRef 3 selected, only rows with SezonId 3 remain, and rows with a
                // null SezonId are dropped.
                var items = _repository.GetAll().AsNoTracking().ToList();
                if (SeciliSezon != null)
                {
                    items = items.Where(r => r.SezonId == SeciliSezon.LogicalRef).ToList();
                }
                // The collection is refilled in place so bindings keep the same instance. The
                // query runs before Clear, so a failed read leaves the old rows visible.
                Renkler.Clear();
                foreach (var item in items) Renkler.Add(item);

                StatusMessage = $"{Renkler.Count} renk yüklendi";
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                // SQL errors get their own message before the general catch handles everything
                // else.
                StatusMessage = $"Veritabanı bağlantı hatası: {sqlEx.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// IXVONOR_SEZONLAR tablosundan aktif ve görünür sezonları yükle.
        /// </summary>
        private void LoadSezonlar()
        {
            // Same season query as the edit dialog; on any failure the filter list stays empty or
            // unchanged.
            try
            {
                string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var items = new List<SezonDisplayItem>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connString))
                {
                    conn.Open();
                    string sql = "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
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

                Sezonlar.Clear();
                foreach (var item in items) Sezonlar.Add(item);
            }
            catch (Exception)
            {
                // Sezon listesi yüklenemezse sessizce geç, filtre listesi boş kalır
            }
        }

        /// <summary>
        /// Yeni renk ekle
        /// </summary>
        private void Add()
        {
            // The parameterless constructor builds a new, active entity with LogicalRef 0, so
            // saving it inserts.
            var window = new RenkEditView();
            var viewModel = new RenkEditViewModel();
            window.DataContext = viewModel;

            // The list reloads only when the dialog result is true; any other result leaves the
            // list as it was.
            if (window.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        /// <summary>
        /// Seçili renk düzenle
        /// </summary>
        private void Edit()
        {
            if (SelectedRenk == null) return;

            var window = new RenkEditView();
            // Passes the selected instance itself. The dialog works on copied values, so
            // cancelling does not alter this object.
            var viewModel = new RenkEditViewModel(SelectedRenk);
            window.DataContext = viewModel;

            if (window.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        /// <summary>
        /// Seçili renk sil
        /// </summary>
        private void Delete()
        {
            if (SelectedRenk == null) return;

            // Soft delete without confirmation: the record is only marked inactive and stamped.
            // Because Load does not filter on Aktif, it stays in the list after reloading.
            SelectedRenk.Aktif = false;
            SelectedRenk.GuncellemeZamani = DateTime.Now;
            SelectedRenk.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedRenk);
            Load();
            // Set after Load, so it replaces Load's "n renk yüklendi" count message.
            StatusMessage = "Renk silindi (pasif yapıldı)";
        }

        /// <summary>
        /// Düzenle/Sil komutları çalışabilir mi?
        /// </summary>
        private bool CanEditOrDelete()
        {
            return SelectedRenk != null;
        }

        /// <summary>
        /// Verileri filtrele
        /// </summary>
        private void FilterData()
        {
            // Blank or whitespace text falls back to the full Load, which applies the season
            // filter again.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // A fresh query matching codes that contain the text, regardless of SeciliSezon. Rows
            // with a null Kodu never match, and StatusMessage is not updated.
            var filtered = _repository.GetAll().AsNoTracking()
                .Where(r => r.Kodu.Contains(SearchText))
                .ToList();

            Renkler.Clear();
            foreach (var item in filtered) Renkler.Add(item);
        }
    }
}
