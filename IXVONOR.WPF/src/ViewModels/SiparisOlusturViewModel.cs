/*
 * Drives a sales order form whose header holds a number, customer, warehouse, order type and order
 * batch, and whose lines hold stock, unit and quantity. LoadAsync fills the lookup lists and the
 * stock and unit caches on a background thread, then either loads a saved order or starts a new
 * one. After that, changing the order type reloads the type's filter criteria and the customer,
 * warehouse and stock lists. Header choices gate line entry through IsHeaderFilled and
 * CanEditSatirlar, and once any line exists CanEditHeader freezes the header. Kaydet writes the
 * master, the batch rows and the lines inside one transaction on the long-lived _context, matching
 * on-screen lines to database rows by LogicalRef. _mevcutSiparisLogicalRef is the shared marker of
 * whether the form points at a saved order; loading, saving, deleting and approving all read or
 * change it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;
using System.Configuration;
using System.Data.Entity;
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Derived flags such as IsHeaderFilled, CanEditSatirlar and CanEditHeader have no setters, so
    /// every setter that feeds them raises their change notifications by hand. A new input that
    /// affects one of these flags must do the same, or the view will not refresh.
    /// </summary>
    public class SiparisOlusturViewModel : BaseViewModel
    {
        // Kiosk bağlamında oluşturuluyorsa atanır; Save sırasında Master.SezonId'ye yazılır.
        public int? KioskSezonId { get; set; }
        /// <summary>
        /// A single context is created in the constructor and used for the whole life of the view
        /// model, both on the UI thread and inside Task.Run. Entities added through it stay
        /// tracked, which is why Kaydet detaches Added entries after a failed save.
        /// </summary>
        private readonly IxvonorDbContext _context;

        private ObservableCollection<MusteriDisplayItem> _musteriler;
        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// This is the raw text of the customer code box. It is kept in step with SeciliMusteri by
        /// both setters, and each setter writes the field directly when it syncs, so neither setter
        /// re-enters the other.
        /// </summary>
        private string _typedMusteriKodu;

        private ObservableCollection<DepoDto> _depolar;
        private DepoDto _seciliDepo;
        private DateTime? _tarih;
        private DateTime? _teslimTarihi;
        private string _fisNo;
        private string _belgeNo;
        private bool _siparisFormGorunur;
        private ObservableCollection<SiparisDetayDisplayItem> _siparisDetaylar;
        /// <summary>
        /// Most header setters and every line change set this to true. It goes back to false after
        /// a load, a successful save or a reset. Kapat reads it, together with the line count, to
        /// decide whether to ask before closing.
        /// </summary>
        private bool _hasUnsavedChanges;
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set
            {
                _hasUnsavedChanges = value;
                OnPropertyChanged(nameof(HasUnsavedChanges));
            }
        }

        /// <summary>
        /// This is true while EditSatir has loaded a line into the entry fields. In that state
        /// AddSatir overwrites that line instead of appending a new one. Every place that changes
        /// _editingSatirItem raises this notification itself.
        /// </summary>
        public bool IsEditingMode => _editingSatirItem != null;

        private string _typedStokKodu;
        private StokDto _mevcutStok;
        
        private ObservableCollection<StokBirimDto> _birimler;
        private StokBirimDto _seciliBirim;
        /// <summary>
        /// AddSatir rejects any quantity of zero or less. After a line is added or updated, the
        /// field is reset to 0.
        /// </summary>
        private double _miktar;
        private string _satirAciklama;
        private SiparisDetayDisplayItem _editingSatirItem;

        /// <summary>
        /// These caches are filled only by LoadStokCache and stay null until its first successful
        /// run. Stock code resolution, EditSatir, LoadExistingOrder and OpenStokLookup all read
        /// from them instead of querying the database.
        /// </summary>
        private List<StokDto> _cachedStoklar;
        private List<StokBirimDto> _cachedStokBirimleri;
        private ObservableCollection<IXVONOR.Core.Entities.IxvonorSiparisPartiler> _siparisPartileri;
        private IXVONOR.Core.Entities.IxvonorSiparisPartiler _seciliSiparisParti;
        /// <summary>
        /// This is a re-entrancy guard. While SeciliSiparisParti copies the chosen batch code into
        /// the search text, FiltreleParti must not rebuild the visible list, or the list would be
        /// cleared under the selection that is being set.
        /// </summary>
        private bool _isFilteringParti;
        private string _partiArama;

        public ObservableCollection<IXVONOR.Core.Entities.IxvonorSiparisPartiler> SiparisPartileri
        {
            get => _siparisPartileri;
            set
            {
                _siparisPartileri = value;
                OnPropertyChanged(nameof(SiparisPartileri));
            }
        }

        public IXVONOR.Core.Entities.IxvonorSiparisPartiler SeciliSiparisParti
        {
            get => _seciliSiparisParti;
            set
            {
                _seciliSiparisParti = value;
                OnPropertyChanged(nameof(SeciliSiparisParti));
                OnPropertyChanged(nameof(IsHeaderFilled));
                OnPropertyChanged(nameof(CanEditSatirlar));
                // The chosen code goes into the search text through the field and not the
                // PartiArama setter, so no filtering runs. For example, picking batch "ABC" makes
                // the search box show "ABC" while the list keeps all its entries. A null selection
                // leaves the search text as it is.
                if (value != null && !_isFilteringParti)
                {
                    _isFilteringParti = true;
                    _partiArama = value.PartiKodu;
                    OnPropertyChanged(nameof(PartiArama));
                    _isFilteringParti = false;
                }
            }
        }

        public string PartiArama
        {
            get => _partiArama;
            set
            {
                // Only a real change of text triggers filtering, so assigning the same text again
                // does nothing.
                if (_partiArama != value)
                {
                    _partiArama = value;
                    OnPropertyChanged(nameof(PartiArama));
                    FiltreleParti();
                }
            }
        }

        /// <summary>
        /// This holds every active batch as loaded from the database, while SiparisPartileri is the
        /// visible subset rebuilt from it. YeniPartiEkle adds a new batch to both lists so the next
        /// filter pass still finds it.
        /// </summary>
        private List<IXVONOR.Core.Entities.IxvonorSiparisPartiler> _tumSiparisPartileri = new List<IXVONOR.Core.Entities.IxvonorSiparisPartiler>();

        /// <summary>
        /// The search text is trimmed and lower-cased, and the filter keeps batches whose code
        /// contains it. A blank search shows all batches. For example, " ab " becomes "ab", which
        /// matches "XAB1" and "ab2" but not "A-B". The bound collection is cleared and refilled in
        /// place, so the view keeps the same instance.
        /// </summary>
        private void FiltreleParti()
        {
            if (_isFilteringParti || _tumSiparisPartileri == null) return;
            var arama = _partiArama?.Trim().ToLowerInvariant();
            IEnumerable<IXVONOR.Core.Entities.IxvonorSiparisPartiler> source = _tumSiparisPartileri;
            if (!string.IsNullOrWhiteSpace(arama))
                source = _tumSiparisPartileri.Where(p => (p.PartiKodu ?? "").ToLowerInvariant().Contains(arama));
            // The collection is refilled rather than replaced, so any binding that holds
            // SiparisPartileri still sees the change.
            SiparisPartileri.Clear();
            foreach (var p in source)
                SiparisPartileri.Add(p);
        }

        /// <summary>
        /// This is the fixed set of four order types shown in the picker. The SiparisTipi value is
        /// what gets stored on the master, and Adi is only the label.
        /// </summary>
        public List<SiparisTipiItem> SiparisTipiListesi { get; } = new List<SiparisTipiItem>
        {
            new SiparisTipiItem { Tipi = SiparisTipi.Stok,      Adi = "Stok" },
            new SiparisTipiItem { Tipi = SiparisTipi.Ihracat,   Adi = "İhracat" },
            new SiparisTipiItem { Tipi = SiparisTipi.Market,    Adi = "Market" },
            new SiparisTipiItem { Tipi = SiparisTipi.Hal,       Adi = "Hal" },
        };

        /// <summary>
        /// A null value means no type has been chosen yet. That keeps IsHeaderFilled false and
        /// blocks AddSatir, Kaydet and KaydetCanExecute.
        /// </summary>
        private SiparisTipi? _seciliSiparisTipi;
        public SiparisTipiItem SeciliSiparisTipiItem
        {
            // The getter finds the list item again by its enum value each time it is read. It
            // returns null when no type is set.
            get => SiparisTipiListesi.FirstOrDefault(x => x.Tipi == _seciliSiparisTipi);
            set
            {
                _seciliSiparisTipi = value?.Tipi;
                OnPropertyChanged(nameof(SeciliSiparisTipiItem));
                OnPropertyChanged(nameof(CanEditSatirlar));
                HasUnsavedChanges = true;
                // _ekKriterReloadEnabled stays false until LoadAsync has finished its first loads.
                // Type changes made during that load, by SiparisOlustur or LoadExistingOrder,
                // therefore do not start a second reload alongside the first. LoadAsync then runs
                // OnSiparisTipiChanged once by itself.
                if (_ekKriterReloadEnabled)
                    OnSiparisTipiChanged();
            }
        }

        private string _logoFisNo;
        public string LogoFisNo
        {
            get => _logoFisNo;
            set { _logoFisNo = value; OnPropertyChanged(nameof(LogoFisNo)); }
        }


        private bool _isLocked;
        private bool _isApproved;

        /// <summary>
        /// The header counts as complete only with a non-blank FisNo, a batch, a customer, a
        /// warehouse and an order type. All five must hold before lines can be added.
        /// </summary>
        public bool IsHeaderFilled => !string.IsNullOrWhiteSpace(FisNo) &&
                                      SeciliSiparisParti != null &&
                                      SeciliMusteri != null &&
                                      SeciliDepo != null &&
                                      _seciliSiparisTipi.HasValue;

        public bool IsLocked => _isLocked;
        public bool IsApproved => _isApproved;

        /// <summary>
        /// Lines are editable only when the header is complete and the order has not been
        /// transferred. Approval alone does not block editing here.
        /// </summary>
        public bool CanEditSatirlar => IsHeaderFilled && !IsLocked;
        /// <summary>
        /// The header stays editable only while there are no lines and the order is not locked. For
        /// example, adding the first line makes SiparisDetaylar_CollectionChanged re-notify this
        /// flag, which turns it false. Deleting every line turns it true again.
        /// </summary>
        public bool CanEditHeader => !IsLocked && (SiparisDetaylar == null || SiparisDetaylar.Count == 0);

        /// <summary>
        /// The warning is visible only when the header is frozen because of existing lines. It is
        /// not shown when the freeze comes from the transfer lock.
        /// </summary>
        public Visibility HeaderKilitUyariGorunur =>
            (!IsLocked && SiparisDetaylar != null && SiparisDetaylar.Count > 0)
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// This is null while the form holds a new, unsaved order. The constructor,
        /// CheckFisNoDuplicate and the first successful Kaydet set it. YeniSiparis and a failed
        /// first save clear it. EvrakSil, Onay, DeleteSatir and Kaydet decide between update and
        /// insert by it.
        /// </summary>
        private int? _mevcutSiparisLogicalRef;

        /// <summary>
        /// This reads the Aktarildi and Onay flags through a separate short-lived context with
        /// AsNoTracking, so it sees the committed row and not an entity cached in _context.
        /// Aktarildi alone drives IsLocked. With no saved order, or with no matching row, both
        /// flags become false.
        /// </summary>
        private void RefreshLockedState()
        {
            if (!_mevcutSiparisLogicalRef.HasValue)
            {
                _isLocked = false;
                _isApproved = false;
            }
            else
            {
                int id = _mevcutSiparisLogicalRef.Value;
                // This context uses the app-config connection string and is disposed straight
                // after the single lookup.
                using (var ctx = new IxvonorDbContext(ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString))
                {
                    var siparis = ctx.Set<IxvonorSiparisMaster>().AsNoTracking()
                               .FirstOrDefault(m => m.LogicalRef == id);
                    _isLocked = siparis != null && siparis.Aktarildi;
                    _isApproved = siparis != null && siparis.Onay;
                }
            }
            OnPropertyChanged(nameof(IsLocked));
            OnPropertyChanged(nameof(IsApproved));
            OnPropertyChanged(nameof(CanEditSatirlar));
            OnPropertyChanged(nameof(CanEditHeader));
        }

        public ObservableCollection<MusteriDisplayItem> Musteriler
        {
            get => _musteriler;
            set { _musteriler = value; OnPropertyChanged(nameof(Musteriler)); }
        }
        /// <summary>
        /// The typed code is synced only when it differs, and it is written through the field, so
        /// ResolveTypedMusteriKodu does not run again. Setting null leaves the typed text
        /// untouched. Every assignment, including a re-selection during a list reload, marks the
        /// form as unsaved.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                if (_seciliMusteri != null && _typedMusteriKodu != _seciliMusteri.Kodu)
                {
                    _typedMusteriKodu = _seciliMusteri.Kodu;
                    OnPropertyChanged(nameof(TypedMusteriKodu));
                }
                OnPropertyChanged(nameof(IsHeaderFilled));
                OnPropertyChanged(nameof(CanEditSatirlar));
                HasUnsavedChanges = true;
            }
        }
        /// <summary>
        /// Each keystroke resolves the text against the loaded customers. An exact code match
        /// selects that customer, and a mismatch can clear the current selection.
        /// </summary>
        public string TypedMusteriKodu
        {
            get => _typedMusteriKodu;
            set
            {
                _typedMusteriKodu = value;
                OnPropertyChanged(nameof(TypedMusteriKodu));
                ResolveTypedMusteriKodu();
            }
        }

        public ObservableCollection<DepoDto> Depolar
        {
            get => _depolar;
            set { _depolar = value; OnPropertyChanged(nameof(Depolar)); }
        }
        public DepoDto SeciliDepo
        {
            get => _seciliDepo;
            set
            {
                _seciliDepo = value;
                OnPropertyChanged(nameof(SeciliDepo));
                OnPropertyChanged(nameof(IsHeaderFilled));
                OnPropertyChanged(nameof(CanEditSatirlar));
                HasUnsavedChanges = true;
            }
        }

        public DateTime? Tarih
        {
            get => _tarih;
            set { _tarih = value; OnPropertyChanged(nameof(Tarih)); HasUnsavedChanges = true; }
        }
        public DateTime? TeslimTarihi
        {
            get => _teslimTarihi;
            set { _teslimTarihi = value; OnPropertyChanged(nameof(TeslimTarihi)); HasUnsavedChanges = true; }
        }
        /// <summary>
        /// Every assignment marks the form as unsaved and re-notifies the header flags. The
        /// duplicate check runs only for a non-blank value that differs from the previous one.
        /// Numbers set by code, such as those from YeniFisNoUret or LoadExistingOrder, are checked
        /// as well.
        /// </summary>
        public string FisNo
        {
            get => _fisNo;
            set 
            { 
                var oldValue = _fisNo;
                _fisNo = value; 
                OnPropertyChanged(nameof(FisNo));
                OnPropertyChanged(nameof(IsHeaderFilled));
                OnPropertyChanged(nameof(CanEditSatirlar));
                HasUnsavedChanges = true;
                
                // When LoadExistingOrder assigns a saved order's number, _mevcutSiparisLogicalRef
                // already points at that order, so the check excludes the order itself and finds
                // no match.
                if (!string.IsNullOrWhiteSpace(value) && value != oldValue)
                {
                    CheckFisNoDuplicate(value);
                }
            }
        }

        /// <summary>
        /// This looks for another active order with the same trimmed number. If one exists, it
        /// offers to open that order. Accepting repoints _mevcutSiparisLogicalRef and loads the
        /// order in the background. With no session connection string it does nothing. Any
        /// exception is swallowed, so a failed lookup leaves the typed number in place. When
        /// several rows match, ExecuteScalar returns the first row's LOGICALREF.
        /// </summary>
        private void CheckFisNoDuplicate(string fisNo)
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    var sql = "SELECT LOGICALREF FROM IXVONOR_SIPARISMASTER WHERE FISNO = @FisNo AND AKTIF = 1";
                    // Excluding the current order keeps a loaded or saved order from matching its
                    // own number.
                    if (_mevcutSiparisLogicalRef.HasValue)
                    {
                        sql += " AND LOGICALREF != @LogicalRef";
                    }
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@FisNo", fisNo.Trim());
                        if (_mevcutSiparisLogicalRef.HasValue)
                        {
                            cmd.Parameters.AddWithValue("@LogicalRef", _mevcutSiparisLogicalRef.Value);
                        }
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != System.DBNull.Value)
                        {
                            var existingId = Convert.ToInt32(result);
                            if (IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Fiş No Mevcut", 
                                $"'{fisNo}' fiş numarası zaten mevcut.\nO fişi açmak ister misiniz?", "EVET, AÇ"))
                            {
                                // The switch is queued at Background priority. The FisNo setter
                                // that started this check therefore returns before
                                // LoadExistingOrder assigns FisNo again. The load itself runs on a
                                // worker thread and marshals its UI updates back through the
                                // dispatcher.
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                    new System.Action(async () =>
                                    {
                                        _mevcutSiparisLogicalRef = existingId;
                                        await System.Threading.Tasks.Task.Run(() => LoadExistingOrder(existingId));
                                    }));
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Kaydet overwrites this field with the selected batch code before it saves, so a value
        /// typed here does not survive a save.
        /// </summary>
        public string BelgeNo
        {
            get => _belgeNo;
            set { _belgeNo = value; OnPropertyChanged(nameof(BelgeNo));
                OnPropertyChanged(nameof(IsHeaderFilled));
                OnPropertyChanged(nameof(CanEditSatirlar));
                HasUnsavedChanges = true; }
        }

        public bool SiparisFormGorunur
        {
            get => _siparisFormGorunur;
            set { _siparisFormGorunur = value; OnPropertyChanged(nameof(SiparisFormGorunur)); }
        }

        /// <summary>
        /// The CollectionChanged handler moves from the old collection to the new one. That way the
        /// header-lock flags follow whichever collection is current, including the new one that
        /// LoadExistingOrder assigns.
        /// </summary>
        public ObservableCollection<SiparisDetayDisplayItem> SiparisDetaylar
        {
            get => _siparisDetaylar;
            set
            {
                if (_siparisDetaylar != null)
                {
                    _siparisDetaylar.CollectionChanged -= SiparisDetaylar_CollectionChanged;
                }
                _siparisDetaylar = value;
                if (_siparisDetaylar != null)
                {
                    _siparisDetaylar.CollectionChanged += SiparisDetaylar_CollectionChanged;
                }
                OnPropertyChanged(nameof(SiparisDetaylar));
                OnPropertyChanged(nameof(CanEditHeader));
            }
        }

        /// <summary>
        /// Adding or removing any line re-evaluates whether the header is frozen and whether the
        /// lock warning is shown.
        /// </summary>
        private void SiparisDetaylar_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CanEditHeader));
            OnPropertyChanged(nameof(CanEditSatirlar));
            OnPropertyChanged(nameof(HeaderKilitUyariGorunur));
        }

        public string TypedStokKodu
        {
            get => _typedStokKodu;
            set
            {
                _typedStokKodu = value;
                OnPropertyChanged(nameof(TypedStokKodu));
                ResolveTypedStokKodu();
            }
        }

        /// <summary>
        /// Every assignment, including null, reloads the unit list. A non-null stock then gets its
        /// first cached unit selected, and the stock code box is synced to the stock's code.
        /// </summary>
        public StokDto MevcutStok
        {
            get => _mevcutStok;
            set
            {
                _mevcutStok = value;
                OnPropertyChanged(nameof(MevcutStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                LoadBirimlerForSelectedStok();
            }
        }

        public string MevcutStokKodu => MevcutStok?.StokKodu;
        public string MevcutStokAdi => MevcutStok?.StokAdi;

        public ObservableCollection<StokBirimDto> Birimler
        {
            get => _birimler;
            set { _birimler = value; OnPropertyChanged(nameof(Birimler)); }
        }
        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set { _seciliBirim = value; OnPropertyChanged(nameof(SeciliBirim)); }
        }
        
        public double Miktar
        {
            get => _miktar;
            set { _miktar = value; OnPropertyChanged(nameof(Miktar)); }
        }
        
        public string SatirAciklama
        {
            get => _satirAciklama;
            set { _satirAciklama = value; OnPropertyChanged(nameof(SatirAciklama)); }
        }

        /// <summary>
        /// The can-execute predicates below read IsLocked, IsApproved and _mevcutSiparisLogicalRef.
        /// After a successful save, Kaydet explicitly raises CanExecuteChanged for KaydetCommand,
        /// OnayCommand and EvrakSilCommand.
        /// </summary>
        public ICommand SiparisOlusturCommand { get; }
        public ICommand YeniSiparisCommand { get; }
        public ICommand EvrakSilCommand { get; }
        public ICommand KaydetCommand { get; }
        public ICommand OnayCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand AddSatirCommand { get; }
        public ICommand DeleteSatirCommand { get; }
        public ICommand EditSatirCommand { get; }
        public ICommand OpenMusteriLookupCommand { get; }
        public ICommand OpenStokLookupCommand { get; }
        public ICommand YeniPartiEkleCommand { get; }

        /// <summary>
        /// The permission check throws before any state is built. The constructor reads no data.
        /// The lookup lists stay empty until LoadAsync runs. The passed reference decides whether
        /// LoadAsync opens a saved order or starts a new one.
        /// </summary>
        public SiparisOlusturViewModel(int? mevcutSiparisLogicalRef = null)
        {
            if (!IXVONOR.WPF.Services.PermissionService.HasPermission("SiparisOlustur"))
                throw new UnauthorizedAccessException("Sipariş oluşturma yetkiniz yok.");

            _mevcutSiparisLogicalRef = mevcutSiparisLogicalRef;

            // The context uses the app-config connection string. The raw SQL lookups and checks
            // elsewhere use CurrentUserSession.ConnectionString instead.
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);

            Musteriler = new ObservableCollection<MusteriDisplayItem>();
            Depolar = new ObservableCollection<DepoDto>();
            SiparisDetaylar = new ObservableCollection<SiparisDetayDisplayItem>();
            Birimler = new ObservableCollection<StokBirimDto>();
            // These defaults go through the setters, so a freshly constructed form already has
            // HasUnsavedChanges set to true. Kapat still prompts only once lines exist.
            Tarih = DateTime.Today;
            TeslimTarihi = DateTime.Today.AddDays(7);
            SiparisPartileri = new ObservableCollection<IXVONOR.Core.Entities.IxvonorSiparisPartiler>();

            SiparisOlusturCommand = new RelayCommand(SiparisOlustur);
            YeniSiparisCommand = new RelayCommand(YeniSiparis);
            // Deleting is offered only for a saved order that has not been transferred.
            EvrakSilCommand = new RelayCommand(EvrakSil, () => _mevcutSiparisLogicalRef.HasValue && !IsLocked);
            KaydetCommand = new RelayCommand(Kaydet, KaydetCanExecute);
            // Approval is offered only for a saved order that is not yet approved, whatever its
            // lock state.
            OnayCommand = new RelayCommand(Onay, () => _mevcutSiparisLogicalRef.HasValue && !IsApproved);
            KapatCommand = new RelayCommand(Kapat);
            AddSatirCommand = new RelayCommand(AddSatir);
            // Both predicates ignore the row argument and depend only on the order-level lock.
            DeleteSatirCommand = new RelayCommand<SiparisDetayDisplayItem>(DeleteSatir, item => !IsLocked);
            EditSatirCommand = new RelayCommand<SiparisDetayDisplayItem>(EditSatir, item => !IsLocked);
            OpenMusteriLookupCommand = new RelayCommand(OpenMusteriLookup);
            OpenStokLookupCommand = new RelayCommand(OpenStokLookup);
            YeniPartiEkleCommand = new RelayCommand(YeniPartiEkle, () => !IsLocked);
        }

        /// <summary>
        /// The lookup lists and caches load first because LoadExistingOrder resolves the customer,
        /// warehouse and batch by LogicalRef inside those collections, and resolves line codes from
        /// the caches. Each loader catches its own errors, so reaching "Hazır" does not guarantee
        /// that every list loaded.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Veriler yükleniyor...";
            try
            {
                // The four loaders run one after another on a single worker thread. The customer,
                // warehouse and batch loaders publish their results through Dispatcher.Invoke. The
                // caches run with empty criteria here because no type has applied its criteria
                // yet.
                await Task.Run(() =>
                {
                    LoadMusteriler();
                    LoadDepolar();
                    LoadStokCache();
                    LoadSiparisPartileri();
                });

                if (_mevcutSiparisLogicalRef.HasValue)
                {
                    await Task.Run(() => LoadExistingOrder(_mevcutSiparisLogicalRef.Value));
                }
                else
                {
                    // A new form gets a generated number and, if no type is set yet, the Ihracat
                    // type.
                    SiparisOlustur();
                }

                // Reloads are enabled only now. A single explicit call then loads the chosen
                // type's criteria and reloads customers, warehouses and stocks filtered by them.
                _ekKriterReloadEnabled = true;
                if (_seciliSiparisTipi.HasValue)
                    OnSiparisTipiChanged();

                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// An empty string means no extra filter. LoadSiparisEkKriterler writes these fragments,
        /// and the three list loaders pass them to KriterGuvenlik.WhereEkle.
        /// </summary>
        private string _siparisDepoEkKriter = "";
        private string _stokEkKriter = "";
        private string _musteriEkKriter = "";
        private bool _ekKriterReloadEnabled;

        /// <summary>
        /// All three fragments are reset first. With no type, no active criteria row or a failed
        /// query, the lists therefore load unfiltered. Among several active rows for a type, the
        /// one with the highest LogicalRef wins. Each fragment passes through
        /// KriterGuvenlik.Temizle with a label naming its source column.
        /// </summary>
        private void LoadSiparisEkKriterler()
        {
            _siparisDepoEkKriter = "";
            _stokEkKriter = "";
            _musteriEkKriter = "";

            if (!_seciliSiparisTipi.HasValue) return;

            try
            {
                int tipiVal = (int)_seciliSiparisTipi.Value;
                var kriter = _context.Set<IxvonorSiparisEkKriter>()
                    .AsNoTracking()
                    .Where(x => x.Aktif && x.SiparisTipi == tipiVal)
                    .OrderByDescending(x => x.LogicalRef)
                    .FirstOrDefault();

                if (kriter != null)
                {
                    _siparisDepoEkKriter = WPF.Services.KriterGuvenlik.Temizle(kriter.SiparisDepoEkKriter, "SiparisEkKriter.DepoEkKriter");
                    _stokEkKriter = WPF.Services.KriterGuvenlik.Temizle(kriter.StokEkKriter, "SiparisEkKriter.StokEkKriter");
                    _musteriEkKriter = WPF.Services.KriterGuvenlik.Temizle(kriter.MusteriEkKriter, "SiparisEkKriter.MusteriEkKriter");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The batch code is remembered before anything reloads. The criteria load synchronously,
        /// and the three lists reload on a worker thread. The continuation then re-selects a batch
        /// with the remembered code if the current selection no longer points at it. The batch list
        /// itself is not reloaded here.
        /// </summary>
        private void OnSiparisTipiChanged()
        {
            string korunanPartiKodu = SeciliSiparisParti?.PartiKodu;

            LoadSiparisEkKriterler();

            // TaskScheduler.FromCurrentSynchronizationContext captures the calling thread's
            // context. When this runs from a UI setter or from LoadAsync, the continuation runs on
            // the UI thread and can touch SiparisPartileri.
            Task.Run(() =>
            {
                LoadMusteriler();
                LoadDepolar();
                LoadStokCache();
            }).ContinueWith(_ =>
            {
                if (!string.IsNullOrWhiteSpace(korunanPartiKodu))
                {
                    var eskiPartiBulundu = SiparisPartileri.FirstOrDefault(x => x.PartiKodu == korunanPartiKodu);
                    if (eskiPartiBulundu != null && eskiPartiBulundu != SeciliSiparisParti)
                        SeciliSiparisParti = eskiPartiBulundu;
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// The stock view is read with the stock criteria applied, while the unit view is read in
        /// full. Both caches are replaced only after both reads succeed, so a failure keeps the
        /// previous caches and reports the error in StatusMessage. The view names carry the
        /// selected firm number as a suffix.
        /// </summary>
        private void LoadStokCache()
        {
            try
            {
                var connString = CurrentUserSession.ConnectionString;
                // When the session has no selected firm, 126 is used as the view suffix.
                // LoadMusteriler and LoadDepolar use the same fallback.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var stoklar = new List<StokDto>();
                var birimler = new List<StokBirimDto>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connString))
                {
                    conn.Open();
                    var stokSql = $"SELECT LOGICALREF, STOKKODU, STOKADI " +
                                  $"FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKKODU";
                    // Only the stock query receives criteria. Units of stocks that are filtered
                    // out still sit in the unit cache, but they are reached only through a stock
                    // present in _cachedStoklar.
                    stokSql = WPF.Services.KriterGuvenlik.WhereEkle(stokSql, _stokEkKriter);
                    using (var cmd = new System.Data.SqlClient.SqlCommand(stokSql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // For a DBNull text column, ToString yields an empty string. A DBNull
                            // in a numeric column makes Convert throw, which abandons the whole
                            // cache refresh.
                            stoklar.Add(new StokDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                StokKodu = reader["STOKKODU"]?.ToString(),
                                StokAdi = reader["STOKADI"]?.ToString()
                            });
                        }
                    }

                    string birimSql = $"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO " +
                                      $"FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo}";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(birimSql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            birimler.Add(new StokBirimDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                StokId = Convert.ToInt32(reader["STOKID"]),
                                StokKodu = reader["STOKKODU"]?.ToString(),
                                StokAdi = reader["STOKADI"]?.ToString(),
                                BirimKodu = reader["BIRIMKODU"]?.ToString(),
                                Pay = Convert.ToDouble(reader["PAY"]),
                                Payda = Convert.ToDouble(reader["PAYDA"]),
                                SiraNo = Convert.ToInt32(reader["SIRANO"])
                            });
                        }
                    }
                }

                // Both lists are swapped together, so the stock cache and the unit cache always
                // come from the same load.
                _cachedStoklar = stoklar;
                _cachedStokBirimleri = birimler;
            }
            catch (Exception ex)
            {
                StatusMessage = "HATA: Stok ve Birim listeleri yüklenemedi: " + ex.Message;
            }
        }

        /// <summary>
        /// The new list is built off the UI thread and then swapped in on it. The customer criteria
        /// from the current order type apply. A failed load leaves the previous list in place and
        /// writes the error to StatusMessage.
        /// </summary>
        private void LoadMusteriler()
        {
            try
            {
                var connString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string viewName = $"VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                var tempList = new ObservableCollection<MusteriDisplayItem>();
                using (var conn = new System.Data.SqlClient.SqlConnection(connString))
                {
                    conn.Open();
                    var sql = $"SELECT LOGICALREF, KODU, UNVAN FROM {viewName} WHERE UNVAN IS NOT NULL ORDER BY KODU";
                    sql = WPF.Services.KriterGuvenlik.WhereEkle(sql, _musteriEkKriter);
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tempList.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }
                }

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Seçili müşteri filtre dışında kaldıysa listeye geri ekle
                    var onceki = SeciliMusteri;
                    // A selected customer that the new criteria exclude is put back at the top, so
                    // a type change never drops a chosen customer. For example, with C1 selected
                    // and now filtered out, the list becomes C1 followed by the filtered rows.
                    if (onceki != null && tempList.FirstOrDefault(m => m.LogicalRef == onceki.LogicalRef) == null)
                        tempList.Insert(0, onceki);

                    Musteriler = tempList;

                    // The selection is re-pointed at the instance in the new list. This runs
                    // through the setter again, which re-syncs the typed code and marks the form
                    // as unsaved.
                    if (onceki != null)
                        SeciliMusteri = tempList.FirstOrDefault(m => m.LogicalRef == onceki.LogicalRef);
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "HATA: Müşteri listesi yüklenemedi: " + ex.Message;
            }
        }

        /// <summary>
        /// This works like LoadMusteriler, with the warehouse criteria and the same
        /// keep-the-selection rule. In addition, when nothing was selected, the first row is chosen
        /// automatically if only one warehouse came back or if the warehouse criteria are
        /// non-empty.
        /// </summary>
        private void LoadDepolar()
        {
            try
            {
                var connString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string viewName = $"VIEW_IXVONOR_DEPOLAR_{firmaNo}";
                var tempList = new ObservableCollection<DepoDto>();
                using (var conn = new System.Data.SqlClient.SqlConnection(connString))
                {
                    conn.Open();
                    var sql = $"SELECT LOGICALREF, DEPONO, DEPOADI FROM {viewName} WHERE DEPOADI IS NOT NULL ORDER BY DEPONO";
                    sql = WPF.Services.KriterGuvenlik.WhereEkle(sql, _siparisDepoEkKriter);
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tempList.Add(new DepoDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DepoNo = Convert.ToInt16(reader["DEPONO"]),
                                DepoAdi = reader["DEPOADI"]?.ToString()
                            });
                        }
                    }
                }

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var oncekiDepo = SeciliDepo;
                    if (oncekiDepo != null && !tempList.Any(d => d.LogicalRef == oncekiDepo.LogicalRef))
                        tempList.Insert(0, oncekiDepo);

                    Depolar = tempList;

                    // For example, with no selection and criteria that return two warehouses, the
                    // first returned row is selected. With no criteria and three rows, the
                    // selection stays empty.
                    if (oncekiDepo != null)
                        SeciliDepo = tempList.FirstOrDefault(d => d.LogicalRef == oncekiDepo.LogicalRef);
                    else if (tempList.Count == 1 || !string.IsNullOrWhiteSpace(_siparisDepoEkKriter))
                        SeciliDepo = tempList.FirstOrDefault();
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "HATA: Depo listesi yüklenemedi: " + ex.Message;
            }
        }

        /// <summary>
        /// This runs on a worker thread. It reads the master and its active lines through _context
        /// and pushes values to the UI in two dispatcher calls. The customer, warehouse and batch
        /// are looked up in the already loaded lists, so one missing from them resolves to null. A
        /// missing master or any exception leaves the form as it was.
        /// </summary>
        private void LoadExistingOrder(int orderId)
        {
            try
            {
                var master = _context.Set<IxvonorSiparisMaster>().FirstOrDefault(m => m.LogicalRef == orderId);
                if (master != null)
                {
                    // The header values are copied into an anonymous object before the dispatcher
                    // call, so the UI lambda reads plain values instead of the tracked entity.
                    var tempHeader = new
                    {
                        fisNo = master.FisNo,
                        belgeNo = master.BelgeNo,
                        tarih = new DateTime?(master.Tarih),
                        teslimTarihi = new DateTime?(master.TeslimTarihi),
                        logoFisNo = master.LogoFisNo,
                        musteriLogicalRef = master.MusteriId,
                        ixvoNorcalRef = master.DepoId,
                        siparisTipi = master.SiparisTipi,
                        siparisPartiId = master.SiparisPartiId,
                        isLocked = master.Aktarildi,
                        isApproved = master.Onay
                    };

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        FisNo = tempHeader.fisNo;
                        BelgeNo = tempHeader.belgeNo;
                        Tarih = tempHeader.tarih;
                        TeslimTarihi = tempHeader.teslimTarihi;
                        LogoFisNo = tempHeader.logoFisNo;
                        SeciliMusteri = Musteriler.FirstOrDefault(m => m.LogicalRef == tempHeader.musteriLogicalRef);
                        SeciliDepo = Depolar.FirstOrDefault(d => d.LogicalRef == tempHeader.ixvoNorcalRef);
                        // When this load is reached through CheckFisNoDuplicate after startup,
                        // reloading is already enabled. Setting the type then also reloads the
                        // criteria and the lookup lists.
                        SeciliSiparisTipiItem = SiparisTipiListesi.FirstOrDefault(x => x.Tipi == tempHeader.siparisTipi);
                        SeciliSiparisParti = tempHeader.siparisPartiId.HasValue
                            ? SiparisPartileri.FirstOrDefault(p => p.LogicalRef == tempHeader.siparisPartiId.Value)
                            : null;

                        // The lock flags are taken from the master just read instead of calling
                        // RefreshLockedState, which would open another context.
                        _isLocked = tempHeader.isLocked;
                        _isApproved = tempHeader.isApproved;
                        SiparisFormGorunur = true;
                        OnPropertyChanged(nameof(IsLocked));
                        OnPropertyChanged(nameof(IsApproved));
                        OnPropertyChanged(nameof(CanEditSatirlar));
                        OnPropertyChanged(nameof(CanEditHeader));
                    });

                    // Only active lines are shown. Lines deactivated by earlier saves stay in the
                    // table but never reach the grid.
                    var details = _context.Set<IxvonorSiparisDetay>()
                                          .Where(d => d.SiparisId == orderId && d.Aktif)
                                          .ToList();

                    var items = new ObservableCollection<SiparisDetayDisplayItem>();
                    foreach (var d in details)
                    {
                        // Codes come from the caches. A stock or unit missing from them, for
                        // example one filtered out by criteria, shows an empty code, but its IDs
                        // are kept and saved back unchanged.
                        var stok = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == d.StokId);
                        var birim = _cachedStokBirimleri?.FirstOrDefault(u => u.LogicalRef == d.BirimId);
                        items.Add(new SiparisDetayDisplayItem
                        {
                            LogicalRef = d.LogicalRef,
                            StokId = d.StokId,
                            StokKodu = stok?.StokKodu ?? "",
                            StokAdi = stok?.StokAdi ?? "",
                            Miktar = d.Miktar,
                            BirimId = d.BirimId,
                            BirimKodu = birim?.BirimKodu ?? "",
                            Aciklama = d.Aciklama,
                            PartiId = d.PartiId,
                            Aktarildi = d.Aktarildi
                        });
                    }

                    // The collection is replaced last, and HasUnsavedChanges is cleared after it,
                    // because the header setters above all marked the form as dirty.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SiparisDetaylar = items;
                        HasUnsavedChanges = false;
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A blank entry clears the selection. A trimmed, case-insensitive exact match selects that
        /// customer. With no match, the selection is cleared only when its code differs from the
        /// text. For example, with M001 selected, typing "M00" clears it unless a customer M00
        /// exists, and completing "M001" selects it again.
        /// </summary>
        private void ResolveTypedMusteriKodu()
        {
            if (string.IsNullOrWhiteSpace(TypedMusteriKodu))
            {
                SeciliMusteri = null;
                return;
            }

            var musteri = Musteriler?.FirstOrDefault(m => string.Equals(m.Kodu?.Trim(), TypedMusteriKodu.Trim(), StringComparison.OrdinalIgnoreCase));
            if (musteri != null)
            {
                SeciliMusteri = musteri;
            }
            else if (SeciliMusteri != null && !string.Equals(SeciliMusteri.Kodu, TypedMusteriKodu, StringComparison.OrdinalIgnoreCase))
            {
                SeciliMusteri = null;
            }
        }

        /// <summary>
        /// This follows the same rules as the customer resolution, but against the stock cache.
        /// While the cache is null nothing matches, so a differing selection is cleared.
        /// </summary>
        private void ResolveTypedStokKodu()
        {
            if (string.IsNullOrWhiteSpace(TypedStokKodu))
            {
                MevcutStok = null;
                return;
            }

            var stok = _cachedStoklar?.FirstOrDefault(s => string.Equals(s.StokKodu?.Trim(), TypedStokKodu.Trim(), StringComparison.OrdinalIgnoreCase));
            if (stok != null)
            {
                MevcutStok = stok;
            }
            else if (MevcutStok != null && !string.Equals(MevcutStok.StokKodu, TypedStokKodu, StringComparison.OrdinalIgnoreCase))
            {
                MevcutStok = null;
            }
        }

        /// <summary>
        /// The MevcutStok setter calls this, possibly off the UI thread, so list changes go through
        /// the dispatcher. It keeps the cached units whose StokId equals the stock's LogicalRef, in
        /// cache order, and selects the first. For example, a stock with units KOLI then PALET
        /// starts on KOLI, which later triggers the PALET warning in AddSatir.
        /// </summary>
        private void LoadBirimlerForSelectedStok()
        {
            if (MevcutStok == null || _cachedStokBirimleri == null)
            {
                Application.Current.Dispatcher.Invoke(() => { Birimler?.Clear(); SeciliBirim = null; });
                return;
            }

            var units = _cachedStokBirimleri.Where(u => u.StokId == MevcutStok.LogicalRef).ToList();

            Application.Current.Dispatcher.Invoke(() =>
            {
                Birimler.Clear();
                foreach (var u in units) Birimler.Add(u);
                SeciliBirim = Birimler.FirstOrDefault();
            });

            // The field is written directly so that ResolveTypedStokKodu does not run again for a
            // code that is already resolved.
            if (MevcutStok != null && _typedStokKodu != MevcutStok.StokKodu)
            {
                _typedStokKodu = MevcutStok.StokKodu;
                OnPropertyChanged(nameof(TypedStokKodu));
            }
        }

        /// <summary>
        /// All active batches are loaded, ordered by code, with no criteria. Both the full list and
        /// the visible list are replaced. The current search text is not reapplied at this point.
        /// Errors are swallowed and leave both lists unchanged.
        /// </summary>
        private void LoadSiparisPartileri()
        {
            try
            {
                var partiler = _context.Set<IXVONOR.Core.Entities.IxvonorSiparisPartiler>()
                    .Where(p => p.Aktif)
                    .OrderBy(p => p.PartiKodu)
                    .ToList();
                _tumSiparisPartileri = partiler;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SiparisPartileri.Clear();
                    foreach (var p in partiler)
                        SiparisPartileri.Add(p);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The entered code is trimmed and upper-cased, so "  abc " becomes "ABC". If a visible
        /// batch already has exactly that code, it is selected and nothing is written. Otherwise a
        /// new batch row is saved immediately, before the order itself is saved.
        /// </summary>
        private void YeniPartiEkle()
        {
            var dialog = new IXVONOR.WPF.Views.YeniSiparisPartiDialog();
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.PartiKodu))
                return;

            var partiKodu = dialog.PartiKodu.Trim().ToUpperInvariant();

            var mevcut = SiparisPartileri.FirstOrDefault(p => p.PartiKodu == partiKodu);
            if (mevcut != null)
            {
                SeciliSiparisParti = mevcut;
                StatusMessage = $"Mevcut parti seçildi: {partiKodu}";
                return;
            }

            try
            {
                // For an unsaved order, SiparisId is 0. The first Kaydet later relinks this
                // selected row to the new master.
                var yeni = new IXVONOR.Core.Entities.IxvonorSiparisPartiler
                {
                    SiparisId = _mevcutSiparisLogicalRef ?? 0,
                    PartiKodu = partiKodu,
                    Aktif = true,
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0
                };
                _context.Set<IXVONOR.Core.Entities.IxvonorSiparisPartiler>().Add(yeni);
                _context.SaveChanges();

                _tumSiparisPartileri.Add(yeni);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    SiparisPartileri.Add(yeni);
                    SeciliSiparisParti = yeni;
                });

                StatusMessage = $"Yeni parti eklendi: {partiKodu}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Parti eklenemedi: {ex.Message}";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", $"Parti eklenemedi: {ex.Message}", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// This takes the number of the most recently recorded active order, ordered by record time
        /// and not by value, and increments its last dash-separated part. The part's zero-padded
        /// width is kept. With no rows or on any error, it returns "SIP-0001".
        /// </summary>
        private string YeniFisNoUret()
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT TOP 1 FISNO FROM IXVONOR_SIPARISMASTER WHERE AKTIF = 1 ORDER BY KAYITZAMANI DESC", conn))
                    {
                        var lastFisNo = cmd.ExecuteScalar()?.ToString();
                        if (string.IsNullOrWhiteSpace(lastFisNo)) return "SIP-0001";

                        // For example, "SIP-0042" becomes "SIP-0043", "SIP-0999" becomes
                        // "SIP-1000", and "SIP-9999" becomes "SIP-10000", since the format string
                        // only sets a minimum width.
                        var parts = lastFisNo.Split('-');
                        if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out int num))
                        {
                            parts[parts.Length - 1] = (num + 1).ToString(new string('0', parts[parts.Length - 1].Length));
                            return string.Join("-", parts);
                        }
                        // A number without a numeric last part gets "-1" appended. For example,
                        // "ABC" becomes "ABC-1" and "ABC-X" becomes "ABC-X-1".
                        return lastFisNo + "-1";
                    }
                }
            }
            catch (Exception) { return "SIP-0001"; }
        }

        /// <summary>
        /// This clears the lines and assigns a fresh number, which also runs the duplicate check
        /// through the FisNo setter. It does not touch _mevcutSiparisLogicalRef or any other header
        /// field.
        /// </summary>
        private void SiparisOlustur()
        {
            SiparisFormGorunur = true;
            SiparisDetaylar.Clear();
            FisNo = YeniFisNoUret();
            // The default type is applied only when none is set, so a type chosen earlier
            // survives.
            if (!_seciliSiparisTipi.HasValue)
                SeciliSiparisTipiItem = SiparisTipiListesi.FirstOrDefault(x => x.Tipi == SiparisTipi.Ihracat);
            StatusMessage = "Sipariş formu açıldı";
        }

        /// <summary>
        /// This resets every header and entry field and returns the form to the new-order state.
        /// HasUnsavedChanges is cleared at the end because the setters before it marked the form as
        /// dirty.
        /// </summary>
        private void YeniSiparis()
        {
            // The link is cleared first. The FisNo duplicate check below then excludes no order,
            // and the next Kaydet inserts a new master.
            _mevcutSiparisLogicalRef = null;
            FisNo = YeniFisNoUret();
            BelgeNo = "";
            Tarih = DateTime.Today;
            TeslimTarihi = DateTime.Today.AddDays(7);
            SeciliMusteri = null;
            TypedMusteriKodu = "";
            SeciliDepo = null;
            SeciliSiparisParti = null;
            // Once reloading is enabled, this assignment also reloads the Ihracat criteria and the
            // lookup lists.
            SeciliSiparisTipiItem = SiparisTipiListesi.FirstOrDefault(x => x.Tipi == SiparisTipi.Ihracat);
            TypedStokKodu = "";
            MevcutStok = null;
            Miktar = 0;
            SatirAciklama = "";
            SiparisDetaylar.Clear();
            _editingSatirItem = null;
            OnPropertyChanged(nameof(IsEditingMode));
            // Hiding the form also turns KaydetCanExecute false until the form is shown again.
            SiparisFormGorunur = false;
            _isLocked = false;
            _isApproved = false;
            HasUnsavedChanges = false;
            OnPropertyChanged(nameof(IsLocked));
            OnPropertyChanged(nameof(IsApproved));
            OnPropertyChanged(nameof(CanEditSatirlar));
            OnPropertyChanged(nameof(CanEditHeader));
            StatusMessage = "Yeni sipariş girişi hazır";
        }

        /// <summary>
        /// This is a soft delete. It sets Aktif to false and stamps the update time and user on the
        /// master and on every line of the order, then writes them with one SaveChanges call. The
        /// lock check uses the cached flag, which was last refreshed by a load or a save.
        /// </summary>
        private void EvrakSil()
        {
            if (!_mevcutSiparisLogicalRef.HasValue) return;
            if (IsLocked)
            {
                StatusMessage = "Hata: Onaylanmış veya aktarılmış sipariş silinemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Silme Engellendi", "Onaylanmış veya aktarılmış (Logoya aktarılmış) sipariş silinemez!", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Evrak Sil", "Bu siparişi silmek istediğinize emin misiniz?", "EVET, SİL"))
            {
                try
                {
                    var master = _context.Set<IxvonorSiparisMaster>()
                                         .FirstOrDefault(m => m.LogicalRef == _mevcutSiparisLogicalRef.Value);
                    if (master != null)
                    {
                        master.Aktif = false;
                        master.GuncellemeZamani = DateTime.Now;
                        master.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                        // The filter includes lines that are already inactive, so each of them
                        // gets a fresh update stamp as well.
                        var details = _context.Set<IxvonorSiparisDetay>()
                                              .Where(d => d.SiparisId == master.LogicalRef).ToList();
                        foreach (var d in details)
                        {
                            d.Aktif = false;
                            d.GuncellemeZamani = DateTime.Now;
                            d.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                        }
                        _context.SaveChanges();
                        StatusMessage = "Sipariş silindi";
                        YeniSiparis();
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Hata: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order: type, full header, stock, positive quantity, unit, the
        /// PALET prompt and the duplicate line. The first failure shows a message and returns.
        /// After that the method either overwrites the line being edited or appends a new one.
        /// </summary>
        private void AddSatir()
        {
            if (!_seciliSiparisTipi.HasValue)
            {
                StatusMessage = "Hata: Sipariş tipi seçilmeden satır eklenemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Sipariş Tipi Eksik", "Lütfen önce Sipariş Tipini seçin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (!IsHeaderFilled)
            {
                StatusMessage = "Hata: Üst bilgiler seçilmeden satır eklenemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Eksik Üst Bilgiler", "Lütfen satır eklemeden önce Üst Bilgileri (Fiş No, Müşteri, Depo, Sipariş Tipi) eksiksiz olarak doldurun.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (MevcutStok == null)
            {
                StatusMessage = "Hata: Geçerli bir stok malzemesi girilmelidir";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Stok Seçilmedi", "Lütfen eklemek istediğiniz stok malzemesini seçin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            
            if (Miktar <= 0)
            {
                StatusMessage = "Hata: Miktar 0'dan büyük olmalıdır";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Geçersiz Miktar", "Lütfen 0'dan büyük geçerli bir miktar girin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (SeciliBirim == null)
            {
                StatusMessage = "Hata: Lütfen birim seçin";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Birim Seçilmedi", "Seçilen malzemenin birim bilgisi bulunamadı veya birim seçilmedi.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // A blank unit code skips the prompt. Answering EVET continues with the chosen unit.
            // Answering HAYIR switches to the stock's PALET unit when it has one and then returns
            // without adding, so the user presses the button again. If the stock has no PALET
            // unit, the selection is left unchanged.
            if (!string.IsNullOrWhiteSpace(SeciliBirim.BirimKodu) &&
                !SeciliBirim.BirimKodu.Trim().Equals("PALET", StringComparison.OrdinalIgnoreCase))
            {
                bool devamEt = IXVONOR.WPF.Views.BirimOnayWindow.Onayla(
                    SeciliBirim.BirimKodu,
                    $"Bu satırda birim PALET DEĞİL.\n\nEVET → seçtiğiniz birimle devam et ve satırı ekle.\n" +
                    $"HAYIR → birimi PALET yapıp düzelt.\n\n(Bu yalnızca bir uyarıdır; bazı ürünlerde PALET dışı birim girilebilir.)");
                if (!devamEt)
                {
                    var paletBirim = Birimler?.FirstOrDefault(b =>
                        !string.IsNullOrWhiteSpace(b.BirimKodu) &&
                        b.BirimKodu.Trim().Equals("PALET", StringComparison.OrdinalIgnoreCase));
                    if (paletBirim != null)
                        SeciliBirim = paletBirim;
                    StatusMessage = "Birim PALET olarak ayarlandı. Devam edebilirsiniz.";
                    return;
                }
            }

            // The duplicate check applies only to new lines and matches on the same stock and unit
            // pair. For example, two PALET lines of the same stock are refused, while a PALET line
            // and a KOLI line of that stock are allowed.
            if (_editingSatirItem == null && SiparisDetaylar.FirstOrDefault(d => d.StokId == MevcutStok.LogicalRef && d.BirimId == SeciliBirim.LogicalRef) != null)
            {
                StatusMessage = "Hata: Bu malzeme kodu ve birim ile zaten bir satır var!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Tekrarlanan Satır", "Bu malzeme kodu ve birim ile zaten bir satır var. Lütfen düzenleyin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // The edited line is changed in place without touching the database or its PartiId.
            // The change is persisted at the next Kaydet, which finds the row by the line's
            // LogicalRef.
            if (_editingSatirItem != null)
            {
                _editingSatirItem.StokId = MevcutStok.LogicalRef;
                _editingSatirItem.StokKodu = MevcutStok.StokKodu;
                _editingSatirItem.StokAdi = MevcutStok.StokAdi;
                _editingSatirItem.Miktar = Miktar;
                _editingSatirItem.BirimId = SeciliBirim.LogicalRef;
                _editingSatirItem.BirimKodu = SeciliBirim.BirimKodu;
                _editingSatirItem.Aciklama = SatirAciklama ?? "";
                _editingSatirItem = null;
                OnPropertyChanged(nameof(IsEditingMode));
                HasUnsavedChanges = true;
                TypedStokKodu = "";
                MevcutStok = null;
                Miktar = 0;
                SatirAciklama = "";
                StatusMessage = "Satır güncellendi";
                return;
            }

            // New lines resolve a per-stock batch row with the selected batch code and create and
            // save one immediately if none exists. Any failure leaves partiId null, and the line
            // is still added. Kaydet recomputes PartiId from BelgeNo for every line, so this value
            // is kept only when no mapping applies.
            int? partiId = null;
            if (SeciliSiparisParti != null && MevcutStok != null)
            {
                try
                {
                    var partiKodu = SeciliSiparisParti.PartiKodu;
                    var stokId = MevcutStok.LogicalRef;
                    var existingParti = _context.Set<IXVONOR.Core.Entities.IxvonorPartiler>()
                        .FirstOrDefault(p => p.StokId == stokId && p.PartiKodu == partiKodu && p.Aktif);
                    if (existingParti == null)
                    {
                        var newParti = new IXVONOR.Core.Entities.IxvonorPartiler
                        {
                            EntegrasyonId = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaLogicalRef ?? 0,
                            StokId = stokId,
                            PartiKodu = partiKodu,
                            Aciklama = "",
                            Aktif = true,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0
                        };
                        _context.Set<IXVONOR.Core.Entities.IxvonorPartiler>().Add(newParti);
                        _context.SaveChanges();
                        partiId = newParti.LogicalRef;
                    }
                    else
                    {
                        partiId = existingParti.LogicalRef;
                    }
                }
                catch (Exception) { }
            }

            // LogicalRef is left unset here. Kaydet inserts every line whose LogicalRef is not
            // positive and writes the generated ID back after the commit.
            SiparisDetaylar.Add(new SiparisDetayDisplayItem
            {
                StokId = MevcutStok.LogicalRef,
                StokKodu = MevcutStok.StokKodu,
                StokAdi = MevcutStok.StokAdi,
                Miktar = Miktar,
                BirimId = SeciliBirim.LogicalRef,
                BirimKodu = SeciliBirim.BirimKodu,
                Aciklama = SatirAciklama ?? "",
                PartiId = partiId
            });
            // Clearing the typed code resolves MevcutStok to null, which in turn empties the unit
            // list, ready for the next line.
            TypedStokKodu = "";
            MevcutStok = null;
            Miktar = 0;
            SatirAciklama = "";
            HasUnsavedChanges = true;
            StatusMessage = "Satır eklendi";
        }

        /// <summary>
        /// Deleting only changes the in-memory collection. The database row is deactivated at the
        /// next Kaydet, because it is then missing from the on-screen set. The one exception is
        /// deleting the last line of a saved order, which soft-deletes the whole order at once.
        /// </summary>
        private void DeleteSatir(SiparisDetayDisplayItem item)
        {
            if (item == null) return;
            if (IsLocked)
            {
                StatusMessage = "Hata: Onaylanmış veya aktarılmış siparişten satır silinemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Silme Engellendi", "Onaylanmış veya aktarılmış (Logoya aktarılmış) siparişten satır silinemez!", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // For a saved line, the Aktarildi flag loaded with it decides whether the line may be
            // removed.
            bool isArchived = false;
            if (item.LogicalRef > 0)
            {
                isArchived = item.Aktarildi;
            }
            else
            {
                // Henüz kaydedilmemiş satırlar için zaten Aktarildi = false olur
                var itemInDb = _context.Set<IxvonorSiparisDetay>()
                                       .FirstOrDefault(d => d.LogicalRef == item.LogicalRef && d.Aktif);
                if (itemInDb != null) isArchived = itemInDb.Aktarildi;
            }

            if (isArchived)
            {
                StatusMessage = "Hata: Aktarılmış satır silinemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Silme Engellendi", "Bu satır Logoya aktarılmış olduğu için silinemez.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // If the line being deleted is the one in the entry fields, edit mode is cancelled.
            // Otherwise a later AddSatir would update a line that is no longer in the collection.
            if (_editingSatirItem == item)
            {
                _editingSatirItem = null;
                OnPropertyChanged(nameof(IsEditingMode));
                TypedStokKodu = "";
                MevcutStok = null;
                Miktar = 0;
                SatirAciklama = "";
            }

            // Son satırı silme durumunda siparişin tamamını kaldır
            if (SiparisDetaylar.Count == 1 && _mevcutSiparisLogicalRef.HasValue)
            {
                // Declining keeps the line and the order. An unsaved order with one line skips
                // this branch and simply removes the line after the normal confirmation.
                if (IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Sipariş Silinecek", 
                    "Son satırı sildiğinizde sipariş tamamen kaldırılacaktır. Onaylıyor musunuz?", "EVET, SİL"))
                {
                    try
                    {
                        // The master and all its lines are deactivated inside one transaction with
                        // a single SaveChanges call. The form then resets through YeniSiparis.
                        using (var tx = _context.Database.BeginTransaction())
                        {
                            var master = _context.Set<IxvonorSiparisMaster>()
                                                 .FirstOrDefault(m => m.LogicalRef == _mevcutSiparisLogicalRef.Value);
                            if (master != null)
                            {
                                master.Aktif = false;
                                master.GuncellemeZamani = DateTime.Now;
                                master.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                                var details = _context.Set<IxvonorSiparisDetay>()
                                                      .Where(d => d.SiparisId == master.LogicalRef).ToList();
                                foreach (var d in details)
                                {
                                    d.Aktif = false;
                                    d.GuncellemeZamani = DateTime.Now;
                                    d.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                                }
                                _context.SaveChanges();
                            }
                            tx.Commit();
                        }
                        StatusMessage = "Sipariş son satır silindiği için tamamen kaldırıldı";
                        IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Sipariş Silindi", "Siparişin son satırı silindiği için sipariş tamamen silindi.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Basari);
                        YeniSiparis();
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = $"Hata: {ex.Message}";
                        IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", $"Sipariş silinirken hata oluştu: {ex.Message}", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                    }
                }
            }
            else
            {
                // The removal marks the form as unsaved. Nothing is written to the database until
                // Kaydet runs.
                if (IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Satır Sil", $"'{item.StokKodu}' satırı silinecek. Onaylıyor musunuz?", "EVET, SİL"))
                {
                    SiparisDetaylar.Remove(item);
                    HasUnsavedChanges = true;
                    StatusMessage = "Satır silindi";
                }
            }
        }

        /// <summary>
        /// The line's values are loaded into the entry fields. The typed code resolves a stock by
        /// code first. MevcutStok is then set by ID, so the line's own stock wins even if codes
        /// collide. If that stock is no longer cached, MevcutStok ends up null and AddSatir will
        /// refuse the update.
        /// </summary>
        private void EditSatir(SiparisDetayDisplayItem item)
        {
            if (item == null) return;
            _editingSatirItem = item;
            OnPropertyChanged(nameof(IsEditingMode));
            
            TypedStokKodu = item.StokKodu;
            MevcutStok = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == item.StokId);
            Miktar = item.Miktar;
            SatirAciklama = item.Aciklama;
            if (MevcutStok != null)
            {
                // This call is repeated so the unit list is sure to hold this stock's units before
                // the line's own unit replaces the first-unit default. If the unit is missing from
                // the list, SeciliBirim becomes null.
                LoadBirimlerForSelectedStok();
                SeciliBirim = Birimler.FirstOrDefault(b => b.LogicalRef == item.BirimId);
            }
            StatusMessage = "Satır düzenleme modunda — değiştirip 'Satır Ekle/Güncelle' butonuna basın";
        }

        /// <summary>
        /// The dialog gets the current, already filtered customer list. A pick goes through the
        /// setter, which also syncs the typed code.
        /// </summary>
        private void OpenMusteriLookup()
        {
            var dialog = new IXVONOR.WPF.Views.MusteriLookupWindow(Musteriler);
            if (dialog.ShowDialog() == true && dialog.SelectedMusteri != null)
            {
                SeciliMusteri = dialog.SelectedMusteri;
            }
        }

        private void OpenStokLookup()
        {
            // Without a loaded stock cache the lookup does not open.
            if (_cachedStoklar == null) return;
            var dialog = new IXVONOR.WPF.Views.StokLookupWindow(_cachedStoklar);
            if (dialog.ShowDialog() == true && dialog.SelectedStok != null)
            {
                MevcutStok = dialog.SelectedStok;
            }
        }

        /// <summary>
        /// This validates, then forces BelgeNo to the batch code. For a new order it re-checks the
        /// number, then writes the master, the batch rows and the lines in one transaction. On
        /// success it copies the new line IDs back and refreshes the lock state. On failure it
        /// rolls back, unlinks a new order and detaches entities added during the attempt.
        /// </summary>
        private void Kaydet()
        {
            if (IsLocked)
            {
                StatusMessage = "Hata: Aktarılmış sipariş düzenlenemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Sipariş Kilitli", "Bu sipariş aktarılmış olduğu için düzenlenemez.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (!_seciliSiparisTipi.HasValue)
            {
                StatusMessage = "Hata: Sipariş tipi seçilmeden kaydedilemez!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Sipariş Tipi Eksik", "Lütfen Sipariş Tipini seçin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (SeciliMusteri == null || SeciliDepo == null || string.IsNullOrWhiteSpace(FisNo))
            {
                StatusMessage = "Lütfen tüm zorunlu alanları doldurun (Müşteri, Depo, Fiş No zorunludur)";
                return;
            }

            // The batch is required here even though KaydetCanExecute does not check it, so the
            // command can be enabled while saving is still refused.
            if (SeciliSiparisParti == null || string.IsNullOrWhiteSpace(SeciliSiparisParti.PartiKodu))
            {
                StatusMessage = "Hata: Sipariş Partisi zorunludur!";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Eksik Sipariş Partisi", "Sipariş Partisi zorunludur. Lütfen bir sipariş partisi seçin veya + ile yeni tanımlayın.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // BelgeNo alanına otomatik doldur
            BelgeNo = SeciliSiparisParti.PartiKodu;
            
            // Lines are checked after BelgeNo has already been overwritten, so a refused save has
            // still changed BelgeNo.
            if (SiparisDetaylar == null || SiparisDetaylar.Count == 0)
            {
                StatusMessage = "Lütfen en az bir sipariş detayı (satır) ekleyin";
                return;
            }

            // Sipariş numarası çakışma kontrolü (yalnızca yeni kayıtlarda)
            if (!_mevcutSiparisLogicalRef.HasValue)
            {
                // The check counts active orders with the trimmed number. It runs only for a new
                // order because an existing order keeps its stored number.
                try
                {
                    using (var checkConn = new System.Data.SqlClient.SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                    {
                        checkConn.Open();
                        using (var checkCmd = new System.Data.SqlClient.SqlCommand(
                            "SELECT COUNT(*) FROM IXVONOR_SIPARISMASTER WHERE FISNO = @FisNo AND AKTIF = 1", checkConn))
                        {
                            checkCmd.Parameters.AddWithValue("@FisNo", FisNo.Trim());
                            if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                            {
                                var eskiNo = FisNo;
                                // Assigning through the setter also runs CheckFisNoDuplicate on
                                // the new number. For example, if "SIP-0042" is taken and the
                                // latest recorded number is "SIP-0045", the order is saved as
                                // "SIP-0046".
                                FisNo = YeniFisNoUret();
                                StatusMessage = $"Fiş No '{eskiNo}' zaten kullanımda — yeni fiş no: {FisNo}";
                                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Fiş No Güncellendi", $"'{eskiNo}' fiş numarası başka bir kayıt tarafından alınmış.\nSiparişiniz yeni fiş numarası ile kaydedilecek: {FisNo}", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Bilgi);
                            }
                        }
                    }
                }
                catch (Exception) { /* Kontrol başarısız olsa bile kayıt devam eder */ }
            }

            // This flag is captured before the transaction because _mevcutSiparisLogicalRef
            // changes inside it. The catch block uses it to undo the link only for an order that
            // was being inserted.
            bool yeniKayit = !_mevcutSiparisLogicalRef.HasValue;
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    IxvonorSiparisMaster master;
                    if (!_mevcutSiparisLogicalRef.HasValue)
                    {
                        // The master is built from the header. A missing date falls back to today,
                        // and a missing delivery date falls back to seven days from today. SezonId
                        // comes from KioskSezonId. The flags start as not transferred and not
                        // approved.
                        master = new IxvonorSiparisMaster
                        {
                            EntegrasyonId = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaLogicalRef ?? 0,
                            Tarih         = Tarih ?? DateTime.Today,
                            TeslimTarihi  = TeslimTarihi ?? DateTime.Today.AddDays(7),
                            FisNo         = FisNo,
                            BelgeNo       = BelgeNo ?? "",
                            MusteriId     = SeciliMusteri.LogicalRef,
                            DepoId        = SeciliDepo.LogicalRef,
                            SiparisTipi   = _seciliSiparisTipi.GetValueOrDefault(),
                            SiparisPartiId = SeciliSiparisParti?.LogicalRef,
                            SezonId       = KioskSezonId,
                            Aktarildi     = false,
                            Onay          = false,
                            Aktif         = true,
                            KayitZamani   = DateTime.Now,
                            KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0
                        };
                        // This first SaveChanges inside the transaction gives the master its
                        // generated LogicalRef. The batch and line rows written below need that
                        // value.
                        _context.Set<IxvonorSiparisMaster>().Add(master);
                        _context.SaveChanges();
                        // From here on the order counts as existing. If a later step throws and
                        // the transaction rolls back, the catch below clears this field again,
                        // so the next save inserts a new master.
                        _mevcutSiparisLogicalRef = master.LogicalRef;

                        // Parti önceden SiparisId=0 ile oluşturuldu, şimdi ID ile güncelle
                        var seciliPartiRef = SeciliSiparisParti.LogicalRef;
                        // The filter on the selected batch's LogicalRef means at most that one
                        // zero-order batch is relinked. Any other batches still at SiparisId 0
                        // stay as they are.
                        var orphanPartiler = _context.Set<IXVONOR.Core.Entities.IxvonorSiparisPartiler>()
                            .Where(p => p.SiparisId == 0 && p.Aktif && p.LogicalRef == seciliPartiRef).ToList();
                        foreach (var p in orphanPartiler)
                            p.SiparisId = master.LogicalRef;
                        if (orphanPartiler.Any()) _context.SaveChanges();
                    }
                    else
                    {
                        // The master is read again and its Aktarildi flag re-checked, so a
                        // transfer recorded since the form loaded aborts the save through the
                        // catch block.
                        master = _context.Set<IxvonorSiparisMaster>().FirstOrDefault(m => m.LogicalRef == _mevcutSiparisLogicalRef.Value);
                        if (master == null) throw new Exception("Mevcut sipariş kaydı bulunamadı");
                        if (master.Aktarildi) throw new Exception("Aktarılmış sipariş düzenlenemez.");

                        master.Tarih        = Tarih ?? DateTime.Today;
                        master.TeslimTarihi = TeslimTarihi ?? DateTime.Today.AddDays(7);
                        master.FisNo        = FisNo;
                        master.BelgeNo      = BelgeNo ?? "";
                        master.MusteriId    = SeciliMusteri.LogicalRef;
                        master.DepoId       = SeciliDepo.LogicalRef;
                        master.SiparisTipi  = _seciliSiparisTipi.GetValueOrDefault();
                        master.SiparisPartiId = SeciliSiparisParti?.LogicalRef;
                        // An existing season is never overwritten. Only an empty SezonId takes the
                        // kiosk value.
                        if (!master.SezonId.HasValue)
                            master.SezonId = KioskSezonId;
                        master.GuncellemeZamani = DateTime.Now;
                        master.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                    }

                    // BelgeNo ile eslesen master siparis partisi varsa master FK'sine bagla;
                    // yoksa bu siparis icin yeni master siparis partisi olustur.
                    Dictionary<int, int> detayPartiMap = null;
                    // BelgeNo was just set to the batch code, so this branch runs on every save
                    // that gets this far. The code is matched upper-cased against batches linked
                    // to this master.
                    var belgePartiKodu = (BelgeNo ?? "").Trim().ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(belgePartiKodu))
                    {
                        var mevcutSiparisPartisi = _context.Set<IXVONOR.Core.Entities.IxvonorSiparisPartiler>()
                            .FirstOrDefault(p => p.SiparisId == master.LogicalRef
                                              && p.PartiKodu == belgePartiKodu
                                              && p.Aktif);
                        // A batch with the same code that belongs to another order is not matched
                        // here. This order then gets its own new batch row, and
                        // master.SiparisPartiId points at it, replacing the value assigned above.
                        if (mevcutSiparisPartisi == null)
                        {
                            mevcutSiparisPartisi = new IXVONOR.Core.Entities.IxvonorSiparisPartiler
                            {
                                SiparisId = master.LogicalRef,
                                PartiKodu = belgePartiKodu,
                                Aktif = true,
                                KayitZamani = DateTime.Now,
                                KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0
                            };
                            _context.Set<IXVONOR.Core.Entities.IxvonorSiparisPartiler>().Add(mevcutSiparisPartisi);
                            _context.SaveChanges();
                        }
                        master.SiparisPartiId = mevcutSiparisPartisi.LogicalRef;

                        // The map goes from stock ID to the per-stock batch row carrying the
                        // order's batch code. There is one lookup per distinct stock, and a
                        // missing row is created and saved at once. For example, lines for stocks
                        // 10, 10 and 20 query or create rows for 10 and 20 only.
                        detayPartiMap = new Dictionary<int, int>();
                        foreach (var stokId in SiparisDetaylar.Select(d => d.StokId).Distinct())
                        {
                            var partiKaydi = _context.Set<IXVONOR.Core.Entities.IxvonorPartiler>()
                                .FirstOrDefault(p => p.StokId == stokId && p.PartiKodu == belgePartiKodu && p.Aktif);
                            if (partiKaydi == null)
                            {
                                partiKaydi = new IXVONOR.Core.Entities.IxvonorPartiler
                                {
                                    EntegrasyonId = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaLogicalRef ?? 0,
                                    StokId = stokId,
                                    PartiKodu = belgePartiKodu,
                                    Aciklama = "",
                                    Aktif = true,
                                    KayitZamani = DateTime.Now,
                                    KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0
                                };
                                _context.Set<IXVONOR.Core.Entities.IxvonorPartiler>().Add(partiKaydi);
                                _context.SaveChanges();
                            }
                            detayPartiMap[stokId] = partiKaydi.LogicalRef;
                        }
                    }

                    // These are the active lines in the database for this master. A new master has
                    // none.
                    var detaylar = _context.Set<IxvonorSiparisDetay>()
                                           .Where(d => d.SiparisId == master.LogicalRef && d.Aktif)
                                           .ToList();

                    // Active database lines whose LogicalRef is not among the on-screen positive
                    // references are deactivated. This is how removals made through DeleteSatir
                    // reach the database.
                    var uiLogicalRefs = SiparisDetaylar.Where(d => d.LogicalRef > 0).Select(d => d.LogicalRef).ToHashSet();
                    var yeniSatirlar = new List<Tuple<SiparisDetayDisplayItem, IxvonorSiparisDetay>>();

                    foreach (var d in detaylar.Where(d => !uiLogicalRefs.Contains(d.LogicalRef)))
                    {
                        d.Aktif = false;
                        d.GuncellemeZamani = DateTime.Now;
                        d.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                    }

                    foreach (var d in SiparisDetaylar)
                    {
                        // A positive reference updates the matching active row. If no active row
                        // has that reference, the line is neither updated nor reinserted.
                        if (d.LogicalRef > 0)
                        {
                            var exist = detaylar.FirstOrDefault(x => x.LogicalRef == d.LogicalRef);
                            if (exist != null)
                            {
                                exist.StokId = d.StokId;
                                exist.Miktar = d.Miktar;
                                exist.BirimId = d.BirimId;
                                // The batch comes from the map when the stock has an entry there.
                                // Otherwise the line keeps the PartiId it was created or loaded
                                // with.
                                exist.PartiId = (detayPartiMap != null && detayPartiMap.TryGetValue(d.StokId, out var resolvedPartiId))
                                    ? resolvedPartiId : d.PartiId;
                                exist.Aciklama = d.Aciklama ?? "";
                                exist.GuncellemeZamani = DateTime.Now;
                                exist.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                            }
                        }
                        else
                        {
                            var newDetail = new IxvonorSiparisDetay
                            {
                                SiparisId = master.LogicalRef,
                                StokId = d.StokId,
                                Miktar = d.Miktar,
                                BirimId = d.BirimId,
                                PartiId = (detayPartiMap != null && detayPartiMap.TryGetValue(d.StokId, out var resolvedPartiId))
                                    ? resolvedPartiId : d.PartiId,
                                Aciklama = d.Aciklama ?? "",
                                Aktarildi = false,
                                Aktif = true,
                                KayitZamani = DateTime.Now,
                                KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0
                            };
                            _context.Set<IxvonorSiparisDetay>().Add(newDetail);
                            // Each on-screen line is paired with its new entity so the generated
                            // ID can be copied back once the commit succeeds.
                            yeniSatirlar.Add(Tuple.Create(d, newDetail));
                        }
                    }

                    // This final SaveChanges writes the deactivations, line updates, new lines and
                    // master changes together before the commit.
                    _context.SaveChanges();
                    transaction.Commit();
                    // Copying the IDs after the commit makes the next save update these lines
                    // instead of inserting them again. For example, two new lines that receive 501
                    // and 502 then carry those references.
                    foreach (var ys in yeniSatirlar)
                        ys.Item1.LogicalRef = ys.Item2.LogicalRef;
                    // After the commit, the separate context in RefreshLockedState sees the
                    // committed row. For a new order this sets both flags to false.
                    RefreshLockedState();
                    HasUnsavedChanges = false;
                    StatusMessage = "Sipariş başarıyla kaydedildi";
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Kayıt Başarılı", "Sipariş başarıyla kaydedildi.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Basari);
                    OnPropertyChanged(nameof(IsApproved));
                    OnPropertyChanged(nameof(CanEditSatirlar));
                    OnPropertyChanged(nameof(CanEditHeader));
                    (KaydetCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (OnayCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (EvrakSilCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
                catch (Exception ex)
                {
                    // After the rollback through the helper, the in-memory state is brought back
                    // in line with the database.
                    IXVONOR.WPF.Helpers.GuvenliRollback.Dene(transaction);
                    if (yeniKayit)
                        _mevcutSiparisLogicalRef = null;
                    // Entities left in the Added state would be inserted again by the next
                    // SaveChanges on the shared context, so they are detached.
                    foreach (var entry in _context.ChangeTracker.Entries().Where(en => en.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                    StatusMessage = $"Kayıt Hatası: {ex.Message}";
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", $"Sipariş kaydedilirken bir hata oluştu: {ex.Message}", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                }
            }
        }

        /// <summary>
        /// This mirrors only part of Kaydet's validation. The batch and the lines are checked
        /// inside Kaydet alone.
        /// </summary>
        private bool KaydetCanExecute()
        {
            return SiparisFormGorunur && 
                   SeciliMusteri != null && 
                   SeciliDepo != null && 
                   !string.IsNullOrWhiteSpace(FisNo) &&
                   _seciliSiparisTipi.HasValue &&
                   !IsLocked;
        }

        /// <summary>
        /// Only the Onay flag is written. Pending edits on the form are not saved by this step, and
        /// the lock state does not change. After approval, Kapat runs, and it can still prompt
        /// about unsaved lines.
        /// </summary>
        private void Onay()
        {
            if (!_mevcutSiparisLogicalRef.HasValue)
            {
                StatusMessage = "Hata: Onaylamadan önce siparişi kaydetmeniz gerekir";
                return;
            }

            try
            {
                var master = _context.Set<IxvonorSiparisMaster>()
                                     .FirstOrDefault(m => m.LogicalRef == _mevcutSiparisLogicalRef.Value);
                if (master != null)
                {
                    // The master comes from the shared context, so SaveChanges also writes any
                    // other pending change tracked there.
                    master.Onay = true;
                    _context.SaveChanges();
                    _isApproved = true;
                    StatusMessage = "Sipariş onaylandı";
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Sipariş Onaylandı", "Sipariş başarıyla onaylandı.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Basari);
                    OnPropertyChanged(nameof(IsApproved));
                    OnPropertyChanged(nameof(CanEditSatirlar));
                    OnPropertyChanged(nameof(CanEditHeader));

                    // Onayladıktan sonra formu kapat
                    Kapat();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// With unsaved changes and at least one line, the user chooses between saving and closing,
        /// cancelling, or any other result, which closes without saving. The window whose
        /// DataContext is this view model is closed. When that window is the main window or none is
        /// found, the main view model navigates to the dashboard instead.
        /// </summary>
        private void Kapat()
        {
            if (HasUnsavedChanges && SiparisDetaylar != null && SiparisDetaylar.Count > 0)
            {
                var messageResult = IXVONOR.WPF.Views.CustomMessageBoxWindow.Show(
                    "Kaydedilmemiş Değişiklikler", 
                    "Siparişte kaydedilmemiş değişiklikler var. Kaydetmeden çıkarsanız sonradan eklenen satırlar silinecektir.",
                    Application.Current.MainWindow);

                // Saving goes through the command and so through Kaydet with all its checks and
                // dialogs.
                if (messageResult == IXVONOR.WPF.Views.CustomMessageBoxWindow.MessageBoxResult.SaveAndClose)
                {
                    KaydetCommand.Execute(null);
                    // A successful save clears HasUnsavedChanges. A validation stop or a failed
                    // save leaves it set, and the window stays open.
                    if (!HasUnsavedChanges)
                    {
                        var windowToKapat = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
                        if (windowToKapat != null && !(windowToKapat is IXVONOR.WPF.Views.MainWindow))
                            windowToKapat.Close();
                    }
                    return;
                }
                else if (messageResult == IXVONOR.WPF.Views.CustomMessageBoxWindow.MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // The first open window bound to this view model is the one closed. A form hosted
            // inside the main window never closes the main window itself.
            var winToKapat = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
            if (winToKapat != null && !(winToKapat is IXVONOR.WPF.Views.MainWindow))
            {
                winToKapat.Close();
            }
            else
            {
                // If the main window's DataContext is not a MainWindowViewModel, the
                // null-conditional call does nothing.
                var main = Application.Current.Windows.OfType<Window>()
                              .FirstOrDefault(w => w is IXVONOR.WPF.Views.MainWindow)?.DataContext as MainWindowViewModel;
                main?.NavigateToDashboard();
            }
        }
    }
}
