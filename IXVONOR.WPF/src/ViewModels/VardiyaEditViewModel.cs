/*
 * Edits a single shift record and saves it through its own database context and a generic
 * repository. The parameterless constructor prepares a new, active shift, and the other
 * constructor copies Kodu and Aktif from an existing entity. Save requires a code and looks for
 * another record that already has it. If one exists, Save asks the user whether to update that
 * record instead. Otherwise it inserts or updates the edited entity, depending on whether its
 * LogicalRef is 0. RequestClose is raised after a successful save and on cancel.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Core.Entities;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    // ============================================
    // VARDİYA EDİT VIEWMODEL - CRUD DETAY SAYFASI
    // ============================================
    public class VardiyaEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorVardiyalar> _repository;
        
        private IxvonorVardiyalar _vardiya;
        public IxvonorVardiyalar Vardiya
        {
            get { return _vardiya; }
            set { _vardiya = value; OnPropertyChanged("Vardiya"); }
        }
        
        private string _kodu;
        public string Kodu
        {
            get { return _kodu; }
            set { _kodu = value; OnPropertyChanged("Kodu"); }
        }
        
        private bool _aktif;
        public bool Aktif
        {
            get { return _aktif; }
            set { _aktif = value; OnPropertyChanged("Aktif"); }
        }
        
        // VIEW İÇİN CALLBACK
        public event Action RequestClose;
        
        // KOMUTLAR
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        
        /// <summary>
        /// New shifts start with Aktif true. The new entity goes down the insert branch in Save
        /// when its LogicalRef is 0.
        /// </summary>
        public VardiyaEditViewModel()
        {
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorVardiyalar>(_context);
            
            Vardiya = new IxvonorVardiyalar();
            Aktif = true;
            
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }
        public override Task LoadAsync()
        {
 
            return Task.CompletedTask;
        }

        /// <summary>
        /// Kodu and Aktif are copied into separate properties, so the dialog edits those values and
        /// the entity changes only when Save writes them back.
        /// </summary>
        public VardiyaEditViewModel(IxvonorVardiyalar vardiya)
        {
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorVardiyalar>(_context);

            Vardiya = vardiya;
            LoadFromEntity();
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }
        
        private void LoadFromEntity()
        {
            if (Vardiya != null)
            {
                Kodu = Vardiya.Kodu;
                Aktif = Vardiya.Aktif;
            }
        }
        
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(Kodu))
            {
                StatusMessage = "Vardiya kodu zorunludur";
                return;
            }

            // IXVONOR_VARDİYALAR TABLOSUNDA BENZERLİK KONTROLÜ
            var mevcut = _context.Set<IxvonorVardiyalar>().FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != Vardiya.LogicalRef);

            // The duplicate query leaves out the record being edited, so saving a record unchanged
            // does not find itself. For example, if record 5 is renamed to a code that record 7
            // already has, record 7 is found. When the user confirms, record 7 gets the new Aktif
            // value and the update stamp, and record 5 is left unchanged.
            if (mevcut != null)
            {
                // MEVCUT KAYIT BULUNDU - UPDATE MI İSTEDİ YOKSA VERİ Mİ GİRDİ KONTROLÜ
                bool guncelle = OnayMesajWindow.Onayla("Kayıt Mevcut", $"'{Kodu}' kodlu bir vardiya zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",$"EVET, DEVAM ET");

                if (guncelle)
                {
                    // KULLANICI UPDATE OLARAK KABUL EDERSE
                    mevcut.Kodu = Kodu;
                    mevcut.Aktif = Aktif;
                    mevcut.GuncellemeZamani = DateTime.Now;
                    mevcut.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // The record found was loaded through this context, so it is saved directly
                    // with SaveChanges rather than through the repository.
                    _context.SaveChanges();
                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke(); // BAŞARILI OLUNCA KAPANIR
                }
                else
                {
                    // KULLANICI UPDATE EDİLMESİNİ İSTEMEZSE
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                }
            }
            else
            {
                // The form values are written back to the entity only here, after the code check
                // and the duplicate check have passed.
                Vardiya.Kodu = Kodu;
                Vardiya.Aktif = Aktif;

                // A LogicalRef of 0 means the entity has no database row yet. In that case it gets
                // the creation stamp and goes to Add; otherwise it gets the update stamp and goes
                // to Update.
                if (Vardiya.LogicalRef == 0)
                {
                    // KAYIT EKLEME
                    Vardiya.KayitZamani = DateTime.Now;
                    Vardiya.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _repository.Add(Vardiya);
                }
                else
                {
                    // KAYIT GÜNCELLEME
                    Vardiya.GuncellemeZamani = DateTime.Now;
                    Vardiya.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _repository.Update(Vardiya);
                }

                StatusMessage = "Kaydetme başarılı";
                RequestClose?.Invoke(); // KAYIT TAMAMLANINCA OTOMATİK KAPANIR
            }
        }

        private void Cancel()
        {
            RequestClose?.Invoke(); // KAPATMA İSTEĞİ GÖNDER
        }
    }
}
