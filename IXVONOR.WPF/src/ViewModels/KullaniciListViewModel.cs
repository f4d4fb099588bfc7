/*
 * Backs the user list screen. LoadAsync loads all users sorted by user name into _tumu, and
 * Filtrele fills the bound Kullanicilar collection with those matching SearchText. Add and Edit
 * open KullaniciEditView modally and reload when it returns true. Delete soft-deletes the selected
 * user, with the session user as the actor, and then reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Kullanıcı listesi: ad/kullanıcı adına göre arama, ekleme, düzenleme ve pasife alma
    /// (kayıt silinmez, Aktif=false olur).
    /// </summary>
    public class KullaniciListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorKullanici> _repository;
        /// <summary>
        /// Full loaded list; the bound collection is rebuilt from it each time the search text
        /// changes or a load finishes.
        /// </summary>
        private System.Collections.Generic.List<IxvonorKullanici> _tumu = new System.Collections.Generic.List<IxvonorKullanici>();
        private string _searchText;
        private IxvonorKullanici _selectedKullanici;

        public ObservableCollection<IxvonorKullanici> Kullanicilar { get; } = new ObservableCollection<IxvonorKullanici>();

        public string SearchText
        {
            get => _searchText;
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); Filtrele(); }
        }

        public IxvonorKullanici SelectedKullanici
        {
            get => _selectedKullanici;
            set { _selectedKullanici = value; OnPropertyChanged(nameof(SelectedKullanici)); }
        }

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public KullaniciListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorKullanici>(_context);

            AddCommand = new RelayCommand(Add);
            EditCommand = new RelayCommand(Edit, () => SelectedKullanici != null);
            DeleteCommand = new RelayCommand(Delete, () => SelectedKullanici != null);
            RefreshCommand = new RelayCommand(async () => await LoadAsync());
        }

        /// <summary>
        /// The query runs on a thread-pool thread, and filtering and the status update follow the
        /// await. An exception is shown in StatusMessage, and IsBusy is cleared in every case.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                // Arama her tuşta veritabanına gitmez; yüklenen liste bellekte süzülür.
                _tumu = await Task.Run(() => _repository.GetAll().AsNoTracking()
                    .OrderBy(k => k.KullaniciAdi).ToList());
                Filtrele();
                StatusMessage = $"{Kullanicilar.Count} kullanıcı yüklendi";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void Filtrele()
        {
            // Case-insensitive substring match on user name or full name after trimming; an empty
            // search lists every user.
            var aranan = (SearchText ?? "").Trim().ToLowerInvariant();
            Kullanicilar.Clear();
            foreach (var kayit in _tumu.Where(k => aranan.Length == 0
                                    || (k.KullaniciAdi ?? "").ToLowerInvariant().Contains(aranan)
                                    || (k.AdiSoyadi ?? "").ToLowerInvariant().Contains(aranan)))
                Kullanicilar.Add(kayit);
        }

        private async void Add()
        {
            var view = new KullaniciEditView { DataContext = new KullaniciEditViewModel() };
            if (view.ShowDialog() == true) await LoadAsync();
        }

        private async void Edit()
        {
            if (SelectedKullanici == null) return;
            // Passes the selected list item itself, loaded with AsNoTracking, to the edit form,
            // which works with its own context.
            var view = new KullaniciEditView { DataContext = new KullaniciEditViewModel(SelectedKullanici) };
            if (view.ShowDialog() == true) await LoadAsync();
        }

        private async void Delete()
        {
            if (SelectedKullanici == null) return;
            // The name is kept before the reload so the status message can still show it after the
            // list is replaced.
            var ad = SelectedKullanici.KullaniciAdi;
            _repository.SoftDelete(SelectedKullanici.LogicalRef, CurrentUserSession.User?.LogicalRef ?? 0);
            await LoadAsync();
            StatusMessage = $"Kullanıcı pasif edildi: {ad}";
        }
    }
}
