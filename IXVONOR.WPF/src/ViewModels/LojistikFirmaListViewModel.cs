/*
 * Lists logistics companies and hosts add, edit, soft delete and search. Load reads all rows
 * untracked and refills the bound Firmalar collection; add and edit open LojistikFirmaEditView
 * modally with a new LojistikFirmaEditViewModel and reload only when the dialog returns true.
 * Typing in SearchText re-queries the table and applies FuzzySearch on code and title, while
 * clearing it falls back to a full reload.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class LojistikFirmaListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorLojistikFirmasi> _repository;

        public LojistikFirmaListViewModel()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorLojistikFirmasi>(_context);
            Firmalar = new ObservableCollection<IxvonorLojistikFirmasi>();
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Edit and delete are enabled only while a row is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }

        /// <summary>
        /// Loads synchronously and returns an already completed task.
        /// </summary>
        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        private ObservableCollection<IxvonorLojistikFirmasi> _firmalar;
        /// <summary>
        /// Load and FilterData clear and refill this same instance rather than replacing it.
        /// </summary>
        public ObservableCollection<IxvonorLojistikFirmasi> Firmalar
        {
            get => _firmalar;
            set { _firmalar = value; OnPropertyChanged(nameof(Firmalar)); }
        }

        private IxvonorLojistikFirmasi _selectedFirma;
        public IxvonorLojistikFirmasi SelectedFirma
        {
            get => _selectedFirma;
            set { _selectedFirma = value; OnPropertyChanged(nameof(SelectedFirma)); }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set 
            { 
                _searchText = value; 
                OnPropertyChanged(nameof(SearchText));
                // Every change re-reads the table; no copy of the last load is kept.
                FilterData();
            }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        private void Load()
        {
            try
            {
                // AsNoTracking keeps the rows out of this context's change tracking, so changes go
                // through repository calls.
                var list = _repository.GetAll().AsNoTracking().ToList();
                Firmalar.Clear();
                foreach (var item in list)
                {
                    Firmalar.Add(item);
                }
                StatusMessage = $"{Firmalar.Count} lojistik firma yüklendi";
            }
            catch (SqlException ex)
            {
                // SQL errors get a database-connection message; any other error a generic one.
                StatusMessage = "Veritabanı bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void Add()
        {
            var win = new LojistikFirmaEditView();
            var vm = new LojistikFirmaEditViewModel();
            win.DataContext = vm;
            // The list reloads only when the dialog result is true; a cancelled dialog leaves it
            // as is.
            if (win.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    Load();
                });
            }
        }

        private void Edit()
        {
            if (SelectedFirma == null) return;
            var win = new LojistikFirmaEditView();
            // The selected object is handed over, and the edit view model writes form values into
            // it on save.
            var vm = new LojistikFirmaEditViewModel(SelectedFirma);
            win.DataContext = vm;
            if (win.ShowDialog() == true)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    Load();
                });
            }
        }

        /// <summary>
        /// Soft delete: the record is marked inactive and stamped with time and user, not removed,
        /// then the list reloads.
        /// </summary>
        private void Delete()
        {
            if (SelectedFirma == null) return;
            SelectedFirma.Aktif = false;
            SelectedFirma.GuncellemeZamani = DateTime.Now;
            SelectedFirma.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedFirma);
            Load();
            StatusMessage = "Lojistik firma silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedFirma != null;
        }

        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            var all = _repository.GetAll().AsNoTracking().ToList();
            // Null codes and titles become empty strings so the matcher always gets text.
            var filtered = FuzzySearch.Search(all, SearchText, f => f.Kodu ?? "", f => f.Unvan ?? "");
            Firmalar.Clear();
            foreach (var item in filtered)
            {
                Firmalar.Add(item);
            }
        }
    }
}
