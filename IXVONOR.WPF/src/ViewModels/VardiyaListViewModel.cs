/*
 * Lists shift records, filters them by code and opens modal edit dialogs for adding or changing a
 * shift. Load and FilterData fill the same bound collection from the repository with untracked
 * queries. Add and Edit each show a VardiyaEditView with a new VardiyaEditViewModel and reload the
 * list only when the dialog returns true. Delete does not remove a row; it marks the selected
 * shift inactive, stamps it and reloads. Edit and Delete take CanEditOrDelete as their can-execute
 * check, so both depend on having a selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Core.Entities;


namespace IXVONOR.WPF.ViewModels
{
    // ============================================
    // VARDİYA LIST VIEWMODEL - CRUD LİSTE SAYFASI
    // IXVONOR_VARDİYALAR TABLOSUNU LİSTELER
    // ============================================
    public class VardiyaListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorVardiyalar> _repository;
        
        private ObservableCollection<IxvonorVardiyalar> _vardiyalar;
        public ObservableCollection<IxvonorVardiyalar> Vardiyalar
        {
            get { return _vardiyalar; }
            set { _vardiyalar = value; OnPropertyChanged("Vardiyalar"); }
        }
        
        private IxvonorVardiyalar _selectedVardiya;
        public IxvonorVardiyalar SelectedVardiya
        {
            get { return _selectedVardiya; }
            set { _selectedVardiya = value; OnPropertyChanged("SelectedVardiya"); }
        }
        
        private string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set { _searchText = value; OnPropertyChanged("SearchText"); FilterData(); }
        }
        
        // KOMUTLAR
        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        
        /// <summary>
        /// Each list view model opens its own context from the IxvonorConnection string.
        /// </summary>
        public VardiyaListViewModel()
        {
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorVardiyalar>(_context);
            Vardiyalar = new ObservableCollection<IxvonorVardiyalar>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }
        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// AsNoTracking makes each reload read rows from the database instead of reusing instances
        /// held by the context. The existing collection is cleared and refilled, so bindings to
        /// Vardiyalar stay attached. A SqlException gets its own message, separate from other
        /// errors.
        /// </summary>
        private void Load()
        {
            try
            {
                var vardiyalar = _repository.GetAll().AsNoTracking().ToList();
                Vardiyalar.Clear();
                foreach (var item in vardiyalar)
                {
                    Vardiyalar.Add(item);
                }
                StatusMessage = $"{Vardiyalar.Count} vardiya yüklendi";
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                StatusMessage = "Veritabanı bağlantı hatası: " + sqlEx.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }
        
        /// <summary>
        /// The dialog's result decides whether the list is reloaded, so closing the dialog without
        /// a true result keeps the current list.
        /// </summary>
        private void Add()
        {
            var editWindow = new IXVONOR.WPF.Views.VardiyaEditView();
            var editViewModel = new VardiyaEditViewModel();
            editWindow.DataContext = editViewModel;
            
            if (editWindow.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Load());
            }
        }
        
        private void Edit()
        {
            if (SelectedVardiya == null)
                return;
            
            var editWindow = new IXVONOR.WPF.Views.VardiyaEditView();
            // The selected entity itself is passed to the edit view model, which copies its values
            // and writes them back only on Save.
            var editViewModel = new VardiyaEditViewModel(SelectedVardiya);
            editWindow.DataContext = editViewModel;
            
            if (editWindow.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Load());
            }
        }
        
       
        /// <summary>
        /// The record stays in the table with Aktif set to false, so it still appears in the
        /// reloaded list as an inactive shift.
        /// </summary>
        private void Delete()
        {
            if (SelectedVardiya == null)
                return;
            
            // GERÇEK SİLME YERİNE PASİFE ÇEKİYORUZ
            SelectedVardiya.Aktif = false;
            SelectedVardiya.GuncellemeZamani = DateTime.Now;
            SelectedVardiya.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            
            _repository.Update(SelectedVardiya);
            Load();
            StatusMessage = "Vardiya silindi (pasif yapıldı)";
        }
        
        private bool CanEditOrDelete()
        {
            return SelectedVardiya != null;
        }
        
        /// <summary>
        /// This runs on every change to SearchText. Blank or whitespace text restores the full list
        /// through Load, which also updates StatusMessage.
        /// </summary>
        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }
            
            // The Contains test is applied to Kodu in the LINQ to Entities query, so rows are
            // filtered in the database. The filtered branch leaves StatusMessage unchanged.
            var filtered = _repository.GetAll().AsNoTracking().Where(v => 
                v.Kodu.Contains(SearchText)).ToList();
            
            Vardiyalar.Clear();
            foreach (var item in filtered)
            {
                Vardiyalar.Add(item);
            }
        }
    }
}
