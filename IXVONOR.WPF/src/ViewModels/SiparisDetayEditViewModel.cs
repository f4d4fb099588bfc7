/*
 * Backs the dialog that creates or edits one order-line row. It copies an IxvonorSiparisDetay into
 * bindable properties and fills combo-box sources for orders, stock items, lots and units. On save
 * it writes the properties back into that entity. Both constructors open their own database
 * context from the IxvonorConnection connection string and then call LoadLookups, so every
 * instance queries the database as soon as it is built. The host window listens for RequestClose,
 * which Save and Cancel both raise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class SiparisDetayEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSiparisDetay> _repository;

        private IxvonorSiparisDetay _siparisDetay;
        private int _siparisId;
        private int _stokId;
        private double _miktar;
        private int? _birimId;
        private int? _partiId;
        private string _aciklama;
        private bool _aktarildi;
        private bool _aktif;

        private ObservableCollection<StokDto> _stokList;
        /// <summary>
        /// Holds the unfiltered stock rows as loaded by LoadLookups. FilterStokList always searches
        /// this list and only replaces StokList, so a narrower search never shrinks the source it
        /// searches.
        /// </summary>
        private List<StokDto> _allStokList;
        private string _stokSearchText;
        private ObservableCollection<PartiDisplayItem> _partiList;
        private ObservableCollection<SiparisMasterDisplayItem> _siparisMasterList;
        private ObservableCollection<StokBirimDto> _stokBirimList;
public IxvonorSiparisDetay SiparisDetay
{
    get => _siparisDetay;
    set { _siparisDetay = value; OnPropertyChanged(nameof(SiparisDetay)); }
}

public int SiparisId
{
    get => _siparisId;
    set { _siparisId = value; OnPropertyChanged(nameof(SiparisId)); }
}

public int StokId
{
    get => _stokId;
    set { _stokId = value; OnPropertyChanged(nameof(StokId)); }
}

public double Miktar
{
    get => _miktar;
    set { _miktar = value; OnPropertyChanged(nameof(Miktar)); }
}

public int? BirimId
{
    get => _birimId;
    set { _birimId = value; OnPropertyChanged(nameof(BirimId)); }
}

public int? PartiId
{
    get => _partiId;
    set { _partiId = value; OnPropertyChanged(nameof(PartiId)); }
}

public string Aciklama
{
    get => _aciklama;
    set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
}

public bool Aktarildi
{
    get => _aktarildi;
    set { _aktarildi = value; OnPropertyChanged(nameof(Aktarildi)); }
}

public bool Aktif
{
    get => _aktif;
    set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
}

public ObservableCollection<StokDto> StokList
{
    get => _stokList;
    set { _stokList = value; OnPropertyChanged(nameof(StokList)); }
}

/// <summary>
/// Each assignment rebuilds StokList through FilterStokList, so the visible stock list follows the
/// search text as it is typed.
/// </summary>
public string StokSearchText
        {
            get => _stokSearchText;
            set 
            { 
                _stokSearchText = value; 
                OnPropertyChanged(nameof(StokSearchText));
                FilterStokList();
            }
        }

public ObservableCollection<PartiDisplayItem> PartiList
{
    get => _partiList;
    set { _partiList = value; OnPropertyChanged(nameof(PartiList)); }
}

public ObservableCollection<SiparisMasterDisplayItem> SiparisMasterList
{
    get => _siparisMasterList;
    set { _siparisMasterList = value; OnPropertyChanged(nameof(SiparisMasterList)); }
}

public ObservableCollection<StokBirimDto> StokBirimList
{
    get => _stokBirimList;
    set { _stokBirimList = value; OnPropertyChanged(nameof(StokBirimList)); }
}

public event Action RequestClose;
public System.Windows.Input.ICommand SaveCommand { get; }
public System.Windows.Input.ICommand CancelCommand { get; }
public System.Windows.Input.ICommand QuickCreatePartiCommand { get; }

private readonly IQuickCreateService _quickCreateService = new QuickCreateService();

/// <summary>
/// Used for a new row. It starts from a freshly constructed entity with Aktif defaulted to true,
/// and every other property keeps its type default until the user sets it.
/// </summary>
public SiparisDetayEditViewModel()
{
    var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
    _context = new IxvonorDbContext(connectionString);
    _repository = new GenericRepository<IxvonorSiparisDetay>(_context);
    SiparisDetay = new IxvonorSiparisDetay();
    Aktif = true;
    SaveCommand = new RelayCommand(Save);
    CancelCommand = new RelayCommand(Cancel);
    QuickCreatePartiCommand = new RelayCommand(QuickCreateParti);

    LoadLookups();
}

private void LoadLookups()
{
    // Each step overwrites StatusMessage, so after full success it reports the unit count. If any
    // query throws, the message becomes the error text, and lists not yet reached keep their
    // previous values, which are null on the first load.
    try
    {
        // Siparişleri yükle - Aktif olanlar
        var siparisQuery = _context.SiparisMaster
            .Where(s => s.Aktif == true)
            .ToList()
            .Select(s => new SiparisMasterDisplayItem
            {
                LogicalRef = s.LogicalRef,
                DisplayText = $"{s.FisNo} - {s.Tarih:dd.MM.yyyy}"
            })
            .ToList();
        // The order rows were materialized with ToList before Select, so the display text (FisNo,
        // a dash, then the date as dd.MM.yyyy) is built in memory rather than inside the database
        // query.
        SiparisMasterList = new ObservableCollection<SiparisMasterDisplayItem>(siparisQuery);
        StatusMessage = $"{SiparisMasterList.Count} sipariş yüklendi";

        // Stokları yükle
        int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
        // The company number falls back to 126 when none is selected. It becomes the suffix of the
        // view name, e.g. 126 gives VIEW_IXVONOR_STOKLAR_126; the unit view below uses the same
        // suffix.
        var stokQuery = _context.Database.SqlQuery<StokDto>($"SELECT {SqlQueryHelper.GetSelectColumns<StokDto>("DisplayText")} FROM VIEW_IXVONOR_STOKLAR_{firmaNo}").ToList();
        _allStokList = stokQuery;
        StokList = new ObservableCollection<StokDto>(_allStokList);
        StatusMessage = $"{StokList.Count} stok yüklendi";

        // Partileri yükle - Aktif olanlar
        var partiQuery = _context.Partiler
            .Where(p => p.Aktif == true)
            .ToList()
            .Select(p => new PartiDisplayItem
            {
                LogicalRef = p.LogicalRef,
                DisplayText = p.PartiKodu
            })
            .ToList();
        PartiList = new ObservableCollection<PartiDisplayItem>(partiQuery);
        StatusMessage = $"{PartiList.Count} parti yüklendi";

        // Stok birimlerini yükle
        var birimQuery = _context.Database.SqlQuery<StokBirimDto>($"SELECT {SqlQueryHelper.GetSelectColumns<StokBirimDto>("DisplayText")} FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo}").ToList();
        StokBirimList = new ObservableCollection<StokBirimDto>(birimQuery);
        StatusMessage = $"{StokBirimList.Count} birim yüklendi";
    }
    catch (Exception ex)
    {
        StatusMessage = "Lookup Load Error: " + ex.Message;
    }
}

private void FilterStokList()
{
    // Matches the search text against code, name and display text, treating null fields as empty
    // strings. Only the first 100 hits are kept for the combo box.
    var filtered = _allStokList
        .Search(_stokSearchText, 
            s => s.StokKodu ?? "",
            s => s.StokAdi ?? "",
            s => s.DisplayText ?? "")
        .Take(100)
        .ToList();
    StokList = new ObservableCollection<StokDto>(filtered);
}

/// <summary>
/// Opens the quick-create form for a lot. On success it reloads every lookup first, so the new lot
/// is already in PartiList when PartiId is set to its LogicalRef. A null result leaves the current
/// selection unchanged.
/// </summary>
private void QuickCreateParti()
{
    var newParti = _quickCreateService.QuickCreate<IxvonorPartiler>("Yeni Parti Tanımla");
    if (newParti != null)
    {
        LoadLookups();
        PartiId = newParti.LogicalRef;
        StatusMessage = "Parti hızlıca oluşturuldu ve seçildi.";
    }
}

public override Task LoadAsync() => Task.CompletedTask;

/// <summary>
/// Used for editing. The passed entity is the caller's own instance, and its values are copied into
/// the properties before the lookups load. Nothing is written back to it until Save, so cancelling
/// leaves it untouched.
/// </summary>
public SiparisDetayEditViewModel(IxvonorSiparisDetay siparisDetay)
{
    var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
    _context = new IxvonorDbContext(connectionString);
    _repository = new GenericRepository<IxvonorSiparisDetay>(_context);
    SiparisDetay = siparisDetay;
    LoadFromEntity();

    SaveCommand = new RelayCommand(Save);
    CancelCommand = new RelayCommand(Cancel);
    QuickCreatePartiCommand = new RelayCommand(QuickCreateParti);

    LoadLookups();
}

private void LoadFromEntity()
{
    // With a null entity, the properties simply keep their defaults.
    if (SiparisDetay != null)
    {
        SiparisId = SiparisDetay.SiparisId;
        StokId = SiparisDetay.StokId;
        Miktar = SiparisDetay.Miktar;
        BirimId = SiparisDetay.BirimId;
        PartiId = SiparisDetay.PartiId;
        Aciklama = SiparisDetay.Aciklama;
        Aktarildi = SiparisDetay.Aktarildi;
        Aktif = SiparisDetay.Aktif;
    }
}

private void Save()
{
    // A StokId of 0 means no stock item was chosen. Saving stops here with a message and no close
    // is requested.
    if (StokId == 0)
    {
        StatusMessage = "Stok ID zorunludur";
        return;
    }

    SiparisDetay.SiparisId = SiparisId;
    SiparisDetay.StokId = StokId;
    SiparisDetay.Miktar = Miktar;
    SiparisDetay.BirimId = BirimId;
    SiparisDetay.PartiId = PartiId;
    SiparisDetay.Aciklama = Aciklama;
    SiparisDetay.Aktarildi = Aktarildi;
    SiparisDetay.Aktif = Aktif;

    // A LogicalRef of 0 marks a row not yet stored: it gets creation stamps and is added. Any
    // other value gets update stamps and is updated. With no logged-in user, the user reference is
    // stored as 0.
    if (SiparisDetay.LogicalRef == 0)
    {
        SiparisDetay.KayitZamani = DateTime.Now;
        SiparisDetay.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
        _repository.Add(SiparisDetay);
    }
    else
    {
        SiparisDetay.GuncellemeZamani = DateTime.Now;
        SiparisDetay.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
        _repository.Update(SiparisDetay);
    }

    StatusMessage = "Kaydetme başarılı";
    // Closing is requested only after the repository call returns. An exception from Add or Update
    // leaves this method before RequestClose is raised.
    RequestClose?.Invoke();
}

private void Cancel()
{
    RequestClose?.Invoke();
}
}

}
