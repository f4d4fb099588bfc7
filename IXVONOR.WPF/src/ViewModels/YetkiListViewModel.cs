/*
 * Shows every permission record with its user's name and keeps that list in step with edits.
 * LoadAsync reads all records untracked, along with a map from user id to name, on background
 * threads, then fills Yetkiler in place. Typing in SearchText reruns the same reads and keeps only
 * the rows whose resolved name contains the text; clearing the text falls back to LoadAsync. Add
 * and edit open YetkiEditView modally with a YetkiEditViewModel and reload afterwards, while
 * delete works through this view model's own context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// List of permission records with resolved user names, search by name, and add, edit and
    /// delete.
    /// </summary>
    public class YetkiListViewModel : BaseViewModel
    {
        /// <summary>
        /// Used both for the reads and for delete; the edit dialog opens its own context.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorYetki> _repository;
        private string _searchText;
        private IxvonorYetki _selectedYetki;

        /// <summary>
        /// Filled in place rather than replaced, because this property raises no change notice.
        /// </summary>
        public ObservableCollection<IxvonorYetki> Yetkiler { get; set; }

        public string SearchText
        {
            get => _searchText;
            // Every change, each keystroke included, triggers a full database read and a new
            // filter.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); FilterYetkiler(); }
        }

        public IxvonorYetki SelectedYetki
        {
            get => _selectedYetki;
            set { _selectedYetki = value; OnPropertyChanged(nameof(SelectedYetki)); }
        }

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public YetkiListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorYetki>(_context);

            Yetkiler = new ObservableCollection<IxvonorYetki>();

            AddCommand = new RelayCommand(AddYetki);
            // Edit and delete are enabled only while a row is selected.
            EditCommand = new RelayCommand(EditYetki, CanEditOrDelete);
            DeleteCommand = new RelayCommand(DeleteYetki, CanEditOrDelete);
            RefreshCommand = new RelayCommand(async () => await LoadAsync());
        }

        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Yetkiler yükleniyor...";

            try
            {
                // AsNoTracking keeps the listed entities detached from this context, which is why
                // delete looks the row up again by key.
                var allYetkiler = await Task.Run(() => _repository.GetAll().AsNoTracking().ToList());
                var userLookup = await Task.Run(() => _context.Kullanicilar
                    .Select(k => new { k.LogicalRef, k.AdiSoyadi, k.KullaniciAdi })
                    .ToList());
                // The name falls back to KullaniciAdi when AdiSoyadi is blank or whitespace.
                var kullaniciNames = userLookup.ToDictionary(k => k.LogicalRef, k => string.IsNullOrWhiteSpace(k.AdiSoyadi) ? k.KullaniciAdi : k.AdiSoyadi);

                Yetkiler.Clear();
                foreach (var y in allYetkiler)
                {
                    // A user id with no match shows as, for example, "ID 42", and search matches
                    // against that text too.
                    y.KullaniciAdi = kullaniciNames.TryGetValue(y.KullaniciId, out var name) ? name : $"ID {y.KullaniciId}";
                    Yetkiler.Add(y);
                }

                StatusMessage = $"{Yetkiler.Count} yetki yüklendi";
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

        /// <summary>
        /// Apart from the LoadAsync branch, the reads run synchronously on the calling thread, and
        /// any error is shown in StatusMessage.
        /// </summary>
        private async void FilterYetkiler()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(SearchText))
                {
                    await LoadAsync();
                    return;
                }

                // Trimmed and lowered, so "  AbC " becomes "abc" and matches a resolved name
                // "xabcd".
                var lower = SearchText.Trim().ToLowerInvariant();
                var allYetkiler = _repository.GetAll().AsNoTracking().ToList();
                var userLookup = _context.Kullanicilar
                    .Select(k => new { k.LogicalRef, k.AdiSoyadi, k.KullaniciAdi })
                    .ToList();
                var kullaniciNames = userLookup.ToDictionary(k => k.LogicalRef, k => string.IsNullOrWhiteSpace(k.AdiSoyadi) ? k.KullaniciAdi : k.AdiSoyadi);

                Yetkiler.Clear();
                foreach (var y in allYetkiler)
                {
                    y.KullaniciAdi = kullaniciNames.TryGetValue(y.KullaniciId, out var name) ? name : $"ID {y.KullaniciId}";

                    // A null name counts as empty text, so it never matches the non-empty search
                    // text.
                    if ((y.KullaniciAdi ?? "").ToLowerInvariant().Contains(lower))
                    {
                        Yetkiler.Add(y);
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Reloads only when the dialog reports true.
        /// </summary>
        private async void AddYetki()
        {
            var view = new YetkiEditView();
            var vm = new YetkiEditViewModel();
            view.DataContext = vm;

            if (view.ShowDialog() == true)
            {
                await LoadAsync();
            }
        }

        private async void EditYetki()
        {
            if (SelectedYetki == null) return;

            var view = new YetkiEditView();
            // The selected list entity is passed in directly and the form binds its ticks to it, so
            // the list reloads whatever the result: after İptal the row shows what is saved.
            var vm = new YetkiEditViewModel(SelectedYetki);
            view.DataContext = vm;

            view.ShowDialog();
            await LoadAsync();
        }

        private void DeleteYetki()
        {
            if (SelectedYetki == null) return;
            // The row is removed: a user with no rights row is refused everywhere (PermissionService).
            var silinen = SelectedYetki;
            // The selected row is untracked, so it is found again by key; if it is already gone
            // from the database, only the list entry is removed.
            var kayit = _context.Yetkiler.Find(silinen.LogicalRef);
            if (kayit != null)
            {
                _context.Yetkiler.Remove(kayit);
                _context.SaveChanges();
            }
            // Removes this exact instance from the list, so the rest of the list stays as loaded
            // without a reload.
            Yetkiler.Remove(silinen);
            StatusMessage = $"Yetki silindi: Kullanıcı ID {silinen.KullaniciId}";
        }

        private bool CanEditOrDelete() => SelectedYetki != null;
    }
}
