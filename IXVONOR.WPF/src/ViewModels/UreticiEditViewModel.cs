/*
 * Drives the create-or-edit dialog for a producer record. The parameterless constructor starts a
 * new entity marked active. The other constructor takes an existing entity and copies its name,
 * customer code and active flag into bindable form properties. Save checks that a name is present
 * and looks in the database for another producer with the same name. It then either updates that
 * other record after confirmation, or writes the form values onto its own entity and adds or
 * updates it. RequestClose is raised after a completed save and on cancel.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class UreticiEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Each instance opens its own context from the configured connection string, separate from
        /// the contexts of the list screens.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorUreticiler> _repository;
        
        /// <summary>
        /// The entity being edited. Adi, MusteriKodu and Aktif hold the form values, which reach
        /// this entity only on the normal Save path.
        /// </summary>
        private IxvonorUreticiler _uretici;
        private string _adi;
        private string _musteriKodu;
        private bool _aktif;

        public IxvonorUreticiler Uretici
        {
            get => _uretici;
            set
            {
                _uretici = value;
                OnPropertyChanged(nameof(Uretici));
            }
        }

        public string Adi
        {
            get => _adi;
            set
            {
                _adi = value;
                OnPropertyChanged(nameof(Adi));
            }
        }

        public string MusteriKodu
        {
            get => _musteriKodu;
            set
            {
                _musteriKodu = value;
                OnPropertyChanged(nameof(MusteriKodu));
            }
        }

        public bool Aktif
        {
            get => _aktif;
            set
            {
                _aktif = value;
                OnPropertyChanged(nameof(Aktif));
            }
        }

        /// <summary>
        /// Raised after a completed save and on cancel. It is not raised when validation fails or
        /// the duplicate prompt is declined, so the dialog stays open in those cases.
        /// </summary>
        public event Action RequestClose;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        // Yeni kayıt için constructor
        public UreticiEditViewModel()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorUreticiler>(_context);
            
            Uretici = new IxvonorUreticiler();
            // New producers default to active.
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        // Düzenleme için constructor
        public UreticiEditViewModel(IxvonorUreticiler uretici)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorUreticiler>(_context);
            
            Uretici = uretici;
            // Copies the entity's values into the form properties; the entity itself is not
            // changed until Save.
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// There is nothing to load here because the constructors set up the form data.
        /// </summary>
        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        private void LoadFromEntity()
        {
            // A null entity leaves the form fields at their defaults: null text and false.
            if (Uretici != null)
            {
                Adi = Uretici.Adi;
                MusteriKodu = Uretici.MusteriKodu;
                Aktif = Uretici.Aktif;
            }
        }

        private void Save()
        {
            // Validasyon
            if (string.IsNullOrWhiteSpace(Adi))
            {
                // A missing or whitespace-only name stops the save before any database access.
                StatusMessage = "Üretici adı zorunludur";
                return;
            }

            // Aynı isimde üretici kontrolü
            var existingUretici = _context.Set<IxvonorUreticiler>()
                .FirstOrDefault(x => x.Adi == Adi && x.LogicalRef != Uretici.LogicalRef);
                
            // The lookup matches an exact name on any other record, and a new entity has
            // LogicalRef 0, so for a new entity any stored record with that name counts. For
            // example, renaming record 5 to the name of record 8 finds record 8. Confirming then
            // updates record 8's code and active flag, while record 5 is left as it was.
            if (existingUretici != null)
            {
                if (OnayMesajWindow.Onayla("Kayıt Mevcut", "'" + Adi + "' adlı bir üretici zaten mevcut. Mevcut kaydı güncellemek ister misiniz?", "EVET, DEVAM ET"))
                {
                    // Kullanıcı onayladıysa mevcut kaydı güncelle
                    existingUretici.MusteriKodu = MusteriKodu;
                    // The found record is tracked by this context, so SaveChanges persists these
                    // assignments directly without going through the repository.
                    existingUretici.Aktif = Aktif;
                    existingUretici.GuncellemeZamani = DateTime.Now;
                    existingUretici.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                    _context.SaveChanges();

                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke();
                    return;
                }
                else
                {
                    // Declining leaves both records unchanged and keeps the dialog open with a
                    // failure message.
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                    return;
                }
            }

            Uretici.Adi = Adi;
            Uretici.MusteriKodu = MusteriKodu;
            Uretici.Aktif = Aktif;

            // A LogicalRef of 0 marks an entity that is not yet stored, so it gets creation audit
            // fields and is added. Otherwise it gets update audit fields and the repository
            // updates it.
            if (Uretici.LogicalRef == 0)
            {
                Uretici.KayitZamani = DateTime.Now;
                // Without a signed-in user, the audit user reference falls back to 0.
                Uretici.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Uretici);
            }
            else
            {
                Uretici.GuncellemeZamani = DateTime.Now;
                Uretici.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Uretici);
            }

            StatusMessage = "Kaydetme başarılı";
            // The status is set before RequestClose, so the message is already in place when
            // closing is signalled.
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            // Closes without touching the entity or the database.
            RequestClose?.Invoke();
        }
    }
}
