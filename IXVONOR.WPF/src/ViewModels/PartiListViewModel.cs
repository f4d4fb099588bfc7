/*
 * Shows every parti record in a searchable list and opens the edit dialog for adding or changing
 * one. Records are read untracked from the repository and then given stock code and name from the
 * firm's stock view. Search re-reads the records and filters them with FuzzySearch, and an empty
 * search reloads the full list. Deletion is a soft delete that marks the record inactive and
 * updates it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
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

namespace IXVONOR.WPF.ViewModels
{
    public class PartiListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorPartiler> _repository;

        private ObservableCollection<IxvonorPartiler> _partiler;
        public ObservableCollection<IxvonorPartiler> Partiler
        {
            get => _partiler;
            set { _partiler = value; OnPropertyChanged(nameof(Partiler)); }
        }

        private IxvonorPartiler _selectedParti;
        public IxvonorPartiler SelectedParti
        {
            get => _selectedParti;
            set { _selectedParti = value; OnPropertyChanged(nameof(SelectedParti)); }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public PartiListViewModel()
        {
            // Initialize DbContext
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPartiler>(_context);

            Partiler = new ObservableCollection<IxvonorPartiler>();
            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);

        }

        public override System.Threading.Tasks.Task LoadAsync()
        {
            Load();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Builds a lookup by stock LogicalRef from the firm's stock view and copies code and name
        /// onto each matching parti. Partis whose StokId is not found keep their existing values.
        /// Any failure, including duplicate LogicalRef values, which make ToDictionary throw, is
        /// swallowed and leaves the stock fields unset.
        /// </summary>
        private void MapRelations(System.Collections.Generic.IEnumerable<IxvonorPartiler> list)
        {
            try
            {
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var stokDict = _context.Database.SqlQuery<StokDto>(
                    $"SELECT {SqlQueryHelper.GetSelectColumns<StokDto>("DisplayText")} FROM VIEW_IXVONOR_STOKLAR_{firmaNo}"
                ).ToList().ToDictionary(s => s.LogicalRef, s => s);

                foreach (var parti in list)
                {
                    if (stokDict.TryGetValue(parti.StokId, out var sd))
                    {
                        parti.StokKodu = sd.StokKodu;
                        parti.StokAdi = sd.StokAdi;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears and refills the existing collection instead of replacing it, so anything bound to
        /// Partiler keeps the same instance.
        /// </summary>
        private void Load()
        {
            try
            {
                var list = _repository.GetAll().AsNoTracking().ToList();

                MapRelations(list);

                Partiler.Clear();
                foreach (var item in list)
                {
                    Partiler.Add(item);
                }
                StatusMessage = $"{Partiler.Count} parti yüklendi";
            }
            catch (SqlException ex)
            {
                StatusMessage = "Veritabanı bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void Add()
        {
            var view = new PartiEditView();
            var viewModel = new PartiEditViewModel();
            view.DataContext = viewModel;
            // Reloads only when the dialog reports a true result, so closing it any other way
            // leaves the list as it was.
            bool? result = view.ShowDialog();
            if (result == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        private void Edit()
        {
            if (SelectedParti == null) return;

            var view = new PartiEditView();
            var viewModel = new PartiEditViewModel(SelectedParti);
            view.DataContext = viewModel;

            bool? result = view.ShowDialog();
            if (result == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        /// <summary>
        /// Soft delete: the record stays in the table with Aktif false and update audit fields.
        /// Load runs before the status message so its loaded-count message does not overwrite the
        /// deletion notice.
        /// </summary>
        private void Delete()
        {
            if (SelectedParti == null) return;

            SelectedParti.Aktif = false;
            SelectedParti.GuncellemeZamani = DateTime.Now;
            SelectedParti.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedParti);
            Load();
            StatusMessage = "Parti silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete()
        {
            return SelectedParti != null;
        }

        /// <summary>
        /// Each non-empty search re-queries all records and re-maps stock fields before filtering.
        /// Unlike Load, it leaves StatusMessage unchanged.
        /// </summary>
        private void FilterData()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            var allList = _repository.GetAll().AsNoTracking().ToList();
            MapRelations(allList);

            var filtered = FuzzySearch.Search(allList, SearchText,
                p => p.PartiKodu ?? "",
                p => p.StokKodu ?? "",
                p => p.StokAdi ?? ""
            );

            Partiler.Clear();
            foreach (var item in filtered)
            {
                Partiler.Add(item);
            }
        }
    }
}
