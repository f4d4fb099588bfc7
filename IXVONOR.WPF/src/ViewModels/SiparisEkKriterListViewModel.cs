/*
 * Lists the active order extra-criteria records and lets the user search, add, edit and
 * soft-delete them. A database context is built from the "IxvonorConnection" connection string and
 * shared with a generic repository. Load and FilterData both query through that repository and
 * refill the bound Kriterler collection in place. Add and Edit open a modal edit window with its
 * own view model and reload only when the dialog returns true. Delete asks for confirmation,
 * soft-deletes through the repository, and must call SaveChanges on the shared context before
 * reloading.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class SiparisEkKriterListViewModel : BaseViewModel
    {
        /// <summary>
        /// Owned by this view model for its whole lifetime. The repository wraps this same
        /// instance, so the SaveChanges call in Delete commits what SoftDelete staged.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSiparisEkKriter> _repository;

        private ObservableCollection<IxvonorSiparisEkKriter> _kriterler;
        public ObservableCollection<IxvonorSiparisEkKriter> Kriterler
        {
            get => _kriterler;
            set { _kriterler = value; OnPropertyChanged(nameof(Kriterler)); }
        }

        private IxvonorSiparisEkKriter _selectedKriter;
        public IxvonorSiparisEkKriter SelectedKriter
        {
            get => _selectedKriter;
            set { _selectedKriter = value; OnPropertyChanged(nameof(SelectedKriter)); }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            // Every change to the search text queries the database again; empty or whitespace text
            // falls back to a full Load.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public SiparisEkKriterListViewModel()
        {
            // If the "IxvonorConnection" entry is missing from configuration, the indexer returns
            // null and construction throws here.
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSiparisEkKriter>(_context);
            Kriterler = new ObservableCollection<IxvonorSiparisEkKriter>();

            AddCommand = new RelayCommand(Add);
            // Edit and Delete can execute only while a row is selected; both methods also re-check
            // SelectedKriter themselves.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(() => Load());
        }

        /// <summary>
        /// Runs Load synchronously on the caller's thread and returns an already-completed task.
        /// </summary>
        public override Task LoadAsync() { Load(); return Task.CompletedTask; }

        private void Load()
        {
            try
            {
                // AsNoTracking means the listed items are detached snapshots. Only rows with Aktif
                // set are shown, ordered by SiparisTipi.
                var kriterler = _repository.GetAll().AsNoTracking()
                    .Where(x => x.Aktif)
                    .OrderBy(x => x.SiparisTipi)
                    .ToList();

                // The same collection is cleared and refilled rather than replaced, so bindings to
                // Kriterler keep their instance.
                Kriterler.Clear();
                foreach (var k in kriterler)
                    Kriterler.Add(k);

                StatusMessage = $"{kriterler.Count} sipariş ek kriter yüklendi";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Veriler yüklenirken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText)) { Load(); return; }

            // The text is lower-cased once here, and matching runs in memory after ToList. For
            // example, "dep" keeps a row if its type name or any non-null criterion text contains
            // "dep", ignoring case.
            var search = SearchText.ToLower();
            var filtered = _repository.GetAll().AsNoTracking()
                .Where(x => x.Aktif)
                .ToList()
                .Where(x => x.SiparisTipiAdi.ToLower().Contains(search)
                         || (x.SiparisDepoEkKriter != null && x.SiparisDepoEkKriter.ToLower().Contains(search))
                         || (x.StokEkKriter != null && x.StokEkKriter.ToLower().Contains(search))
                         || (x.MusteriEkKriter != null && x.MusteriEkKriter.ToLower().Contains(search)))
                .OrderBy(x => x.SiparisTipi)
                .ToList();

            Kriterler.Clear();
            foreach (var k in filtered)
                Kriterler.Add(k);
        }

        private bool CanEditOrDelete() => SelectedKriter != null;

        private void Add()
        {
            try
            {
                var editWindow = new SiparisEkKriterEditWindow();
                // A view model built without a key edits a new record. The list reloads only when
                // the dialog result is true; cancel or close leaves it unchanged.
                var editViewModel = new SiparisEkKriterEditViewModel();
                editWindow.DataContext = editViewModel;
                bool? result = editWindow.ShowDialog();
                if (result == true)
                    Load();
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
                var editWindow = new SiparisEkKriterEditWindow();
                // Only the key is passed, so the edit view model works on its own copy rather than
                // on the detached list item.
                var editViewModel = new SiparisEkKriterEditViewModel(SelectedKriter.LogicalRef);
                editWindow.DataContext = editViewModel;
                bool? result = editWindow.ShowDialog();
                if (result == true)
                    Load();
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Düzenleme formu açılırken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Delete()
        {
            if (SelectedKriter == null) return;

            bool onay = OnayMesajWindow.Onayla("Onay",
                "'" + SelectedKriter.SiparisTipiAdi + "' sipariş tipi kriterini silmek istediğinize emin misiniz?",
                "EVET, SİL");

            // Declining the confirmation returns before anything is changed.
            if (!onay) return;

            try
            {
                // When no user is logged in, 0 is passed to SoftDelete as the user id.
                int? kullaniciId = CurrentUserSession.User?.LogicalRef;
                _repository.SoftDelete(SelectedKriter.LogicalRef, kullaniciId ?? 0);
                _context.SaveChanges();
                Load();
                // Set after Load, so it replaces the count message that Load wrote.
                StatusMessage = "Kriter silindi";
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Silme hatası: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
    }
}
