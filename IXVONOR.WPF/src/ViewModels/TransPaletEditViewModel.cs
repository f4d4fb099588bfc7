/*
 * Edit form for a transpalet record's weight and active flag. Each constructor opens its own
 * IxvonorDbContext from the IxvonorConnection connection string and wraps it in a repository; the
 * parameterless one starts a new entity with Aktif true, the other copies the given entity's
 * values into the bound fields. Edits stay in Agirlik and Aktif until Save writes them to an
 * entity, so Cancel leaves the entity untouched. Save requires a positive weight not held by
 * another record before adding or updating.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Configuration;
using System.Linq;
using System.Data.Entity;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class TransPaletEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorTransPaletler> _repository;

        private IxvonorTransPaletler _transPalet;
        private double _agirlik;
        private bool _aktif;

        public IxvonorTransPaletler TransPalet
        {
            get => _transPalet;
            set { _transPalet = value; OnPropertyChanged(nameof(TransPalet)); }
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

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public event Action RequestClose;

        // Varsayılan Constructor (Yeni Kayıt)
        public TransPaletEditViewModel()
        {
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorTransPaletler>(_context);
            TransPalet = new IxvonorTransPaletler();
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        public override Task LoadAsync() => Task.CompletedTask;

        // Düzenleme Constructor'ı
        public TransPaletEditViewModel(IxvonorTransPaletler transPalet)
        {
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorTransPaletler>(_context);
            TransPalet = transPalet;
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// A null entity leaves the fields at their defaults, weight 0 and inactive.
        /// </summary>
        private void LoadFromEntity()
        {
            if (TransPalet != null)
            {
                Agirlik = TransPalet.Agirlik;
                Aktif = TransPalet.Aktif;
            }
        }

        private void Save()
        {
            if (Agirlik <= 0)
            {
                StatusMessage = "Ağırlık 0'dan büyük olmalıdır";
                return;
            }

            // Ağırlık benzersiz mi?
            var mevcut = _context.Set<IxvonorTransPaletler>()
                .FirstOrDefault(x => x.Agirlik == Agirlik && x.LogicalRef != TransPalet.LogicalRef);

            if (mevcut != null)
            {
                // On confirmation the matching record is what gets saved, with this form's values
                // and an update stamp, while the entity being edited is not written. Declining
                // leaves the form open with a status message.
                if (OnayMesajWindow.Onayla("Kayıt Mevcut", $"'{Agirlik:N2}' ağırlıklı bir transpalet zaten mevcut. Mevcut kaydı güncellemek ister misiniz?", "EVET, DEVAM ET"))
                {
                    mevcut.Agirlik = Agirlik;
                    mevcut.Aktif = Aktif;
                    mevcut.GuncellemeZamani = DateTime.Now;
                    mevcut.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _context.SaveChanges();
                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke();
                }
                else
                {
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                }
                return;
            }

            TransPalet.Agirlik = Agirlik;
            TransPalet.Aktif = Aktif;

            // LogicalRef 0 marks a record not yet stored: it gets creation stamps and is added,
            // and any other value gets update stamps; with no session user the stamp is 0.
            if (TransPalet.LogicalRef == 0)
            {
                TransPalet.KayitZamani = DateTime.Now;
                TransPalet.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(TransPalet);
            }
            else
            {
                TransPalet.GuncellemeZamani = DateTime.Now;
                TransPalet.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(TransPalet);
            }

            // Success is reported once the repository call returns; an exception from Add or
            // Update is not caught here, so RequestClose is not raised.
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
