/*
 * Backs the add/edit dialog for a quality-code record. Each instance opens its own database
 * context and fills a season picker with a raw SQL query. The record's fields are copied into
 * bindable properties, so edits stay off the entity until a save. Save checks the name and then
 * checks the code for a clash with another record. It then overwrites the clashing record after
 * confirmation, inserts a new one, or updates the current one, and raises RequestClose for the
 * hosting window, which Cancel also raises.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF;
using IXVONOR.WPF.Helpers;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class KaliteKoduEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorKaliteKodlari> _repository;
        /// <summary>
        /// The entity being edited. The form properties are copied into it only once Save passes
        /// its checks.
        /// </summary>
        private IxvonorKaliteKodlari _kaliteKodu;
        private string _kodu;
        private int? _sezonId;
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private string _adi;
        private bool _aktif;

        public IxvonorKaliteKodlari KaliteKodu
        {
            get => _kaliteKodu;
            set
            {
                _kaliteKodu = value;
                OnPropertyChanged(nameof(KaliteKodu));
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

        public string Adi
        {
            get => _adi;
            set
            {
                _adi = value;
                OnPropertyChanged(nameof(Adi));
            }
        }

        public int? SezonId
        {
            get => _sezonId;
            set
            {
                _sezonId = value;
                OnPropertyChanged(nameof(SezonId));
            }
        }

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set
            {
                _sezonlar = value;
                OnPropertyChanged(nameof(Sezonlar));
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

        /// <summary>
        /// Raised after a successful save and by Cancel. Nothing here closes a window itself, so
        /// the dialog closes only if its host handles this event.
        /// </summary>
        public event System.Action RequestClose;

        public System.Windows.Input.ICommand SaveCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; }

        public KaliteKoduEditViewModel()
        {
            // Throws before any field is set when the "IxvonorConnection" entry is absent, so the
            // form cannot be built without it.
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorKaliteKodlari>(_context);
            KaliteKodu = new IxvonorKaliteKodlari();
            // Sezonlar must exist before LoadSezonlar runs, because that method clears and refills
            // this collection instead of replacing it.
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            // A new record starts active, while the editing constructor takes Aktif from the
            // entity.
            Aktif = true;

            LoadSezonlar();
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Does nothing, since both constructors already load everything synchronously.
        /// </summary>
        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        public KaliteKoduEditViewModel(IxvonorKaliteKodlari kaliteKodu)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorKaliteKodlari>(_context);
            // This is the caller's own instance, not a copy, so a successful Save writes the
            // edited values into the object the caller holds.
            KaliteKodu = kaliteKodu;
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            LoadFromEntity();
            LoadSezonlar();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void LoadFromEntity()
        {
            // With a null entity the form properties keep their defaults, so Aktif stays false
            // here, unlike in the parameterless constructor.
            if (KaliteKodu == null) return;
            
            Kodu = KaliteKodu.Kodu;
            Adi = KaliteKodu.Adi;
            SezonId = KaliteKodu.SezonId;
            Aktif = KaliteKodu.Aktif;
        }

        private void Save()
        {
            // Validation runs before any field is copied to the entity, so a rejected save leaves
            // the entity unchanged.
            if (string.IsNullOrWhiteSpace(Adi))
            {
                StatusMessage = "Kalite kodu adı zorunludur";
                return;
            }
            
            // Check if unique (Kodu must be unique if filled)
            if (!string.IsNullOrWhiteSpace(Kodu))
            {
                // Excludes the record's own LogicalRef, so saving a record again with its
                // unchanged code is not a clash. Example: editing record 5 with code "A" while
                // record 7 also has "A" finds record 7. A blank Kodu is never compared.
                var existing = _context.Set<IxvonorKaliteKodlari>()
                    .FirstOrDefault(x => x.Kodu == Kodu && x.LogicalRef != KaliteKodu.LogicalRef);

                if (existing != null)
                {
                    bool upsert = IXVONOR.WPF.Views.OnayMesajWindow.Onayla(
                        "Kayıt Mevcut", 
                        $"'{Kodu}' kodlu bir kalite kodu zaten mevcut. Mevcut kaydı güncellemek ister misiniz?", 
                        "EVET, DEVAM ET");

                    // On confirmation the clashing record, not the one being edited, receives the
                    // form values. It was queried through this context without AsNoTracking, so
                    // SaveChanges writes those changes, and KaliteKodu itself is left untouched.
                    if (upsert)
                    {
                        existing.Kodu = Kodu;
                        existing.Adi = Adi;
                        existing.SezonId = SezonId;
                        existing.Aktif = Aktif;
                        existing.GuncellemeZamani = DateTime.Now;
                        existing.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                        _context.SaveChanges();
                        StatusMessage = "Kaydetme başarılı";
                        RequestClose?.Invoke();
                        return;
                    }
                    else
                    {
                        // Declining stops without saving anything and without raising
                        // RequestClose.
                        StatusMessage = "Kayıt güncellenmedi (Hata)";
                        return;
                    }
                }
            }
            
            KaliteKodu.Kodu = Kodu;
            KaliteKodu.Adi = Adi;
            KaliteKodu.SezonId = SezonId;
            KaliteKodu.Aktif = Aktif;
            
            // LogicalRef 0 marks a record never stored. Only then are the creation fields set and
            // Add used; otherwise only the update fields change. A missing session user is
            // recorded as 0.
            if (KaliteKodu.LogicalRef == 0)
            {
                KaliteKodu.KayitZamani = DateTime.Now;
                KaliteKodu.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(KaliteKodu);
            }
            else
            {
                KaliteKodu.GuncellemeZamani = DateTime.Now;
                KaliteKodu.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(KaliteKodu);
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
            // Any exception, including a missing connection string or an unconvertible LOGICALREF,
            // is swallowed by the catch below without a message.
            try
            {
                string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                // Rows are gathered into a local list first, so a failure while reading leaves
                // Sezonlar as it was.
                var sezonlar = new List<SezonDisplayItem>();
                
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Only seasons flagged both AKTIF and GORUNSUN are offered, sorted by code. A
                    // stored SezonId that points at any other season has no matching entry in the
                    // picker.
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sezonlar.Add(new SezonDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DisplayText = reader["KODU"]?.ToString()
                            });
                        }
                    }
                }
                
                Sezonlar.Clear();
                foreach (var s in sezonlar)
                {
                    Sezonlar.Add(s);
                }
            }
            catch (Exception)
            {
                // Sessizce devam et
            }
        }
    }
}
