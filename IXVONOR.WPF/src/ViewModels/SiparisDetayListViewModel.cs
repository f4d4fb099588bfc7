/*
 * Drives the order-line list screen. It loads rows through the repository without change tracking
 * and fills in stock code and name from the selected company's stock view. The rows are shown in
 * one ObservableCollection that is cleared and refilled rather than replaced. Add and Edit open
 * SiparisDetayEditView modally and reload the list when the dialog returns true. Delete marks the
 * selected row inactive instead of removing it, and editing and deleting are offered only for rows
 * not yet transferred.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class SiparisDetayListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSiparisDetay> _repository;

        private ObservableCollection<IxvonorSiparisDetay> _siparisDetaylar;
        private IxvonorSiparisDetay _selectedSiparisDetay;
        private string _searchText;

        public ObservableCollection<IxvonorSiparisDetay> SiparisDetaylar
        {
            get => _siparisDetaylar;
            set { _siparisDetaylar = value; OnPropertyChanged(nameof(SiparisDetaylar)); }
        }

        public IxvonorSiparisDetay SelectedSiparisDetay
        {
            get => _selectedSiparisDetay;
            set { _selectedSiparisDetay = value; OnPropertyChanged(nameof(SelectedSiparisDetay)); }
        }

        public string SearchText
        {
            get => _searchText;
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterData(); }
        }

        public System.Windows.Input.ICommand LoadCommand { get; }
        public System.Windows.Input.ICommand AddCommand { get; }
        public System.Windows.Input.ICommand EditCommand { get; }
        public System.Windows.Input.ICommand DeleteCommand { get; }
        public System.Windows.Input.ICommand RefreshCommand { get; }

        public SiparisDetayListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSiparisDetay>(_context);
            SiparisDetaylar = new ObservableCollection<IxvonorSiparisDetay>();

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
        /// Fetches the whole stock view once, keys it by LogicalRef, and copies StokKodu and
        /// StokAdi onto each row whose StokId is found; rows without a match keep whatever those
        /// fields held. Any failure is swallowed, including ToDictionary throwing on a duplicate
        /// LogicalRef, so the list still loads, only without names.
        /// </summary>
        private void MapRelations(System.Collections.Generic.IEnumerable<IxvonorSiparisDetay> list)
        {
            try
            {
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var stokDict = _context.Database.SqlQuery<StokDto>($"SELECT {SqlQueryHelper.GetSelectColumns<StokDto>("DisplayText")} FROM VIEW_IXVONOR_STOKLAR_{firmaNo}").ToList().ToDictionary(s => s.LogicalRef, s => s);
                foreach (var item in list)
                {
                    if (stokDict.TryGetValue(item.StokId, out var s)) { item.StokKodu = s.StokKodu; item.StokAdi = s.StokAdi; }
                }
            }
            catch (Exception) { }
        }

        private void Load()
        {
            try
            {
                // Rows are read with AsNoTracking, so they are not tracked by _context.
                var data = _repository.GetAll().AsNoTracking().ToList();
                MapRelations(data);
                // The existing collection is cleared and refilled, so bindings to SiparisDetaylar
                // keep seeing the same instance.
                SiparisDetaylar.Clear();
                foreach (var item in data)
                {
                    SiparisDetaylar.Add(item);
                }

                StatusMessage = $"{SiparisDetaylar.Count} siparis detayı yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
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
    var editWindow = new SiparisDetayEditView();
    var editViewModel = new SiparisDetayEditViewModel();
    editWindow.DataContext = editViewModel;

    if (editWindow.ShowDialog() == true)
    {
        Application.Current.Dispatcher.Invoke(() => Load());
    }
}

private void Edit()
{
    if (SelectedSiparisDetay == null) return;

    var editWindow = new SiparisDetayEditView();
    // The selected list item itself is handed to the edit form, which writes the form values into
    // that object when it saves.
    var editViewModel = new SiparisDetayEditViewModel(SelectedSiparisDetay);
    editWindow.DataContext = editViewModel;

    if (editWindow.ShowDialog() == true)
    {
        Application.Current.Dispatcher.Invoke(() => Load());
    }
}

private void Delete()
{
    if (SelectedSiparisDetay == null) return;

    // This is a soft delete: the row is kept but flagged inactive with update stamps, and the list
    // is then reloaded.
    SelectedSiparisDetay.Aktif = false;
    SelectedSiparisDetay.GuncellemeZamani = DateTime.Now;
    SelectedSiparisDetay.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
    _repository.Update(SelectedSiparisDetay);
    Load();
    StatusMessage = "Siparis detayı silindi (pasif yapıldı)";
}

private bool CanEditOrDelete()
{
    // Rows already transferred (Aktarildi true) can be neither edited nor deleted.
    return SelectedSiparisDetay != null && !SelectedSiparisDetay.Aktarildi;
}

private void FilterData()
{
    // A blank or whitespace-only search shows the full list again through Load.
    if (string.IsNullOrWhiteSpace(SearchText))
    {
        Load();
        return;
    }

    // Every change of SearchText re-reads all rows and the stock view, then filters in memory on
    // stock code, stock name and note. Unlike Load, this path does not update StatusMessage.
    var allData = _repository.GetAll().AsNoTracking().ToList();
    MapRelations(allData);
    
    var filtered = allData
        .Search(SearchText,
            s => s.StokKodu ?? "",
            s => s.StokAdi ?? "",
            s => s.Aciklama ?? "")
        .ToList();

    SiparisDetaylar.Clear();
    foreach (var item in filtered)
    {
        SiparisDetaylar.Add(item);
    }
}
}

}
