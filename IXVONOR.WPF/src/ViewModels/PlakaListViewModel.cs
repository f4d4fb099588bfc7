/*
 * Lists plate records with search, add, edit and soft delete. Load reads every plate without
 * change tracking, fills each one's LojistikFirmaKodu from a dictionary of logistics firms and
 * refills Plakalar in place. Add and Edit open PlakaEditView modally with a PlakaEditViewModel and
 * reload when it returns true, while Delete marks the selected plate inactive and reloads.
 * Changing SearchText reruns the query and filters by plate code, or falls back to Load when the
 * text is blank.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;
using System.Data.Entity;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Plaka listesi ViewModel
    /// </summary>
    public class PlakaListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorPlakalar> _repository;
        
        private ObservableCollection<IxvonorPlakalar> _plakalar;
        public ObservableCollection<IxvonorPlakalar> Plakalar
        {
            get => _plakalar;
            set { _plakalar = value; OnPropertyChanged(nameof(Plakalar)); }
        }
        
        private IxvonorPlakalar _selectedPlaka;
        public IxvonorPlakalar SelectedPlaka
        {
            get => _selectedPlaka;
            set { _selectedPlaka = value; OnPropertyChanged(nameof(SelectedPlaka)); }
        }
        
        // Fuzzy arama
        private string _searchText;
        /// <summary>
        /// Every change, even a single keystroke, runs FilterData and therefore a fresh database
        /// read.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set 
            { 
                _searchText = value; 
                OnPropertyChanged(nameof(SearchText)); 
                FilterData();
            }
        }
        
        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        
        public PlakaListViewModel()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPlakalar>(_context);
            Plakalar = new ObservableCollection<IxvonorPlakalar>();
            
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete are enabled only while a plate is selected; both methods also return
            // early on a null selection.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }
        
        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }
        
        private void MapRelations(IEnumerable<IxvonorPlakalar> list)
        {
            try
            {
                var lojistikler = _context.LojistikFirmalari.ToList();
                // ToDictionary throws if two firms share a LogicalRef, and the catch below then
                // leaves all firm codes as they were.
                var lDict = lojistikler.ToDictionary(f => f.LogicalRef, f => f.Kodu);
                
                foreach (var p in list)
                {
                    // A plate whose LojistikId matches no firm keeps its previous
                    // LojistikFirmaKodu.
                    if (lDict.TryGetValue(p.LojistikId, out var k)) p.LojistikFirmaKodu = k;
                }
            }
            catch (Exception) { }
        }
        
        private void Load()
        {
            try
            {
                // AsNoTracking returns entities the context does not track, so the firm codes set
                // by MapRelations are not picked up as changes.
                var list = _repository.GetAll().AsNoTracking().ToList();
                MapRelations(list);
                
                // Clearing and refilling keeps the same collection instance, so bound controls see
                // item changes rather than a replaced property.
                Plakalar.Clear();
                foreach (var p in list)
                    Plakalar.Add(p);
                
                StatusMessage = $"{Plakalar.Count} plaka yüklendi";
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
        
        private void Add()
        {
            var view = new Views.PlakaEditView();
            var viewModel = new PlakaEditViewModel();
            view.DataContext = viewModel;
            
            if (view.ShowDialog() == true)
            {
                // The list reloads only when the dialog result is true; closing it any other way
                // leaves the list as it was.
                Application.Current.Dispatcher.Invoke(() => { Load(); });
            }
        }
        
        private void Edit()
        {
            if (SelectedPlaka == null) return;
            
            var view = new Views.PlakaEditView();
            // The selected list item is passed in, so the edit dialog copies its fields and writes
            // back to that object on save.
            var viewModel = new PlakaEditViewModel(SelectedPlaka);
            view.DataContext = viewModel;
            
            if (view.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => { Load(); });
            }
        }
        
        private void Delete()
        {
            if (SelectedPlaka == null) return;
            
            // Silme işlemi (soft delete)
            SelectedPlaka.Aktif = false;
            SelectedPlaka.GuncellemeZamani = DateTime.Now;
            SelectedPlaka.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            // The row is kept; only Aktif, the update time and the updating user change.
            _repository.Update(SelectedPlaka);
            
            Load();
            // Set after Load so it replaces Load's count message.
            StatusMessage = "Plaka silindi (pasif yapıldı)";
        }
        
        private bool CanEditOrDelete()
        {
            return SelectedPlaka != null;
        }
        
        /// <summary>
        /// Fuzzy arama ile filtreleme
        /// </summary>
        private void FilterData()
        {
            // A blank search shows the full list through Load, which also sets the count message.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }
            
            var list = _repository.GetAll().AsNoTracking().ToList();
            MapRelations(list);

            // Matches each plate by its Kodu, with a null code treated as empty text; the status
            // message is not updated here.
            var filtered = FuzzySearch.Search(
                list,
                SearchText,
                p => p.Kodu ?? ""
            );
            
            Plakalar.Clear();
            foreach (var p in filtered)
                Plakalar.Add(p);
        }
    }
}
