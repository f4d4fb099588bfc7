/*
 * Edits one season record: the parameterless constructor starts a new season with Aktif and
 * Gorunsun on, and the other copies an existing entity into editable properties. Save requires a
 * non-empty code that no other season uses, copies the properties back, stamps creation or update
 * time and user depending on whether LogicalRef is 0, hands the entity to the repository and
 * raises RequestClose. Cancel only raises RequestClose, and each instance opens its own context
 * from the "IxvonorConnection" connection string.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;

namespace IXVONOR.WPF.ViewModels
{
    public class SezonEditViewModel : BaseViewModel
    {
        /// <summary>
        /// The same context backs both the repository and the duplicate-code query in Save.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSezonlar> _repository;

        private IxvonorSezonlar _sezon;
        public IxvonorSezonlar Sezon { get => _sezon; set { _sezon = value; OnPropertyChanged(nameof(Sezon)); } }

        private string _kodu;
        public string Kodu { get => _kodu; set { _kodu = value; OnPropertyChanged(nameof(Kodu)); } }

        private string _adi;
        public string Adi { get => _adi; set { _adi = value; OnPropertyChanged(nameof(Adi)); } }

        private bool _aktif;
        public bool Aktif { get => _aktif; set { _aktif = value; OnPropertyChanged(nameof(Aktif)); } }

        private bool _gorunsun;
        public bool Gorunsun { get => _gorunsun; set { _gorunsun = value; OnPropertyChanged(nameof(Gorunsun)); } }

        public event Action RequestClose;
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public SezonEditViewModel()
        {
            var connStr = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorSezonlar>(_context);
            Sezon = new IxvonorSezonlar();
            Aktif = true;
            Gorunsun = true;
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Sezon refers to the caller's object, so a successful Save writes the edited values into
        /// that same instance.
        /// </summary>
        public SezonEditViewModel(IxvonorSezonlar sezon)
        {
            var connStr = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorSezonlar>(_context);
            Sezon = sezon;
            LoadFromEntity();
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        public override Task LoadAsync() => Task.CompletedTask;

        private void LoadFromEntity()
        {
            if (Sezon != null)
            {
                Kodu = Sezon.Kodu;
                Adi = Sezon.Adi;
                Aktif = Sezon.Aktif;
                Gorunsun = Sezon.Gorunsun;
            }
        }

        private void Save()
        {
            if (string.IsNullOrWhiteSpace(Kodu))
            {
                StatusMessage = "Sezon kodu zorunludur";
                return;
            }

            // The record itself is excluded from the check, so re-saving an existing season with
            // an unchanged code passes.
            var existing = _context.Set<IxvonorSezonlar>().FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != Sezon.LogicalRef);
            if (existing != null)
            {
                StatusMessage = "'" + Kodu + "' kodlu bir sezon zaten mevcut.";
                return;
            }

            // The copy happens only after both checks pass, so a rejected save leaves the entity
            // untouched.
            Sezon.Kodu = Kodu;
            Sezon.Adi = Adi;
            Sezon.Aktif = Aktif;
            Sezon.Gorunsun = Gorunsun;

            var userId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            // A LogicalRef of 0 marks a season not yet stored, which is added. Any other value is
            // updated. The user stamp falls back to 0 when there is no session user.
            if (Sezon.LogicalRef == 0)
            {
                Sezon.KayitZamani = DateTime.Now;
                Sezon.KayitEdenKullanici = userId;
                _repository.Add(Sezon);
            }
            else
            {
                Sezon.GuncellemeZamani = DateTime.Now;
                Sezon.GuncelleyenKullanici = userId;
                _repository.Update(Sezon);
            }

            StatusMessage = "Kaydetme başarılı";
            // Reached only after the repository call returns without an exception.
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
