/*
 * Backs the machine add/edit form. The form binds to Adi, Kodu and Aktif, which are copies of the
 * entity's fields, and Save writes them back only after validation. Each instance opens its own
 * database context from the IxvonorConnection connection string and loads active varieties into
 * CesitList, reloading them after a quick create. Save first requires a name, then looks for
 * another machine with the same code and, if the user confirms, updates that record instead. After
 * a successful save, Save sets StatusMessage and raises RequestClose, which Cancel also raises.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Makine Ekleme/Düzenleme ViewModel
    /// </summary>
    public class MakineEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Owned by this view model. The duplicate lookup, the variety lookup and the repository
        /// all use this same context, so the entities it returns are tracked by it.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorMakineler> _repository;
        /// <summary>
        /// The entity that Save fills in. The form edits Adi, Kodu and Aktif instead, so the entity
        /// stays unchanged until Save copies those values over.
        /// </summary>
        private IxvonorMakineler _makine;
        private string _adi;
        private string _kodu;
        private bool _aktif;
        private ObservableCollection<CesitDisplayItem> _cesitList;
        private readonly Services.IQuickCreateService _quickCreateService = new Services.QuickCreateService();

        /// <summary>
        /// Düzenlenen makine entity
        /// </summary>
        public IxvonorMakineler Makine
        {
            get => _makine;
            set
            {
                _makine = value;
                OnPropertyChanged(nameof(Makine));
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

        public string Kodu
        {
            get => _kodu;
            set
            {
                _kodu = value;
                OnPropertyChanged(nameof(Kodu));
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

        public ObservableCollection<CesitDisplayItem> CesitList
        {
            get => _cesitList;
            set
            {
                _cesitList = value;
                OnPropertyChanged(nameof(CesitList));
            }
        }

        #region Commands

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateCesitCommand { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Yeni makine ekleme için constructor
        /// </summary>
        public MakineEditViewModel()
        {
            var dbPath = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(dbPath);
            _repository = new GenericRepository<IxvonorMakineler>(_context);

            // Save adds rather than updates while the entity's LogicalRef is zero. Aktif defaults
            // to true only in this new-machine constructor.
            Makine = new IxvonorMakineler();
            Aktif = true;

            // Commands oluştur
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateCesitCommand = new RelayCommand(QuickCreateCesit);

            // Lookup verilerini yükle
            LoadLookups();
        }

        /// <summary>
        /// Returns at once because both constructors already load everything the form needs.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Düzenleme için constructor
        /// </summary>
        /// <param name="makine">Düzenlenecek makine</param>
        public MakineEditViewModel(IxvonorMakineler makine)
        {
            var dbPath = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(dbPath);
            _repository = new GenericRepository<IxvonorMakineler>(_context);

            // The passed entity is kept as is and the form fields are copied from it, so Cancel
            // leaves its values untouched.
            Makine = makine;
            LoadFromEntity();

            // Commands oluştur
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateCesitCommand = new RelayCommand(QuickCreateCesit);

            // Lookup verilerini yükle
            LoadLookups();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Entity'den form verilerini doldur
        /// </summary>
        private void LoadFromEntity()
        {
            // A null entity leaves the form fields at their defaults, so Aktif stays false.
            if (Makine != null)
            {
                Adi = Makine.Adi;
                Kodu = Makine.Kodu;
                Aktif = Makine.Aktif;
            }
        }

        private void LoadLookups()
        {
            // Any exception is swallowed and leaves CesitList as it was, which means it stays null
            // if the constructor's first load fails.
            try
            {
                // ToList runs the filtered query first, so the interpolated display text is built
                // in memory. A variety with Kodu C01 and Adi Elma shows as "C01 - Elma" and keeps
                // its LogicalRef as the value.
                var cesitler = _context.Cesitler
                    .Where(c => c.Aktif == true)
                    .ToList()
                    .Select(c => new CesitDisplayItem
                    {
                        LogicalRef = c.LogicalRef,
                        DisplayText = $"{c.Kodu} - {c.Adi}"
                    })
                    .ToList();

                // The list is replaced rather than cleared, so bindings pick up the new collection
                // through the property change.
                CesitList = new ObservableCollection<CesitDisplayItem>(cesitler);
            }
            catch (System.Exception) { }
        }

        private void QuickCreateCesit()
        {
            // Only a non-null result counts as created. In that case the whole lookup list is
            // reloaded so the new variety appears.
            var newCesit = _quickCreateService.QuickCreate<IxvonorCesitler>("Yeni Çeşit Tanımla");
            if (newCesit != null)
            {
                LoadLookups(); // Refresh the list
                StatusMessage = "Çeşit hızlıca oluşturuldu.";
            }
        }

        /// <summary>
        /// IXVONOR.Makineler - Kaydet komutu
        /// </summary>
        private void Save()
        {
            // Validasyonlar
            if (string.IsNullOrWhiteSpace(Adi))
            {
                // A name made only of whitespace is also rejected, and nothing is written.
                StatusMessage = "Makine adı zorunludur";
                return;
            }

            // Duplicate Kontrolü (Kodu benzersiz olmalı)
            if (!string.IsNullOrWhiteSpace(Kodu))
            {
                // The code check skips the record being edited by comparing LogicalRef. Editing
                // machine 5 with code M1 ignores row 5 but finds row 9 if it also has M1. An empty
                // or blank code skips the check entirely.
                var existing = _context.Set<IxvonorMakineler>()
                    .FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != Makine.LogicalRef);

                if (existing != null)
                {
                    if (Views.OnayMesajWindow.Onayla(
                        "Kayıt Mevcut",
                        $"'{Kodu}' kodlu bir makine zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",
                        "EVET, DEVAM ET"))
                    {
                        // On confirmation, the found row gets the form values and is saved through
                        // this context's SaveChanges, since it was loaded tracked. Makine itself
                        // is neither changed nor saved on this path.
                        existing.Adi = Adi;
                        existing.Kodu = Kodu;
                        existing.Aktif = Aktif;
                        existing.GuncellemeZamani = System.DateTime.Now;
                        existing.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                        _context.SaveChanges();

                        StatusMessage = "Kaydetme başarılı";
                        RequestClose?.Invoke();
                        return;
                    }

                    // Declining leaves both records unchanged and keeps the form open.
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                    return;
                }
            }

            // Entity'e Form verilerini aktar
            Makine.Adi = Adi;
            Makine.Kodu = Kodu;
            Makine.Aktif = Aktif;

            // A LogicalRef of zero marks a machine that is not yet stored, so it gets creation
            // stamps and is added. Otherwise only the update stamps change. With no user session,
            // user reference zero is recorded.
            if (Makine.LogicalRef == 0)
            {
                Makine.KayitZamani = System.DateTime.Now;
                Makine.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Makine);
            }
            else
            {
                Makine.GuncellemeZamani = System.DateTime.Now;
                Makine.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Makine);
            }

            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Düzenleme iptal et
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Raised after a successful save and on cancel. With no subscriber, the null-conditional
        /// call does nothing.
        /// </summary>
        public event System.Action RequestClose;

        #endregion
    }
}
