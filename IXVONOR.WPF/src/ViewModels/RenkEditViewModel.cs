/*
 * A dialog model that edits an existing colour record or creates a new one. Each constructor opens
 * its own DbContext and copies the entity's values into editable properties. It also fills the
 * season dropdown through a raw SQL query. Save requires a non-blank code and looks for another
 * record with the same code and season. If one exists, the user may update it instead. Otherwise
 * the edited values are written back to Renk, which is added when its LogicalRef is 0 and updated
 * otherwise. RequestClose is then raised so the view can close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Configuration;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Core.Entities;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for single Renk edit/add operation
    /// </summary>
    public class RenkEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Created per instance, separate from any context the caller holds; the duplicate check
        /// and the confirmed update both go through it directly.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorRenkler> _repository;
        /// <summary>
        /// The entity that Save finally writes. The editable properties below are copies, so the
        /// entity changes only when Save passes its checks.
        /// </summary>
        private IxvonorRenkler _renk;

        // Editable Properties
        private string _kodu;
        private int? _sezonId;
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private bool _aktif;

        /// <summary>
        /// Current Renk being edited
        /// </summary>
        public IxvonorRenkler Renk
        {
            get => _renk;
            set
            {
                _renk = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Color code
        /// </summary>
        public string Kodu
        {
            get => _kodu;
            set
            {
                _kodu = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Season reference (optional)
        /// </summary>
        public int? SezonId
        {
            get => _sezonId;
            set
            {
                _sezonId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Seasons list
        /// </summary>
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set
            {
                _sezonlar = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Active status
        /// </summary>
        public bool Aktif
        {
            get => _aktif;
            set
            {
                _aktif = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Action to request window close
        /// </summary>
        public event Action RequestClose;

        // Commands
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Default constructor - XAML Designer için
        /// </summary>
        public RenkEditViewModel()
        {
            // Initialize Database Context
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            // A missing "IxvonorConnection" entry makes the indexer return null, and reading
            // ConnectionString then throws a NullReferenceException.
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorRenkler>(_context);

            // A fresh entity has LogicalRef 0, which Save treats as the signal to insert rather
            // than update.
            Renk = new IxvonorRenkler();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            // New colours start active; the other constructor takes Aktif from the entity instead.
            Aktif = true;

            // Load Seasons for Dropdown
            LoadSezonlar();

            // Commands
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Nothing to load asynchronously: both constructors already load the data synchronously.
        /// </summary>
        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Constructor with Renk entity
        /// </summary>
        public RenkEditViewModel(IxvonorRenkler renk)
        {
            // Initialize Database Context
            string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connString);
            _repository = new GenericRepository<IxvonorRenkler>(_context);

            // Initialize Renk
            Renk = renk;

            // Initialize Collections
            Sezonlar = new ObservableCollection<SezonDisplayItem>();

            // Initialize Entity into Editable Properties
            LoadFromEntity();

            // Load Seasons for Dropdown
            LoadSezonlar();

            // Commands
            SaveCommand = new RelayCommand(Save);
            // Commands are created last, after the entity values and the seasons are in place.
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// With a null entity, Kodu and SezonId stay null and Aktif stays false, because this
        /// constructor does not default Aktif to true.
        /// </summary>
        private void LoadFromEntity()
        {
            if (Renk != null)
            {
                Kodu = Renk.Kodu;
                SezonId = Renk.SezonId;
                Aktif = Renk.Aktif;
            }
        }
        
        private void Save()
{
    // Blank or whitespace-only codes are rejected. The code is not trimmed, so " A" and "A" are
    // stored and compared as different codes.
    if (string.IsNullOrWhiteSpace(Kodu))
    {
        StatusMessage = "Renk kodu zorunludur";
        return;
    }

    // Unique kontrolü: Aynı sezondaki aynı kod/obje var mı?
    var existing = _context.Set<IxvonorRenkler>()
        .FirstOrDefault(x => x.Kodu == this.Kodu && x.SezonId == this.SezonId && x.LogicalRef != Renk.LogicalRef);

    // The query excludes the record's own LogicalRef, so re-saving an unchanged code does not
    // match itself. For a new record with LogicalRef 0, any other row with that code and season
    // counts as a match.
    if (existing != null)
    {
        // On confirmation, the other matching record is updated instead and Renk is left
        // untouched, so no second row with the same code and season is written.
        if (OnayMesajWindow.Onayla("Kayıt Mevcut", $"Bu sezonda '{Kodu}' kodlu bir renk zaten mevcut. Mevcut kaydı güncellemek ister misiniz?", "EVET, DEVAM ET"))
        {
            existing.Kodu = Kodu;
            existing.SezonId = SezonId;
            existing.Aktif = Aktif;
            existing.GuncellemeZamani = DateTime.Now;
            existing.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
            // Saved through the context, not the repository, because existing was loaded by this
            // same context and is tracked by it.
            _context.SaveChanges();
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
            return;
        }
        else
        {
            // Declining leaves both records unchanged and keeps the dialog open.
            StatusMessage = "Kayıt güncellenmedi (Hata)";
            return;
        }
    }

    // Values reach the entity only after validation and the duplicate check, so an early return
    // leaves Renk as it was.
    Renk.Kodu = Kodu;
    Renk.SezonId = SezonId;
    Renk.Aktif = Aktif;

    // LogicalRef 0 means the record is not stored yet, so it is inserted with a creation stamp;
    // otherwise only the update stamp is set. With no logged-in user, the user reference is 0.
    if (Renk.LogicalRef == 0)
    {
        Renk.KayitZamani = DateTime.Now;
        Renk.KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
        _repository.Add(Renk);
    }
    else
    {
        Renk.GuncellemeZamani = DateTime.Now;
        Renk.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
        _repository.Update(Renk);
    }

    StatusMessage = "Kaydetme başarılı";
    RequestClose?.Invoke();
}

        /// <summary>
        /// Closes without writing anything. Because edits live in the copied properties, the entity
        /// passed in keeps its original values.
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Reads active, visible seasons ordered by KODU into a temporary list first. The bound
        /// collection is cleared only after the whole read succeeds.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                string connString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var sezonlar = new List<SezonDisplayItem>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connString))
                {
                    conn.Open();
                    string sql = "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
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

                // Clearing and refilling the same collection keeps the ComboBox bound to it. Any
                // exception, including a NULL LOGICALREF that Convert.ToInt32 cannot convert,
                // skips this step.
                Sezonlar.Clear();
                foreach (var s in sezonlar)
                    Sezonlar.Add(s);
            }
            catch (Exception)
            {
                // Sezonlar yüklenemezse sessizce geç, ComboBox boş kalır
            }
        }
    }
}
