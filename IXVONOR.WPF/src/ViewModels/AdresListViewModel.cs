/*
 * Drives the address list screen by loading all address rows without change tracking and filling
 * in warehouse number and name from the current firm's warehouse view. The rows then replace the
 * bound collection's contents. Each change to SearchText reruns the query with a filter, and an
 * empty search reloads everything. Add and Edit open the edit dialog with a fresh view model and
 * reload only when it returns true. Delete marks the selected row inactive instead of removing it,
 * and Edit and Delete are enabled only while a row is selected.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    public class AdresListViewModel : BaseViewModel
    {
        /// <summary>
        /// Each edit dialog opens its own context; this one serves only the list queries and
        /// Delete's update.
        /// </summary>
        private readonly IXVONOR.Data.Context.IxvonorDbContext _context;
        private readonly IXVONOR.Data.Repositories.GenericRepository<IXVONOR.Core.Entities.IxvonorAdresler> _repository;

        private System.Collections.ObjectModel.ObservableCollection<IXVONOR.Core.Entities.IxvonorAdresler> _adresler;
        public System.Collections.ObjectModel.ObservableCollection<IXVONOR.Core.Entities.IxvonorAdresler> Adresler
        {
            get => _adresler;
            set { _adresler = value; OnPropertyChanged("Adresler"); }
        }

        private IXVONOR.Core.Entities.IxvonorAdresler _selectedAdres;
        public IXVONOR.Core.Entities.IxvonorAdresler SelectedAdres
        {
            get => _selectedAdres;
            set { _selectedAdres = value; OnPropertyChanged("SelectedAdres"); }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            // Every assignment runs FilterData, which queries the database again.
            set { _searchText = value; OnPropertyChanged("SearchText"); FilterData(); }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public AdresListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorAdresler>(_context);
            Adresler = new System.Collections.ObjectModel.ObservableCollection<IxvonorAdresler>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }
        
        /// <summary>
        /// BaseViewModel virtual LoadAsync override
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// İlişkili tabloları dictionary ile map et (EF Include YERİNE)
        /// </summary>
        private void MapRelations(System.Collections.Generic.IEnumerable<IxvonorAdresler> list)
        {
            try
            {
                // As in the edit dialog, the firm number picks the warehouse view, falling back to
                // 126.
                var firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                // The result is keyed by warehouse LogicalRef; ToDictionary throws on a duplicate
                // key, and the catch below then leaves every row unmapped.
                var depoMap = _context.Database.SqlQuery<DepoDto>(
                    $"SELECT {SqlQueryHelper.GetSelectColumns<DepoDto>("DisplayText")} FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}").ToList()
                               .ToDictionary(d => d.LogicalRef);
                
                foreach (var item in list)
                {
                    // Rows whose warehouse is not in the view keep DepoNo and DepoAdi unset.
                    if (depoMap.TryGetValue(item.DepoId, out var depo)) { item.DepoNo = depo.DepoNo; item.DepoAdi = depo.DepoAdi; }
                }
            }
            catch (Exception)
            {
                // View erişim hatası sessizce geçilir
            }
        }

        private void Load()
        {
            try
            {
                // AsNoTracking leaves the listed entities unattached to this context.
                var list = _repository.GetAll().AsNoTracking().ToList();
                MapRelations(list);
                
                // Refilling the existing collection keeps the same instance bound instead of
                // replacing Adresler.
                Adresler.Clear();
                foreach (var item in list)
                {
                    Adresler.Add(item);
                }
                StatusMessage = $"{Adresler.Count} adres yüklendi";
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                StatusMessage = $"Veritabanı bağlantı hatası: {sqlEx.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void Add()
        {
            var editWindow = new IXVONOR.WPF.Views.AdresEditView();
            var editVM = new AdresEditViewModel();
            editWindow.DataContext = editVM;

            // The list is reloaded only when the dialog result is true; a cancelled dialog leaves
            // it as it was.
            if (editWindow.ShowDialog() == true)
            {
                // UI thread'inde güvenli şekilde yenile
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        private void Edit()
        {
            if (SelectedAdres == null) return;

            var editWindow = new IXVONOR.WPF.Views.AdresEditView();
            // The selected entity itself is passed in, so a save in the dialog writes onto the
            // object shown in the list.
            var editVM = new AdresEditViewModel(SelectedAdres);
            editWindow.DataContext = editVM;

            if (editWindow.ShowDialog() == true)
            {
                // UI thread'inde güvenli şekilde yenile
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        private void Delete()
        {
            if (SelectedAdres == null) return;
            // Deletion is a soft delete: the row keeps existing with Aktif false and update
            // stamps. Because Load does not filter on Aktif, inactive rows still appear after the
            // reload.
            SelectedAdres.Aktif = false;
            SelectedAdres.GuncellemeZamani = DateTime.Now;
            SelectedAdres.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedAdres);
            Load();
            // Set after Load so it replaces the count message that Load writes.
            StatusMessage = "Adres silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedAdres != null;
        }

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText)) { Load(); return; }
            // Matches the text inside Code or inside the warehouse key read as text; searching 12
            // matches a row with DepoId 312. Warehouse names are then mapped as in Load.
            var filtered = _repository.GetAll().AsNoTracking().Where(a => a.Code.Contains(SearchText) || a.DepoId.ToString().Contains(SearchText)).ToList();
            MapRelations(filtered);
            Adresler.Clear();
            foreach (var item in filtered) Adresler.Add(item);
        }
    }
}
