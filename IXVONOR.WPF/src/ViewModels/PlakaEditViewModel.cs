/*
 * Backs the dialog that creates or edits one plate record. The parameterless constructor starts a
 * blank active record, and the other copies an existing entity's LojistikId, Kodu and Aktif into
 * bindable properties. Both build their own database context, wire the commands and fill
 * LojistikList with active logistics firms. Edits stay in the properties until Save, which first
 * looks for another plate with the same code, then either updates that other row or writes the
 * properties back into Plaka and inserts or updates it. Save and Cancel end by raising
 * RequestClose, while a failed check leaves the dialog open with a status message.
 */
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;
using System.Configuration;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// One logistics-firm option for the picker: LogicalRef is the value that ends up in
    /// LojistikId, and DisplayText joins code and title as "Kodu - Unvan".
    /// </summary>
    public class LojistikFirmaDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

    /// <summary>
    /// Plaka ekleme/düzenleme ViewModel
    /// </summary>
    public class PlakaEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorPlakalar> _repository;
        private readonly IQuickCreateService _quickCreateService = new QuickCreateService();
        
        private IxvonorPlakalar _plaka;
        public IxvonorPlakalar Plaka
        {
            get => _plaka;
            set { _plaka = value; OnPropertyChanged(nameof(Plaka)); }
        }
        
        private int _lojistikId;
        public int LojistikId
        {
            get => _lojistikId;
            set { _lojistikId = value; OnPropertyChanged(nameof(LojistikId)); }
        }
        
        private string _kodu;
        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }
        
        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        private ObservableCollection<LojistikFirmaDisplayItem> _lojistikList;
        public ObservableCollection<LojistikFirmaDisplayItem> LojistikList
        {
            get => _lojistikList;
            set { _lojistikList = value; OnPropertyChanged(nameof(LojistikList)); }
        }

        /// <summary>
        /// Nothing in this class closes the window itself, so closing depends on a subscriber to
        /// this event.
        /// </summary>
        public event Action RequestClose;
        
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateLojistikCommand { get; }
        
        public PlakaEditViewModel()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPlakalar>(_context);
            Plaka = new IxvonorPlakalar();
            // New records default to active, while the editing constructor takes Aktif from the
            // entity instead.
            Aktif = true;
            
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateLojistikCommand = new RelayCommand(QuickCreateLojistik);
            LoadLookups();
        }

        private void LoadLookups()
        {
            try
            {
                // The Where runs in the database, and the first ToList brings the rows into memory
                // so the text concatenation is done in C# rather than translated to SQL; a firm
                // with Kodu "L01" and Unvan "Ana Depo" shows as "L01 - Ana Depo".
                var list = _context.LojistikFirmalari.Where(f => f.Aktif == true).ToList()
                    .Select(f => new LojistikFirmaDisplayItem
                    {
                        LogicalRef = f.LogicalRef,
                        DisplayText = f.Kodu + " - " + f.Unvan
                    }).ToList();
                // A query failure is swallowed and leaves the previous list, which is null before
                // the first successful load.
                LojistikList = new ObservableCollection<LojistikFirmaDisplayItem>(list);
            }
            catch (Exception) { }
        }

        private void QuickCreateLojistik()
        {
            var newLojistik = _quickCreateService.QuickCreate<IxvonorLojistikFirmasi>("Yeni Lojistik Firması Tanımla");
            // A null result leaves lookups and selection unchanged. The list is reloaded before
            // LojistikId is set so that the new firm's LogicalRef is already among the options
            // when it is selected.
            if (newLojistik != null)
            {
                // Combobox'ı yenile
                LoadLookups();
                
                // Yeni eklenen lojistik firmayı otomatik seç
                LojistikId = newLojistik.LogicalRef;
                StatusMessage = "Lojistik firması hızlıca oluşturuldu ve seçildi.";
            }
        }

        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }
        
        public PlakaEditViewModel(IxvonorPlakalar plaka)
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorPlakalar>(_context);
            Plaka = plaka;
            // Only the properties receive the entity's values here; the entity itself is changed
            // only in Save.
            LoadFromEntity();
            
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateLojistikCommand = new RelayCommand(QuickCreateLojistik);
            LoadLookups();
        }
        
        private void LoadFromEntity()
        {
            // With a null entity the properties keep their defaults: LojistikId 0, Kodu null,
            // Aktif false.
            if (Plaka != null)
            {
                LojistikId = Plaka.LojistikId;
                Kodu = Plaka.Kodu;
                Aktif = Plaka.Aktif;
            }
        }
        
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(Kodu))
            {
                StatusMessage = "Plaka kodu zorunludur";
                return;
            }
            
            // DUPLICATE KONTROLU VE YANLIŞLIKLA LİSTEYE EKLEDİĞİ PLAKA DURUMU
            if (!string.IsNullOrWhiteSpace(Kodu))
            {
                // Exact code match on any other row, which is excluded by LogicalRef; for a new
                // plate (LogicalRef 0) every stored row is compared. Example: editing row 5 to
                // code "34ABC" while row 9 already has "34ABC" finds row 9.
                var existingPlaka = _context.Set<IxvonorPlakalar>().FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != Plaka.LogicalRef);
                if (existingPlaka != null)
                {
                    bool onay = IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Kayıt Mevcut", $"'{Kodu}' kodlu bir plaka zaten mevcut. Mevcut kaydı güncellemek ister misiniz?", "EVET, DEVAM ET");
                    if (onay)
                    {
                        // On confirmation the existing row takes the dialog's LojistikId and Aktif
                        // and is saved directly, but Plaka is not written, so in the example row 9
                        // changes and row 5 keeps its old code.
                        existingPlaka.LojistikId = LojistikId;
                        existingPlaka.Aktif = Aktif;
                        existingPlaka.GuncellemeZamani = DateTime.Now;
                        existingPlaka.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                        
                        _context.SaveChanges();
                        StatusMessage = "Kaydetme başarılı";
                        RequestClose?.Invoke();
                        return;
                    }
                    else
                    {
                        StatusMessage = "Kayıt güncellenmedi (Hata)";
                        return;
                    }
                }
            }

            Plaka.LojistikId = LojistikId;
            Plaka.Kodu = Kodu;
            Plaka.Aktif = Aktif;
            
            // LogicalRef 0 marks a record not yet stored, as with the blank entity from the
            // parameterless constructor; it gets creation stamps and is added, and any other value
            // gets update stamps. Without a logged-in user the audit field stores 0.
            if (Plaka.LogicalRef == 0)
            {
                Plaka.KayitZamani = DateTime.Now;
                Plaka.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Plaka);
            }
            else
            {
                Plaka.GuncellemeZamani = DateTime.Now;
                Plaka.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Plaka);
            }
            
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }
        
        private void Cancel()
        {
            // Discards the property edits, since they were never copied to Plaka.
            RequestClose?.Invoke();
        }
    }
}
