/*
 * Lists the active document-type criteria and opens the edit dialog for adding, changing or
 * removing them. One context and repository live for the view model's whole lifetime. Load and
 * FilterData both query active rows ordered by EvrakTipi without tracking, then refill the same
 * ObservableCollection in place, so the bound grid keeps its collection instance. Add and Edit
 * each show an EvrakTipiKriterEditWindow with its own view model and reload only when the dialog
 * returns true. Delete asks for confirmation, soft-deletes through the repository and reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Configuration;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class EvrakTipiKriterListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorEvrakTipiKriter> _repository;

        private ObservableCollection<IxvonorEvrakTipiKriter> _evrakTipiKriterler;
        private IxvonorEvrakTipiKriter _selectedKriter;
        private string _searchText;

        public ObservableCollection<IxvonorEvrakTipiKriter> EvrakTipiKriterler
        {
            get => _evrakTipiKriterler;
            set { _evrakTipiKriterler = value; OnPropertyChanged("EvrakTipiKriterler"); }
        }

        public IxvonorEvrakTipiKriter SelectedKriter
        {
            get => _selectedKriter;
            set { _selectedKriter = value; OnPropertyChanged("SelectedKriter"); }
        }

        public string SearchText
        {
            get => _searchText;
            // Every assignment runs a new database query through FilterData, so a search box bound
            // to this property queries once per update it pushes.
            set { _searchText = value; OnPropertyChanged("SearchText"); FilterData(); }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        /// <summary>
        /// Bound to the same Load method as LoadCommand.
        /// </summary>
        public ICommand RefreshCommand { get; }

        public EvrakTipiKriterListViewModel()
        {
            var connStr = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorEvrakTipiKriter>(_context);

            EvrakTipiKriterler = new ObservableCollection<IxvonorEvrakTipiKriter>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }

        /// <summary>
        /// Runs Load synchronously and returns an already completed task.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void Load()
        {
            try
            {
                // AsNoTracking returns detached objects, so rows in the grid are snapshots; edits
                // happen in the dialog's separate context and show up here only after a reload.
                var liste = _repository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.Aktif)
                    .OrderBy(x => x.EvrakTipi)
                    .ToList();

                EvrakTipiKriterler.Clear();

                foreach (var item in liste)
                {
                    EvrakTipiKriterler.Add(item);
                }

                // Reports the number of active rows just loaded, for example "5 evrak tipi kriter
                // yüklendi" for five rows.
                StatusMessage = $"{liste.Count} evrak tipi kriter yüklendi";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", $"Veriler yüklenirken hata: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void FilterData()
        {
            // A blank or whitespace-only search falls back to the full active list.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // The search text and the three text fields are lowercased, but EvrakTipi is matched
            // as its decimal text, so searching "2" matches types 2, 12 and 20.
            var search = SearchText.ToLower();

            var liste = _repository.GetAll()
                .AsNoTracking()
                .Where(x => x.Aktif && (
                    x.EvrakTipi.ToString().Contains(search) ||
                    (x.DepoEkKriter != null && x.DepoEkKriter.ToLower().Contains(search)) ||
                    (x.StokEkKriter != null && x.StokEkKriter.ToLower().Contains(search)) ||
                    (x.MusteriEkKriter != null && x.MusteriEkKriter.ToLower().Contains(search))
                ))
                .OrderBy(x => x.EvrakTipi)
                .ToList();

            EvrakTipiKriterler.Clear();

            foreach (var item in liste)
            {
                EvrakTipiKriterler.Add(item);
            }
        }

        /// <summary>
        /// Shared by EditCommand and DeleteCommand, so both need a selected row.
        /// </summary>
        private bool CanEditOrDelete()
        {
            return SelectedKriter != null;
        }

        private void Add()
        {
            try
            {
                var editWindow = new EvrakTipiKriterEditWindow();
                var viewModel = new EvrakTipiKriterEditViewModel();
                editWindow.DataContext = viewModel;

                // ShowDialog yields true only when the edit view model closes the window after a
                // successful save; cancelling or closing it another way leaves the list as it is.
                if (editWindow.ShowDialog() == true)
                {
                    Load();
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", $"Ekleme formu açılırken hata: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Edit()
        {
            if (SelectedKriter == null) return;

            try
            {
                var editWindow = new EvrakTipiKriterEditWindow();
                // Only the key is passed, and the dialog reads the record itself instead of
                // editing the detached grid instance.
                var viewModel = new EvrakTipiKriterEditViewModel(SelectedKriter.LogicalRef);
                editWindow.DataContext = viewModel;

                if (editWindow.ShowDialog() == true)
                {
                    Load();
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", $"Düzenleme formu açılırken hata: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Delete()
        {
            if (SelectedKriter == null) return;

            // When the user does not confirm, the method ends without changing anything.
            var result = OnayMesajWindow.Onayla("Onay",
                $"Evrak Tipi {SelectedKriter.EvrakTipi} kriterini silmek istediğinize emin misiniz?",
                "EVET, SİL");
            if (result)
            {
                try
                {
                    var userId = CurrentUserSession.User?.LogicalRef ?? 0;
                    // The repository receives the row key and the acting user reference, which is
                    // 0 when nobody is logged in; nothing is committed until the following
                    // SaveChanges, after which the list is reloaded.
                    _repository.SoftDelete(SelectedKriter.LogicalRef, userId);
                    _context.SaveChanges();
                    Load();
                    StatusMessage = "Kriter silindi";
                }
                catch (Exception ex)
                {
                    BilgiMesajWindow.Goster("Hata", $"Silme hatası: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
                }
            }
        }
    }
}
