/*
 * Backs the address edit dialog by copying an address entity's warehouse key, code and active flag
 * into bindable properties and writing them back on save through its own database context. Each
 * constructor opens a new context, wires the commands and loads the current firm's warehouse list.
 * Save validates the code and checks for another row with the same code and warehouse. It then
 * either updates that row after confirmation or adds or updates the edited entity, raising
 * RequestClose on success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;

namespace IXVONOR.WPF.ViewModels
{
    public class AdresEditViewModel : BaseViewModel
    {
        /// <summary>
        /// The context belongs to this view model alone; the warehouse query, the duplicate lookup
        /// and the repository all share it.
        /// </summary>
        private readonly IXVONOR.Data.Context.IxvonorDbContext _context;
        private readonly IXVONOR.Data.Repositories.GenericRepository<IXVONOR.Core.Entities.IxvonorAdresler> _repository;

        /// <summary>
        /// The form never edits this entity directly: its values reach the bound properties in
        /// LoadFromEntity and are written back only in Save.
        /// </summary>
        private IXVONOR.Core.Entities.IxvonorAdresler _adres;
        public IXVONOR.Core.Entities.IxvonorAdresler Adres
        {
            get => _adres;
            set { _adres = value; OnPropertyChanged("Adres"); }
        }

        private int _depoId;
        public int DepoId
        {
            get => _depoId;
            set { _depoId = value; OnPropertyChanged("DepoId"); }
        }

        private string _code;
        public string Code
        {
            get => _code;
            set { _code = value; OnPropertyChanged("Code"); }
        }

        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged("Aktif"); }
        }

        /// <summary>
        /// Filled by LoadLookups; it stays null when that query fails.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DepoDto> _depoList;
        public System.Collections.ObjectModel.ObservableCollection<DepoDto> DepoList
        {
            get => _depoList;
            set { _depoList = value; OnPropertyChanged("DepoList"); }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Raised after a successful save and on cancel; a failed validation or a declined
        /// confirmation does not raise it.
        /// </summary>
        public event Action RequestClose;

        public AdresEditViewModel()
        {
            // Throws if the IxvonorConnection entry is missing from the config file; nothing here
            // catches it.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorAdresler>(_context);

            // Yeni kayıt oluştur
            Adres = new IxvonorAdresler();

            // New addresses start active; the other constructor takes Aktif from the entity
            // instead.
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);

            LoadLookups();
        }

        /// <summary>
        /// Lookup verilerini yükle (Depo listesi)
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                // The firm number selects which warehouse view is read, falling back to 126 when
                // none is selected; firm 5, for example, reads VIEW_IXVONOR_DEPOLAR_5.
                var firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                var depoList = _context.Database.SqlQuery<DepoDto>(
                    $"SELECT {SqlQueryHelper.GetSelectColumns<DepoDto>("DisplayText")} FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}").ToList();
                DepoList = new System.Collections.ObjectModel.ObservableCollection<DepoDto>(depoList);

                StatusMessage = $"{DepoList.Count} depo yüklendi";
            }
            catch (Exception ex)
            {
                // Errors go to the status line instead of being thrown, so the dialog still opens,
                // with DepoList left unset.
                StatusMessage = $"Depo yükleme hatası: {ex.Message}";
            }
        }

        /// <summary>
        /// Nothing is loaded here because the constructors already load the lookups synchronously.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
        
        /// <summary>
        /// The caller's entity instance is kept, not copied, so Save writes onto that same object.
        /// </summary>
        public AdresEditViewModel(IxvonorAdresler adres)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorAdresler>(_context);

            Adres = adres;
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);

            LoadLookups();
        }

        private void LoadFromEntity()
        {
            // With a null entity the bound fields keep their defaults, including Aktif as false.
            if (Adres != null)
            {
                DepoId = Adres.DepoId;
                Code = Adres.Code;
                Aktif = Adres.Aktif;
            }
        }

        private void Save()
        {
            // Validasyon
            if (string.IsNullOrWhiteSpace(Code))
            {
                StatusMessage = "Adres kodu zorunludur";
                return;
            }
            
            // Mükerrer kontrol (Kod + DepoId)
            var existing = _context.Set<IxvonorAdresler>().FirstOrDefault(x => x.Code == Code && x.DepoId == DepoId && x.LogicalRef != Adres.LogicalRef);
            if (existing != null)
            {
                // Mevcut kayıt varsa ve farklı bir kayıtsa (veya pasifse)
                // Onay sor
                bool confirmed = IXVONOR.WPF.Views.OnayMesajWindow.Onayla(
                    "Kayıt Mevcut", 
                    $"'{Code}' kodlu ve '{DepoId}' depolu bir adres zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",
                    "EVET, DEVAM ET");

                // On confirmation the other row, not the edited entity, receives the values and is
                // saved directly through the context; the edited entity is left unsaved.
                if (confirmed)
                {
                    // Mevcut kaydı güncelle
                    existing.DepoId = DepoId;
                    existing.Code = Code;
                    existing.Aktif = Aktif;
                    existing.GuncellemeZamani = DateTime.Now;
                    // With no session user the editor is recorded as 0.
                    existing.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                    
                    _context.SaveChanges();
                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke();
                }
                else
                {
                    // A declined confirmation leaves the dialog open.
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                }
                return;
            }

            Adres.DepoId = DepoId;
            Adres.Code = Code;
            Adres.Aktif = Aktif;

            // A LogicalRef of 0 marks an entity not yet stored, so it gets creation stamps and is
            // added; otherwise it gets update stamps and is updated.
            if (Adres.LogicalRef == 0)
            {
                Adres.KayitZamani = DateTime.Now;
                Adres.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Adres);
            }
            else
            {
                Adres.GuncellemeZamani = DateTime.Now;
                Adres.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Adres);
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
