/*
 * Backs the add/edit form for a single IxvonorCesitler record. Each instance opens its own
 * IxvonorDbContext from the IxvonorConnection connection string. The form values live in separate
 * properties and are copied onto the entity only when Save runs, so Cancel leaves the entity
 * unchanged. Both constructors fill the lookups: season choices come from a plain SQL query and
 * colour choices come through the context. Save either updates another record with the same Kodu
 * and SezonId after the user confirms, or adds or updates Cesit through the repository, and then
 * raises RequestClose.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;

namespace IXVONOR.WPF.ViewModels
{
    public class CesitEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared by the repository, LoadLookups and the duplicate query in Save, so an entity
        /// found by that query is tracked here and SaveChanges persists the edits made to it.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorCesitler> _repository;

        /// <summary>
        /// Entity being edited; the parameterless constructor creates a new instance with
        /// LogicalRef 0, which Save treats as an insert.
        /// </summary>
        private IxvonorCesitler _cesit;
        /// <summary>
        /// Form-side copies of the entity's fields; bound controls change these, not Cesit, until
        /// Save copies them across.
        /// </summary>
        private string _kodu;
        private string _adi;
        private int? _renkId;
        private int? _sezonId;
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private bool _aktif;

        private ObservableCollection<RenkDisplayItem> _renkList;

        public IxvonorCesitler Cesit
        {
            get => _cesit;
            set { _cesit = value; OnPropertyChanged(nameof(Cesit)); }
        }

        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }

        public string Adi
        {
            get => _adi;
            set { _adi = value; OnPropertyChanged(nameof(Adi)); }
        }

        public int? SezonId
        {
            get => _sezonId;
            set { _sezonId = value; OnPropertyChanged(nameof(SezonId)); }
        }

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        public int? RenkId
        {
            get => _renkId;
            set { _renkId = value; OnPropertyChanged(nameof(RenkId)); }
        }

        public ObservableCollection<RenkDisplayItem> RenkList
        {
            get => _renkList;
            set { _renkList = value; OnPropertyChanged(nameof(RenkList)); }
        }

        /// <summary>
        /// Raised after a successful save and on cancel; closing the view is left to whoever
        /// subscribes.
        /// </summary>
        public event Action RequestClose;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand QuickCreateRenkCommand { get; }
        /// <summary>
        /// QuickCreateRenk uses this service to show a creation dialog for IxvonorRenkler.
        /// </summary>
        private readonly IXVONOR.WPF.Services.IQuickCreateService _quickCreateService = new IXVONOR.WPF.Services.QuickCreateService();

        /// <summary>
        /// Add mode: LoadFromEntity is not called, and Aktif starts true so new records are active
        /// unless the user clears it. Sezonlar must exist before LoadSezonlar runs, because it
        /// clears and refills the collection rather than replacing it.
        /// </summary>
        public CesitEditViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorCesitler>(_context);

            Cesit = new IxvonorCesitler();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            Aktif = true;
            LoadSezonlar();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);

            LoadLookups();
        }

        /// <summary>
        /// Returns at once; both lookup lists are already filled by the constructors.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Edit mode: copies the entity's fields into the form properties before the lookup lists
        /// load, and takes Aktif from the entity instead of defaulting it.
        /// </summary>
        public CesitEditViewModel(IxvonorCesitler cesit)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorCesitler>(_context);

            Cesit = cesit;
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            LoadFromEntity();
            LoadSezonlar();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
            QuickCreateRenkCommand = new RelayCommand(QuickCreateRenk);

            LoadLookups();
        }

        /// <summary>
        /// The null check leaves the form blank if a null entity is passed in.
        /// </summary>
        private void LoadFromEntity()
        {
            if (Cesit != null)
            {
                Kodu = Cesit.Kodu;
                Adi = Cesit.Adi;
                SezonId = Cesit.SezonId;
                Aktif = Cesit.Aktif;
                RenkId = Cesit.RenkId;
            }
        }

        /// <summary>
        /// Loads active colours and projects each one to its LogicalRef, with Kodu as the display
        /// text; the first ToList runs the query, so the projection happens in memory. RenkList is
        /// replaced as a whole, so a failure keeps the previous list, which is null on the first
        /// call.
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                var renkler = _context.Renkler
                                      .Where(r => r.Aktif == true)
                                      .ToList()
                                      .Select(r => new RenkDisplayItem 
                                      { 
                                          LogicalRef = r.LogicalRef, 
                                          DisplayText = r.Kodu
                                      })
                                      .ToList();

                RenkList = new ObservableCollection<RenkDisplayItem>(renkler);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The service returns the created entity, or null when nothing was created; on null the
        /// form stays as it was.
        /// </summary>
        private void QuickCreateRenk()
        {
            var newItem = _quickCreateService.QuickCreate<IxvonorRenkler>("Yeni Renk Tanımla");
            if (newItem != null)
            {
                // Reloads before setting RenkId so that RenkList already holds an item with the
                // new LogicalRef when the selection changes.
                LoadLookups();
                RenkId = newItem.LogicalRef;
                StatusMessage = "Renk hızlıca oluşturuldu ve seçildi.";
            }
        }

        /// <summary>
        /// A non-empty Adi is the only required field. When Kodu is given, Save looks for another
        /// record with the same Kodu and SezonId and a different LogicalRef. If one is found and
        /// the user confirms, that record receives the form values instead of Cesit, and Cesit
        /// itself is not saved.
        /// </summary>
        private void Save()
        {
            // Validasyon
            if (string.IsNullOrWhiteSpace(Adi))
            {
                StatusMessage = "Çeşit adı zorunludur";
                return;
            }

            // Merge (Güncelleme) Kontrolü
            if (!string.IsNullOrWhiteSpace(Kodu))
            {
                // Excluding Cesit.LogicalRef stops an edited record from matching itself. For a
                // new record LogicalRef is 0, so any stored record with that Kodu and SezonId can
                // match.
                var existing = _context.Set<IxvonorCesitler>()
                                       .FirstOrDefault(x => x.Kodu == Kodu && x.SezonId == SezonId && x.LogicalRef != Cesit.LogicalRef);
                
                if (existing != null)
                {
                    if (IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Kayıt Mevcut", $"'{Kodu}' kodlu bir çeşit zaten mevcut. Mevcut kaydı güncellemek ister misiniz?", "EVET, DEVAM ET"))
                    {
                        existing.Kodu = Kodu;
                        existing.Adi = Adi;
                        existing.SezonId = SezonId;
                        existing.Aktif = Aktif;
                        existing.RenkId = RenkId;
                        existing.GuncellemeZamani = DateTime.Now;
                        existing.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

                        // Saves through the context directly because existing was loaded by this
                        // tracked query.
                        _context.SaveChanges();
                        StatusMessage = "Kaydetme başarılı";
                        RequestClose?.Invoke();
                        return;
                    }
                    else
                    {
                        // Declining leaves the dialog open with nothing saved, so the user can
                        // change Kodu or SezonId and save again.
                        StatusMessage = "Kayıt güncellenmedi (Hata)";
                        return;
                    }
                }
            }

            Cesit.Kodu = Kodu;
            Cesit.Adi = Adi;
            Cesit.SezonId = SezonId;
            Cesit.Aktif = Aktif;
            Cesit.RenkId = RenkId;

            // LogicalRef 0 means the entity has never been stored, so creation time and user are
            // stamped and the entity is added. Any other value stamps update time and user and
            // updates instead. With no logged-in user the stored user id is 0.
            if (Cesit.LogicalRef == 0)
            {
                Cesit.KayitZamani = DateTime.Now;
                Cesit.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Cesit);
            }
            else
            {
                Cesit.GuncellemeZamani = DateTime.Now;
                Cesit.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Cesit);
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
            try
            {
                // Reads active, visible seasons ordered by KODU straight from the table with
                // ADO.NET. Rows go into a local list first, so if the query fails Sezonlar keeps
                // its previous contents and the error is swallowed.
                var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
                var items = new System.Collections.Generic.List<SezonDisplayItem>();

                using (var sqlConn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    sqlConn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", sqlConn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(new SezonDisplayItem
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    DisplayText = reader["KODU"]?.ToString()
                                });
                            }
                        }
                    }
                }

                // Clears and refills the existing collection so that bindings to the same instance
                // see the change.
                Sezonlar.Clear();
                foreach (var item in items) Sezonlar.Add(item);
            }
            catch { }
        }
    }
}
