/*
 * Shows IxvonorPaletler records in one observable collection, filters them by weight text, and
 * opens PaletEditView dialogs to add and edit. Each load reads the records untracked through its
 * own context and refills the same collection in place, so bindings keep the same instance. Delete
 * marks the selected record inactive through the repository instead of removing it, then reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;
using System.Data.Entity;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class PaletListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorPaletler> _repository;
        private ObservableCollection<IxvonorPaletler> _paletler;
        private IxvonorPaletler _selectedPalet;
        private string _searchText;

        public ObservableCollection<IxvonorPaletler> Paletler
        {
            get => _paletler;
            set { _paletler = value; OnPropertyChanged(nameof(Paletler)); }
        }

        public IxvonorPaletler SelectedPalet
        {
            get => _selectedPalet;
            set { _selectedPalet = value; OnPropertyChanged(nameof(SelectedPalet)); }
        }

        public string SearchText
        {
            get => _searchText;
            // Each change of the text runs a database query through FilterData, and blank text
            // restores the full list.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public PaletListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPaletler>(_context);
            Paletler = new ObservableCollection<IxvonorPaletler>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and Delete are enabled only while a row is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
            
        }

        /// <summary>
        /// Runs Load synchronously and returns a completed task.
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
                // AsNoTracking means the listed entities are not tracked by _context.
                var paletler = _repository.GetAll().AsNoTracking().ToList();
                // Clearing and re-adding keeps the bound collection instance instead of replacing
                // it.
                Paletler.Clear();
                foreach (var p in paletler)
                {
                    Paletler.Add(p);
                }
                StatusMessage = $"{Paletler.Count} palet yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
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
            var window = new PaletEditView();
            // The dialog's view model opens its own context, so this list reloads afterwards to
            // see the changes.
            var viewModel = new PaletEditViewModel();
            window.DataContext = viewModel;
            // The list reloads only when ShowDialog returns true.
            if (window.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Edit()
        {
            if (SelectedPalet == null)
                return;

            var window = new PaletEditView();
            // Passes the selected object itself, which came from an untracked query in this view
            // model's context.
            var viewModel = new PaletEditViewModel(SelectedPalet);
            window.DataContext = viewModel;
            if (window.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Delete()
        {
            if (SelectedPalet == null)
                return;

            // Soft delete: the selected object is changed in place, stamped with the current time
            // and user (0 when none), and handed to Update.
            SelectedPalet.Aktif = false;
            SelectedPalet.GuncellemeZamani = DateTime.Now;
            SelectedPalet.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedPalet);
            // Reloading replaces the list items with freshly queried objects.
            Load();
            StatusMessage = "Palet silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedPalet != null;
        }

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }
            // Matches records whose weight as text contains the search text; for example, "12"
            // matches 12.5 and 112. Unlike Load, this does not update StatusMessage.
            var paletler = _repository.GetAll().AsNoTracking().Where(p => p.Agirlik.ToString().Contains(SearchText)).ToList();
            Paletler.Clear();
            foreach (var p in paletler)
            {
                Paletler.Add(p);
            }
        }
    }
}
