/*
 * Edits one IxvonorSeleler record in a dialog. Both constructors open their own context from the
 * IxvonorConnection connection string. They copy Agirlik and Aktif into bindable properties and
 * fill RenkList with the active Renkler. Save checks the weight and looks for another record with
 * the same weight; it then either updates that record after confirmation or adds or updates the
 * edited record through the repository. Save and Cancel finish by raising RequestClose for the
 * host view.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using Views = IXVONOR.WPF.Views;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;

using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class SeleEditViewModel : BaseViewModel
    {
        /// <summary>
        /// The repository below wraps this same context instance, so the direct SaveChanges call
        /// and the repository calls in Save share one change tracker.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSeleler> _repository;

        /// <summary>
        /// Agirlik and Aktif are edited through separate properties and copied onto this entity
        /// only in Save, so Cancel leaves the entity's fields unchanged.
        /// </summary>
        private IxvonorSeleler _sele;
        public IxvonorSeleler Sele
        {
            get => _sele;
            set
            {
                _sele = value;
                OnPropertyChanged(nameof(Sele));
            }
        }

        private double _agirlik;
        public double Agirlik
        {
            get => _agirlik;
            set
            {
                _agirlik = value;
                OnPropertyChanged(nameof(Agirlik));
            }
        }

        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set
            {
                _aktif = value;
                OnPropertyChanged(nameof(Aktif));
            }
        }

        private ObservableCollection<RenkDisplayItem> _renkList;
        public ObservableCollection<RenkDisplayItem> RenkList
        {
            get => _renkList;
            set
            {
                _renkList = value;
                OnPropertyChanged(nameof(RenkList));
            }
        }

        /// <summary>
        /// Nothing in this class closes the window; it only raises this event after a completed
        /// save or on cancel.
        /// </summary>
        public event Action RequestClose;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public ICommand QuickCreateRenkCommand { get; }

        private readonly Services.IQuickCreateService _quickCreateService = new Services.QuickCreateService();

        /// <summary>
        /// Used for a new record: Sele starts as a fresh entity whose LogicalRef is compared with 0
        /// in Save to choose the add path, and Aktif defaults to true.
        /// </summary>
        public SeleEditViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSeleler>(_context);

            Sele = new IxvonorSeleler();
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);

            LoadLookups();
        }

        /// <summary>
        /// Does no work, because both constructors already load the lookups.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Used for an existing record. If sele is null, LoadFromEntity skips the copy and Agirlik
        /// and Aktif keep their defaults (0 and false).
        /// </summary>
        public SeleEditViewModel(IxvonorSeleler sele)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSeleler>(_context);

            Sele = sele;
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);

            LoadLookups();
        }

        private void LoadFromEntity()
        {
            if (Sele != null)
            {
                Agirlik = Sele.Agirlik;
                Aktif = Sele.Aktif;
            }
        }

        private void LoadLookups()
        {
            try
            {
                // The first ToList runs the query for active colours, so building RenkDisplayItem
                // from LogicalRef and Kodu happens in memory.
                var renkler = _context.Renkler.Where(r => r.Aktif == true).ToList().Select(r => new RenkDisplayItem { LogicalRef = r.LogicalRef, DisplayText = r.Kodu }).ToList();
                // If the query throws, the empty catch leaves RenkList as it was, which is null on
                // the first load.
                RenkList = new ObservableCollection<RenkDisplayItem>(renkler);
            }
            catch(Exception ex) { }
        }

        private void QuickCreateRenk()
        {
            // A non-null result means a colour was created, so the lookups are reloaded to include
            // it.
            var result = _quickCreateService.QuickCreate<IxvonorRenkler>("Yeni Renk Tanımla");
            if (result != null)
            {
                LoadLookups();
                StatusMessage = "Renk hızlıca oluşturuldu.";
            }
        }

        private void Save()
        {
            // Zero and negative weights are rejected before any database access.
            if (Agirlik <= 0)
            {
                StatusMessage = "Ağırlık 0'dan büyük olmalıdır";
                return;
            }

            // Check if another sele with the same weight already exists
            var existingWithSameWeight = _context.Set<IxvonorSeleler>()
                .FirstOrDefault(x => x.Agirlik == Agirlik && x.LogicalRef != Sele.LogicalRef);

            // The query excludes the record itself by LogicalRef, so re-saving an unchanged weight
            // finds no match. A new record with LogicalRef 0 matches any row whose weight is
            // exactly equal.
            if (existingWithSameWeight != null)
            {
                // Equal weight found -> ask user to update the existing record
                var confirmed = OnayMesajWindow.Onayla(
                    "Kayıt Mevcut",
                    $"'{Agirlik:N2}' ağırlıklı bir sele zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",
                    "EVET, DEVAM ET"
                );

                // On confirmation the other matching record takes the current Aktif value and
                // update stamps, and the edited Sele itself is not saved. On refusal the dialog
                // stays open with a status message.
                if (confirmed)
                {
                    existingWithSameWeight.Agirlik = Agirlik;
                    existingWithSameWeight.Aktif = Aktif;
                    existingWithSameWeight.GuncellemeZamani = DateTime.Now;
                    // Falls back to 0 when no user is logged into the session.
                    existingWithSameWeight.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                    _context.SaveChanges();
                    StatusMessage = "Kaydetme başarılı";
                    RequestClose?.Invoke();
                }
                else
                {
                    StatusMessage = "Kayıt güncellenmedi (Hata)";
                }
                // Both branches return here, so the add/update path below never runs when a
                // same-weight record exists.
                return;
            }

            Sele.Agirlik = Agirlik;
            Sele.Aktif = Aktif;

            // LogicalRef 0 marks a record not yet stored. It gets creation stamps and is added;
            // otherwise it gets update stamps and goes through Update.
            if (Sele.LogicalRef == 0)
            {
                Sele.KayitZamani = DateTime.Now;
                Sele.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Sele);
            }
            else
            {
                Sele.GuncellemeZamani = DateTime.Now;
                Sele.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Sele);
            }
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Closes without copying Agirlik or Aktif back onto Sele.
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
