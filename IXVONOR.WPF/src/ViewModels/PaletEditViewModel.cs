/*
 * Backs the palet add and edit dialog, keeping Agirlik and Aktif as editable copies of an
 * IxvonorPaletler record and filling the Renk lookup list from this instance's own database
 * context. The parameterless constructor starts a new record marked active. The other constructor
 * copies the given entity's values into the editable properties. Save checks the weight, looks for
 * another record with the same weight, and either updates that record after confirmation or adds
 * or updates the current one. After a successful save or a cancel it raises RequestClose so the
 * owning view can close.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Services;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class PaletEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorPaletler> _repository;
        /// <summary>
        /// Entity being edited; Save writes Agirlik and Aktif back into it only after validation
        /// passes.
        /// </summary>
        private IxvonorPaletler _palet;
        private double _agirlik;
        private bool _aktif;
        private ObservableCollection<RenkDisplayItem> _renkList;

        public IxvonorPaletler Palet
        {
            get => _palet;
            set { _palet = value; OnPropertyChanged(nameof(Palet)); }
        }

        public double Agirlik
        {
            get => _agirlik;
            set { _agirlik = value; OnPropertyChanged(nameof(Agirlik)); }
        }

        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }


        public ObservableCollection<RenkDisplayItem> RenkList
        {
            get => _renkList;
            set { _renkList = value; OnPropertyChanged(nameof(RenkList)); }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateRenkCommand { get; }

        /// <summary>
        /// Each view model creates its own QuickCreateService instance.
        /// </summary>
        private readonly IQuickCreateService _quickCreateService = new QuickCreateService();
        /// <summary>
        /// Raised after a successful save and on cancel; it is not raised when validation fails or
        /// the user declines the update.
        /// </summary>
        public event Action RequestClose;

        public PaletEditViewModel()
        {
            // If the "IxvonorConnection" entry is missing from the configuration, the indexer
            // returns null and reading ConnectionString throws.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPaletler>(_context);

            Palet = new IxvonorPaletler();
            // New records default to active.
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);

            LoadLookups();
        }

        /// <summary>
        /// Nothing loads asynchronously here, because the constructors already call LoadLookups.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public PaletEditViewModel(IxvonorPaletler palet)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPaletler>(_context);

            // Kept by reference, so Save changes the caller's object, such as the list's
            // SelectedPalet.
            Palet = palet;
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);

            LoadLookups();
        }

        /// <summary>
        /// With a null Palet the properties keep their defaults: Agirlik 0 and Aktif false.
        /// </summary>
        private void LoadFromEntity()
        {
            if (Palet != null)
            {
                Agirlik = Palet.Agirlik;
                Aktif = Palet.Aktif;
            }
        }

        private void LoadLookups()
        {
            try
            {

                {
                    // The first ToList runs the query for active Renkler against the database, and
                    // Select then builds the display items in memory, using Kodu as the text.
                    var renkler = _context.Renkler.Where(r => r.Aktif == true).ToList()
                        .Select(r => new RenkDisplayItem { LogicalRef = r.LogicalRef, DisplayText = r.Kodu }).ToList();
                    // Replacing the whole collection raises PropertyChanged, so the bound list
                    // refreshes after a quick-create too.
                    RenkList = new ObservableCollection<RenkDisplayItem>(renkler);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A non-null result triggers a lookup reload so the new entry shows in RenkList.
        /// </summary>
        private void QuickCreateRenk()
        {
            var result = _quickCreateService.QuickCreate<IxvonorRenkler>("Yeni Renk Tanımla");
            if (result != null)
            {
                LoadLookups();
                StatusMessage = "Renk hızlıca oluşturuldu.";
            }
        }

        private void Save()
        {
            // Weight must be positive; at 0 or below the message is set and the dialog stays open.
            if (Agirlik <= 0)
            {
                StatusMessage = "Ağırlık 0'dan büyük olmalıdır";
                return;
            }

            // Looks for a different record with exactly the same weight, so 12.5 matches only
            // 12.5. The record is excluded by LogicalRef, so for a new palet with LogicalRef 0
            // every record whose LogicalRef is not 0 is a candidate.
            var existingPalet = _context.Set<IxvonorPaletler>().FirstOrDefault(x => x.Agirlik == Agirlik && x.LogicalRef != Palet.LogicalRef);

            if (existingPalet != null)
            {
                bool userWantsToUpdate = IXVONOR.WPF.Views.OnayMesajWindow.Onayla(
                    "Kayıt Mevcut",
                    $"'{Agirlik:N2}' ağırlıklı bir palet zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",
                    "EVET, DEVAM ET");

                // On confirmation the matching record is changed instead, and Palet itself is not
                // saved.
                if (userWantsToUpdate)
                {
                    // Update the existing record instead
                    existingPalet.Agirlik = Agirlik;
                    existingPalet.Aktif = Aktif;
                    existingPalet.GuncellemeZamani = DateTime.Now;
                    // Falls back to 0 when no user is in the session.
                    existingPalet.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

                    // existingPalet came from a tracked query on _context, so SaveChanges persists
                    // these edits.
                    _context.SaveChanges();

                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke();
                    return;
                }
                else
                {
                    // When the user declines, nothing is saved and the dialog stays open.
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                    return;

                }
            }


            Palet.Agirlik = Agirlik;
            Palet.Aktif = Aktif;
            
            // LogicalRef 0 marks a record not yet stored. It gets creation stamps and goes to Add,
            // while any other record gets update stamps and goes to Update.
            if (Palet.LogicalRef == 0)
            {
                Palet.KayitZamani = DateTime.Now;
                Palet.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Palet);
            }
            else
            {
                Palet.GuncellemeZamani = DateTime.Now;
                Palet.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Palet);
            }


            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
