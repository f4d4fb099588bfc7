/*
 * Lists active order-type criteria and drives their add, edit and soft delete. Load reads active
 * rows untracked, ordered by SiparisTipi, and refills the Kriterler collection in place; each
 * change to SearchText refilters at once. Add and Edit open the edit dialog modally with its own
 * view model and reload only when it returns true. Delete soft-deletes the selected row through
 * this view model's own context and then reloads.
 */
using IXVONOR.Services.Auth;
using System.Configuration;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class IsEmirleriEkKriterListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorIsEmirleriEkKriter> _repository;

        /// <summary>
        /// Assigned once in the constructor and afterwards only cleared and refilled, so bindings
        /// to this instance see every reload.
        /// </summary>
        private ObservableCollection<IxvonorIsEmirleriEkKriter> _kriterler;
        private IxvonorIsEmirleriEkKriter _selectedKriter;
        private string _searchText;

        #region Properties
        public ObservableCollection<IxvonorIsEmirleriEkKriter> Kriterler
        {
            get { return _kriterler; }
            set { _kriterler = value; OnPropertyChanged(nameof(Kriterler)); }
        }

        public IxvonorIsEmirleriEkKriter SelectedKriter
        {
            get { return _selectedKriter; }
            set { _selectedKriter = value; OnPropertyChanged(nameof(SelectedKriter)); }
        }

        public string SearchText
        {
            get { return _searchText; }
            // Each change runs FilterData, which queries the database on every keystroke.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        #endregion

        public IsEmirleriEkKriterListViewModel()
        {
            // Bağlantı string'ini al
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;

            // Context'i oluştur
            _context = new IxvonorDbContext(connectionString);

            // Repository'yi başlat
            _repository = new GenericRepository<IxvonorIsEmirleriEkKriter>(_context);

            Kriterler = new ObservableCollection<IxvonorIsEmirleriEkKriter>();

            AddCommand = new RelayCommand(Add);
            // Edit and Delete are enabled only while a row is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }

        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        private void Load()
        {
            try
            {
                // AsNoTracking keeps the listed entities out of _context, so they serve as display
                // copies. Edits go through the dialog's own context, and deletion goes by key
                // through SoftDelete.
                var data = _repository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.Aktif)
                    .OrderBy(x => x.SiparisTipi)
                    .ToList();

                Kriterler.Clear();
                foreach (var item in data)
                {
                    Kriterler.Add(item);
                }

                // For example, 5 active rows give "5 iş emri ek kriter yüklendi".
                StatusMessage = string.Format("{0} iş emri ek kriter yüklendi", data.Count);
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Veriler yüklenirken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void FilterData()
        {
            // Clearing the search, or leaving only whitespace, restores the full list through
            // Load, which also updates the status text.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // Matching is a case-insensitive substring test run in memory after all active rows
            // are loaded. For example, the search "AbC" becomes "abc" and matches a StokEkKriter
            // of "xABCx". The three criterion texts are null-checked before matching, and results
            // keep the SiparisTipi order.
            string search = SearchText.ToLower();
            var filtered = _repository.GetAll()
                .AsNoTracking()
                .Where(x => x.Aktif)
                .ToList()
                .Where(x =>
                    x.SiparisTipiAdi.ToLower().Contains(search) ||
                    (x.SiparisDepoEkKriter != null && x.SiparisDepoEkKriter.ToLower().Contains(search)) ||
                    (x.StokEkKriter != null && x.StokEkKriter.ToLower().Contains(search)) ||
                    (x.MusteriEkKriter != null && x.MusteriEkKriter.ToLower().Contains(search))
                )
                .OrderBy(x => x.SiparisTipi)
                .ToList();

            Kriterler.Clear();
            foreach (var item in filtered)
            {
                Kriterler.Add(item);
            }
        }

        private bool CanEditOrDelete()
        {
            return SelectedKriter != null;
        }

        private void Add()
        {
            try
            {
                var window = new IsEmirleriEkKriterEditWindow();
                var viewModel = new IsEmirleriEkKriterEditViewModel();
                window.DataContext = viewModel;

                // ShowDialog returns true only when the dialog's Save succeeded; cancelling or
                // closing the dialog leaves the list untouched.
                if (window.ShowDialog() == true)
                {
                    Load();
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Ekleme formu açılırken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Edit()
        {
            if (SelectedKriter == null) return;

            try
            {
                var window = new IsEmirleriEkKriterEditWindow();
                // Only the key is passed, so the dialog reloads the record from the database
                // instead of using this untracked copy.
                var viewModel = new IsEmirleriEkKriterEditViewModel(SelectedKriter.LogicalRef);
                window.DataContext = viewModel;

                if (window.ShowDialog() == true)
                {
                    Load();
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Düzenleme formu açılırken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Delete()
        {
            if (SelectedKriter == null) return;

            // Nothing is deleted unless the user confirms.
            if (OnayMesajWindow.Onayla("Onay",
                "'" + SelectedKriter.SiparisTipiAdi + "' kriterini silmek istediğinize emin misiniz?",
                "EVET, SİL"))
            {
                try
                {
                    int currentUserId = CurrentUserSession.User?.LogicalRef ?? 0;
                    // SoftDelete takes the row key and the current user (0 when no one is logged
                    // in). The change is committed by SaveChanges, and Load then re-reads the
                    // active rows.
                    _repository.SoftDelete(SelectedKriter.LogicalRef, currentUserId);
                    _context.SaveChanges();
                    Load();
                    StatusMessage = "Kriter silindi";
                }
                catch (Exception ex)
                {
                    BilgiMesajWindow.Goster("Hata", "Silme hatası: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
                }
            }
        }
    }
}
