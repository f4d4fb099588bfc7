/*
 * Backs the machine list screen. Load reads the repository's rows without change tracking into the
 * Makineler collection and reports the count in StatusMessage. Each change to SearchText rereads
 * the rows and filters them in memory with FuzzySearch over code and name, or reloads everything
 * when the text is blank. Add and Edit open the edit form as a modal dialog with its own view
 * model and reload the list only when the dialog returns true. Delete marks the selected machine
 * inactive rather than removing it.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Input;
using System.Data.Entity;
using System;
using System.Threading.Tasks;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// IXVONOR.Makineler - Makine Listesi ViewModel
    /// </summary>
    public class MakineListViewModel : BaseViewModel
    {
        /// <summary>
        /// Separate from the contexts that the edit dialogs create, so rows shown here share no
        /// tracking with the form's context.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorMakineler> _repository;
        private ObservableCollection<IxvonorMakineler> _makineler;
        private IxvonorMakineler _selectedMakine;
        private string _searchText;

        public ObservableCollection<IxvonorMakineler> Makineler
        {
            get => _makineler;
            set
            {
                _makineler = value;
                OnPropertyChanged(nameof(Makineler));
            }
        }

        public IxvonorMakineler SelectedMakine
        {
            get => _selectedMakine;
            set
            {
                _selectedMakine = value;
                OnPropertyChanged(nameof(SelectedMakine));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Every assignment, including each change while typing, triggers a fresh database
                // read through FilterData.
                FilterData();
            }
        }

        #region Commands

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// ViewModel constructor - Veritabanı bağlantısını kurar
        /// </summary>
        public MakineListViewModel()
        {
            // IxvonorConnection connection string'ini config'den alır
            var dbPath = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(dbPath);
            _repository = new GenericRepository<IxvonorMakineler>(_context);

            Makineler = new ObservableCollection<IxvonorMakineler>();

            // Commands
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete pass CanEditOrDelete as their can-execute check, and both methods
            // also return early when nothing is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads synchronously on the calling thread and returns an already finished task.
        /// </summary>
        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        /// <summary>
        /// IXVONOR.Makineler tablosundan verileri yükle
        /// </summary>
        private void Load()
        {
            // The query runs before Clear, so a failing read leaves the previous list visible and
            // only StatusMessage shows the error.
            try
            {
                // AsNoTracking ile hızlı okuma - change tracking devre dışı
                var data = _repository.GetAll().AsNoTracking().ToList();
                // The same collection instance is cleared and refilled rather than replaced, so
                // the bound list keeps its reference. Loading 12 rows leaves "12 makine yüklendi"
                // in StatusMessage.
                Makineler.Clear();
                foreach (var m in data)
                {
                    Makineler.Add(m);
                }
                StatusMessage = $"{Makineler.Count} makine yüklendi";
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
        /// Yeni Makine Ekle
        /// </summary>
        private void Add()
        {
            var view = new Views.MakineEditView();
            var vm = new MakineEditViewModel();
            view.DataContext = vm;



            // ShowDialog blocks until the form closes, and a result of false or null skips the
            // reload.
            if (view.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        /// <summary>
        /// Makine Düzenle
        /// </summary>
        private void Edit()
        {
            if (SelectedMakine == null) return;

            var view = new Views.MakineEditView();
            // The selected row was read with AsNoTracking and is handed over as is. The dialog's
            // view model edits copies of its fields and writes back only on save.
            var vm = new MakineEditViewModel(SelectedMakine);
            view.DataContext = vm;



            if (view.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Load();
                });
            }
        }

        /// <summary>
        /// Makine Sil (Pasif yap)
        /// </summary>
        private void Delete()
        {
            if (SelectedMakine == null) return;

            // Soft delete keeps the row, sets Aktif to false and updates the stamps. With no
            // session, user reference zero is recorded.
            SelectedMakine.Aktif = false;
            SelectedMakine.GuncellemeZamani = System.DateTime.Now;
            SelectedMakine.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedMakine);
            // The reload runs before the message is set, so the message here replaces the count
            // message that Load writes.
            Load();
            StatusMessage = "Makine silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete() => SelectedMakine != null;

        private void FilterData()
        {
            // Blank or whitespace text restores the full list through Load, which also resets
            // StatusMessage to the count.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            var allData = _repository.GetAll().AsNoTracking().ToList();
            // Fuzzy matching runs in memory over all rows, with a null Kodu or Adi treated as an
            // empty string so the selectors never return null.
            var filtered = FuzzySearch.Search(allData, SearchText,
                m => m.Kodu ?? "",
                m => m.Adi ?? ""
            ).ToList();

            Makineler.Clear();
            foreach (var item in filtered)
            {
                Makineler.Add(item);
            }
        }

        #endregion
    }
}
