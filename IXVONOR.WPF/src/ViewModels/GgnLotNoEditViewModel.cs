/*
 * Backs a dialog that creates or edits one GGN lot number record (IxvonorGgnLotNolar) through its
 * own database context, built from the "IxvonorConnection" configuration entry. The parameterless
 * constructor prepares a fresh entity with Aktif on. The other constructor copies an existing
 * entity's fields into the bindable properties. Save checks Kodu, then looks for a different
 * record with the same Kodu and customer code. If one exists, it can overwrite that record after
 * the user confirms; otherwise it writes the form values back into GgnLotNo and adds or updates it
 * depending on its LogicalRef. RequestClose lets the owner close the dialog after a save or on
 * Cancel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Configuration;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class GgnLotNoEditViewModel : BaseViewModel
    {
        /// <summary>
        /// One context per view model, shared by the repository and by the duplicate lookup in
        /// Save, so a record found there is tracked by the same context that saves it.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorGgnLotNolar> _repository;

        /// <summary>
        /// Entity being created or edited; the form properties are only copied into it by Save.
        /// </summary>
        private IxvonorGgnLotNolar _ggnLotNo;
        public IxvonorGgnLotNolar GgnLotNo
        {
            get => _ggnLotNo;
            set { _ggnLotNo = value; OnPropertyChanged(nameof(GgnLotNo)); }
        }

        private string _kodu;
        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }

        private string _musteriKodu;
        public string MusteriKodu
        {
            get => _musteriKodu;
            set { _musteriKodu = value; OnPropertyChanged(nameof(MusteriKodu)); }
        }

        private string _unvan;
        public string Unvan
        {
            get => _unvan;
            set { _unvan = value; OnPropertyChanged(nameof(Unvan)); }
        }

        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        /// <summary>
        /// Raised only after a completed save or on Cancel; a failed validation or a declined
        /// overwrite leaves the dialog open.
        /// </summary>
        public event Action RequestClose;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        // For New item
        public GgnLotNoEditViewModel()
        {
            // Throws if the "IxvonorConnection" entry is missing from the config file.
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorGgnLotNolar>(_context);
            
            // Save treats an entity whose LogicalRef is 0 as new, so this one goes through the
            // repository's Add path.
            GgnLotNo = new IxvonorGgnLotNolar();
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Nothing is loaded asynchronously; the constructors set all state.
        /// </summary>
        public override Task LoadAsync() => Task.CompletedTask;

        // For Edit item
        public GgnLotNoEditViewModel(IxvonorGgnLotNolar ggnLotNo)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorGgnLotNolar>(_context);

            // The caller's entity reference is kept, and LoadFromEntity fills the editable fields
            // from it.
            GgnLotNo = ggnLotNo;
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void LoadFromEntity()
        {
            // A null entity leaves the fields at their defaults, so Aktif stays false.
            if (GgnLotNo != null)
            {
                Kodu = GgnLotNo.Kodu;
                MusteriKodu = GgnLotNo.MusteriKodu;
                Unvan = GgnLotNo.Unvan;
                Aktif = GgnLotNo.Aktif;
            }
        }

        private void Save()
        {
            // Kodu is required; a blank value only sets the status message and nothing is written.
            if (string.IsNullOrWhiteSpace(Kodu))
            {
                StatusMessage = "GGN Lot No zorunludur";
                return;
            }

            // A blank customer code is stored and compared as null, and any other code is trimmed,
            // e.g. " M01 " becomes "M01".
            string mk = string.IsNullOrWhiteSpace(MusteriKodu) ? null : MusteriKodu.Trim();
            // Matches another record with the same Kodu and customer code, skipping the entity
            // being edited by its LogicalRef.
            var existingGgnStr = _context.Set<IxvonorGgnLotNolar>().FirstOrDefault(x => x.Kodu == Kodu && x.MusteriKodu == mk && x.LogicalRef != GgnLotNo.LogicalRef);
            if (existingGgnStr != null)
            {
                // On a duplicate, the user chooses whether to update the existing record instead;
                // GgnLotNo itself is not written in either case.
                bool onay = Views.OnayMesajWindow.Onayla(
                    "Kayıt Mevcut",
                    $"'{Kodu}' GGN numarası bu müşteri için zaten tanımlı. Mevcut kaydı güncellemek ister misiniz?",
                    "EVET, DEVAM ET"
                );

                if (onay)
                {
                    // The changes go onto the already tracked existing record and are saved
                    // directly through the context.
                    existingGgnStr.MusteriKodu = mk;
                    existingGgnStr.Unvan = Unvan;
                    existingGgnStr.Aktif = Aktif;
                    existingGgnStr.GuncellemeZamani = DateTime.Now;
                    existingGgnStr.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _context.SaveChanges();
                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke();
                }
                else
                {
                    // Declining keeps the dialog open, and the return below stops the edited
                    // entity from also being saved as a second record with the same key pair.
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                }
                return;
            }

            GgnLotNo.Kodu = Kodu;
            GgnLotNo.MusteriKodu = mk;
            GgnLotNo.Unvan = Unvan;
            GgnLotNo.Aktif = Aktif;

            // LogicalRef 0 selects the insert path and stamps creation time and user; otherwise
            // update time and user are stamped. The user reference falls back to 0 when no user is
            // in the session.
            if (GgnLotNo.LogicalRef == 0)
            {
                GgnLotNo.KayitZamani = DateTime.Now;
                GgnLotNo.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(GgnLotNo);
            }
            else
            {
                GgnLotNo.GuncellemeZamani = DateTime.Now;
                GgnLotNo.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(GgnLotNo);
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
