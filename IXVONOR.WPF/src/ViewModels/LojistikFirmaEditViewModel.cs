/*
 * Edits or creates a logistics company record behind a dialog, keeping the entity plus copies of
 * its editable fields as bindable properties. The parameterless constructor starts a new active
 * record; the other copies an existing entity's fields into the properties. Save validates the
 * title, looks for another record with the same code and either updates that record after
 * confirmation or writes the form values back into Firma and adds or updates it through the
 * repository. Each instance opens its own context from the IxvonorConnection connection string.
 */
using System;
using System.Configuration;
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
    public class LojistikFirmaEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorLojistikFirmasi> _repository;

        public LojistikFirmaEditViewModel()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorLojistikFirmasi>(_context);
            Firma = new IxvonorLojistikFirmasi();
            // A new record starts as active.
            Aktif = true;
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Save later writes back into this same object, so the caller's instance changes too.
        /// </summary>
        public LojistikFirmaEditViewModel(IxvonorLojistikFirmasi firma)
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorLojistikFirmasi>(_context);
            
            Firma = firma;
            LoadFromEntity();
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        private IxvonorLojistikFirmasi _firma;
        public IxvonorLojistikFirmasi Firma
        {
            get => _firma;
            set { _firma = value; OnPropertyChanged(nameof(Firma)); }
        }

        private string _kodu;
        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }

        private string _unvan;
        public string Unvan
        {
            get => _unvan;
            set { _unvan = value; OnPropertyChanged(nameof(Unvan)); }
        }

        private string _aciklama;
        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }

        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// A null entity leaves every field at its default.
        /// </summary>
        private void LoadFromEntity()
        {
            if (Firma != null)
            {
                Kodu = Firma.Kodu;
                Unvan = Firma.Unvan;
                Aciklama = Firma.Aciklama;
                Aktif = Firma.Aktif;
            }
        }

        private void Save()
        {
            // The title is required; the code is optional.
            if (string.IsNullOrWhiteSpace(Unvan))
            {
                StatusMessage = "Firma ünvanı zorunludur";
                return;
            }

            // The check excludes the record being edited by LogicalRef; a new record has
            // LogicalRef 0, so any row with this code counts as a duplicate.
            if (!string.IsNullOrWhiteSpace(Kodu))
            {
                var existingFirma = _context.Set<IxvonorLojistikFirmasi>()
                    .FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != Firma.LogicalRef);

                if (existingFirma != null)
                {
                    bool onay = OnayMesajWindow.Onayla("Kayıt Mevcut", 
                        $"'{Kodu}' kodlu bir lojistik firması zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",
                        "EVET, DEVAM ET");

                    // On confirm the other record gets this form's title, description and active
                    // flag, and Firma itself is not saved.
                    if (onay)
                    {
                        existingFirma.Unvan = Unvan;
                        existingFirma.Aciklama = Aciklama;
                        existingFirma.Aktif = Aktif;
                        existingFirma.GuncellemeZamani = DateTime.Now;
                        existingFirma.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                        _context.SaveChanges();

                        StatusMessage = "Kaydetme başarılı";
                        RequestClose?.Invoke();
                    }
                    else
                    {
                        // Declining writes nothing and keeps the dialog open.
                        StatusMessage = "Kayıt güncellenmedi (Hata)";
                    }
                    return;
                }
            }

            // Form values reach the entity only here, after validation, so a rejected save leaves
            // Firma unchanged.
            Firma.Kodu = Kodu;
            Firma.Unvan = Unvan;
            Firma.Aciklama = Aciklama;
            Firma.Aktif = Aktif;

            // LogicalRef 0 marks a record not yet stored; it chooses between insert and update and
            // which audit fields are stamped.
            if (Firma.LogicalRef == 0)
            {
                Firma.KayitZamani = DateTime.Now;
                // The user reference falls back to 0 when the session has no user.
                Firma.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Firma);
            }
            else
            {
                Firma.GuncellemeZamani = DateTime.Now;
                Firma.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Firma);
            }
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            // Closes without writing; the form values were never copied into Firma.
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Raised after a successful save or a cancel so the owner can close the dialog.
        /// </summary>
        public event Action RequestClose;
    }
}
