/*
 * Backs the dialog that adds or edits one permission record for a user. Either constructor opens
 * its own database context from the IxvonorConnection connection string, builds the three commands
 * and fills the active-user picker. The constructor that takes a record also copies that record's
 * user id and flags into the view model's own properties. Save validates the user, copies those
 * properties back onto the record, stamps the time and the current user, and then adds or updates
 * the record through the repository depending on whether its LogicalRef is still zero. Closing is
 * signalled only through RequestClose.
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
using IXVONOR.WPF;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Edit form for one permission record. Flags with their own property here are written back to
    /// the record only on Save; the view binds the others straight to the record (Yetki), so after
    /// Cancel the list reloads the record as it is saved.
    /// </summary>
    public class YetkiEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Each form opens its own context, separate from the list view model's context; the
        /// repository below works through this one.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorYetki> _repository;

        /// <summary>
        /// The record being edited; for a new record it is a fresh entity whose LogicalRef stays 0
        /// until Save adds it.
        /// </summary>
        private IxvonorYetki _yetki;
        /// <summary>
        /// Id of the chosen user; 0 means no user is picked, and Save refuses to run in that state.
        /// </summary>
        private int _kullaniciId;
        /// <summary>
        /// Working copies of the record's flags; they reach Yetki only when Save succeeds in
        /// copying them.
        /// </summary>
        private bool _yonetici;
        private bool _hammaddeGiris;
        private bool _hammaddeDokum;
        private bool _cariSevkIkinciKalite;
        private bool _ikinciKaliteUretim;
        private bool _halGiris;
        private bool _paletBozma;
        private bool _uretim;
        private bool _halUretim;
        private bool _fire;
        private bool _aracYerlestirme;
        private bool _cariSevkMarket;
        private bool _marketUretim;
        private bool _cariSevkHal;
        private bool _raporlar;
        private bool _yapayZeka;

        public IxvonorYetki Yetki { get => _yetki; set { _yetki = value; OnPropertyChanged(nameof(Yetki)); } }
        public int KullaniciId { get => _kullaniciId; set { _kullaniciId = value; OnPropertyChanged(nameof(KullaniciId)); } }
        public bool Yonetici { get => _yonetici; set { _yonetici = value; OnPropertyChanged(nameof(Yonetici)); } }
        public bool HammaddeGiris { get => _hammaddeGiris; set { _hammaddeGiris = value; OnPropertyChanged(nameof(HammaddeGiris)); } }
        public bool HammaddeDokum { get => _hammaddeDokum; set { _hammaddeDokum = value; OnPropertyChanged(nameof(HammaddeDokum)); } }
        public bool CariSevkIkinciKalite { get => _cariSevkIkinciKalite; set { _cariSevkIkinciKalite = value; OnPropertyChanged(nameof(CariSevkIkinciKalite)); } }
        public bool IkinciKaliteUretim { get => _ikinciKaliteUretim; set { _ikinciKaliteUretim = value; OnPropertyChanged(nameof(IkinciKaliteUretim)); } }
        public bool HalGiris { get => _halGiris; set { _halGiris = value; OnPropertyChanged(nameof(HalGiris)); } }
        public bool PaletBozma { get => _paletBozma; set { _paletBozma = value; OnPropertyChanged(nameof(PaletBozma)); } }
        public bool Uretim { get => _uretim; set { _uretim = value; OnPropertyChanged(nameof(Uretim)); } }
        public bool HalUretim { get => _halUretim; set { _halUretim = value; OnPropertyChanged(nameof(HalUretim)); } }
        public bool Fire { get => _fire; set { _fire = value; OnPropertyChanged(nameof(Fire)); } }
        public bool AracYerlestirme { get => _aracYerlestirme; set { _aracYerlestirme = value; OnPropertyChanged(nameof(AracYerlestirme)); } }
        public bool CariSevkMarket { get => _cariSevkMarket; set { _cariSevkMarket = value; OnPropertyChanged(nameof(CariSevkMarket)); } }
        public bool MarketUretim { get => _marketUretim; set { _marketUretim = value; OnPropertyChanged(nameof(MarketUretim)); } }
        public bool CariSevkHal { get => _cariSevkHal; set { _cariSevkHal = value; OnPropertyChanged(nameof(CariSevkHal)); } }
        public bool Raporlar { get => _raporlar; set { _raporlar = value; OnPropertyChanged(nameof(Raporlar)); } }
        public bool YapayZeka { get => _yapayZeka; set { _yapayZeka = value; OnPropertyChanged(nameof(YapayZeka)); } }

        /// <summary>
        /// Raised after a successful save and on cancel; with no subscriber the ?. call does
        /// nothing and the form stays open.
        /// </summary>
        public event Action RequestClose;
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateKullaniciCommand { get; }

        /// <summary>
        /// Active users for the picker, replaced as a whole collection on each LoadLookups so that
        /// a newly created user appears.
        /// </summary>
        private ObservableCollection<KullaniciDisplayItem> _kullaniciList;
        public ObservableCollection<KullaniciDisplayItem> KullaniciList
        {
            get => _kullaniciList;
            set { _kullaniciList = value; OnPropertyChanged(nameof(KullaniciList)); }
        }

        /// <summary>
        /// Sets up a new record: all flags start false and KullaniciId starts at 0.
        /// </summary>
        public YetkiEditViewModel()
        {
            // Needs an IxvonorConnection entry in the application configuration.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorYetki>(_context);

            Yetki = new IxvonorYetki();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateKullaniciCommand = new RelayCommand(QuickCreateKullanici);
            
            LoadLookups();
        }

        /// <summary>
        /// A null argument behaves like the parameterless constructor; otherwise the passed
        /// instance itself becomes Yetki, so any edits land on the caller's object.
        /// </summary>
        public YetkiEditViewModel(IxvonorYetki yetki)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorYetki>(_context);

            Yetki = yetki ?? new IxvonorYetki();

            // Seeding only from a real record keeps every flag false for a new one.
            if (yetki != null)
            {
                KullaniciId = yetki.KullaniciId;
                Yonetici = yetki.Yonetici;
                HammaddeGiris = yetki.HammaddeGiris;
                HammaddeDokum = yetki.HammaddeDokum;
                CariSevkIkinciKalite = yetki.CariSevkIkinciKalite;
                IkinciKaliteUretim = yetki.IkinciKaliteUretim;
                HalGiris = yetki.HalGiris;
                PaletBozma = yetki.PaletBozma;
                Uretim = yetki.Uretim;
                HalUretim = yetki.HalUretim;
                Fire = yetki.Fire;
                AracYerlestirme = yetki.AracYerlestirme;
                CariSevkMarket = yetki.CariSevkMarket;
                MarketUretim = yetki.MarketUretim;
                CariSevkHal = yetki.CariSevkHal;
                Raporlar = yetki.Raporlar;
                YapayZeka = yetki.YapayZeka;
            }

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateKullaniciCommand = new RelayCommand(QuickCreateKullanici);

            LoadLookups();
        }

        /// <summary>
        /// Nothing is loaded here, because the constructors already read the lookups synchronously.
        /// </summary>
        public override async Task LoadAsync()
        {
            await Task.CompletedTask;
        }

        private void LoadLookups()
        {
            try
            {
                // Only active users are listed; the display text is built in memory after ToList,
                // so AdiSoyadi "X" with KullaniciAdi "y" shows as "X (y)".
                var kullanicilar = _context.Kullanicilar
                    .Where(k => k.Aktif)
                    .ToList()
                    .Select(k => new KullaniciDisplayItem
                    {
                        LogicalRef = k.LogicalRef,
                        DisplayText = k.AdiSoyadi + " (" + k.KullaniciAdi + ")"
                    })
                    .ToList();
                // If the query throws, this line is skipped and the previous list is kept, which
                // is null the first time.
                KullaniciList = new ObservableCollection<KullaniciDisplayItem>(kullanicilar);
            }
            catch (Exception)
            {
                // Ignore lookup loading errors silently to not block the edit form
            }
        }

        /// <summary>
        /// Opens the user edit dialog modally; only when it returns true is the picker reloaded and
        /// the new user's LogicalRef selected.
        /// </summary>
        private void QuickCreateKullanici()
        {
            var view = new IXVONOR.WPF.Views.KullaniciEditView();
            var vm = new KullaniciEditViewModel();
            view.DataContext = vm;
            if (view.ShowDialog() == true)
            {
                // The reload runs before the selection so that the new id is already in
                // KullaniciList when KullaniciId changes.
                LoadLookups();
                KullaniciId = vm.Kullanici.LogicalRef;
                StatusMessage = "Kullanıcı hızlıca oluşturuldu ve seçildi.";
            }
        }

        /// <summary>
        /// Writes the form back onto Yetki and persists it, closing the dialog only if nothing
        /// throws.
        /// </summary>
        private void Save()
        {
            // 0 is the unset value of KullaniciId, whether for a new record or when no user was
            // picked.
            if (KullaniciId == 0)
            {
                StatusMessage = "Kullanıcı ID boş olamaz";
                return;
            }

            try
            {
                // The copy happens only after validation, so a rejected save leaves the record
                // untouched; if the repository throws, the record keeps these new values.
                Yetki.KullaniciId = KullaniciId;
                Yetki.Yonetici = Yonetici;
                Yetki.HammaddeGiris = HammaddeGiris;
                Yetki.HammaddeDokum = HammaddeDokum;
                Yetki.CariSevkIkinciKalite = CariSevkIkinciKalite;
                Yetki.IkinciKaliteUretim = IkinciKaliteUretim;
                Yetki.HalGiris = HalGiris;
                Yetki.PaletBozma = PaletBozma;
                Yetki.Uretim = Uretim;
                Yetki.HalUretim = HalUretim;
                Yetki.Fire = Fire;
                Yetki.AracYerlestirme = AracYerlestirme;
                Yetki.CariSevkMarket = CariSevkMarket;
                Yetki.MarketUretim = MarketUretim;
                Yetki.CariSevkHal = CariSevkHal;
                Yetki.Raporlar = Raporlar;
                Yetki.YapayZeka = YapayZeka;

                // A zero LogicalRef selects the insert path with creation stamps, and any other
                // value selects the update path with update stamps.
                if (Yetki.LogicalRef == 0)
                {
                    Yetki.KayitZamani = DateTime.Now;
                    // With no signed-in user, the stamp falls back to 0.
                    Yetki.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _repository.Add(Yetki);
                    StatusMessage = "Yetki başarıyla eklendi";
                }
                else
                {
                    Yetki.GuncellemeZamani = DateTime.Now;
                    Yetki.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _repository.Update(Yetki);
                    StatusMessage = "Yetki başarıyla güncellendi";
                }

                // Reached only on success; after an exception the message is shown and the dialog
                // stays open.
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// The flag properties are not copied onto Yetki here, so only a successful Save writes
        /// them back.
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// One entry in the user picker: the id to store in KullaniciId and the text to show for it.
    /// </summary>
    public class KullaniciDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }
}
