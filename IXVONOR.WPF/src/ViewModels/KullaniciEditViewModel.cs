/*
 * Drives the add/edit user dialog. The parameterless constructor prepares a blank, active new
 * user, and the other constructor copies an existing user's fields into the form. Save validates a
 * candidate built from the form, checks that the user name is not taken by another record, hashes
 * the password unless it is being kept, then adds or updates through the repository and raises
 * RequestClose. Cancel only raises RequestClose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Validation;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Tek kullanıcı ekleme/düzenleme formu. Şifre forma düz metin girilir, kayıtta
    /// PasswordHasher ile özetlenerek saklanır; düzenlemede şifre boş bırakılırsa eskisi korunur.
    /// </summary>
    public class KullaniciEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorKullanici> _repository;

        private IxvonorKullanici _kullanici;
        private string _adiSoyadi;
        private string _kullaniciAdi;
        private string _sifre;
        private bool _aktif;

        public IxvonorKullanici Kullanici { get => _kullanici; set { _kullanici = value; OnPropertyChanged(nameof(Kullanici)); } }
        public string AdiSoyadi { get => _adiSoyadi; set { _adiSoyadi = value; OnPropertyChanged(nameof(AdiSoyadi)); } }
        public string KullaniciAdi { get => _kullaniciAdi; set { _kullaniciAdi = value; OnPropertyChanged(nameof(KullaniciAdi)); } }
        /// <summary>Yeni şifre (düz metin); PasswordBox'tan code-behind ile gelir.</summary>
        public string Sifre { get => _sifre; set { _sifre = value; OnPropertyChanged(nameof(Sifre)); } }
        public bool Aktif { get => _aktif; set { _aktif = value; OnPropertyChanged(nameof(Aktif)); } }

        /// <summary>
        /// Raised after a successful save and on cancel, to signal the hosting view to close.
        /// </summary>
        public event Action RequestClose;
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public KullaniciEditViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorKullanici>(_context);

            // LogicalRef 0: Save yeni kayıt ekler.
            Kullanici = new IxvonorKullanici();
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so a null argument gives the same blank
        /// new-user form.
        /// </summary>
        public KullaniciEditViewModel(IxvonorKullanici kullanici) : this()
        {
            Kullanici = kullanici ?? new IxvonorKullanici();
            if (kullanici != null)
            {
                AdiSoyadi = kullanici.AdiSoyadi;
                KullaniciAdi = kullanici.KullaniciAdi;
                Aktif = kullanici.Aktif;
                // Saklanan özet forma getirilmez; boş şifre "değiştirme" demektir.
                Sifre = "";
            }
        }

        public override Task LoadAsync() => Task.CompletedTask;

        private void Save()
        {
            // A user counts as new when LogicalRef is 0. The stored password is kept only when
            // editing with an empty password field.
            bool yeni = Kullanici.LogicalRef == 0;
            bool sifreKorunur = !yeni && string.IsNullOrEmpty(Sifre);

            // Validation runs on a throwaway candidate holding the trimmed name, so failed checks
            // leave Kullanici untouched.
            var aday = new IxvonorKullanici { AdiSoyadi = AdiSoyadi, KullaniciAdi = KullaniciAdi?.Trim(), Sifre = Sifre };
            var hatalar = new KullaniciValidator().Validate(aday).Errors;
            // Düzenlemede boş şifre eski şifrenin korunması demektir; boş şifre hatası sayılmaz.
            if (sifreKorunur)
                hatalar = hatalar.Except(PasswordPolicyValidator.Validate(Sifre).Errors).ToList();
            if (hatalar.Count > 0)
            {
                StatusMessage = string.Join("\n", hatalar);
                return;
            }

            int id = Kullanici.LogicalRef;
            string ad = aday.KullaniciAdi;
            // Uniqueness is checked against the database while excluding the record being edited;
            // for a new user id is 0.
            if (_context.Kullanicilar.Any(k => k.KullaniciAdi == ad && k.LogicalRef != id))
            {
                StatusMessage = $"'{ad}' kullanıcı adı zaten kullanılıyor.";
                return;
            }

            try
            {
                Kullanici.AdiSoyadi = AdiSoyadi;
                // The name is stored trimmed, matching the value used in the uniqueness check.
                Kullanici.KullaniciAdi = ad;
                Kullanici.Aktif = Aktif;
                if (!sifreKorunur) Kullanici.Sifre = PasswordHasher.Hash(Sifre);

                int oturum = CurrentUserSession.User?.LogicalRef ?? 0;
                if (yeni)
                {
                    Kullanici.KayitZamani = DateTime.Now;
                    Kullanici.KayitEdenKullanici = oturum;
                    _repository.Add(Kullanici);
                    StatusMessage = "Kullanıcı eklendi";
                }
                else
                {
                    Kullanici.GuncellemeZamani = DateTime.Now;
                    Kullanici.GuncelleyenKullanici = oturum;
                    _repository.Update(Kullanici);
                    StatusMessage = "Kullanıcı güncellendi";
                }
                // Closes only after the repository call succeeds; on an exception the dialog stays
                // open and shows the innermost error message.
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.GetBaseException().Message;
            }
        }

        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
