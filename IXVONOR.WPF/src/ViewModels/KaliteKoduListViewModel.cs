/*
 * Backs the quality-code list screen. It reads every record untracked through its own context,
 * narrows them in memory by the selected season or by a fuzzy search on code and name, and mirrors
 * the result into a bound collection. Setting SeciliSezon or SearchText reloads at once from the
 * setter. Add and Edit open the edit dialog modally and reload when it returns true. Delete marks
 * the selected record inactive instead of removing it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class KaliteKoduListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorKaliteKodlari> _repository;
        private ObservableCollection<IxvonorKaliteKodlari> _kaliteKodlari;
        private IxvonorKaliteKodlari _selectedKaliteKodu;
        private string _searchText;
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;

        public ObservableCollection<IxvonorKaliteKodlari> KaliteKodlari
        {
            get => _kaliteKodlari;
            set
            {
                _kaliteKodlari = value;
                OnPropertyChanged(nameof(KaliteKodlari));
            }
        }

        public IxvonorKaliteKodlari SelectedKaliteKodu
        {
            get => _selectedKaliteKodu;
            set
            {
                _selectedKaliteKodu = value;
                OnPropertyChanged(nameof(SelectedKaliteKodu));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Queries the database on every change, so each keystroke fetches all records
                // again.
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
                // Reloads right away. While no season is selected, all records are shown.
                Load();
            }
        }

        public System.Windows.Input.ICommand LoadCommand { get; }
        public System.Windows.Input.ICommand AddCommand { get; }
        public System.Windows.Input.ICommand EditCommand { get; }
        public System.Windows.Input.ICommand DeleteCommand { get; }
        public System.Windows.Input.ICommand RefreshCommand { get; }

        public KaliteKoduListViewModel()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorKaliteKodlari>(_context);
            KaliteKodlari = new ObservableCollection<IxvonorKaliteKodlari>();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete are gated by CanEditOrDelete, and both methods also check the
            // selection again themselves.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
            
            LoadSezonlar();
        }

        /// <summary>
        /// Load is synchronous, so the data is in place before the completed task is returned.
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
                // The season filter runs in memory after all rows are fetched. Example: of 10
                // rows, 3 have SezonId equal to the selected LogicalRef, so 3 remain and the
                // message reports 3. Inactive records are not filtered out.
                var data = _repository.GetAll().AsNoTracking().ToList();
                if (SeciliSezon != null)
                {
                    data = data.Where(k => k.SezonId == SeciliSezon.LogicalRef).ToList();
                }
                // The existing collection is cleared and refilled rather than replaced, so
                // bindings keep the same instance.
                KaliteKodlari.Clear();
                foreach (var item in data)
                {
                    KaliteKodlari.Add(item);
                }
                StatusMessage = $"{KaliteKodlari.Count} kalite kodu yüklendi";
            }
            catch (SqlException sqlEx)
            {
                // A failing query throws before Clear, so the collection keeps its earlier
                // contents in both error branches.
                StatusMessage = $"Veritabanı bağlantı hatası: {sqlEx.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs the same season query as the edit dialog. A failure leaves Sezonlar empty with no
        /// message.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var sezonlar = new List<SezonDisplayItem>();
                
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sezonlar.Add(new SezonDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DisplayText = reader["KODU"]?.ToString()
                            });
                        }
                    }
                }
                
                Sezonlar.Clear();
                foreach (var s in sezonlar)
                {
                    Sezonlar.Add(s);
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
        }

        private void Add()
        {

            var window = new KaliteKoduEditView();
            var vm = new KaliteKoduEditViewModel();
            window.DataContext = vm;
            
            // Reloads only when the dialog returns true. Any other result leaves the list as it
            // is.
            if (window.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Edit()
        {
            if (SelectedKaliteKodu == null) return;

            var window = new KaliteKoduEditView();
            // The selected instance itself is handed to the dialog, so a successful save changes
            // the object shown in the list before the reload replaces it.
            var vm = new KaliteKoduEditViewModel(SelectedKaliteKodu);
            window.DataContext = vm;
            
            if (window.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Delete()
        {
            if (SelectedKaliteKodu == null) return;

            // Soft delete - set Aktif = 0
            SelectedKaliteKodu.Aktif = false;
            SelectedKaliteKodu.GuncellemeZamani = DateTime.Now;
            SelectedKaliteKodu.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            // Nothing asks for confirmation. The record was loaded untracked, so storing the
            // change depends on the repository's Update.
            _repository.Update(SelectedKaliteKodu);
            // Load does not skip inactive records, so the row stays in the list. The message set
            // next replaces the count message from Load.
            Load();
            StatusMessage = "Kalite kodu silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedKaliteKodu != null;
        }

        private void FilterData()
        {
            // An empty search falls back to Load, which applies the season filter again.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            var allData = _repository.GetAll().AsNoTracking().ToList();
            // The fuzzy search covers all records regardless of SeciliSezon, with null codes or
            // names passed as empty text. StatusMessage is not updated here.
            var filtered = FuzzySearch.Search(allData, SearchText,
                k => k.Kodu ?? "",
                k => k.Adi ?? "");
            
            KaliteKodlari.Clear();
            foreach (var item in filtered)
            {
                KaliteKodlari.Add(item);
            }
        }
    }
}
