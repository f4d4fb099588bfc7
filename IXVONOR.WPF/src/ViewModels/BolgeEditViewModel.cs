/*
 * Backs the add/edit dialog for a region record. The parameterless constructor starts a new,
 * active record; the other copies an existing entity's values into editable properties. Save
 * requires a name and checks whether another record already uses the code; with the user's consent
 * it overwrites that record instead. Otherwise it adds or updates this record depending on whether
 * LogicalRef is 0. Seasons for the picker come from a direct SQL query, and RequestClose tells the
 * view to close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class BolgeEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Each instance owns its own context. The repository and the duplicate-code lookup both
        /// use it, so the entity found there is tracked, and SaveChanges persists edits to it.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorBolgeler> _repository;

        // ── Fields ──
        private IxvonorBolgeler _bolge;
        public IxvonorBolgeler Bolge { get => _bolge; set { _bolge = value; OnPropertyChanged(nameof(Bolge)); } }

        private string _kodu;
        public string Kodu { get => _kodu; set { _kodu = value; OnPropertyChanged(nameof(Kodu)); } }

        private string _adi;
        public string Adi { get => _adi; set { _adi = value; OnPropertyChanged(nameof(Adi)); } }

        private int? _sezonId;
        public int? SezonId { get => _sezonId; set { _sezonId = value; OnPropertyChanged(nameof(SezonId)); } }

        private ObservableCollection<SezonDisplayItem> _sezonlar;
        public ObservableCollection<SezonDisplayItem> Sezonlar { get => _sezonlar; set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); } }

        private bool _aktif;
        public bool Aktif { get => _aktif; set { _aktif = value; OnPropertyChanged(nameof(Aktif)); } }

        // ── Events ──
        public event Action RequestClose;

        // ── Commands ──
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        // ── Constructors ──
        public BolgeEditViewModel()
        {
            // Reads the IxvonorConnection entry from the app config; a missing entry throws here,
            // before the dialog can open.
            var connStr = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IXVONOR.Data.Context.IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorBolgeler>(_context);
            // A fresh entity, which Save treats as new while its LogicalRef is 0.
            Bolge = new IxvonorBolgeler();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            Aktif = true;
            LoadSezonlar();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// There is nothing to load asynchronously; both constructors fill the fields and seasons
        /// themselves.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync() => System.Threading.Tasks.Task.CompletedTask;

        public BolgeEditViewModel(IxvonorBolgeler bolge)
        {
            var connStr = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IXVONOR.Data.Context.IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorBolgeler>(_context);
            Bolge = bolge;
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            // Copies the entity's values into the bound properties, so edits stay off the entity
            // until Save.
            LoadFromEntity();
            LoadSezonlar();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void LoadFromEntity()
        {
            // With a null entity, the fields keep their defaults.
            if (Bolge == null) return;
            Kodu = Bolge.Kodu;
            Adi = Bolge.Adi;
            SezonId = Bolge.SezonId;
            Aktif = Bolge.Aktif;
        }

        private void Save()
        {
            // Only the name is required; an empty code skips the duplicate check below.
            if (string.IsNullOrWhiteSpace(Adi))
            {
                StatusMessage = "Bölge adı zorunludur";
                return;
            }

            // Aynı kod mevcut ve farklı kayıt mı?
            if (!string.IsNullOrWhiteSpace(Kodu))
            {
                // Looks for another record with the same code. Excluding the current LogicalRef
                // means a record never clashes with itself, while a new record (LogicalRef 0)
                // clashes with any match.
                var existing = _context.Set<IxvonorBolgeler>()
                    .FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != Bolge.LogicalRef);
                if (existing != null)
                {
                    if (Views.OnayMesajWindow.Onayla(
                            "Kayıt Mevcut",
                            $"'{Kodu}' kodlu bir bölge zaten mevcut. Mevcut kaydı güncellemek ister misiniz?",
                            "EVET, DEVAM ET"))
                    {
                        // On consent, the form's values are written to the existing record, not to
                        // Bolge, and the dialog closes. When editing record A with record B's
                        // code, B is updated and A stays unchanged.
                        existing.Kodu = Kodu;
                        existing.Adi = Adi;
                        existing.SezonId = SezonId;
                        existing.Aktif = Aktif;
                        existing.GuncellemeZamani = DateTime.Now;
                        existing.GuncelleyenKullanici =
                            IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                        _context.SaveChanges();
                        StatusMessage = "Kaydetme başarılı";
                        RequestClose?.Invoke();
                        return;
                    }
                    else
                    {
                        // On refusal, nothing is saved and the dialog stays open.
                        StatusMessage = "Kayıt güncellenmedi (Hata)";
                        return;
                    }
                }
            }

            Bolge.Kodu = Kodu;
            Bolge.Adi = Adi;
            Bolge.SezonId = SezonId;
            Bolge.Aktif = Aktif;

            // LogicalRef 0 means an insert with creation stamps; otherwise it is an update with
            // modification stamps. With no logged-in user, the user reference is stored as 0.
            if (Bolge.LogicalRef == 0)
            {
                Bolge.KayitZamani = DateTime.Now;
                Bolge.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Bolge);
            }
            else
            {
                Bolge.GuncellemeZamani = DateTime.Now;
                Bolge.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Bolge);
            }

            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            RequestClose?.Invoke();
        }

        private void LoadSezonlar()
        {
            // Only active, visible seasons are offered, ordered by code; any error is swallowed
            // and the list stays empty.
            try
            {
                var connStr = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var list = new List<SezonDisplayItem>();
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read())
                            list.Add(new SezonDisplayItem { LogicalRef = Convert.ToInt32(dr["LOGICALREF"]), DisplayText = dr["KODU"]?.ToString() });
                }
                Sezonlar.Clear();
                foreach (var item in list) Sezonlar.Add(item);
            }
            catch (Exception) { /* sessiz */ }
        }
    }
}
