using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using IXVONOR.Data.Context;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// The class is not partial, so members it uses without declaring them, such as StatusMessage,
    /// IsBusy and OnPropertyChanged, and the overridden LoadAsync, come from BaseViewModel. Nothing
    /// is loaded in the constructor; LoadAsync must run before the lists and selections hold data.
    /// </summary>
    public class HalUretimViewModel : BaseViewModel
    {
        /// <summary>
        /// Built once in the constructor from the session connection string. The load and save
        /// methods below each open their own IxvonorDbContext inside a using block instead of going
        /// through this instance.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Holds the season code passed to the constructor; the season actually used for queries is
        /// SeciliSezon, chosen in LoadSezonlar.
        /// </summary>
        private string _seciliSezonKodu;
        private string _stokArama;
        /// <summary>
        /// Starts true and is set false only after a successful scale read in TerazidenOku. Any
        /// later Brut or Net assignment made while TeraziOkuyor is false turns it back to true, and
        /// the value is handed to the label view model.
        /// </summary>
        private bool _isManuelKayit = true;

        // Tarih filtreleme
        private DateTime _tarihFiltreBaslangic;
        /// <summary>
        /// Inclusive end of the movement date window. It is initialised in the constructor and
        /// overwritten by UygulaTarihFiltresi directly, bypassing the property setter, then sent to
        /// SQL through TarihParametreleriniEkle.
        /// </summary>
        private DateTime _tarihFiltreBitis;
        /// <summary>
        /// Holds one of the preset keys "Bugun", "Son2Gun", "BuHafta" or "Son15Gun" that
        /// UygulaTarihFiltresi switches on.
        /// </summary>
        private string _seciliTarihFiltre;

        // Form alanları
        private StokDto _seciliStok;
        /// <summary>
        /// Number of units on the label; HesaplaAgirlik passes it to NetAgirlikHesabi with the
        /// tare, so changing it changes the derived net.
        /// </summary>
        private double _miktar;
        /// <summary>
        /// Crate count, defaulting to 1. SeleSayisiniStoktanAyarla overwrites it from the stock's
        /// PAYDA4 value when that is positive, and it is reset to 1 after saving or clearing the
        /// form.
        /// </summary>
        private int _seleSayisi = 1;
        private IxvonorSeleler _seciliSele;
        private IxvonorTransPaletler _seciliTranspalet;
        private IxvonorPaletler _seciliPalet;
        private IxvonorAdresler _seciliDepo;
        private IxvonorBolgeler _seciliBolge;
        private IxvonorKaliteKodlari _seciliKalite;
        private IxvonorMakineler _seciliMakine;
        private IxvonorVardiyalar _seciliVardiya;
        private IxvonorCesitler _seciliCesit;
        private IxvonorGgnLotNolar _seciliGgnLotNo;
        private IxvonorLojistikFirmasi _seciliLojistikFirma;
        private IxvonorPlakalar _seciliPlaka;
        private IxvonorPartiler _seciliParti;
        private MusteriDisplayItem _seciliUretici;
        private StokBirimDto _seciliBirim;
        private string _aciklama;
        private string _belgeNo;
        private double _brutAgirlik;
        private double _netAgirlik;
        private double _orjNet;
        private double _orjBrut;
        private bool _teraziOkuyor;
        /// <summary>
        /// Either YeniKayit or Guncelle; selecting a movement with a numeric label number switches
        /// it to Guncelle, and saving or deselecting returns it to YeniKayit.
        /// </summary>
        private EtiketIslemModu _etiketIslemModu;
        /// <summary>
        /// Label number of the movement being edited; null in new-record mode. It is passed to the
        /// label view model together with EtiketIslemModu.
        /// </summary>
        private long? _mevcutEtiketNumarasi;
        /// <summary>
        /// True while a list refill clears Bolgeler; the SeciliBolge setter then ignores the null
        /// the ComboBox pushes back.
        /// </summary>
        private bool _isFilteringBolgeler;
        /// <summary>
        /// True while Ureticiler is being refilled; it makes SeciliUretici ignore nulls and also
        /// stops UreticiyeGoreGgnSec, so a producer picked automatically because it is the only
        /// match does not change the GGN selection.
        /// </summary>
        private bool _isFilteringUreticiler;
        private bool _isSettingUreticiFromHareket; // Hareket seçilince GGN'yi ezme; seçim sonrası temizlik YAPILSIN
        /// <summary>
        /// Same guard for Plakalar and SeciliPlaka during FiltrelePlakalar and LoadLookupVerileri.
        /// </summary>
        private bool _isFilteringPlakalar;
        /// <summary>
        /// True while Stoklar is cleared and refilled in LoadStoklar, FiltreleStoklar and
        /// LoadLookupVerileri; a null pushed into SeciliStok during that window is dropped, and
        /// FiltreleStoklar itself returns immediately if it is already set.
        /// </summary>
        private bool _isFilteringStoklar;
        // Hareket listesinden stok atanırken çalışıyoruz — boş SeciliStok set'i (LoadStoklar'ın
        // FiltreleStoklar tetiklemesi sonrası gelen null) hareket stoğunu SİLMESİN.
        private bool _isSettingStokFromHareket;
        // Hareket formuna yükleme sırasında: otomatik atamalar (birim/parti/sele sayısı/dara)
        // hareketin kaydedilmiş değerlerini EZMESİN.
        private bool _isLoadingHareketToForm;

        /// <summary>
        /// Text typed into the producer box; each distinct value runs FiltreleUreticiler against
        /// _cachedUreticiler.
        /// </summary>
        private string _ureticiArama;
        private string _bolgeArama;
        private string _plakaArama;
        /// <summary>
        /// Tare read from the recipe for the current stock and unit; shown for reference only,
        /// while weight calculations use _hesaplananDara.
        /// </summary>
        private double _receteDara;
        /// <summary>
        /// Tare actually used by HesaplaAgirlik and HesaplaAgirlikTers and saved as Dara on update
        /// and on the label.
        /// </summary>
        private double _hesaplananDara;
        /// <summary>
        /// Once true, DaraHesapla stops overwriting HesaplananDara with the recipe value. It is
        /// cleared when the stock changes and by FormuTemizle, and it is forced true after a
        /// movement's saved tare is loaded.
        /// </summary>
        private bool _daraManuelGirildi;
        /// <summary>
        /// Set only for the duration of DarayiKoddanAyarla, so the HesaplananDara setter can tell a
        /// value written by code from one typed by the user.
        /// </summary>
        private bool _daraKoddanAyarlaniyor;
        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// Sum of NetAgirlik over the undeleted rows of HareketOzetiListesi, kept current by
        /// CalculateTotals.
        /// </summary>
        private double _toplamNetAgirlik;
        private double _toplamBrutAgirlik;
        /// <summary>
        /// Customer chosen to narrow the work-order list. It is separate from SeciliMusteri, which
        /// narrows movements and is required for saving.
        /// </summary>
        private MusteriDisplayItem _seciliMusteriFiltre;
        /// <summary>
        /// LogicalRef of the filter customer that LoadUretimIsEmirleri reads; it survives a null
        /// assignment to SeciliMusteriFiltre and is cleared only by MusteriFiltresiniTemizle.
        /// </summary>
        private int? _seciliMusteriFiltreId;
        private string _musteriFiltreArama;
        private bool _isFilteringMusteriFiltre;
        /// <summary>
        /// Unfiltered customer list from LoadMusteriler; FiltreleMusteri refills MusteriList from
        /// it on each search change.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();

        // Koleksiyonlar
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        /// <summary>
        /// The list bound to the stock ComboBox; it may hold a search-filtered subset of
        /// _cachedStoklar.
        /// </summary>
        private ObservableCollection<StokDto> _stoklar;
        private ObservableCollection<MusteriDisplayItem> _ureticiler;
        private ObservableCollection<IxvonorSeleler> _seleler;
        private ObservableCollection<IxvonorTransPaletler> _transpaletler;
        private ObservableCollection<IxvonorPaletler> _paletler;
        private ObservableCollection<IxvonorAdresler> _depolar;
        private ObservableCollection<IxvonorBolgeler> _bolgeler;
        private ObservableCollection<IxvonorKaliteKodlari> _kaliteler;
        private ObservableCollection<IxvonorMakineler> _makineler;
        private ObservableCollection<IxvonorVardiyalar> _vardiyalar;
        private ObservableCollection<IxvonorCesitler> _cesitler;
        private ObservableCollection<IxvonorGgnLotNolar> _ggnLotNolar;
        private ObservableCollection<IxvonorLojistikFirmasi> _lojistikFirmalari;
        private ObservableCollection<IxvonorPlakalar> _plakalar;
        private ObservableCollection<IxvonorPartiler> _partiler;
        private ObservableCollection<StokBirimDto> _birimler;
        /// <summary>
        /// Rows of the movement grid. The setter recalculates the totals, so LoadHareketler
        /// replaces the collection instead of adding to it.
        /// </summary>
        private ObservableCollection<HareketOzeti> _hareketOzetiListesi;
        private HareketOzeti _selectedHareketOzeti;
        /// <summary>
        /// Full stock list for the season from the last LoadStoklar call; FiltreleStoklar and the
        /// advanced search window both work from it.
        /// </summary>
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Full producer list written by LoadUreticiler; LoadLookupVerileri refills Ureticiler but
        /// leaves this cache as it was.
        /// </summary>
        private List<MusteriDisplayItem> _cachedUreticiler;
        private List<IxvonorBolgeler> _cachedBolgeler;
        /// <summary>
        /// Plates of the selected logistics company, written by LoadPlakalar and set to null when
        /// no company is selected, which turns FiltrelePlakalar into a no-op.
        /// </summary>
        private List<IxvonorPlakalar> _cachedPlakalar;

        // Üretim iş emri (Mal Belgesi) seçimi
        private ObservableCollection<UretimIsEmriSatiri> _uretimIsEmirleri;
        /// <summary>
        /// Row picked from the visible work-order list; the setter runs OnUretimIsEmriSecildi on
        /// every assignment, including null and the same row again.
        /// </summary>
        private UretimIsEmriSatiri _seciliUretimIsEmri;
        /// <summary>
        /// Id of the last work order chosen through OnUretimIsEmriSecildi; the label save callback
        /// uses it to find and reselect the same order after the list reloads.
        /// </summary>
        private int? _uretimIsEmriId;
        private string _uretimIsEmriNo;
        private int? _uretimSiparisId;
        private int? _uretimSiparisDetayId;
        private int? _uretimMusteriId;
        private bool _otomatikIsEmriSecim; // Kayıt sonrası otomatik yeniden seçimde uyarı pencereleri açılmasın

        public ObservableCollection<UretimIsEmriSatiri> UretimIsEmirleri
        {
            get => _uretimIsEmirleri;
            set { _uretimIsEmirleri = value; OnPropertyChanged(nameof(UretimIsEmirleri)); }
        }

        /// <summary>
        /// The setter has no equality check, so assigning the current row again repeats the stock,
        /// unit, party and movement loading in OnUretimIsEmriSecildi.
        /// </summary>
        public UretimIsEmriSatiri SeciliUretimIsEmri
        {
            get => _seciliUretimIsEmri;
            set
            {
                _seciliUretimIsEmri = value;
                OnPropertyChanged(nameof(SeciliUretimIsEmri));
                OnUretimIsEmriSecildi();
            }
        }

        /// <summary>
        /// Detail lines of the order behind the selected work order, filled by LoadSiparisSatirlari
        /// and cleared when no order is selected.
        /// </summary>
        public ObservableCollection<SiparisSatirDetay> SiparisSatirlari { get; } = new ObservableCollection<SiparisSatirDetay>();

        private string _siparisDetayOzet;
        /// <summary>
        /// One-line summary of the order lines: order number, customer, line count and quantity
        /// total.
        /// </summary>
        public string SiparisDetayOzet
        {
            get => _siparisDetayOzet;
            set { _siparisDetayOzet = value; OnPropertyChanged(nameof(SiparisDetayOzet)); }
        }

        /// <summary>
        /// Party numbers offered as a filter over the work-order list; the first entry "(Tümü)"
        /// means no filter and is always present.
        /// </summary>
        public ObservableCollection<string> PartiFiltreListesi { get; } = new ObservableCollection<string>(new[] { "(Tümü)" });

        // Tüm iş emirleri (ilk yüklenen hal)
        private List<UretimIsEmriSatiri> _tumUretimIsEmirleri = new List<UretimIsEmriSatiri>();
        /// <summary>
        /// Current party filter value; LoadUretimIsEmirleri writes the field directly when it
        /// rebuilds the list so that the setter does not run PartiFiltreUygula twice.
        /// </summary>
        private string _seciliPartiFiltre = "(Tümü)";
        public string SeciliPartiFiltre
        {
            get => _seciliPartiFiltre;
            set
            {
                _seciliPartiFiltre = value;
                OnPropertyChanged(nameof(SeciliPartiFiltre));
                PartiFiltreUygula();
            }
        }

        /// <summary>
        /// Rebuilds the visible work-order list from _tumUretimIsEmirleri, keeping only rows not
        /// marked Tamamlandi whose PartiNo equals the filter; null, empty or "(Tümü)" keeps every
        /// incomplete row. For example, with rows in parties P1 and P2 and filter "P1", only the P1
        /// rows stay visible. The work runs through Dispatcher.Invoke because LoadUretimIsEmirleri
        /// calls it from code that may run on a pool thread, and it ends by reloading the movement
        /// grid.
        /// </summary>
        private void PartiFiltreUygula()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var filtre = _seciliPartiFiltre;
                // The existing collection is cleared and refilled rather than replaced, so the
                // bound list keeps the same instance.
                UretimIsEmirleri.Clear();
                foreach (var is_ in _tumUretimIsEmirleri.Where(x =>
                    !x.Tamamlandi &&
                    (string.IsNullOrEmpty(filtre) || filtre == "(Tümü)" || x.PartiNo == filtre)))
                {
                    UretimIsEmirleri.Add(is_);
                }

                // Seçim ve etiket listesi filtrelenmiş sete göre
                LoadHareketler();
            });
        }

        // Temel özellikler
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            // Stores the season first because LoadStoklar, LoadUreticiler and LoadLookupVerileri
            // all read SeciliSezon to choose their criteria and season-scoped rows. It also
            // changes the key SeleNetDahilMi caches on, so the next weight calculation rereads the
            // crate rule for the new season.
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // These three loads run on whatever thread sets the season; during LoadAsync that
                // is the UI thread, because LoadSezonlar assigns the season inside
                // Dispatcher.Invoke.
                LoadStoklar();
                LoadUreticiler();
                LoadLookupVerileri();
                // Sezon değişince önceki stok seçimi bu sezonda olmayabilir (eski kayıt
                // açılmadıysa) — bayat bir seçimle parti yüklenip liste boş kalmasın.
                _isSettingStokFromHareket = true;
                SeciliStok = null;
                _isSettingStokFromHareket = false;

                // Hareketler (ve iş emirlerine bağlı etiketler) sezona göre yeniden okunur
                LoadUretimIsEmirleri();
            }
        }

        public string UreticiArama
        {
            get => _ureticiArama;
            set
            {
                // The early return on an unchanged value keeps a ComboBox echoing its own text
                // from refiltering and re-running auto-selection.
                if (_ureticiArama == value) return;
                _ureticiArama = value;
                OnPropertyChanged(nameof(UreticiArama));
                FiltreleUreticiler();
            }
        }

        public string BolgeArama
        {
            get => _bolgeArama;
            set
            {
                if (_bolgeArama == value) return;
                _bolgeArama = value;
                OnPropertyChanged(nameof(BolgeArama));
                FiltreleBolgeler();
            }
        }

        public string PlakaArama
        {
            get => _plakaArama;
            set
            {
                if (_plakaArama == value) return;
                _plakaArama = value;
                OnPropertyChanged(nameof(PlakaArama));
                FiltrelePlakalar();
            }
        }

        public string StokArama
        {
            get => _stokArama;
            set
            {
                // Same guard as the other search boxes; the SeciliStok setter writes the chosen
                // stock code here, which triggers FiltreleStoklar unless the flag checks inside it
                // stop the run.
                if (_stokArama == value) return;
                _stokArama = value;
                OnPropertyChanged(nameof(StokArama));
                FiltreleStoklar();
            }
        }

        /// <summary>
        /// Passed to the label view model as the manual-entry marker; see _isManuelKayit for when
        /// it flips.
        /// </summary>
        public bool IsManuelKayit
        {
            get => _isManuelKayit;
            set { _isManuelKayit = value; OnPropertyChanged(nameof(IsManuelKayit)); }
        }

        public EtiketIslemModu EtiketIslemModu
        {
            get => _etiketIslemModu;
            set { _etiketIslemModu = value; OnPropertyChanged(nameof(EtiketIslemModu)); }
        }

        public long? MevcutEtiketNumarasi
        {
            get => _mevcutEtiketNumarasi;
            set { _mevcutEtiketNumarasi = value; OnPropertyChanged(nameof(MevcutEtiketNumarasi)); }
        }

        /// <summary>
        /// Setting these bounds only raises change notifications; the movement list uses them on
        /// its next LoadHareketler, which preset changes through SeciliTarihFiltre trigger.
        /// </summary>
        public DateTime TarihFiltreBaslangic
        {
            get => _tarihFiltreBaslangic;
            set { _tarihFiltreBaslangic = value; OnPropertyChanged(nameof(TarihFiltreBaslangic)); }
        }

        public DateTime TarihFiltreBitis
        {
            get => _tarihFiltreBitis;
            set { _tarihFiltreBitis = value; OnPropertyChanged(nameof(TarihFiltreBitis)); }
        }

        /// <summary>
        /// Assigned by the four date commands; every assignment reloads the movement list, and a
        /// key UygulaTarihFiltresi does not recognise leaves the bounds unchanged but still
        /// reloads.
        /// </summary>
        public string SeciliTarihFiltre
        {
            get => _seciliTarihFiltre;
            set
            {
                _seciliTarihFiltre = value;
                OnPropertyChanged(nameof(SeciliTarihFiltre));
                UygulaTarihFiltresi();
            }
        }

        /// <summary>
        /// Central stock setter. It logs the call, drops nulls that arrive while the list is being
        /// refiltered, resets the manual-tare flag on a real change, and sets the crate count from
        /// the stock when the user picks a new stock. It then raises the derived properties, copies
        /// the code into the search box when the stock does not come from a movement or work order,
        /// and reloads parties and units for the new stock.
        /// </summary>
        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                // Each assignment is appended to the text log through LogToFile, including the
                // guard flags, which helps trace why a selection was or was not kept.
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");
                // Stok girdisi filtreleniyorken (yazıyorken) aramanın tetiklediği boş set —
                // seçili stoğu silmesin
                if (_isFilteringStoklar && value == null)
                    return;

                var oncekiStokId = _seciliStok?.LogicalRef;
                // A change is detected by LogicalRef, not by instance, so a new StokDto built for
                // the same stock, as OnUretimIsEmriSecildi does, counts as unchanged and keeps a
                // manually entered tare. Going from stock 15 to stock 22 counts as changed; going
                // from null to null does not.
                bool stokDegisti = oncekiStokId != value?.LogicalRef;
                // Stok değişince elle girilen dara yeni stoğa taşınmasın
                if (stokDegisti)
                    _daraManuelGirildi = false;
                // Kullanıcı yeni stok seçtiyse sele adedi stoğun paket bilgisinden gelir
                if (stokDegisti && value != null && !_isSettingStokFromHareket && !_isLoadingHareketToForm)
                    SeleSayisiniStoktanAyarla(value.LogicalRef);

                // The field is assigned only after SeleSayisiniStoktanAyarla, so that method's
                // weight recalculation still sees the previous stock on the form.
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    // Putting the stock code into StokArama runs FiltreleStoklar, narrowing
                    // Stoklar to entries whose code or name contains that code.
                    StokArama = _seciliStok.StokKodu;
                    OnPropertyChanged(nameof(StokArama));
                }
                // LoadPartiler and LoadBirimler both clear their lists when the stock is null.
                // LoadBirimler selects the first unit, which runs DaraHesapla with the new stock
                // and unit.
                LoadPartiler();
                LoadBirimler();
            }
        }

        /// <summary>
        /// Empty string rather than null when no stock is chosen, for binding.
        /// </summary>
        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";
        /// <summary>
        /// A stock counts as chosen only if its LogicalRef is above 1 and its code is not blank; a
        /// StokDto with LogicalRef 0 or 1 fails the test. The label command's CanExecute, the scale
        /// read and the save checks all depend on this property.
        /// </summary>
        public bool IsStockSelected => SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        /// <summary>
        /// Every quantity change recalculates the net from the current gross through
        /// HesaplaAgirlik.
        /// </summary>
        public double Miktar
        {
            get => _miktar;
            set { _miktar = value; OnPropertyChanged(nameof(Miktar)); HesaplaAgirlik(); }
        }

        /// <summary>
        /// Changes here feed EtkinSeleSayisi, which ignores the count when the season says crates
        /// are not part of the net.
        /// </summary>
        public int SeleSayisi
        {
            get => _seleSayisi;
            set { _seleSayisi = value; OnPropertyChanged(nameof(SeleSayisi)); HesaplaAgirlik(); }
        }

        /// <summary>
        /// Recalculates on change like the other weight inputs; the crate weight itself is passed
        /// to the label view model separately in EtiketYazdir.
        /// </summary>
        public IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set { _seciliSele = value; OnPropertyChanged(nameof(SeciliSele)); HesaplaAgirlik(); }
        }

        /// <summary>
        /// The transpallet's Agirlik is one of the weights HesaplaAgirlik passes to
        /// NetAgirlikHesabi; a null selection counts as 0.
        /// </summary>
        public IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set { _seciliTranspalet = value; OnPropertyChanged(nameof(SeciliTranspalet)); HesaplaAgirlik(); }
        }

        /// <summary>
        /// The pallet's Agirlik enters the weight calculation the same way, with null counting as
        /// 0.
        /// </summary>
        public IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set { _seciliPalet = value; OnPropertyChanged(nameof(SeciliPalet)); HesaplaAgirlik(); }
        }

        /// <summary>
        /// Restored from a movement by LogicalRef and from a work order by PartiKodu; LoadPartiler
        /// also sets it when a stock has a single party.
        /// </summary>
        public IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set { _seciliParti = value; OnPropertyChanged(nameof(SeciliParti)); }
        }

        /// <summary>
        /// Every unit change reruns DaraHesapla, which picks up the recipe tare for this stock and
        /// unit unless the tare was entered manually.
        /// </summary>
        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
                DaraHesapla();
                // Kullanıcı birimi elle PALET yaptıysa miktar kutusu da "1" olsun;
                // hareket yüklerken kaydedilmiş değerleri ezmeyelim.
                if (!_isLoadingHareketToForm && value != null
                    && string.Equals((value.BirimKodu ?? "").Trim(), "PALET", StringComparison.OrdinalIgnoreCase)
                    && Miktar != 1)
                {
                    // Assigning Miktar recalculates the net. For example, choosing PALET while
                    // Miktar is 5 sets Miktar to 1 and the net is derived again for one unit.
                    Miktar = 1;
                }
            }
        }

        /// <summary>
        /// Display copy of the recipe tare; changing it does not affect any weight calculation.
        /// </summary>
        public double ReceteDara
        {
            get => _receteDara;
            set { _receteDara = value; OnPropertyChanged(nameof(ReceteDara)); }
        }

        /// <summary>
        /// Tare used in the weight formulas. Writing the same value again returns early, so it
        /// neither marks the tare as manual nor recalculates. For example, DaraHesapla writing 2.5
        /// leaves _daraManuelGirildi false, while the user then typing 3 sets it true and keeps 3
        /// through later unit changes until the stock changes.
        /// </summary>
        public double HesaplananDara
        {
            get => _hesaplananDara;
            set
            {
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // Yalnızca kullanıcı elle değiştirdiyse "manuel" say.
                // Koddan otomatik atanan değerler manuel sayılmaz, stok/birim değişince
                // DaraHesapla yeni koddan tekrar ayarlar.
                if (!_daraKoddanAyarlaniyor)
                    _daraManuelGirildi = true;
                OnPropertyChanged(nameof(HesaplananDara));
                HesaplaAgirlik();
            }
        }

        /// <summary>
        /// Writes a tare through the normal setter, so notifications and the net recalculation
        /// still happen, while the flag keeps the write from being recorded as manual.
        /// </summary>
        private void DarayiKoddanAyarla(double deger)
        {
            _daraKoddanAyarlaniyor = true;
            // The try/finally clears the flag even if a handler raised from the setter throws;
            // otherwise every later user edit would be treated as coming from code.
            try { HesaplananDara = deger; }
            finally { _daraKoddanAyarlaniyor = false; }
        }

        /// <summary>
        /// Sets the recipe tare for the current stock and unit, and copies it into HesaplananDara
        /// unless the user has typed a tare. It does nothing while a movement is being loaded into
        /// the form.
        /// </summary>
        private void DaraHesapla()
        {
            // Hareketten form yüklenirken kaydedilmiş dara DEĞERİ korunur — yeniden
            // hesaplanmaz (alan zaten hareketten atanıyor); aksi halde net/brüt sapar.
            if (_isLoadingHareketToForm)
                return;

            // Both codes come from the current selections; a blank stock or unit code is handled
            // by the branch below instead of calling the recipe helper.
            string stokKodu = SeciliStok?.StokKodu;
            string birimKodu = SeciliBirim?.BirimKodu;

            // Stok veya birim yoksa reçete darası 0
            if (string.IsNullOrWhiteSpace(stokKodu) || string.IsNullOrWhiteSpace(birimKodu))
            {
                ReceteDara = 0;
                // Manuel girilmemişse darayı sıfırla — önceki ürünün dara değeri sızıp kalmasın
                if (!_daraManuelGirildi)
                    DarayiKoddanAyarla(0);
                return;
            }

            // The recipe helper receives only the stock code and unit code. Its result always goes
            // to ReceteDara, but reaches HesaplananDara only when no manual tare is in force.
            double hesaplanan = Helpers.UrunDaraHesaplayici.UrunDaraHesaplaLogoReceteden(stokKodu, birimKodu);
            ReceteDara = hesaplanan;
            // Kullanıcı manuel bir dara girmediyse reçeteden gelen darayı otomatik ayarla
            if (!_daraManuelGirildi)
                DarayiKoddanAyarla(hesaplanan);
        }

        // Özel Tanımlar

        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }

        public string BelgeNo
        {
            get => _belgeNo;
            set { _belgeNo = value; OnPropertyChanged(nameof(BelgeNo)); }
        }

        /// <summary>
        /// Required for saving; StokVeDepoZorunluUyar blocks both printing and updating while this
        /// is null.
        /// </summary>
        public IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set { _seciliDepo = value; OnPropertyChanged(nameof(SeciliDepo)); }
        }

        /// <summary>
        /// Filled both from a movement's AdresId and from its BolgeId in LoadHareketToForm, and
        /// auto-selected when the region list has one entry.
        /// </summary>
        public IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set
            {
                // FiltreleBolgeler sırasında ItemsSource clear olunca null gelir — sessizce yut
                if (_isFilteringBolgeler && value == null) return;
                _seciliBolge = value;
                OnPropertyChanged(nameof(SeciliBolge));
            }
        }

        public IxvonorKaliteKodlari SeciliKalite
        {
            get => _seciliKalite;
            set { _seciliKalite = value; OnPropertyChanged(nameof(SeciliKalite)); }
        }

        public IxvonorMakineler SeciliMakine
        {
            get => _seciliMakine;
            set { _seciliMakine = value; OnPropertyChanged(nameof(SeciliMakine)); }
        }

        public IxvonorVardiyalar SeciliVardiya
        {
            get => _seciliVardiya;
            set { _seciliVardiya = value; OnPropertyChanged(nameof(SeciliVardiya)); }
        }

        public IxvonorCesitler SeciliCesit
        {
            get => _seciliCesit;
            set { _seciliCesit = value; OnPropertyChanged(nameof(SeciliCesit)); }
        }

        public IxvonorGgnLotNolar SeciliGgnLotNo
        {
            get => _seciliGgnLotNo;
            set { _seciliGgnLotNo = value; OnPropertyChanged(nameof(SeciliGgnLotNo)); }
        }

        /// <summary>
        /// Changing the company reloads Plakalar for that company; null clears the plates and their
        /// search cache.
        /// </summary>
        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set { _seciliLojistikFirma = value; OnPropertyChanged(nameof(SeciliLojistikFirma)); LoadPlakalar(); }
        }

        /// <summary>
        /// The guard lets FiltrelePlakalar clear and refill the list without wiping the chosen
        /// plate.
        /// </summary>
        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                // FiltrelePlakalar sırasında ItemsSource clear olunca null gelir — sessizce yut
                if (_isFilteringPlakalar && value == null) return;
                _seciliPlaka = value;
                OnPropertyChanged(nameof(SeciliPlaka));
            }
        }

        /// <summary>
        /// Every non-ignored assignment runs UreticiyeGoreGgnSec, which may change SeciliGgnLotNo
        /// or show a dialog when the producer has several GGN numbers.
        /// </summary>
        public MusteriDisplayItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                // FiltreleUreticiler sırasında ItemsSource clear olunca null gelir — seçimi silmeyelim
                if (_isFilteringUreticiler && value == null) return;
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                // Üreticiye ait GGN'leri öne al, tek aday varsa seç
                UreticiyeGoreGgnSec();
            }
        }

        /// <summary>
        /// Customer the label is produced for. It is required by ValidateAndConfirmAlanlar, narrows
        /// the movement grid in LoadHareketler and determines the orders loaded into Siparisler.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // Arama metni koddan yazılırken filtre yeniden tetiklenmesin
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    // The backing field is written instead of the MusteriArama property so that
                    // FiltreleMusteri does not run and shrink MusteriList to the chosen customer.
                    _musteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
                // Müşteriye göre sipariş listesini yenile
                if (!_isLoadingHareketToForm) LoadHareketler();
                // Runs even while a movement is being loaded, so the order list always follows the
                // customer shown on the form.
                LoadSiparisler();
            }
        }

        /// <summary>
        /// Order chosen for the label; EtiketYazdir passes its LogicalRef as the order master id
        /// and its FisNo as the order number.
        /// </summary>
        private IXVONOR.WPF.Helpers.SiparisSecimItem _seciliSiparis;
        public IXVONOR.WPF.Helpers.SiparisSecimItem SeciliSiparis
        {
            get => _seciliSiparis;
            set { _seciliSiparis = value; OnPropertyChanged(nameof(SeciliSiparis)); }
        }

        public ObservableCollection<IXVONOR.WPF.Helpers.SiparisSecimItem> Siparisler { get; } =
            new ObservableCollection<IXVONOR.WPF.Helpers.SiparisSecimItem>();

        /// <summary>
        /// Customer list bound to the form's customer box, refilled by LoadMusteriler and
        /// FiltreleMusteri.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();

        /// <summary>
        /// Seçili müşteriye ait sipariş fişlerini yükler; önceki seçim listede varsa korunur.
        /// </summary>
        private void LoadSiparisler()
        {
            // The previous order is remembered by LogicalRef because the reloaded list holds new
            // objects.
            var oncekiRef = SeciliSiparis?.LogicalRef;
            var liste = IXVONOR.WPF.Helpers.SiparisSecimYukleyici.Yukle(
                SeciliMusteri?.LogicalRef, IXVONOR.Core.Enums.SiparisTipi.Hal);
            Siparisler.Clear();
            foreach (var it in liste) Siparisler.Add(it);
            // For example, if order 10 was selected and the new customer's list also contains 10,
            // it stays selected; if the list lacks it or nothing was selected, the selection
            // becomes null.
            SeciliSiparis = oncekiRef.HasValue
                ? Siparisler.FirstOrDefault(x => x.LogicalRef == oncekiRef.Value)
                : null;
        }

        private string _musteriArama;
        /// <summary>
        /// Each change refilters MusteriList unless SeciliMusteri or MusteriTemizle is writing the
        /// text itself.
        /// </summary>
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged(nameof(MusteriArama));
                FiltreleMusteri();
            }
        }

        /// <summary>
        /// Filters the customer list by a single substring over "Kodu Unvan" in lower case using
        /// the invariant culture. The whole search text must appear contiguously, so "ali ver"
        /// matches "Ali Veren" but not "Veren Ali"; the work-order customer filter below instead
        /// splits the text into words.
        /// </summary>
        private void FiltreleMusteri()
        {
            // Returns while the flag is set, so code that writes MusteriArama for display does not
            // also filter.
            if (_isFilteringMusteri || _allMusteri == null) return;
            var arama = _musteriArama?.Trim().ToLowerInvariant();
            System.Collections.Generic.IEnumerable<MusteriDisplayItem> filtreli = _allMusteri;
            if (!string.IsNullOrWhiteSpace(arama))
            {
                filtreli = _allMusteri.Where(m =>
                    ((m.Kodu ?? "") + " " + (m.Unvan ?? "")).ToLowerInvariant().Contains(arama));
            }
            // MusteriList is refilled in place, and a blank search restores the full list.
            MusteriList.Clear();
            foreach (var m in filtreli) MusteriList.Add(m);
        }

        /// <summary>
        /// Resets the form customer, its search text and the order list. The flag is held for the
        /// whole sequence so that the setters and filter do not react to the intermediate values.
        /// </summary>
        private void MusteriTemizle()
        {
            _isFilteringMusteri = true;
            // This assignment still runs the SeciliMusteri setter, which reloads the movement grid
            // without a customer filter and reloads the orders for no customer before they are
            // cleared below.
            SeciliMusteri = null;
            _musteriArama = "";
            // Müşteri seçimi kalkınca fiş seçimini ve listesini de temizle
            SeciliSiparis = null;
            Siparisler.Clear();
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            // Runs after the flag is released so that the empty search text restores the complete
            // customer list.
            FiltreleMusteri();
        }

        /// <summary>
        /// Loads the customer list for the form's customer box from the firm's customer view. The
        /// optional extra criterion comes from the newest active IXVONOR_EVRAKTIPIKRITER row for
        /// the hall production document type and passes through KriterGuvenlik before being added
        /// to the query. It is called from LoadAsync on a pool thread, so only the final collection
        /// update goes through the dispatcher. Any failure, or a blank connection string, leaves
        /// both lists as they were.
        /// </summary>
        private void LoadMusteriler()
        {
            try
            {
                var cs = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs)) return;
                // The firm number picks the view name; 126 is used when the session has no firm
                // selected.
                int ff = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Evrak tipine tanımlı müşteri ek kriteri
                string ekKriter = null;
                var liste = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(cs))
                {
                    conn.Open();
                    using (var kriterCmd = new SqlCommand(
                        "SELECT TOP 1 MUSTERIEKKRITER FROM IXVONOR_EVRAKTIPIKRITER WHERE EVRAKTIPI=@et AND ISNULL(AKTIF,1)=1 ORDER BY LOGICALREF DESC", conn))
                    {
                        // The document type is sent as a parameter in its integer form.
                        kriterCmd.Parameters.AddWithValue("@et", (int)NorveliaVeLogoEvrakTipi.HalUretim);
                        var o = kriterCmd.ExecuteScalar();
                        // A missing row or a NULL column both give a null criterion, meaning no
                        // extra filter.
                        ekKriter = o == null || o == DBNull.Value ? null : o.ToString();
                    }

                    // KriterGuvenlik.Temizle processes the raw criterion before WhereEkle combines
                    // it with the base SELECT; ORDER BY is appended after that call.
                    using (var cmd = new SqlCommand(
                        IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                            "SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_" + ff,
                            IXVONOR.WPF.Services.KriterGuvenlik.Temizle(ekKriter, "HalUretim.MusteriEkKriter"))
                        + " ORDER BY UNVAN", conn))
                    {
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                liste.Add(new MusteriDisplayItem
                                {
                                    LogicalRef = Convert.ToInt32(rd["LOGICALREF"]),
                                    Kodu = rd["KODU"]?.ToString(),
                                    Unvan = rd["UNVAN"]?.ToString()
                                });
                            }
                        }
                    }
                }
                // Arka plandan gelen listeyi hem cache'e hem ObservableCollection'a
                _allMusteri = liste;
                // The cache is replaced before the visible list, so a search typed while the
                // update is pending filters the new data.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MusteriList.Clear();
                    foreach (var m in liste) MusteriList.Add(m);
                });
            }
            catch (Exception) { }
        }

        // Üreticiye göre otomatik GGN Lot No seçimi
        private void UreticiyeGoreGgnSec()
        {
            // Filtreleme sırasında veya hareket formuna yüklenirken çalışmaz
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket) return;
            // The producer is matched against each GGN's MusteriKodu by the trimmed producer code.
            var uretici = _seciliUretici?.Kodu?.Trim();
            if (string.IsNullOrWhiteSpace(uretici)) return;
            if (GgnLotNolar == null) return;

            // Karar reports an outcome and returns the entry to select and the candidate list
            // through out parameters; the switch below decides how each outcome changes the form.
            var sonuc = IXVONOR.Core.Helpers.GgnSecimKurali.Karar(GgnLotNolar, g => g.MusteriKodu,
                uretici, SeciliGgnLotNo, out var secilecek, out var adaylar);

            // Üreticiye ait GGN'leri üstte sırala (görsel — mevcut seçim bozulmaz)
            IXVONOR.Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(
                GgnLotNolar, g => g.MusteriKodu, g => g.Kodu, uretici);

            // Outcomes not listed here leave SeciliGgnLotNo as it is.
            switch (sonuc)
            {
                case IXVONOR.Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    // A single GGN for this producer is selected directly.
                    SeciliGgnLotNo = secilecek;
                    break;
                case IXVONOR.Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    // With several candidates, the selection is cleared and the operator is told
                    // how many there are and which codes they are, so a GGN from the previous
                    // producer cannot stay selected unnoticed.
                    SeciliGgnLotNo = null;
                    StatusMessage = uretici + " üreticisinin " + adaylar.Count + " GGN numarası var — lütfen GGN Lot No seçin.";
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster(
                        "GGN Seçin",
                        uretici + " - " + _seciliUretici?.Unvan
                        + " üreticisinin " + adaylar.Count + " GGN numarası var:\n\n"
                        + string.Join("\n", adaylar.Select(g => "• " + g.Kodu + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) + "\n\n"
                        + "Doğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                case IXVONOR.Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    // The current GGN belongs to another producer and this producer has none, so
                    // the selection is emptied without a dialog.
                    SeciliGgnLotNo = null;
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
            }
        }

        /// <summary>
        /// Entering a gross weight derives the net; see _isManuelKayit for how this setter also
        /// flips the manual flag.
        /// </summary>
        public double BrutAgirlik
        {
            get => _brutAgirlik;
            // The manual flag is set by any assignment made outside a scale read, including the
            // zero resets and movement loads in this class.
            set { _brutAgirlik = value; OnPropertyChanged(nameof(BrutAgirlik)); HesaplaAgirlik(); if (!TeraziOkuyor) IsManuelKayit = true; }
        }

        /// <summary>
        /// Entering a net weight works backwards: HesaplaAgirlikTers derives the gross from it.
        /// Both directions write the other value's backing field directly, which is why they do not
        /// bounce between each other.
        /// </summary>
        public double NetAgirlik
        {
            get => _netAgirlik;
            set { _netAgirlik = value; OnPropertyChanged(nameof(NetAgirlik)); HesaplaAgirlikTers(); if (!TeraziOkuyor) IsManuelKayit = true; }
        }

        /// <summary>
        /// Original net of a movement before its first update. EtiketYazdir passes it when above
        /// zero, otherwise the current net, and it is reset to 0 after each save.
        /// </summary>
        public double OrjNet
        {
            get => _orjNet;
            set { _orjNet = value; OnPropertyChanged(nameof(OrjNet)); }
        }

        public double OrjBrut
        {
            get => _orjBrut;
            set { _orjBrut = value; OnPropertyChanged(nameof(OrjBrut)); }
        }

        /// <summary>
        /// While a scale read runs, TerazidenOkuCommand is disabled through its CanExecute. Calling
        /// InvalidateRequerySuggested makes WPF re-evaluate that at once instead of waiting for the
        /// next input event.
        /// </summary>
        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            set { _teraziOkuyor = value; OnPropertyChanged(nameof(TeraziOkuyor)); CommandManager.InvalidateRequerySuggested(); }
        }

        private bool _teraziOkundu;
        /// <summary>
        /// True once a valid non-zero gross has been read from the scale or a movement with a
        /// positive gross has been selected; the command requery is invalidated for the same reason
        /// as above.
        /// </summary>
        public bool TeraziOkundu
        {
            get => _teraziOkundu;
            set { _teraziOkundu = value; OnPropertyChanged(nameof(TeraziOkundu)); CommandManager.InvalidateRequerySuggested(); }
        }

        // Koleksiyon özellikleri
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            // The collection properties are assigned once in the constructor; later loads clear
            // and refill the same instances, which keeps bindings attached.
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        public ObservableCollection<StokDto> Stoklar
        {
            get => _stoklar;
            set { _stoklar = value; OnPropertyChanged(nameof(Stoklar)); }
        }

        public ObservableCollection<MusteriDisplayItem> Ureticiler
        {
            get => _ureticiler;
            set { _ureticiler = value; OnPropertyChanged(nameof(Ureticiler)); }
        }

        public ObservableCollection<IxvonorSeleler> Seleler
        {
            get => _seleler;
            set { _seleler = value; OnPropertyChanged(nameof(Seleler)); }
        }

        public ObservableCollection<IxvonorTransPaletler> Transpaletler
        {
            get => _transpaletler;
            set { _transpaletler = value; OnPropertyChanged(nameof(Transpaletler)); }
        }

        public ObservableCollection<IxvonorPaletler> Paletler
        {
            get => _paletler;
            set { _paletler = value; OnPropertyChanged(nameof(Paletler)); }
        }

        public ObservableCollection<IxvonorAdresler> Depolar
        {
            get => _depolar;
            set { _depolar = value; OnPropertyChanged(nameof(Depolar)); }
        }

        public ObservableCollection<IxvonorBolgeler> Bolgeler
        {
            get => _bolgeler;
            set { _bolgeler = value; OnPropertyChanged(nameof(Bolgeler)); }
        }

        public ObservableCollection<IxvonorKaliteKodlari> Kaliteler
        {
            get => _kaliteler;
            set { _kaliteler = value; OnPropertyChanged(nameof(Kaliteler)); }
        }

        public ObservableCollection<IxvonorMakineler> Makineler
        {
            get => _makineler;
            set { _makineler = value; OnPropertyChanged(nameof(Makineler)); }
        }

        public ObservableCollection<IxvonorVardiyalar> Vardiyalar
        {
            get => _vardiyalar;
            set { _vardiyalar = value; OnPropertyChanged(nameof(Vardiyalar)); }
        }

        public ObservableCollection<IxvonorCesitler> Cesitler
        {
            get => _cesitler;
            set { _cesitler = value; OnPropertyChanged(nameof(Cesitler)); }
        }

        /// <summary>
        /// UreticiyeGoreGgnSec reorders this collection, so its order is not always the Kodu order
        /// it was loaded in.
        /// </summary>
        public ObservableCollection<IxvonorGgnLotNolar> GgnLotNolar
        {
            get => _ggnLotNolar;
            set { _ggnLotNolar = value; OnPropertyChanged(nameof(GgnLotNolar)); }
        }

        public ObservableCollection<IxvonorLojistikFirmasi> LojistikFirmalari
        {
            get => _lojistikFirmalari;
            set { _lojistikFirmalari = value; OnPropertyChanged(nameof(LojistikFirmalari)); }
        }

        public ObservableCollection<IxvonorPlakalar> Plakalar
        {
            get => _plakalar;
            set { _plakalar = value; OnPropertyChanged(nameof(Plakalar)); }
        }

        public ObservableCollection<IxvonorPartiler> Partiler
        {
            get => _partiler;
            set { _partiler = value; OnPropertyChanged(nameof(Partiler)); }
        }

        public ObservableCollection<StokBirimDto> Birimler
        {
            get => _birimler;
            set { _birimler = value; OnPropertyChanged(nameof(Birimler)); }
        }

        /// <summary>
        /// Totals are recalculated only when the whole collection is replaced; adding to or
        /// removing from the existing collection leaves ToplamNetAgirlik and ToplamBrutAgirlik as
        /// they were.
        /// </summary>
        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            set { _hareketOzetiListesi = value; OnPropertyChanged(nameof(HareketOzetiListesi)); CalculateTotals(); }
        }


        /// <summary>
        /// Selecting a grid row copies the movement onto the form and switches to update mode when
        /// its label number parses as a positive long. For example, "12345" sets Guncelle with
        /// label 12345, while a blank label leaves the mode unchanged. Clearing the selection
        /// returns to new-record mode; this is how YazdirSonrasiHazirla and FormuTemizle reset the
        /// mode.
        /// </summary>
        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set
            {
                _selectedHareketOzeti = value;
                OnPropertyChanged(nameof(SelectedHareketOzeti));
                if (value != null)
                {
                    // The form is loaded before the mode is set, so setters run during the load
                    // still see the previous mode.
                    LoadHareketToForm(value);
                    // Seçilen hareketin etiket no'su mevcut — düzenleme modu.
                    if (long.TryParse(value.EtiketNumarasi, out var etNo) && etNo > 0)
                    {
                        // With this mode and number, the label window updates the existing label
                        // instead of creating a new one.
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = etNo;
                    }
                    // Hareketten gelen gerçek tartımı da "okundu" say: 0 olmayan brüt varsa okundu.
                    TeraziOkundu = value.BrutAgirlik > 0;
                }
                else
                {
                    // Hareket seçimi kaldırıldı — yeni kayıt moduna dön
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    // Dropping the number keeps the next print from targeting the previously
                    // selected label.
                    MevcutEtiketNumarasi = null;
                    TeraziOkundu = false;
                }
            }
        }

        public double ToplamNetAgirlik
        {
            get => _toplamNetAgirlik;
            set { _toplamNetAgirlik = value; OnPropertyChanged(nameof(ToplamNetAgirlik)); }
        }

        public double ToplamBrutAgirlik
        {
            get => _toplamBrutAgirlik;
            set { _toplamBrutAgirlik = value; OnPropertyChanged(nameof(ToplamBrutAgirlik)); }
        }

        /// <summary>
        /// Appends one timestamped line to HammaddeGirisLog.txt in the application's base
        /// directory, for example "2024-01-02 08:15:30.123 - [FiltreleStoklar] END". Write failures
        /// are ignored, so logging never interrupts the form.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                string logPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "HammaddeGirisLog.txt");

                string logLine = string.Format(
                    "{0:yyyy-MM-dd HH:mm:ss.fff} - {1}",
                    DateTime.Now,
                    message);

                File.AppendAllText(logPath, logLine + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies a saved movement onto the form. It switches season if needed, queues the stock,
        /// party, unit and tare restore at Background priority, assigns quantity and weights, then
        /// matches each saved id against the loaded lookup collections. An id missing from its
        /// collection leaves that selection unchanged. The _isLoadingHareketToForm flag stays set
        /// until the method ends so that setters do not overwrite saved values with defaults, and
        /// the queued block sets it again for itself.
        /// </summary>
        private void LoadHareketToForm(HareketOzeti hareket)
        {
            _isLoadingHareketToForm = true;
            try
            {
                // The log lines record the ids and collection sizes at entry, which shows whether
                // a field could not be restored because its list was empty.
                LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
                LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");

                // Seasons are matched by DisplayText against the movement's Sezon text; an unknown
                // season leaves the current one in place.
                bool sezonDegisti = false;
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    var sezon = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    if (sezon != null && SeciliSezon != sezon)
                    {
                        // Sezonları ayarla
                        foreach (var s in Sezonlar) s.IsSelected = false;
                        sezon.IsSelected = true;
                        // The season setter reloads stocks, producers, lookups and work orders and
                        // clears the stock, so every match below runs against the new season's
                        // lists.
                        SeciliSezon = sezon;
                        sezonDegisti = true;
                    }
                }

                // Sezon değiştiyse lookup'ları yeniden yükle, ardından alanları doldur
                if (sezonDegisti)
                {
                    // The lookup lists are loaded once more here before any field is matched.
                    LoadLookupVerileri();
                }

                if (Stoklar.Any())
                {
                    // Stocks are matched by LogicalRef against the currently listed (possibly
                    // search-filtered) Stoklar; a stock filtered out of view is not restored.
                    var stok = Stoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    if (stok != null)
                    {
                        // The stock restore is queued at Background priority, so it runs after
                        // this method and the bindings it triggered have finished; by then the
                        // outer finally has cleared the loading flag, which is why the block sets
                        // it again itself.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                        {
                            // Stok ataması sonrası otomatik birim/dara ayarları hareketin
                            // kaydedilmiş değerlerini ezmesin
                            _isLoadingHareketToForm = true;
                            try
                            {
                                _isSettingStokFromHareket = true;
                                // With _isSettingStokFromHareket set, the setter neither takes the
                                // crate count from the stock nor writes the code into the search
                                // box. It still reloads parties and units for the stock.
                                SeciliStok = stok;
                                _isSettingStokFromHareket = false;

                                // Hareketin kaydedilmiş partisi yeni stoğun parti listesinden geri yüklenir
                                if (hareket.PartiId.HasValue)
                                {
                                    // Parties were just reloaded for the stock, so the saved party
                                    // is looked up again here by LogicalRef.
                                    var kayitliParti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                                    if (kayitliParti != null) SeciliParti = kayitliParti;
                                }

                                // Hareketin kaydedilmiş birimi ve darası geri yüklenir
                                if (!string.IsNullOrWhiteSpace(hareket.Birim))
                                {
                                    // Units are matched case-insensitively by trimmed code; if no
                                    // unit matches, the first unit selected by LoadBirimler
                                    // remains.
                                    var b = Birimler.FirstOrDefault(x =>
                                        string.Equals(x.BirimKodu?.Trim(), hareket.Birim.Trim(), StringComparison.OrdinalIgnoreCase));
                                    if (b != null) SeciliBirim = b;
                                }
                                ReceteDara = hareket.Dara;
                                // Writing through DarayiKoddanAyarla recalculates the net with the
                                // saved tare without marking it manual; the line after then marks
                                // it manual explicitly so that later unit changes keep this tare.
                                DarayiKoddanAyarla(hareket.Dara);
                                _daraManuelGirildi = true;
                            }
                            finally
                            {
                                _isLoadingHareketToForm = false;
                            }
                        });
                    }
                }

                // Quantity and crate count are assigned before the weights so that the weight
                // calculations below use the movement's own values. A null crate count becomes 0.
                Miktar = hareket.Miktar;
                // A crate count of 0 reaches NetAgirlikHesabi as 0 when the season includes crates
                // in the net.
                SeleSayisi = hareket.SeleSayisi ?? 0;
                // Son atamalar kaydedilmiş ağırlık değerlerini yazar
                NetAgirlik = hareket.NetAgirlik;
                // Net is assigned first, which derives a gross; assigning the saved gross
                // afterwards replaces that and derives the net again from the saved gross with the
                // tare currently on the form. The queued block above derives it once more when it
                // writes the saved tare.
                BrutAgirlik = hareket.BrutAgirlik;
                BelgeNo = hareket.BelgeNo;
                Aciklama = hareket.Aciklama;

                // Lookup'ları koleksiyon elemanlarıyla eşleştir
                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null) SeciliDepo = depo;
                }

                // AdresId and BolgeId are both looked up in Bolgeler; when both match, the BolgeId
                // assignment further down is the one that remains.
                if (hareket.AdresId.HasValue && Bolgeler.Any())
                {
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.AdresId.Value);
                    if (bolge != null) SeciliBolge = bolge;
                }

                if (hareket.SeleId.HasValue && Seleler.Any())
                {
                    var sele = Seleler.FirstOrDefault(s => s.LogicalRef == hareket.SeleId.Value);
                    if (sele != null) SeciliSele = sele;
                }

                if (hareket.PaletId.HasValue && Paletler.Any())
                {
                    var palet = Paletler.FirstOrDefault(p => p.LogicalRef == hareket.PaletId.Value);
                    if (palet != null) SeciliPalet = palet;
                }

                if (hareket.TransPaletId.HasValue && Transpaletler.Any())
                {
                    var tp = Transpaletler.FirstOrDefault(t => t.LogicalRef == hareket.TransPaletId.Value);
                    if (tp != null) SeciliTranspalet = tp;
                }

                if (hareket.BolgeId.HasValue && Bolgeler.Any())
                {
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.BolgeId.Value);
                    if (bolge != null) SeciliBolge = bolge;
                }

                if (hareket.KaliteId.HasValue && Kaliteler.Any())
                {
                    var kalite = Kaliteler.FirstOrDefault(k => k.LogicalRef == hareket.KaliteId.Value);
                    if (kalite != null) SeciliKalite = kalite;
                }

                if (hareket.VardiyaId.HasValue && Vardiyalar.Any())
                {
                    var vardiya = Vardiyalar.FirstOrDefault(v => v.LogicalRef == hareket.VardiyaId.Value);
                    if (vardiya != null) SeciliVardiya = vardiya;
                }

                // GGN is matched before the producer, and the producer assignment below runs with
                // _isSettingUreticiFromHareket set so that UreticiyeGoreGgnSec does not replace
                // this saved GGN.
                if (hareket.GgnLotNoId.HasValue && GgnLotNolar.Any())
                {
                    var ggn = GgnLotNolar.FirstOrDefault(g => g.LogicalRef == hareket.GgnLotNoId.Value);
                    if (ggn != null) SeciliGgnLotNo = ggn;
                }

                if (hareket.CesitId.HasValue && Cesitler.Any())
                {
                    var cesit = Cesitler.FirstOrDefault(c => c.LogicalRef == hareket.CesitId.Value);
                    if (cesit != null) SeciliCesit = cesit;
                }

                if (hareket.UreticiId.HasValue && Ureticiler.Any())
                {
                    var uretici = Ureticiler.FirstOrDefault(u => u.LogicalRef == hareket.UreticiId.Value);
                    if (uretici != null)
                    {
                        // The flag is cleared right after the assignment, so a later user change
                        // of producer again applies the GGN rule.
                        _isSettingUreticiFromHareket = true;
                        SeciliUretici = uretici;
                        _isSettingUreticiFromHareket = false;
                    }
                }

                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    var lojistik = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistik != null) SeciliLojistikFirma = lojistik;
                }

                // Setting the logistics company reloads Plakalar, so the plate is matched afterwards.
                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    if (plaka != null) SeciliPlaka = plaka;
                }

                // Partiler still lists the parties of the stock that was on the form before,
                // because the stock change is queued; the queued block repeats this match once the
                // movement's own stock has loaded its parties.
                if (hareket.PartiId.HasValue && Partiler.Any())
                {
                    var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                    if (parti != null) SeciliParti = parti;
                }

                // Müşteriyi kaydedilmiş hareketten doldur — güncellemede "Müşteri Zorunlu" hatası alınmasın
                if (hareket.MusteriId.HasValue && MusteriList.Any())
                {
                    // Assigning the customer reloads the order list, while the loading flag skips
                    // the movement reload in the SeciliMusteri setter, so the grid and its current
                    // selection stay intact.
                    var musteri = MusteriList.FirstOrDefault(m => m.LogicalRef == hareket.MusteriId.Value);
                    if (musteri != null) SeciliMusteri = musteri;
                }

                StatusMessage = $"Hareket yüklendi: {hareket.EtiketNumarasi}";
            }
            catch (Exception ex)
            {
                // An exception stops the copy part-way; fields assigned before it keep their new
                // values.
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                // The flag is cleared here for the synchronous part only; the queued stock block
                // sets and clears it again around its own work.
                _isLoadingHareketToForm = false;
            }
        }

        /// <summary>
        /// Sums net and gross over the movement rows, skipping rows marked Silindi; rows already
        /// transferred still count. For example, rows with nets 100 and 40 plus a deleted row of 50
        /// give a total net of 140. A null list sets both totals to 0.
        /// </summary>
        private void CalculateTotals()
        {
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }

            // Silinmiş etiketler kapsam dışı — aktarılmış olanlar dahildir
            ToplamNetAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.NetAgirlik);
            ToplamBrutAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.BrutAgirlik);
        }

        // Komutlar
        public ICommand TerazidenOkuCommand { get; }
        /// <summary>
        /// Enabled only when a valid stock is chosen and the gross is above zero; see the
        /// constructor.
        /// </summary>
        public ICommand EtiketYazdirCommand { get; }
        public ICommand GelismisStokAraCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand BugunCommand { get; }
        public ICommand Son2GunCommand { get; }
        public ICommand BuHaftaCommand { get; }
        public ICommand Son15GunCommand { get; }
        public ICommand SezonSecCommand { get; }
        public ICommand GgnLotNoEkleCommand { get; }
        public ICommand BolgeEkleCommand { get; }
        public ICommand KaliteEkleCommand { get; }
        public ICommand CesitEkleCommand { get; }
        public ICommand PartiEkleCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand HareketYenileCommand { get; }
        public ICommand HareketSilCommand { get; }
        public ICommand YeniKayitCommand { get; }

        /// <summary>
        /// Runs LogoAktarVeYenileAsync: transfers hall orders again and refreshes the work-order
        /// list.
        /// </summary>
        public ICommand LogoGuncelleCommand { get; }
        public ICommand MusteriFiltreTemizleCommand { get; }

        /// <summary>
        /// Picking a filter customer stores its id, writes its text into the search box without
        /// refiltering, and reloads the work orders for that customer. Assigning null only raises
        /// the notification; the stored id stays until MusteriFiltresiniTemizle runs.
        /// </summary>
        public MusteriDisplayItem SeciliMusteriFiltre
        {
            get => _seciliMusteriFiltre;
            set
            {
                _seciliMusteriFiltre = value;
                OnPropertyChanged(nameof(SeciliMusteriFiltre));
                if (value != null && !_isFilteringMusteriFiltre)
                {
                    _seciliMusteriFiltreId = value.LogicalRef;
                    // The flag makes FiltreleMusteriFiltre return at once while the display text
                    // is written, so the dropdown keeps its full list.
                    _isFilteringMusteriFiltre = true;
                    MusteriFiltreArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriFiltreArama));
                    _isFilteringMusteriFiltre = false;
                    LoadUretimIsEmirleri();
                }
            }
        }

        /// <summary>
        /// Each distinct value refilters MusteriFiltreList word by word through
        /// FiltreleMusteriFiltre.
        /// </summary>
        public string MusteriFiltreArama
        {
            get => _musteriFiltreArama;
            set
            {
                if (_musteriFiltreArama == value) return;
                _musteriFiltreArama = value;
                OnPropertyChanged(nameof(MusteriFiltreArama));
                FiltreleMusteriFiltre();
            }
        }

        public ObservableCollection<MusteriDisplayItem> MusteriFiltreList { get; set; } = new ObservableCollection<MusteriDisplayItem>();
        /// <summary>
        /// Unfiltered list for the work-order customer filter, filled by LoadMusteriFiltreList.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriFiltreList = new List<MusteriDisplayItem>();

        /// <summary>
        /// Cached result of SeleNetDahilMi for the season in _seleNetSezonRef; it defaults to true.
        /// </summary>
        private bool _seleNetHesabaDahil = true;
        /// <summary>
        /// Season LogicalRef the cached crate rule was read for; while it equals the current season
        /// no query is made.
        /// </summary>
        private int? _seleNetSezonRef;

        /// <summary>
        /// Creates empty collections, wires the commands and sets the date window to today; no data
        /// is read until LoadAsync runs.
        /// </summary>
        public HalUretimViewModel(string sezon)
        {
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            // The async lambda keeps the transfer off the UI thread through
            // LogoAktarVeYenileAsync, which manages IsBusy and status text itself.
            LogoGuncelleCommand = new RelayCommand(async () => await LogoAktarVeYenileAsync());
            MusteriFiltreTemizleCommand = new RelayCommand(MusteriFiltresiniTemizle);
            _seciliSezonKodu = sezon;

            // Every collection exists before any load or binding runs, so load methods can Clear
            // and Add without null checks.
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            Stoklar = new ObservableCollection<StokDto>();
            Ureticiler = new ObservableCollection<MusteriDisplayItem>();
            Seleler = new ObservableCollection<IxvonorSeleler>();
            Transpaletler = new ObservableCollection<IxvonorTransPaletler>();
            Paletler = new ObservableCollection<IxvonorPaletler>();
            Depolar = new ObservableCollection<IxvonorAdresler>();
            Bolgeler = new ObservableCollection<IxvonorBolgeler>();
            Kaliteler = new ObservableCollection<IxvonorKaliteKodlari>();
            Makineler = new ObservableCollection<IxvonorMakineler>();
            Vardiyalar = new ObservableCollection<IxvonorVardiyalar>();
            Cesitler = new ObservableCollection<IxvonorCesitler>();
            GgnLotNolar = new ObservableCollection<IxvonorGgnLotNolar>();
            LojistikFirmalari = new ObservableCollection<IxvonorLojistikFirmasi>();
            Plakalar = new ObservableCollection<IxvonorPlakalar>();
            Partiler = new ObservableCollection<IxvonorPartiler>();
            Birimler = new ObservableCollection<StokBirimDto>();
            HareketOzetiListesi = new ObservableCollection<HareketOzeti>();
            UretimIsEmirleri = new ObservableCollection<UretimIsEmriSatiri>();

            // CanExecute is false while a scale read is running, so the read cannot be started
            // twice at once.
            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            GelismisStokAraCommand = new RelayCommand(GelismisStokAra);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            // Stoksuz etiket kabul edilmez; brüt ağırlık okunmadan yazdırılamaz
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            // Refreshes only the movement grid with the current season, customer and date filters.
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(HareketSil);

            // Each date command only sets the preset key; the SeciliTarihFiltre setter computes
            // the range and reloads.
            BugunCommand = new RelayCommand(() => SeciliTarihFiltre = "Bugun");
            Son2GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son2Gun");
            BuHaftaCommand = new RelayCommand(() => SeciliTarihFiltre = "BuHafta");
            Son15GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son15Gun");
            // Takes the clicked season item as its parameter.
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            BolgeEkleCommand = new RelayCommand(BolgeEkle);
            KaliteEkleCommand = new RelayCommand(KaliteEkle);
            CesitEkleCommand = new RelayCommand(CesitEkle);
            PartiEkleCommand = new RelayCommand(PartiEkle);
            // Update is enabled only while a movement row is selected; Guncelle repeats the check
            // with a message.
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            YeniKayitCommand = new RelayCommand(YeniKayit);

            // The initial range matches the "Bugun" preset: from midnight today up to one tick
            // before midnight tomorrow.
            var bugun = DateTime.Today;
            _tarihFiltreBaslangic = bugun;
            // Subtracting one tick gives 23:59:59.9999999 of today, so the inclusive SQL BETWEEN
            // does not catch rows stamped exactly at midnight of the next day.
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }

        /// <summary>
        /// Loads all form data, then transfers hall orders and lists work orders. IsBusy stays true
        /// throughout and is cleared in the finally even if a step throws.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Yükleniyor...";

            try
            {
                // These loads run on a pool thread and push their collection updates through the
                // dispatcher. LoadSezonlar selects the season inside Dispatcher.Invoke, and the
                // season setter already loads stocks, producers and lookups on the UI thread, so
                // the calls after it load them again on the pool thread.
                await Task.Run(() =>
                {
                    LoadSezonlar();
                    LoadStoklar();
                    LoadUreticiler();
                    LoadMusteriler();
                    LoadLookupVerileri();
                    LoadMusteriFiltreList();
                });
                // Runs after the await, back on the calling thread, with the season now selected.
                LoadHareketOzeti();

                // ─── HAL SİPARİŞ AKTAR + İŞ EMRİ LİSTESİ YENİLE ──────────────────────────
                StatusMessage = "LOGO Hal siparişleri aktarılıyor...";
                // The transfer runs on a pool thread; its result message becomes the status text
                // before the work-order list is refreshed.
                var sonuc = await Task.Run(() => IXVONOR.WPF.Helpers.LogoSiparisAktarici.AktarHal());
                StatusMessage = sonuc.Mesaj;
                // Also reloads the movement grid at its end.
                LoadUretimIsEmirleri();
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
        /// Transfers hall orders on a pool thread and refreshes the work-order list; failures are
        /// shown in the status text and IsBusy is reset in any case.
        /// </summary>
        private async Task LogoAktarVeYenileAsync()
        {
            try
            {
                IsBusy = true;
                StatusMessage = "LOGO Hal siparişleri aktarılıyor...";
                var sonuc = await Task.Run(() => IXVONOR.WPF.Helpers.LogoSiparisAktarici.AktarHal());
                StatusMessage = sonuc.Mesaj;
                LoadUretimIsEmirleri();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Loads the active season rows whose Kodu is exactly "HAL", marks each as selected and
        /// makes the first one the current season through the dispatcher. With no such row the list
        /// is emptied, SeciliSezon keeps its previous value and the season-scoped lists are not
        /// filled. Exceptions are ignored.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;

                var sezonlar = new List<SezonDisplayItem>();

                using (var context = new IxvonorDbContext(connectionString))
                {
                    // Sadece HAL sezonu
                    var ixvonorSezonlar = context.Set<IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Kodu == "HAL")
                        .OrderBy(s => s.Kodu)
                        .ToList();

                    foreach (var sezon in ixvonorSezonlar)
                    {
                        var sezonDisplay = new SezonDisplayItem
                        {
                            LogicalRef = sezon.LogicalRef,
                            DisplayText = sezon.Kodu,
                            IsSelected = true
                        };
                        sezonlar.Add(sezonDisplay);
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var s in sezonlar) Sezonlar.Add(s);

                        // Every item was marked IsSelected above, so this takes the first item, if
                        // any.
                        var current = sezonlar.FirstOrDefault(s => s.IsSelected);
                        if (current != null)
                        {
                            // Going through the property triggers the whole season cascade on the
                            // UI thread.
                            SeciliSezon = current;
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marks only the clicked season as selected in the list and makes it current; a null
        /// parameter is ignored.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;

            foreach (var s in Sezonlar)
                s.IsSelected = false;
            sezon.IsSelected = true;

            SeciliSezon = sezon;
        }

        /// <summary>
        /// Clears the work-order customer filter by writing the backing fields, so no setter
        /// refilters or reloads midway, then restores the full dropdown and reloads work orders for
        /// every customer.
        /// </summary>
        private void MusteriFiltresiniTemizle()
        {
            _isFilteringMusteriFiltre = true;
            _seciliMusteriFiltre = null;
            _seciliMusteriFiltreId = null;
            _musteriFiltreArama = "";
            OnPropertyChanged(nameof(SeciliMusteriFiltre));
            OnPropertyChanged(nameof(MusteriFiltreArama));
            _isFilteringMusteriFiltre = false;
            FiltreleMusteriFiltre();
            LoadUretimIsEmirleri();
        }

        /// <summary>
        /// Loads customers for the work-order filter dropdown. Unlike LoadMusteriler, its extra
        /// criterion comes from the active season parameter row with Kodu "HAL" for the hall
        /// production document type. A leading AND or WHERE is stripped and the rest is appended
        /// after "WHERE 1=1 AND". For example, "WHERE AKTIF=1" becomes "... WHERE 1=1 AND AKTIF=1
        /// ORDER BY UNVAN". Errors leave the lists unchanged.
        /// </summary>
        private void LoadMusteriFiltreList()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                string ekKriter = null;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    ekKriter = context.Set<IxvonorSezonParametreleri>()
                        .Where(sp => sp.Kodu == "HAL" && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.HalUretim && sp.Aktif)
                        .Select(sp => sp.MusteriEkKriter)
                        .FirstOrDefault();
                }
                // The criterion passes through KriterGuvenlik.Temizle before being spliced into
                // the SQL text below.
                ekKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(ekKriter, "HalUretim.MusteriEkKriter");

                var liste = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string sql = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firma} WHERE 1=1";
                    if (!string.IsNullOrWhiteSpace(ekKriter))
                    {
                        var t = ekKriter.Trim();
                        // The prefix checks ignore case, and only one leading keyword is removed.
                        if (t.StartsWith("AND", StringComparison.OrdinalIgnoreCase)) t = t.Substring(3).Trim();
                        else if (t.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase)) t = t.Substring(5).Trim();
                        sql += " AND " + t;
                    }
                    sql += " ORDER BY UNVAN";

                    using (var cmd = new SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            liste.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }
                }

                // The cache is replaced before the dispatcher refills the bound list.
                _allMusteriFiltreList = liste;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MusteriFiltreList.Clear();
                    foreach (var m in liste) MusteriFiltreList.Add(m);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Word-by-word filter: the search text is lower-cased and split on spaces and tabs, and a
        /// customer stays if every word occurs somewhere in "Kodu Unvan". For example, "ahmet 012"
        /// matches a customer with code "012" and title "AHMET TARIM" regardless of word order. A
        /// blank search restores the full list.
        /// </summary>
        private void FiltreleMusteriFiltre()
        {
            // The reentrancy flag also stops the filter while a selection is writing its own
            // display text.
            if (_isFilteringMusteriFiltre || _allMusteriFiltreList == null) return;

            var arama = MusteriFiltreArama?.Trim().ToLower();
            List<MusteriDisplayItem> filtreli;
            if (string.IsNullOrWhiteSpace(arama))
            {
                filtreli = _allMusteriFiltreList;
            }
            else
            {
                var tokenlar = arama.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                filtreli = _allMusteriFiltreList.Where(m =>
                {
                    // ToLower here uses the current culture, unlike the invariant lower-casing in
                    // FiltreleMusteri.
                    string metin = ((m.Kodu ?? "") + " " + (m.Unvan ?? "")).ToLower();
                    return tokenlar.All(t => metin.Contains(t));
                }).ToList();
            }

            // The flag is held during Clear and Add so that ComboBox text changes raised by the
            // refill do not start another filter pass.
            _isFilteringMusteriFiltre = true;
            MusteriFiltreList.Clear();
            foreach (var m in filtreli)
                MusteriFiltreList.Add(m);
            _isFilteringMusteriFiltre = false;
        }

        /// <summary>
        /// Builds the work-order list for the current season. It reads active orders that are
        /// neither approved for shipment nor finished loading, optionally for the filter customer,
        /// keeps those whose order master has the hall order type, and attaches stock, customer,
        /// order-number and produced-quantity data. It then stores them, rebuilds the party filter
        /// and shows the incomplete ones. It ends by reloading the movement grid. Any exception
        /// leaves the previous lists in place.
        /// </summary>
        private void LoadUretimIsEmirleri()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                // Without a selected season the visible list is emptied and only the movement grid
                // is refreshed.
                int? sezonId = SeciliSezon?.LogicalRef;
                if (sezonId == null)
                {
                    Application.Current.Dispatcher.Invoke(() => UretimIsEmirleri.Clear());
                    LoadHareketler();
                    return;
                }
                // The filter customer is captured once so the query uses one consistent value.
                int? musteriFiltre = _seciliMusteriFiltreId;
                using (var context = new IxvonorDbContext(connectionString))
                {
                    // Results are sorted newest first by LogicalRef, and that order carries into
                    // the visible list.
                    var isEmirleri = context.Set<IxvonorIsEmri>()
                        .Where(x => x.Aktif && !x.SevkiyatOnay 
                                  && !x.YuklemeTamamlandimi 
                                  && x.SezonId == sezonId.Value 
                                  && (!musteriFiltre.HasValue || x.MusteriId == musteriFiltre.Value))
                        .OrderByDescending(x => x.LogicalRef)
                        .ToList();

                    // Stock and customer names come from the firm's views in two full reads turned
                    // into dictionaries keyed by LogicalRef, so each row is resolved without
                    // further queries.
                    var stokMap = new Dictionary<int, KeyValuePair<string, string>>();
                    var musteriMap = new Dictionary<int, KeyValuePair<string, string>>();
                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        using (var stokCmd = new SqlCommand(
                            $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firma}", conn))
                        using (var stokRd = stokCmd.ExecuteReader())
                        {
                            while (stokRd.Read())
                            {
                                // The indexer assignment means a repeated LOGICALREF keeps the
                                // last row read.
                                stokMap[Convert.ToInt32(stokRd["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(
                                        stokRd["STOKKODU"]?.ToString(),
                                        stokRd["STOKADI"]?.ToString());
                            }
                        }

                        using (var musCmd = new SqlCommand(
                            $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firma}", conn))
                        using (var musRd = musCmd.ExecuteReader())
                        {
                            while (musRd.Read())
                            {
                                musteriMap[Convert.ToInt32(musRd["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(
                                        musRd["KODU"]?.ToString(),
                                        musRd["UNVAN"]?.ToString());
                            }
                        }
                    }

                    // Every order master is read so that both the order number and the order type
                    // can be looked up by SiparisId.
                    var siparisler = context.Set<IxvonorSiparisMaster>().ToList();
                    var siparisNoMap = siparisler.ToDictionary(m => m.LogicalRef, m => m.FisNo);
                    var siparisTipleri = siparisler.ToDictionary(m => m.LogicalRef, m => (int)m.SiparisTipi);
                    // Yalnız HAL tipi siparişlerden üretilen iş emirleri listelenir
                    isEmirleri = isEmirleri
                        .Where(ie => ie.SiparisId != 0
                                  && siparisTipleri.TryGetValue(ie.SiparisId, out var t)
                                  && t == (int)IXVONOR.Core.Enums.SiparisTipi.Hal)
                        .ToList();

                    // Üretilen miktarlar IXVONOR_URETIM'den türetilmiş tablodan okunur
                    var uretilenMiktarTablosu = IXVONOR.WPF.Helpers.UretilenMiktarTablosu.Yukle(connectionString);

                    // One display row per remaining work order; rows whose stock or customer is
                    // missing from the maps get empty strings.
                    var list = new List<UretimIsEmriSatiri>();
                    foreach (var ie in isEmirleri)
                    {
                        // A missing stock leaves stokBilgi as the default pair, whose null Key and
                        // Value become "" below.
                        stokMap.TryGetValue(ie.StokId, out var stokBilgi);

                        // Customer code and name are filled only when the order has both a
                        // SiparisId and a MusteriId that appear in the customer map.
                        string musteriKodu = "";
                        string musteriAdi = "";
                        if (ie.SiparisId != 0 && ie.MusteriId != 0
                            && musteriMap.TryGetValue(ie.MusteriId, out var musteriBilgi))
                        {
                            musteriKodu = musteriBilgi.Key ?? "";
                            musteriAdi = musteriBilgi.Value ?? "";
                        }

                        siparisNoMap.TryGetValue(ie.SiparisId, out var siparisNo);

                        // UretilenMiktar comes from UretilenMiktarTablosu.Getir, keyed by work
                        // order, stock, order and order line.
                        list.Add(new UretimIsEmriSatiri
                        {
                            IsEmriId = ie.LogicalRef,
                            IsEmriNo = ie.IsEmriNo,
                            SiparisId = ie.SiparisId,
                            SiparisDetayId = ie.SiparisDetayId,
                            MusteriId = ie.MusteriId,
                            MusteriKodu = ie.SiparisId != 0 ? musteriKodu ?? "" : "",
                            StokId = ie.StokId,
                            StokKodu = stokBilgi.Key ?? "",
                            StokAdi = stokBilgi.Value ?? "",
                            MusteriAdi = ie.SiparisId != 0 ? musteriAdi ?? "" : "",
                            SiparisNo = ie.SiparisId != 0 ? siparisNo ?? "" : "Serbest",
                            Miktar = ie.Miktar,
                            UretilenMiktar = uretilenMiktarTablosu.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            PartiNo = ie.PartiNo,
                            BirimId = ie.BirimId,
                            BirimKodu = ie.BirimKodu
                        });
                    }

                    // Storing the list and rebuilding the party filter happen in one dispatcher
                    // call so the bound lists change together.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Tüm iş emirlerini sakla
                        _tumUretimIsEmirleri = list;

                        // Parti filtre listesi — Tamamlanmamış olanlardaki PartiNo'ları topla
                        var oncekiFiltre = _seciliPartiFiltre;
                        // Party numbers are gathered only from incomplete rows, without blanks or
                        // duplicates, sorted, after the fixed "(Tümü)" entry.
                        PartiFiltreListesi.Clear();
                        PartiFiltreListesi.Add("(Tümü)");
                        foreach (var partiNo in list
                            .Where(x => !x.Tamamlandi)
                            .Select(x => x.PartiNo)
                            .Where(p => !string.IsNullOrWhiteSpace(p))
                            .Distinct()
                            .OrderBy(p => p))
                        {
                            PartiFiltreListesi.Add(partiNo);
                        }
                        // The previous filter survives only if it still appears in the rebuilt
                        // list; otherwise it falls back to "(Tümü)". For example, a filter "P7"
                        // whose last open order just completed drops back to showing all.
                        _seciliPartiFiltre = PartiFiltreListesi.Contains(oncekiFiltre)
                            ? oncekiFiltre : "(Tümü)";
                        // The field was written directly, so the change is announced here and
                        // PartiFiltreUygula is called explicitly below.
                        OnPropertyChanged(nameof(SeciliPartiFiltre));

                        // Filtreyi uygula
                        PartiFiltreUygula();
                    });
                }

                LoadHareketler();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reacts to a work-order choice by loading its stock, crate count, unit, quantity 1, tare
        /// and party onto the form, storing its order ids, reloading movements and showing its
        /// order lines. Unless the selection is automatic, it warns when production has passed the
        /// planned amount and reports when the two are exactly equal. For example, plan 100 with
        /// 120 produced warns, 100 produced reports completion, and 80 produced shows nothing.
        /// Choosing nothing clears the order lines and reloads the movements while keeping the
        /// form.
        /// </summary>
        private void OnUretimIsEmriSecildi()
        {
            var row = SeciliUretimIsEmri;
            if (row == null)
            {
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";
                // İş emri seçimi kaldırıldı — formu koruyarak hareket listesini yenile
                LoadHareketler();
                return;
            }

            // Stoğu otomatik seç — stok setter'ının arama/sele ayarı tetiklenmesin
            _isSettingStokFromHareket = true;
            // A fresh StokDto is built from the row's id, code and name; the setter loads parties
            // and units for it, and the flag keeps the search box and the crate count untouched at
            // this point.
            SeciliStok = new StokDto { LogicalRef = row.StokId, StokKodu = row.StokKodu, StokAdi = row.StokAdi };
            _isSettingStokFromHareket = false;
            // Sele adedini stoğun paket bilgisinden ayarla
            SeleSayisiniStoktanAyarla(row.StokId);

            // Birimler was refilled for the new stock inside the stock setter, so the work order's
            // unit can be found here by LogicalRef; without a match the first unit stays.
            if (row.BirimId.HasValue)
            {
                var birim = Birimler.FirstOrDefault(b => b.LogicalRef == row.BirimId.Value);
                if (birim != null) SeciliBirim = birim;
            }
            // Quantity starts at 1 for each work order, and DaraHesapla then sets the recipe tare
            // for the stock and unit unless a manual tare is in force.
            Miktar = 1;
            DaraHesapla();

            // İş emrindeki partiyi otomatik seç
            if (!string.IsNullOrWhiteSpace(row.PartiNo))
            {
                // The party is matched by trimmed code, ignoring case, against the parties just
                // loaded for the stock.
                var parti = Partiler.FirstOrDefault(p =>
                    string.Equals(p.PartiKodu?.Trim(), row.PartiNo.Trim(), StringComparison.OrdinalIgnoreCase));
                if (parti != null) SeciliParti = parti;
            }

            _uretimIsEmriId = row.IsEmriId;
            _uretimIsEmriNo = row.IsEmriNo;
            // Zero ids are stored as null, so a work order without an order, line or customer
            // carries no link.
            _uretimSiparisId = row.SiparisId != 0 ? row.SiparisId : null;
            _uretimSiparisDetayId = row.SiparisDetayId != 0 ? row.SiparisDetayId : null;
            _uretimMusteriId = row.MusteriId != 0 ? row.MusteriId : null;

            // The movement grid and the order-line panel are reloaded before any dialog is shown.
            LoadHareketler();
            LoadSiparisSatirlari(row);

            // Plan aşımı/tamamlandı pencereleri yalnız kullanıcı seçiminde gösterilir
            if (_otomatikIsEmriSecim) return;

            // Only strictly more than planned triggers the warning; equality falls to the
            // completion branch, which also requires a positive plan.
            if (row.UretilenMiktar > row.Miktar)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster(
                    "Planlanan Miktar Aşılıyor",
                    $"Bu iş emri için planlanan miktar aşılıyor.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}\n\nÜretime devam edebilirsiniz; bu yalnızca bir bilgilendirmedir.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
            else if (row.Miktar > 0 && row.UretilenMiktar == row.Miktar)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster(
                    "İş Emri Tamamlandı",
                    $"Bu iş emri için planlanan miktar tamamlandı.\n\nPlanlanan: {row.Miktar:N2}\nÜretilen: {row.UretilenMiktar:N2}",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Basari);
            }
        }

        /// <summary>
        /// Lists the active lines of the order behind a work order, numbered from 1 in LogicalRef
        /// order, and writes a summary such as "order · customer · 3 satır · Toplam 35.50" with the
        /// total in the current culture's N2 format. A row with neither order nor line id leaves
        /// both emptied. Errors are ignored after the clear, so the panel may stay empty.
        /// </summary>
        private void LoadSiparisSatirlari(UretimIsEmriSatiri row)
        {
            try
            {
                // The panel is cleared first so that an early return or failure never shows the
                // previous order's lines.
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";

                if (row == null || (row.SiparisId <= 0 && row.SiparisDetayId <= 0))
                    return;

                var connectionString = CurrentUserSession.ConnectionString;
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                var liste = new List<SiparisSatirDetay>();

                // Hangi sipariş gövdesi? SiparisDetayId varsa onun master'ı; yoksa SiparisId.
                string siparisIdKaynak = row.SiparisDetayId > 0
                    ? "(SELECT TOP 1 dd.SIPARISID FROM IXVONOR_SIPARISDETAY dd WHERE dd.LOGICALREF = @detay)"
                    : "@s";

                // When a line id exists, the order is found through that line's SIPARISID;
                // otherwise the work order's SiparisId is used. Both parameters are always added,
                // and the query uses whichever one the chosen text references.
                string sql = $@"
                    SELECT d.LOGICALREF, s.STOKKODU, s.STOKADI, d.MIKTAR, b.BIRIMKODU, p.PARTIKODU, d.ACIKLAMA
                    FROM IXVONOR_SIPARISDETAY d
                    LEFT JOIN VIEW_IXVONOR_STOKLAR_{firma} s ON d.STOKID = s.LOGICALREF
                    LEFT JOIN VIEW_IXVONOR_STOKBIRIMLERI_{firma} b ON d.BIRIMID = b.LOGICALREF AND b.STOKID = d.STOKID
                    LEFT JOIN IXVONOR_PARTILER p ON d.PARTIID = p.LOGICALREF
                    WHERE d.SIPARISID = {siparisIdKaynak} AND ISNULL(d.AKTIF,0) = 1
                    ORDER BY d.LOGICALREF";

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // Both values are bound even though the SQL text refers to only one of
                        // them.
                        cmd.Parameters.AddWithValue("@s", row.SiparisId);
                        cmd.Parameters.AddWithValue("@detay", row.SiparisDetayId);
                        using (var r = cmd.ExecuteReader())
                        {
                            int si = 0;
                            while (r.Read())
                            {
                                si++;
                                liste.Add(new SiparisSatirDetay
                                {
                                    SiraNo = si,
                                    StokKodu = r["STOKKODU"]?.ToString(),
                                    StokAdi = r["STOKADI"]?.ToString(),
                                    BirimKodu = r["BIRIMKODU"]?.ToString(),
                                    Miktar = r["MIKTAR"] == DBNull.Value ? 0 : Convert.ToDouble(r["MIKTAR"]),
                                    PartiNo = r["PARTIKODU"]?.ToString(),
                                    Aciklama = r["ACIKLAMA"]?.ToString(),
                                    MusteriGosterim = row.MusteriGosterim
                                });
                            }
                        }
                    }
                }

                // Lines are added after the reader closes, so the bound collection changes only
                // when the read succeeded.
                foreach (var x in liste) SiparisSatirlari.Add(x);

                // NULL quantities were read as 0, so they add nothing to the total.
                var toplam = liste.Sum(x => x.Miktar);
                SiparisDetayOzet = $"{row.SiparisNo}  ·  {row.MusteriGosterim}  ·  {liste.Count} satır  ·  Toplam {toplam:N2}";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the stocks for the current season from the firm's stock view, optionally narrowed
        /// by the season's StokEkKriter for hall production. The result replaces the cache and the
        /// visible list, and a stock list of one entry selects it. Without a selected season the
        /// method reads nothing and leaves the lists as they are. Errors are ignored, and the
        /// filtering flag is always released.
        /// </summary>
        private void LoadStoklar()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;

                var stoklar = new List<StokDto>();

                // No criterion means WhereEkle receives null and the query lists the whole view.
                string ekKriter = null;
                if (SeciliSezon != null)
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // The season parameter row is matched by exact season text and the hall
                        // production document type.
                        var sp = context.Set<IxvonorSezonParametreleri>()
                            .FirstOrDefault(p => p.Kodu == SeciliSezon.DisplayText && p.EvrakTipi == NorveliaVeLogoEvrakTipi.HalUretim && p.Aktif);
                        if (sp != null && !string.IsNullOrWhiteSpace(sp.StokEkKriter))
                        {
                            ekKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sp.StokEkKriter, "HalUretim.StokEkKriter");
                        }
                    }

                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();

                        // WhereEkle receives the base SELECT and the cleaned criterion; the ORDER
                        // BY is part of the text it is given.
                        using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                            $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firma} ORDER BY STOKADI", ekKriter), conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                stoklar.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString(),
                                });
                            }
                        }

                        // The cache is replaced on the calling thread, before the visible list is
                        // refilled.
                        _cachedStoklar = stoklar;
                        // The flag is set before the dispatcher clears Stoklar, so the null the
                        // ComboBox pushes into SeciliStok is ignored and the current stock
                        // survives the refill.
                        _isFilteringStoklar = true;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Stoklar.Clear();
                            foreach (var s in stoklar)
                                Stoklar.Add(s);

                            // Sadece bir kayıt varsa otomatik seç
                            if (stoklar.Count == 1)
                            {
                                // A non-null assignment passes the guard, so the single stock's
                                // parties and units load and its code is written into the search
                                // box.
                                SeciliStok = stoklar[0];
                            }
                        });
                        _isFilteringStoklar = false;
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                _isFilteringStoklar = false;
            }
        }

        /// <summary>
        /// Refills Ureticiler with the FuzzySearch matches of UreticiArama over code, title and
        /// display text, taken from _cachedUreticiler. A single match is selected automatically,
        /// but because the flag is set, that automatic pick does not change the GGN. Errors go to
        /// the status line.
        /// </summary>
        private void FiltreleUreticiler()
        {
            try
            {
                if (_isFilteringUreticiler) return;
                if (_cachedUreticiler == null) return;

                // Matching is done entirely by FuzzySearch.Search on the cached list; no database
                // call is made while typing.
                var filtrelenmis = IXVONOR.WPF.Helpers.FuzzySearch.Search(
                    _cachedUreticiler,
                    UreticiArama,
                    u => u.Kodu ?? "",
                    u => u.Unvan ?? "",
                    u => u.DisplayText ?? "");

                // The flag is set only after the search, so a failure in FuzzySearch does not
                // leave it set; the finally clears it in every case.
                _isFilteringUreticiler = true;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();

                    foreach (var item in filtrelenmis)
                        Ureticiler.Add(item);

                    // Tek sonuç varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliUretici = filtrelenmis[0];
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Üretici filtreleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Same pattern as the producer filter, over region code and name from _cachedBolgeler,
        /// with a single match auto-selected.
        /// </summary>
        private void FiltreleBolgeler()
        {
            try
            {
                if (_isFilteringBolgeler) return;
                if (_cachedBolgeler == null) return;

                // FuzzySearch — yazım hatasına toleranslı + sıra bağımsız
                var filtrelenmis = IXVONOR.WPF.Helpers.FuzzySearch.Search(
                    _cachedBolgeler,
                    BolgeArama,
                    b => b.Kodu ?? "",
                    b => b.Adi ?? "");

                // Held during the refill so that the null SeciliBolge receives from the cleared
                // ComboBox is ignored.
                _isFilteringBolgeler = true;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();

                    foreach (var item in filtrelenmis)
                        Bolgeler.Add(item);

                    // Tek sonuç varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliBolge = filtrelenmis[0];
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Bölge filtreleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringBolgeler = false;
            }
        }

        /// <summary>
        /// Filters the company's plates by a case-insensitive substring of Kodu or Aciklama; for
        /// example "34" keeps "34 ABC 12". A blank search restores all of the company's plates, and
        /// a single match is selected.
        /// </summary>
        private void FiltrelePlakalar()
        {
            try
            {
                if (_isFilteringPlakalar) return;
                if (_cachedPlakalar == null) return;

                // ToLower is applied to both sides on each comparison; without a selected company
                // the cache is null and the method returned earlier.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama)
                    ? _cachedPlakalar
                    : _cachedPlakalar.Where(p =>
                        p.Kodu.ToLower().Contains(PlakaArama.ToLower()) ||
                        (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower()))).ToList();

                _isFilteringPlakalar = true;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();

                    foreach (var item in filtrelenmis)
                        Plakalar.Add(item);

                    // Tek sonuç varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliPlaka = filtrelenmis[0];
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Plaka filtreleme hatası: {ex.Message}";
            }
            finally
            {
                _isFilteringPlakalar = false;
            }
        }

        /// <summary>
        /// Opens the advanced stock search over the cached season stocks, owned by the active
        /// window when one exists. A confirmed choice goes through the normal stock setter with the
        /// movement flag cleared, so the crate count is taken from the stock and the code is
        /// written into the search box.
        /// </summary>
        private void GelismisStokAra()
        {
            var ara = new GelismisStokAramaWindow(_cachedStoklar ?? new List<StokDto>());
            var active = System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsActive);
            if (active != null) ara.Owner = active;
            // Only a dialog result of true with a non-null stock changes the form; cancelling
            // leaves it as it was.
            if (ara.ShowDialog() == true && ara.SeciliStok != null)
            {
                _isSettingStokFromHareket = false;
                SeciliStok = ara.SeciliStok;
            }
        }

        /// <summary>
        /// Refilters Stoklar by a case-insensitive substring of stock code or name taken from
        /// _cachedStoklar. A single match is selected at Background priority once the ComboBox has
        /// settled. Returns at once when a refill is already in progress or no stocks have been
        /// loaded.
        /// </summary>
        private void FiltreleStoklar()
        {
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");
            if (_isFilteringStoklar) return;
            if (_cachedStoklar == null) return;

            // Lower-casing uses the current culture; a blank search restores the full cached list.
            var arama = StokArama?.Trim().ToLower();
            var filtrelenmis = string.IsNullOrWhiteSpace(arama)
                ? _cachedStoklar
                : _cachedStoklar.Where(s =>
                    (s.StokKodu?.ToLower().Contains(arama) ?? false) ||
                    (s.StokAdi?.ToLower().Contains(arama) ?? false)).ToList();

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");

            // The flag covers the Clear and Add below so that the ComboBox's null write to
            // SeciliStok is ignored.
            _isFilteringStoklar = true;

            Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();

                foreach (var stok in filtrelenmis)
                    Stoklar.Add(stok);

                // Tek sonuç varsa — Background priority: ComboBox pending highlight'ı önce flush etsin
                if (filtrelenmis.Count == 1)
                {
                    LogToFile($"[FiltreleStoklar] Tek sonuç bulundu, SeciliStok set edilecek: {filtrelenmis[0].StokKodu}");
                    // The queued selection runs after the flag is released, so it acts as an
                    // ordinary user selection: it sets the crate count from the stock and writes
                    // the code back into the search box, which filters to the same stock again.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        (Action)(() => SeciliStok = filtrelenmis[0]));
                }
            });

            _isFilteringStoklar = false;
            LogToFile("[FiltreleStoklar] END");
        }

        /// <summary>
        /// Loads producers from the firm's customer view narrowed by the season's producer
        /// criterion, replaces the cache and the visible list, and auto-selects a single producer
        /// without touching the GGN. A blank connection string or an error is reported in the
        /// status line.
        /// </summary>
        private void LoadUreticiler()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                var ureticiler = new List<MusteriDisplayItem>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // UreticiEkKriteriOku opens its own connection for the criterion while this
                    // one is already open.
                    using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                        $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firma} ORDER BY UNVAN",
                        UreticiEkKriteriOku()), conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ureticiler.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString(),
                            });
                        }
                    }

                    _cachedUreticiler = ureticiler;
                    // The flag suppresses both null handling and the GGN rule for the refill and
                    // the possible automatic selection.
                    _isFilteringUreticiler = true;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();

                        foreach (var item in ureticiler)
                            Ureticiler.Add(item);

                        // The count in the status line is overwritten by later loads that also
                        // report status.
                        StatusMessage = $"{ureticiler.Count} üretici yüklendi";

                        if (ureticiler.Count == 1)
                        {
                            SeciliUretici = ureticiler[0];
                        }
                    });

                    _isFilteringUreticiler = false;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Üretici yükleme hatası: {ex.Message}";
                return;
            }
            finally
            {
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Reloads the depots and all season-dependent lookup lists, and auto-selects any list that
        /// has a single entry. The depot criterion comes from the season's hall production
        /// parameter row, or else from the newest active document-type criterion. Depots are read
        /// in every case, but the lists, depots included, are pushed to the screen only when a
        /// season is selected; the status line then shows the depot count and which criterion
        /// applied. It runs again after quick-add dialogs so that new entries appear.
        /// </summary>
        public void LoadLookupVerileri()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;

                // Depolar — SezonParametreleri.DepoEkKriter, yoksa EvrakTipiKriter (20)
                string ekKriter = null;
                // Text describing the season, the number of parameter rows and the chosen depot
                // criterion, shown in the status line at the end.
                string depoDebugBilgi = "";
                if (SeciliSezon != null)
                {
                    // The season code is trimmed and then compared ignoring case, so " hal" and
                    // "HAL" match the same parameter row.
                    var sezonKodu = (SeciliSezon.DisplayText ?? "").Trim();
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // Eşleşme boşluk ve büyük/küçük harf bağımsız
                        var parametreler = context.Set<IxvonorSezonParametreleri>()
                            .Where(sp => sp.EvrakTipi == NorveliaVeLogoEvrakTipi.HalUretim && sp.Aktif)
                            .ToList();
                        // Among the matching rows, only one with a non-blank DepoEkKriter is used;
                        // a row without a criterion is skipped rather than ending the search.
                        var sezonPar = parametreler
                            .Where(sp => string.Equals((sp.Kodu ?? "").Trim(), sezonKodu, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault(sp => !string.IsNullOrWhiteSpace(sp.DepoEkKriter));
                        if (sezonPar != null)
                        {
                            ekKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sezonPar.DepoEkKriter, "DepoEkKriter");
                        }
                        depoDebugBilgi = $"Sezon='{sezonKodu}', Uretim param sayısı={parametreler.Count}, Kriter={(string.IsNullOrWhiteSpace(ekKriter) ? "YOK" : ekKriter)}";
                    }
                }

                // The fallback applies whenever the season gave no criterion, including when no
                // season is selected.
                if (string.IsNullOrWhiteSpace(ekKriter))
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        var t = context.EvrakTipiKriterler
                            .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.HalUretim && x.Aktif)
                            .OrderByDescending(x => x.LogicalRef)
                            .FirstOrDefault();
                        if (t != null && !string.IsNullOrWhiteSpace(t.DepoEkKriter)) ekKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(t.DepoEkKriter, "DepoEkKriter");
                    }
                }

                // Depolar canlı VIEW'dan okunur
                var depolar = new List<IxvonorAdresler>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                        $"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firma}" +
                        " ORDER BY DEPOADI ASC", ekKriter), conn))
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // LogicalRef and DepoId both take the view's LOGICALREF, and Code
                            // holds the depot number as text.
                            depolar.Add(new IxvonorAdresler
                            {
                                LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                                DepoId = Convert.ToInt32(rdr["LOGICALREF"]),
                                DepoNo = Convert.ToInt32(rdr["DEPONO"]),
                                DepoAdi = rdr["DEPOADI"]?.ToString(),
                                Code = rdr["DEPONO"]?.ToString(),
                                Aktif = true
                            });
                        }
                    }
                }

                // Everything below, including showing the depots already read, depends on a
                // selected season.
                if (SeciliSezon != null)
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // Crates, transpallets and pallets are ordered by weight, so the lightest
                        // entry appears first.
                        var seleler = context.Set<IxvonorSeleler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        var transpaletler = context.Set<IxvonorTransPaletler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        var paletler = context.Set<IxvonorPaletler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Agirlik)
                            .ToList();

                        // Regions, quality codes and varieties are limited to the current season;
                        // shifts, GGN numbers, logistics companies and plates are not.
                        var bolgeler = context.Set<IxvonorBolgeler>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var kaliteler = context.Set<IxvonorKaliteKodlari>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var vardiyalar = context.Set<IxvonorVardiyalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var cesitler = context.Set<IxvonorCesitler>()
                            .Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var ggnLotNolar = context.Set<IxvonorGgnLotNolar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // This list holds every active plate, not only those of the selected
                        // company, and it does not update _cachedPlakalar.
                        var plakalar = context.Set<IxvonorPlakalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Producers are read again with the same query as LoadUreticiler, but only
                        // the visible list is refreshed; _cachedUreticiler stays as it was.
                        var allUreticiler = new List<MusteriDisplayItem>();
                        using (var conn = new SqlConnection(connectionString))
                        {
                            conn.Open();
                            using (var cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                                $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firma} ORDER BY UNVAN",
                                UreticiEkKriteriOku()), conn))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    allUreticiler.Add(new MusteriDisplayItem
                                    {
                                        LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                        Kodu = reader["KODU"]?.ToString(),
                                        Unvan = reader["UNVAN"]?.ToString(),
                                    });
                                }
                            }
                        }

                        // Only the region cache is refreshed here, so region search filters the
                        // new season's regions.
                        _cachedBolgeler = bolgeler;

                        // All four flags cover the dispatcher block, so nulls from cleared
                        // ComboBoxes are ignored and single-entry producer selection skips the GGN
                        // rule.
                        _isFilteringBolgeler = true;
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Seleler.Clear();
                            foreach (var item in seleler)
                                Seleler.Add(item);

                            // A single entry is selected automatically, as in each of the lists
                            // that follow.
                            if (seleler.Count == 1)
                                SeciliSele = seleler[0];

                            Transpaletler.Clear();
                            foreach (var item in transpaletler)
                                Transpaletler.Add(item);

                            if (transpaletler.Count == 1)
                                SeciliTranspalet = transpaletler[0];

                            Paletler.Clear();
                            foreach (var item in paletler)
                                Paletler.Add(item);

                            if (paletler.Count == 1)
                                SeciliPalet = paletler[0];

                            Depolar.Clear();
                            foreach (var item in depolar)
                                Depolar.Add(item);

                            // Tek depo varsa otomatik seç
                            if (depolar.Count == 1)
                                SeciliDepo = depolar[0];

                            Bolgeler.Clear();
                            foreach (var item in bolgeler)
                                Bolgeler.Add(item);

                            // Tek bölge varsa otomatik seç
                            if (bolgeler.Count == 1)
                                SeciliBolge = bolgeler[0];

                            Kaliteler.Clear();
                            foreach (var item in kaliteler)
                                Kaliteler.Add(item);

                            // Tek kalite varsa otomatik seç
                            if (kaliteler.Count == 1)
                                SeciliKalite = kaliteler[0];

                            Vardiyalar.Clear();
                            foreach (var item in vardiyalar)
                                Vardiyalar.Add(item);

                            if (vardiyalar.Count == 1)
                                SeciliVardiya = vardiyalar[0];

                            // Vardiya — saate göre varsayılan
                            var saatVardiya = IXVONOR.WPF.Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                            // The shift chosen by clock time from VardiyaYardimcisi overrides the
                            // single-entry choice whenever the helper returns one.
                            if (saatVardiya != null) SeciliVardiya = saatVardiya;

                            Cesitler.Clear();
                            foreach (var item in cesitler)
                                Cesitler.Add(item);

                            if (cesitler.Count == 1)
                                SeciliCesit = cesitler[0];

                            GgnLotNolar.Clear();
                            foreach (var item in ggnLotNolar)
                                GgnLotNolar.Add(item);

                            if (ggnLotNolar.Count == 1)
                                SeciliGgnLotNo = ggnLotNolar[0];

                            LojistikFirmalari.Clear();
                            foreach (var item in lojistikFirmalari)
                                LojistikFirmalari.Add(item);

                            // Selecting the only logistics company runs LoadPlakalar, but Plakalar
                            // is refilled with all active plates right after.
                            if (lojistikFirmalari.Count == 1)
                                SeciliLojistikFirma = lojistikFirmalari[0];

                            Plakalar.Clear();
                            foreach (var item in plakalar)
                                Plakalar.Add(item);

                            if (plakalar.Count == 1)
                                SeciliPlaka = plakalar[0];

                            Ureticiler.Clear();
                            foreach (var item in allUreticiler)
                                Ureticiler.Add(item);

                            if (allUreticiler.Count == 1)
                                SeciliUretici = allUreticiler[0];
                        });

                        // The flags are released on the calling thread after Dispatcher.Invoke has
                        // finished the block; if the block throws they stay set until the next
                        // load resets them.
                        _isFilteringBolgeler = false;
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;

                        StatusMessage = $"Depo: {depolar.Count} adet | {depoDebugBilgi}";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Lookup yükleme hatası: {ex.Message}";
            }
        }

        /// <summary>
        /// Refreshes only the logistics company list without touching the selection or any other
        /// list; it does nothing without a connection string and ignores errors.
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return;
                }

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LojistikFirmalari.Clear();
                        foreach (var item in lojistikFirmalari)
                            LojistikFirmalari.Add(item);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refreshes only the GGN list, leaving the current selection and the producer ordering
        /// logic untouched; errors are ignored.
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return;
                }

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var ggnLotNolar = context.Set<IxvonorGgnLotNolar>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GgnLotNolar.Clear();
                        foreach (var item in ggnLotNolar)
                            GgnLotNolar.Add(item);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the active parties of the selected stock sorted by code, and selects the only one
        /// when there is a single party. No stock clears the list. Errors are ignored.
        /// </summary>
        public void LoadPartiler()
        {
            try
            {
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // The query reads SeciliStok when it runs, so it uses whatever stock is
                    // current at that moment.
                    var partiler = context.Set<IxvonorPartiler>()
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    // With several parties the existing SeciliParti is kept as is, even when it
                    // does not belong to the new stock's list.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var p in partiler)
                            Partiler.Add(p);

                        // Tek parti varsa otomatik seç
                        if (partiler.Count == 1)
                        {
                            SeciliParti = partiler[0];
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the selected stock's units from the firm's unit view in SIRANO order and selects
        /// the first, which runs DaraHesapla and, if that unit is PALET, sets the quantity to 1. No
        /// stock clears the list; errors leave it unchanged.
        /// </summary>
        private void LoadBirimler()
        {
            try
            {
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                var connectionString = CurrentUserSession.ConnectionString;
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The stock reference is passed as a parameter, while the firm number forms
                    // part of the view name.
                    using (var cmd = new SqlCommand(
                        $"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO FROM VIEW_IXVONOR_STOKBIRIMLERI_{firma} WHERE STOKID = @StokRef ORDER BY SIRANO ASC",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@StokRef", SeciliStok.LogicalRef);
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

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Birimler.Clear();
                        foreach (var b in birimler)
                            Birimler.Add(b);

                        // An empty result leaves SeciliBirim at its previous value.
                        if (birimler.Count > 0)
                            SeciliBirim = birimler[0];
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the active plates of the selected logistics company and caches them for
        /// FiltrelePlakalar; a single plate is selected. Without a company the list is cleared and
        /// the cache set to null.
        /// </summary>
        public void LoadPlakalar()
        {
            try
            {
                if (SeciliLojistikFirma == null)
                {
                    Plakalar.Clear();
                    _cachedPlakalar = null;
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    var plakalar = context.Set<IxvonorPlakalar>()
                        .Where(p => p.LojistikId == SeciliLojistikFirma.LogicalRef && p.Aktif)
                        .ToList();

                    // The cache is written before the visible list so that a search typed
                    // meanwhile filters the new company's plates.
                    _cachedPlakalar = plakalar;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var p in plakalar)
                            Plakalar.Add(p);

                        // Tek plaka varsa otomatik seç
                        if (plakalar.Count == 1)
                        {
                            SeciliPlaka = plakalar[0];
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns the preset key into a date window and reloads the movements. Every preset ends one
        /// tick before tomorrow's midnight; only the start differs. For example, on a Wednesday
        /// "BuHafta" starts on the previous Sunday, because DayOfWeek counts Sunday as 0.
        /// </summary>
        private void UygulaTarihFiltresi()
        {
            var bugun = DateTime.Today;
            switch (SeciliTarihFiltre)
            {
                case "Bugun":
                    // "Bugun" covers today only.
                    _tarihFiltreBaslangic = bugun;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son2Gun":
                    // "Son2Gun" covers yesterday and today.
                    _tarihFiltreBaslangic = bugun.AddDays(-1);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "BuHafta":
                    // DayOfWeek runs from Sunday 0 to Saturday 6, so on a Sunday the week starts
                    // today and on a Saturday six days back.
                    var haftaBas = bugun.AddDays(-(int)bugun.DayOfWeek);
                    _tarihFiltreBaslangic = haftaBas;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son15Gun":
                    // "Son15Gun" starts 14 days back, giving today plus the 14 days before it.
                    _tarihFiltreBaslangic = bugun.AddDays(-14);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
            }
            // The fields were written directly, so the bound date pickers are notified here.
            OnPropertyChanged(nameof(TarihFiltreBaslangic));
            OnPropertyChanged(nameof(TarihFiltreBitis));
            LoadHareketOzeti();
        }

        // Hareket Özeti - Kendi kolonları
        public class HareketOzeti
        {
            /// <summary>
            /// Row type of the movement grid. LoadHareketler fills one row per movement,
            /// LoadHareketToForm maps its ids back to the lookup lists, and CalculateTotals sums
            /// its weights.
            /// </summary>
            public string StokKodu { get; set; }
            public string StokAdi { get; set; }
            public string Birim { get; set; }
            public string EtiketNumarasi { get; set; }
            public double NetAgirlik { get; set; }
            public double BrutAgirlik { get; set; }
            public double Dara { get; set; }
            /// <summary>
            /// LoadHareketler always sets this to 1.
            /// </summary>
            public int HareketSayisi { get; set; }
            /// <summary>
            /// Set for movements already sent on; such rows cannot be deleted, and Guncelle refuses
            /// them after rechecking the database row.
            /// </summary>
            public bool Aktarildi { get; set; }
            /// <summary>
            /// Deleted rows stay in the list for display but are left out of totals and block
            /// update, scale reading and printing while selected.
            /// </summary>
            public bool Silindi { get; set; }
            public int LogicalRef { get; set; }
            public int StokId { get; set; }
            public int? DepoId { get; set; }
            public int? AdresId { get; set; }
            public int? SeleId { get; set; }
            public int? SeleSayisi { get; set; }
            public int? PaletId { get; set; }
            public int? TransPaletId { get; set; }
            public int? BolgeId { get; set; }
            public int? KaliteId { get; set; }
            public int? MakineId { get; set; }
            public int? VardiyaId { get; set; }
            public int? GgnLotNoId { get; set; }
            public int? CesitId { get; set; }
            public int? UreticiId { get; set; }
            public int? PlakaId { get; set; }
            public int? LojistikFirmaId { get; set; }
            public string Sezon { get; set; }
            public int? PartiId { get; set; }
            public int? SezonId { get; set; }
            public double Miktar { get; set; }
            public string BelgeNo { get; set; }
            public string Aciklama { get; set; }
            public string MusteriGosterim { get; set; }
            public int? MusteriId { get; set; }
        }
        /// <summary>
        /// Guard used by SeciliMusteri and MusteriTemizle so that writing MusteriArama does not
        /// refilter the customer list.
        /// </summary>
        private bool _isFilteringMusteri;

        /// <summary>
        /// Deletes a movement after checking that it is neither transferred nor already deleted and
        /// after the user confirms. HareketSilici.Sil does the deletion; any result other than
        /// Basarisiz counts as success and reloads the grid, while Basarisiz shows a warning.
        /// </summary>
        private void HareketSil(HareketOzeti hareket)
        {
            // A null parameter, such as a click on an empty row, is ignored.
            if (hareket == null) return;

            // Çift koruma: Logo'ya gönderilmiş veya zaten silinmiş etiket silinemez.
            if (hareket.Aktarildi)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Silinemez", "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (hareket.Silindi)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Doğrulama penceresi
            bool confirm = IXVONOR.WPF.Views.OnayMesajWindow.Onayla(
                "Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\nStok: {hareket.StokKodu} - {hareket.StokAdi}\nNet: {hareket.NetAgirlik:N2} kg\n\nBu işlem geri alınamaz.",
                "EVET, SİL");

            // Declining the confirmation leaves the movement and the list untouched.
            if (!confirm) return;

            // Hareketi sil
            var sonuc = IXVONOR.WPF.Helpers.HareketSilici.Sil(hareket.LogicalRef);
            // Success is tested by exclusion, so every other SilmeSonucu value counts as deleted.
            if (sonuc != IXVONOR.WPF.Helpers.SilmeSonucu.Basarisiz)
            {
                StatusMessage = $"Etiket {hareket.EtiketNumarasi} silindi.";
                LoadHareketler();
            }
            else
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster(
                    "Silme Hatası",
                    "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Thin alias for LoadHareketler, used where the code refers to the movement summary.
        /// </summary>
        private void LoadHareketOzeti()
        {
            LoadHareketler();
        }

        /// <summary>
        /// Reads a stable weight from the serial scale and puts it into BrutAgirlik. It requires an
        /// undeleted selection, a valid stock, a positive quantity and a configured COM port. The
        /// port is read line by line on a pool thread until three parsed readings in a row differ
        /// by less than 0.01 kg, or until 30 non-blank lines have been counted. The method is async
        /// void, so errors inside are shown in the status line rather than thrown to the caller.
        /// </summary>
        private async void TerazidenOku()
        {
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;
            // Stok ve miktar olmadan tartım yapılmaz
            if (!IsStockSelected)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Stok Seçilmedi",
                    "Tartım yapmadan önce üretilecek stoğu (iş emrini) seçmelisiniz.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (Miktar <= 0)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                // Setting this disables the read command until the finally below clears it.
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // The port name comes from the user session; a blank value ends the read before
                // any port is opened.
                string portName = CurrentUserSession.ComPortNumarasi;
                if (string.IsNullOrWhiteSpace(portName))
                {
                    StatusMessage = "Hata: KIOSK port numarası tanımlı değil.";
                    TeraziOkuyor = false;
                    return;
                }

                await Task.Run(async () =>
                {
                    var sonUcOlcum = new List<double>();
                    // The port is opened at 9600 baud, 8 data bits, one stop bit, no parity and no
                    // handshake, with ASCII text. A ReadLine that waits longer than 500 ms throws
                    // a TimeoutException, which the outer catch reports as an error and which ends
                    // the read.
                    var sp = new SerialPort
                    {
                        PortName = portName,
                        Encoding = Encoding.ASCII,
                        BaudRate = 9600,
                        DataBits = 8,
                        StopBits = StopBits.One,
                        Parity = Parity.None,
                        ReadBufferSize = 4096,
                        Handshake = Handshake.None,
                        ReadTimeout = 500
                    };

                    try
                    {
                        // A failed open shows a dialog on the UI thread and returns before any
                        // reading.
                        if (!sp.IsOpen) sp.Open();
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Terazi Bağlantı Hatası",
                                "Teraziye bağlanırken hata oluştu:\n\n" + ex.Message + "\n\nPort: " + portName + "\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = "Hata: Teraziye bağlanılamadı - " + ex.Message;
                            TeraziOkuyor = false;
                        });
                        return;
                    }

                    try
                    {
                        int denemeSayisi = 0;
                        // Only non-blank lines increase the counter, so blank lines do not use up
                        // the 30 attempts.
                        while (denemeSayisi < 30)
                        {
                            string raw = sp.ReadLine();
                            if (!string.IsNullOrWhiteSpace(raw))
                            {
                                // Lines that do not parse are still counted as attempts but do not
                                // enter the stability window.
                                var olcum = ParseTeraziDegeri(raw);

                                if (olcum != null)
                                {
                                    sonUcOlcum.Add(olcum.Value);
                                    // The window keeps only the last three parsed readings.
                                    if (sonUcOlcum.Count > 3)
                                        sonUcOlcum.RemoveAt(0);

                                    if (sonUcOlcum.Count == 3)
                                    {
                                        double fark1 = Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]);
                                        double fark2 = Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]);

                                        // For example, readings 12.30, 12.35 and 12.35 are not
                                        // stable because the first gap is 0.05; the next 12.35
                                        // makes the window 12.35, 12.35, 12.35, and 12.35 is
                                        // taken.
                                        if (fark1 < 0.01 && fark2 < 0.01)
                                        {
                                            // The newest of the three readings is taken as the
                                            // result.
                                            double sonuc = sonUcOlcum[2];
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                // 0 kg = geçersiz tartım
                                                if (sonuc <= 0)
                                                {
                                                    TeraziOkundu = false;
                                                    StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Geçersiz Tartım",
                                                        "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                        IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                                                    return;
                                                }
                                                // Assigning the gross derives the net; IsManuelKayit
                                                // is then forced to false, because the BrutAgirlik
                                                // setter treats this write as manual while
                                                // TeraziOkuyor is still true only until the setter
                                                // checks it.
                                                BrutAgirlik = sonuc;
                                                IsManuelKayit = false;
                                                TeraziOkundu = true;
                                                StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                            });
                                            // Returning here ends the reading loop; the finally
                                            // below closes the port.
                                            return;
                                        }
                                    }
                                }

                                denemeSayisi++;
                                // Each counted line is followed by a one-second pause, so a read
                                // that never stabilises takes about 30 seconds plus read time.
                                await Task.Delay(1000);
                            }

                            // This check runs inside the loop right after the 30th counted line,
                            // and the loop condition then ends it.
                            if (denemeSayisi >= 30)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    StatusMessage = "Hata: Tartım zaman aşımı.";
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = $"Hata: {ex.Message}";
                        });
                    }
                    finally
                    {
                        // The port is closed whether the read succeeded, timed out or threw.
                        if (sp.IsOpen) sp.Close();
                    }
                });
            }
            finally
            {
                // Runs after the pool-thread work has finished, re-enabling the read command even
                // after a failure.
                TeraziOkuyor = false;
            }
        }

        /// <summary>
        /// Takes the fourth comma-separated field of a scale line, trims it, and parses its first
        /// space-separated token with the invariant culture. For example, "ST,GS,01,  12.35 kg"
        /// gives 12.35. Lines with fewer than four fields, an empty fourth field, or an unparsable
        /// token give null.
        /// </summary>
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                var parts = message.Split(',');
                if (parts.Length >= 4)
                {
                    var weightPart = parts[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // Invariant culture means the decimal separator must be a dot regardless of
                    // the machine's regional settings.
                    if (double.TryParse(weightPart, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double weight))
                    {
                        return weight;
                    }
                }
            }
            catch { }
            return null;
        }

        // ─── SELE NET — SEZON PARAMETRESİ ──────────────────────────────
        // SEZONPARAMETRELERI.SELENETHESABADAHIL (varsayılan true).
        // true ise net hesabında sele adedi kullanılır; false ise sele adedi 1 sayılır.
        // Sezon değişince yeniden okunur; okunamazsa true (güvenli varsayılan).
        private bool SeleNetDahilMi()
        {
            // Without a selected season crates are always counted, and nothing is cached.
            int? sezonRef = SeciliSezon?.LogicalRef;
            if (sezonRef == null) return true;
            // A cached answer for the same season is reused, so a change to the parameter row is
            // seen only after the season changes.
            if (_seleNetSezonRef == sezonRef) return _seleNetHesabaDahil;
            // The default is written before the query, so a failed query or a missing row both
            // leave crates counted.
            _seleNetHesabaDahil = true;
            try
            {
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI " +
                        "WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn))
                    {
                        // The season code is trimmed on both sides of the comparison, here and
                        // through LTRIM/RTRIM in SQL.
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.HalUretim);
                        var o = cmd.ExecuteScalar();
                        // Only the value 1 means crates are included; 0 turns the rule off, and
                        // NULL or no row leaves the default.
                        if (o != null && o != DBNull.Value)
                            _seleNetHesabaDahil = Convert.ToInt32(o) == 1;
                    }
                }
            }
            catch (Exception) { }
            // The season is recorded even after an error, so a failed read is not retried until
            // the season changes.
            _seleNetSezonRef = sezonRef;
            return _seleNetHesabaDahil;
        }

        // Net hesabında kullanılan efektif sele adedi: sezon dahil etmiyorsa 1, ediyorsa SeleSayisi.
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        /// <summary>
        /// Returns the producer extra criterion from the newest active season parameter row for
        /// hall production that has a non-empty value, after KriterGuvenlik.Temizle. No season, no
        /// row or an error gives null, which means no extra filter.
        /// </summary>
        private string UreticiEkKriteriOku()
        {
            // Sezon parametresindeki üretici ek kriteri
            try
            {
                int? sezonRef = SeciliSezon?.LogicalRef;
                if (sezonRef == null) return null;
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI " +
                        "WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 " +
                        "AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.HalUretim);
                        // A missing row makes ExecuteScalar return null, so Temizle receives null.
                        return IXVONOR.WPF.Services.KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // ─── SELE ADEDİ ← STOK PAKET BİLGİSİ ──────────────────────────────────
        // PAYDA4 = stoğun fiziksel paketindeki sele adedi. 0'dan büyükse SeleSayisi buna
        // ayarlanır; değilse SeleSayisi olduğu gibi bırakılır.
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            // Example: a PAYDA4 of 12 sets twelve crates and 12.7 also sets 12 because the cast
            // truncates, while 0 or a missing stock row leaves the count as it was.
            try
            {
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        $"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firma} WHERE LOGICALREF = @Ref", conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        // A missing row returns null, which the null-coalescing turns into 0; NULL
                        // values are already turned into 0 by ISNULL in the query.
                        double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        // Assigning the count recalculates the net with the new crate number.
                        if (payda4 > 0)
                            SeleSayisi = (int)payda4;
                    }
                }
            }
            catch (Exception) { /* PAYDA4 okunamadı — sele adedi mevcut değerinde kalır */ }
        }

        // ─── NET / BRÜT HESABI ──────────────────────────────────────────────────────
        // Net ve brüt, dara, efektif sele adedi, palet ve transpalet ağırlıklarıyla
        // NetAgirlikHesabi üzerinden birbirinden türetilir.
        private void HesaplaAgirlik()
        {
            // The net is written into the backing field and announced, bypassing the NetAgirlik
            // setter, so the reverse calculation and the manual flag in that setter do not run.
            _netAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Net(
                BrutAgirlik, Miktar, _hesaplananDara,
                EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0,
                SeciliTranspalet?.Agirlik ?? 0);
            // Only the net changes here; the gross the user or the scale entered stays as given.
            OnPropertyChanged(nameof(NetAgirlik));
        }

        private void HesaplaAgirlikTers()
        {
            // Mirror of HesaplaAgirlik: the gross is derived from the net through
            // NetAgirlikHesabi.Brut with the same inputs and written to the backing field so that
            // the forward calculation does not run again.
            _brutAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Brut(
                NetAgirlik, Miktar, _hesaplananDara,
                EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0,
                SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(BrutAgirlik));
        }

        // Dialog metodları
        private void BolgeEkle()
        {
            // These three commands differ only in the definition type string passed to TanimEkle.
            TanimEkle("BOLGE");
        }

        private void KaliteEkle()
        {
            TanimEkle("KALITE");
        }

        private void CesitEkle()
        {
            TanimEkle("CESIT");
        }

        // Bölge / Kalite / Çeşit hızlı ekleme; kayıt sonrası lookup'lar yenilenir
        private void TanimEkle(string tip)
        {
            // Opens the quick-add dialog for the given type and season; LoadLookupVerileri is
            // passed as the callback that refreshes the lists, and status messages are routed to
            // the status line.
            IXVONOR.WPF.Helpers.TanimHizliEkle.Ac(tip,
                SeciliSezon?.LogicalRef,
                LoadLookupVerileri,
                m => StatusMessage = m);
        }

        /// <summary>
        /// Opens the GGN add window for the selected producer, then reloads the lookups so the new
        /// entry appears, and selects it when the dialog reports the LogicalRef it saved. The
        /// lookup reload also runs when the dialog is cancelled.
        /// </summary>
        private void GgnLotNoEkle()
        {
            try
            {
                var win = new GgnLotNoEkleWindow();
                // A null producer passes null code and title to the dialog's view model.
                var ggnVM = new GgnLotNoEkleViewModel(
                    _seciliUretici?.Kodu,
                    _seciliUretici?.Unvan);
                win.DataContext = ggnVM;
                win.ShowDialog();
                // The whole lookup set is reloaded, not just GGN numbers, and single-entry lists
                // may be auto-selected again.
                LoadLookupVerileri();  // GGN Lot Nolar'ı yenile

                // Yeni kaydedilen GGN'yi dropdown'da seçili olarak aç
                if (ggnVM.SecilecekLogicalRef.HasValue)
                {
                    // The new entry is looked up in the reloaded list; if it is not active or not
                    // found, the selection stays as set by the reload.
                    var ggn = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == ggnVM.SecilecekLogicalRef.Value);
                    if (ggn != null)
                        SeciliGgnLotNo = ggn;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Opens the party add window for the selected stock and reloads that stock's parties
        /// afterwards whatever the dialog result; without a stock it only writes a status message.
        /// </summary>
        private void PartiEkle()
        {
            try
            {
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var win = new PartiEkleWindow();
                var partiVM = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                win.DataContext = partiVM;

                win.ShowDialog();
                LoadPartiler();  // Refresh parti listesi
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Closes the first open HalUretimWindow found in the application's window list, or does
        /// nothing when there is none.
        /// </summary>
        private void Kapat()
        {
            try
            {
                var window = Application.Current.Windows.OfType<HalUretimWindow>().FirstOrDefault();
                window?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        // ─── STOK VE DEPO ZORUNLULUĞU ─────
        // Listeden seçilmiş bir stok ve depo olmadan kayıt yapılamaz
        private bool StokVeDepoZorunluUyar()
        {
            // Returns true after showing the warning, so callers stop when the method returns
            // true; this convention holds for every check method whose name ends in Uyar.
            if (!IsStockSelected)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Stok Zorunlu",
                    "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (SeciliDepo == null)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Depo Zorunlu",
                    "Kayıt için bir depo seçmelisiniz.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        // ─── MİKTAR / AĞIRLIK ZORUNLULUĞU ─────
        // Miktar 0 kabul edilmez; brüt ağırlık 0/negatif ise tartım yapılmamış demektir.
        private bool TartimZorunluUyar()
        {
            // Zero and negative quantities are both rejected.
            if (Miktar <= 0)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            // A zero or negative gross means no weight has been read or entered.
            if (BrutAgirlik <= 0)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Geçersiz Ağırlık",
                    "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        // İş emrinde kalan miktarı aşan üretim ENGELLENİR (kayıt DEĞİL).
        private bool IsEmriMiktarAsimiUyar()
        {
            // Without a selected work order there is nothing to exceed, so printing continues.
            var row = SeciliUretimIsEmri;
            if (row == null) return false;
            // KalanMiktar is taken from the work-order row as it stood at the last list reload.
            if (row.KalanMiktar <= 0)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"'{row.IsEmriNo}' iş emri tamamlanmış (Plan: {row.Miktar:N2} {row.BirimKodu}, Üretilen: {row.UretilenMiktar:N2}).\n\nBu iş emrine yeni üretim yapılamaz.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            // For example, with 5 remaining, a quantity of 6 is blocked while 5 is allowed.
            if (Miktar > row.KalanMiktar)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("İş Emri Miktarı Aşılıyor",
                    $"'{row.IsEmriNo}' iş emrinde kalan miktar {row.KalanMiktar:N2} {row.BirimKodu}.\n" +
                    $"Girilen miktar: {Miktar:N2}\n\nİş emri miktarı aşılamaz; en fazla kalan miktar kadar üretim yapabilirsiniz.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        // Silinmiş etiket üzerinde güncelleme / yeniden tartım / yeniden basım ENGELLENİR.
        private bool SeciliHareketSilindiUyar(string islem)
        {
            // Only the selected grid row is checked; a deleted row that is not selected does not
            // block anything.
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Silinmiş Etiket",
                    $"Bu etiket silinmiş; {islem} işlemi yapılamaz.\n\nSilinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the form back to the selected movement. The checks run in order: a selection
        /// exists, it is not deleted, stock and depot are chosen, and the field checklist is
        /// accepted. The row is then reloaded from the database and refused if it is transferred or
        /// locked. The first update keeps the stored weights as originals, the form values are
        /// copied over, the change is saved and logged, and the form returns to new-record mode
        /// with its selections kept.
        /// </summary>
        private void Guncelle()
        {
            if (SelectedHareketOzeti == null)
            {
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Kayıt Seçilmedi",
                    "Lütfen güncellemek için Hareket Özeti listesinden bir kayıt seçin.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Deleted movements are refused before any database access.
            if (SeciliHareketSilindiUyar("güncelleme")) return;

            // ─── STOK & DEPO ZORUNLULUĞU ──────────
            if (StokVeDepoZorunluUyar()) return;

            // Unlike EtiketYazdir, update does not run the quantity, gross or work-order quantity
            // checks; zero quantity is handled when the row is written.
            if (!ValidateAndConfirmAlanlar("Güncelle")) return;

            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // The movement is reloaded by LogicalRef, so the transferred and locked flags
                    // checked below are current rather than those in the grid row.
                    var hareket = context.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);

                    if (hareket == null)
                    {
                        StatusMessage = "Hareket bulunamadı.";
                        IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Kayıt Bulunamadı",
                            "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.",
                            IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Both flags are read from the database row; either one stops the update
                    // without saving.
                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Kayıt Güncellenemez",
                            hareket.Aktarildi
                                ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                                : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.",
                            IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // İlk güncellemede orijinal tartım değerleri saklanır
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // The originals are copied only when either of them is still 0. For
                        // example, a row stored with net 100 and gross 110 whose OrjNet is 0 gets
                        // 100 and 110 as originals before the new weights are written; later
                        // updates leave them unchanged.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    // Ağırlıklar formdaki (HesaplaAgirlik ile tutarlı) değerlerle yazılır
                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.Dara = HesaplananDara;
                    hareket.SeleSayisi = SeleSayisi;
                    // A quantity of 0 or below is stored as 1.
                    hareket.Miktar = Miktar > 0 ? Miktar : 1;

                    // Stok bilgisi
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;

                    // Birim bilgisi
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    // The unit code is overwritten only when the selected unit has one; otherwise
                    // the stored code stays.
                    if (SeciliBirim?.BirimKodu != null)
                        hareket.BirimKodu = SeciliBirim.BirimKodu;

                    // Depo bilgisi
                    if (SeciliDepo != null)
                    {
                        // Depot id and number are written together, and only when a depot is
                        // selected.
                        hareket.DepoId = SeciliDepo.LogicalRef;
                        hareket.DepoNo = SeciliDepo.DepoNo;
                    }

                    // Diğer alanlar
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    // Region, quality, shift, transpallet, pallet, GGN, variety and party have no
                    // fallback: with nothing selected, the stored value becomes null.
                    hareket.KaliteId = SeciliKalite?.LogicalRef;
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    // The numeric Vardiya column gets the shift code's number when it parses, for
                    // example "2" gives 2 and "A" gives 0; without a selected shift both columns
                    // keep their stored values.
                    if (SeciliVardiya?.Kodu != null)
                    {
                        hareket.VardiyaKodu = SeciliVardiya.Kodu;
                        // Vardiya kodu sayısal ise Vardiya alanına da yazılır
                        hareket.Vardiya = int.TryParse(SeciliVardiya.Kodu, out var v) ? v : 0;
                    }
                    // Transpallet and pallet weights are stored next to their ids so that the row
                    // keeps the weight used at the time.
                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.CesitId = SeciliCesit?.LogicalRef;
                    // Üretici seçili değilse hareketin mevcut üreticisi korunur
                    if (SeciliUretici != null || (hareket.UreticiId ?? 0) <= 0)
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    // A null party clears the stored party, unlike the fields below, which fall
                    // back to their stored values.
                    hareket.PartiId = SeciliParti?.LogicalRef;
                    // Müşteri seçili değilse etiketteki kayıtlı MusteriId korunur
                    hareket.MusteriId = SeciliMusteri?.LogicalRef ?? hareket.MusteriId;
                    // Season, crate, plate, logistics company and machine keep the stored value
                    // when nothing is selected.
                    hareket.SezonId = SeciliSezon?.LogicalRef ?? hareket.SezonId;
                    hareket.Sezon = SeciliSezon?.DisplayText ?? hareket.Sezon;
                    hareket.SeleId = SeciliSele?.LogicalRef ?? hareket.SeleId;
                    hareket.PlakaId = SeciliPlaka?.LogicalRef ?? hareket.PlakaId;
                    hareket.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef ?? hareket.LojistikFirmaId;
                    hareket.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu ?? hareket.LojistikFirmaKodu;
                    // SeciliMakine is never set in the code shown, so the stored machine is
                    // normally kept.
                    hareket.MakineId = SeciliMakine?.LogicalRef ?? hareket.MakineId;
                    hareket.Aciklama = Aciklama;
                    hareket.BelgeNo = BelgeNo;
                    // The update time is the local clock, and a missing user is recorded as 0.
                    hareket.GuncellemeZamani = DateTime.Now;
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // Nothing is written before this call, so any failure earlier in the method
                    // leaves the row unchanged.
                    context.SaveChanges();

                    // Audit log
                    IXVONOR.WPF.Services.LogServisi.Aksiyon("HalUretim", "Guncelleme", "IXVONOR_HAREKETLER",
                        hareket.LogicalRef, hareket.EtiketNumarasi,
                        $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

                    // The success dialog appears before the grid reloads and the form is reset.
                    StatusMessage = "Hareket başarıyla güncellendi.";
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Güncellendi", "Kayıt başarıyla güncellendi.",
                        IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Basari);
                    LoadHareketOzeti();
                    // Mode and label number are reset before YazdirSonrasiHazirla, whose clearing
                    // of the selected row leads to the same values again.
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Düzenleme tamamlandı — alanları sonraki etikete hazırla
                    YazdirSonrasiHazirla();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown both in the status line and in a dialog, and the form keeps the
                // edited values.
                StatusMessage = $"Güncelleme hatası: {ex.Message}";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Güncelleme Hatası", "Kayıt güncellenemedi:\n\n" + ex.Message,
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Time of the last print attempt; calls within three seconds of it return silently.
        /// </summary>
        private DateTime _sonEtiketBasmaZamani = DateTime.MinValue;
        private void EtiketYazdir()
        {
            // Çift tıklama koruması
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // The time is recorded before the checks, so even an attempt stopped by a warning
            // blocks another click for three seconds.
            _sonEtiketBasmaZamani = DateTime.Now;
            // Checks run in order: selected row not deleted, stock and depot, quantity and gross,
            // work-order remainder, and finally the field checklist; each stops the print with its
            // own message.
            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;
            // ─── STOK & DEPO ZORUNLULUĞU ──────────
            if (StokVeDepoZorunluUyar()) return;
            // ─── MİKTAR & BRÜT AĞIRLIK ZORUNLULUĞU ──────────
            if (TartimZorunluUyar()) return;
            // ─── İŞ EMRİ MİKTARI ZORUNLULUĞU ──────────
            if (IsEmriMiktarAsimiUyar()) return;

            // The label window is modal; the form is reset only through the OnKaydedildi callback,
            // so closing the window without saving leaves the form unchanged.
            try
            {
                // Eksik alan varsa onay penceresi
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır")) return;

                // A new window and view model are built for each print.
                var etiketWindow = new HalUretimEtiketiWindow();

                // The view model receives every selection and weight in constructor order;
                // original weights fall back to the current ones when they are 0, and one argument
                // is passed as null.
                var etiketVm = new HalUretimEtiketiViewModel(
                    SeciliStok,
                    Miktar,
                    SeciliSele,
                    SeciliTranspalet,
                    SeciliPalet,
                    SeciliSele?.Agirlik ?? 0,
                    SeciliTranspalet?.Agirlik ?? 0,
                    SeciliPalet?.Agirlik ?? 0,
                    BrutAgirlik,
                    NetAgirlik,
                    OrjNet > 0 ? OrjNet : NetAgirlik,
                    OrjBrut > 0 ? OrjBrut : BrutAgirlik,
                    SeciliSezon?.DisplayText ?? "",
                    Aciklama,
                    BelgeNo,
                    SeciliDepo,
                    SeciliBolge,
                    SeciliKalite,
                    null,
                    SeciliVardiya,
                    SeciliCesit,
                    SeciliGgnLotNo,
                    SeciliParti,
                    SeciliUretici,
                    SeciliLojistikFirma,
                    SeciliPlaka,
                    SeciliBirim,
                    IsManuelKayit,
                    EtiketIslemModu,
                    MevcutEtiketNumarasi);

                // The work-order id and number are passed as null, and the order link comes from
                // the chosen order and customer instead.
                etiketVm.UretimIsEmriId = null;
                etiketVm.UretimIsEmriNo = null;
                // Hal: sipariş + müşteri, fiş opsiyonel
                etiketVm.UretimSiparisMasterId = SeciliSiparis?.LogicalRef;
                // No order line id is sent, so the label links to the order master only.
                etiketVm.UretimSiparisDetayId = null;
                // The customer is always present here because ValidateAndConfirmAlanlar has
                // already required it.
                etiketVm.UretimMusteriId = SeciliMusteri?.LogicalRef;
                etiketVm.UretimSiparisNo = SeciliSiparis?.FisNo ?? "";
                etiketVm.UretimMusteriNo = SeciliMusteri?.Kodu ?? "";
                etiketVm.UretimMusteriUnvan = SeciliMusteri?.Unvan ?? "";
                // Tare and crate count are set after construction, so the label uses the tare the
                // form calculated, whether manual or from the recipe.
                etiketVm.Dara = HesaplananDara;
                etiketVm.SeleSayisi = SeleSayisi;
                // Callback the label view model holds as OnKaydedildi. Its body reloads the work
                // orders so that produced quantities are current, returns to new-record mode,
                // reselects the same work order without dialogs, and warns when the remainder is
                // above 0 and at most 3. It then resets the weighing fields for the next label
                // while keeping stock and order.
                etiketVm.OnKaydedildi = () =>
                {
                    // The id is captured before LoadUretimIsEmirleri replaces the rows, because
                    // the reselect compares ids rather than row instances.
                    var oncekiIsEmriId = _uretimIsEmriId;
                    // This also reloads the movement grid, so the new label appears in the list.
                    LoadUretimIsEmirleri();
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Üretilen miktar güncellendi — aynı iş emri satırını yeni değerlerle yeniden seç
                    if (oncekiIsEmriId != null)
                    {
                        var yeni = UretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        if (yeni != null)
                        {
                            // Otomatik seçimde uyarı pencereleri açılmasın
                            _otomatikIsEmriSecim = true;
                            // Reselecting runs OnUretimIsEmriSecildi again, which reloads stock,
                            // unit, quantity, tare and party from the order while the flag
                            // suppresses its plan dialogs.
                            SeciliUretimIsEmri = yeni;
                            _otomatikIsEmriSecim = false;
                        }
                        else
                        {
                            // İş emri artık listede yok — kapanmış işe referans kalmasın
                            if (SeciliUretimIsEmri != null)
                            {
                                _otomatikIsEmriSecim = true;
                                SeciliUretimIsEmri = null;
                                _otomatikIsEmriSecim = false;
                            }
                            // With the order gone from the visible list, for example because it is
                            // now complete or filtered out, every stored order link is dropped.
                            _uretimIsEmriId = null; _uretimIsEmriNo = null;
                            _uretimSiparisId = null; _uretimSiparisDetayId = null; _uretimMusteriId = null;
                        }
                        // Kalan miktar azaldıysa uyarı
                        var guncel = _tumUretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        // The remainder is read from the full list, which still holds completed
                        // orders. For example, 2.5 remaining shows the warning, while 0 or 3.5
                        // does not.
                        if (guncel != null && guncel.KalanMiktar > 0 && guncel.KalanMiktar <= 3)
                            IXVONOR.WPF.Views.KalanUyariWindow.Goster(guncel.KalanMiktar, guncel.StokAdi, guncel.BirimKodu);
                    }
                    // Tartım alanları sonraki palet için sıfırlanır
                    Miktar = 1;
                    // Setting the gross to 0 derives a net that depends on the tare, so the net is
                    // then forced to 0 through its backing field to skip the reverse calculation.
                    BrutAgirlik = 0;
                    _netAgirlik = 0;
                    OnPropertyChanged(nameof(NetAgirlik));
                    OrjNet = 0;
                    OrjBrut = 0;
                    // Clearing the grid selection also sets new-record mode and marks the scale as
                    // not read.
                    SelectedHareketOzeti = null;
                    // Selections such as stock, depot and customer are left as they were for the
                    // next label.
                    StatusMessage = "Etiket kaydedildi. Sıradaki palet için hazır (stok ve iş emri seçili).";
                };

                // The window's DataContext is the view model, and ShowDialog blocks until the
                // window closes.
                etiketWindow.DataContext = etiketVm;
                etiketWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        /// <summary>
        /// Resets every form field to its empty state, choosing the shift from the clock. The
        /// manual tare flag is cleared first so that the unit reset below lets DaraHesapla set the
        /// tare to 0.
        /// </summary>
        private void FormuTemizle()
        {
            _daraManuelGirildi = false;
            // Clearing the stock also clears the party and unit lists through its setter.
            SeciliStok = null;
            Miktar = 1;
            SeleSayisi = 1;
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            // The shift is not cleared but picked by time, so a shift stays selected whenever
            // VardiyaYardimcisi returns one.
            SeciliVardiya = VardiyaYardimcisi.SecVardiya(Vardiyalar);
            SeciliCesit = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            SeciliUretici = null;
            // Clearing the company clears the plate list and its search cache through
            // LoadPlakalar.
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            // With the unit null, DaraHesapla sets the recipe tare to 0 and, because the flag was
            // cleared above, the tare itself.
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            // Gross and net are reset through their setters, so IsManuelKayit becomes true as a
            // side effect.
            BrutAgirlik = 0;
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            // Clearing the selection returns the form to new-record mode.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        // Kayıt sonrası: seçim alanları korunur, yalnız miktar/tartım alanları sıfırlanır
        private void YazdirSonrasiHazirla()
        {
            // Quantity and crate count go back to 1 while all lookup selections remain.
            Miktar = 1;
            SeleSayisi = 1;
            // As in the save callback, the net is forced to 0 after the gross reset so that the
            // tare does not leave a negative or non-zero net.
            BrutAgirlik = 0;
            _netAgirlik = 0;
            OnPropertyChanged(nameof(NetAgirlik));
            OrjNet = 0;
            OrjBrut = 0;
            // Clearing the grid selection sets new-record mode, drops the label number and marks
            // the scale as not read.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        // YENİ KAYIT — düzenleme modundan çıkar, tüm alanları temizler ve tek elemanlı
        // listelerdeki varsayılanları yeniden seçer
        private void YeniKayit()
        {
            // Mode and label number are reset before the form is cleared, so no setter fired by
            // the clearing sees update mode.
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;
            // FormuTemizle leaves the customer, the selected order and the work-order filter
            // untouched.
            FormuTemizle();
            // Clearing the work order clears the order-line panel and reloads the movement grid.
            SeciliUretimIsEmri = null;
            // Single-entry lists are selected again, since the form reset had emptied them.
            if (Depolar.Count == 1) SeciliDepo = Depolar[0];
            if (Seleler.Count == 1) SeciliSele = Seleler[0];
            if (Transpaletler.Count == 1) SeciliTranspalet = Transpaletler[0];
            if (Paletler.Count == 1) SeciliPalet = Paletler[0];
            if (Bolgeler.Count == 1) SeciliBolge = Bolgeler[0];
            if (Kaliteler.Count == 1) SeciliKalite = Kaliteler[0];
            if (Vardiyalar.Count == 1) SeciliVardiya = Vardiyalar[0];
            if (Cesitler.Count == 1) SeciliCesit = Cesitler[0];
            if (GgnLotNolar.Count == 1) SeciliGgnLotNo = GgnLotNolar[0];
            if (LojistikFirmalari.Count == 1) SeciliLojistikFirma = LojistikFirmalari[0];
            if (Plakalar.Count == 1) SeciliPlaka = Plakalar[0];
            if (Ureticiler.Count == 1) SeciliUretici = Ureticiler[0];
            StatusMessage = "Yeni kayıt moduna geçildi.";
        }

        /// <summary>
        /// Reads the hall movements for the movement grid and replaces the list, which recalculates
        /// the totals. It filters by document type 20, the current season and customer when
        /// selected, and the date window. Labels that have an undeleted row with GIRISCIKISTIPI 'C'
        /// and the same label number are left out. Newest records come first. Failures are shown in
        /// the status line and the previous list stays.
        /// </summary>
        private void LoadHareketler()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;

                var hareketler = new List<HareketOzeti>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Season and customer ids are integers written into the SQL text, while the
                    // dates go in as typed parameters.
                    string ekFiltre = "";
                    if (SeciliSezon != null)
                        ekFiltre += $" AND h.SEZONID = {SeciliSezon.LogicalRef}";
                    if (SeciliMusteri != null)
                        ekFiltre += $" AND h.MUSTERIID = {SeciliMusteri.LogicalRef}";
                    // BETWEEN includes both ends, which is why the end bound is one tick before
                    // the next midnight.
                    ekFiltre += " AND h.TARIH BETWEEN @TarihBas AND @TarihBit";


                    // The stock and customer joins are LEFT JOINs, so a movement whose stock or
                    // customer is missing from the view still appears with empty names.
                    using (var cmd = new SqlCommand($@"
                        SELECT 
                            h.LOGICALREF,
                            h.STOKID,
                            h.DEPOID,
                            h.ADRESID,
                            h.SELEID,
                            h.SELESAYISI,
                            h.PALETID,
                            h.TRANSPALETID,
                            h.BOLGEID,
                            h.KALITEID,
                            h.MAKINEID,
                            h.VARDIYAID,
                            h.GGNLOTNOID,
                            h.CESITID,
                            h.URETICIID,
                            h.PLAKAID,
                            h.LOJISTIKFIRMAID,
                            h.PARTIID,
                            h.SEZONID,
                            h.MIKTAR,
                            h.BELGENO,
                            h.ACIKLAMA,
                            h.AKTARILDI,
                            h.SILINIDIMI,
                            s.STOKKODU,
                            s.STOKADI,
                            h.BIRIMKODU AS Birim,
                            h.ETIKETNUMARASI,
                            h.NETAGIRLIK,
                            h.BRUTAGIRLIK,
                            h.DARA,
                            h.MUSTERIID,
                            m.KODU AS MusteriKodu,
                            m.UNVAN AS MusteriUnvan
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{CurrentUserSession.SeciliFirmaNo ?? 126} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{CurrentUserSession.SeciliFirmaNo ?? 126} m ON h.MUSTERIID = m.LOGICALREF
                        WHERE h.EVRAKTIPI = 20
                        {ekFiltre}
                        AND NOT EXISTS (
                            SELECT 1 FROM IXVONOR_HAREKETLER c
                            WHERE c.ETIKETNUMARASI = h.ETIKETNUMARASI
                              AND c.GIRISCIKISTIPI = 'C'
                              AND ISNULL(c.SILINIDIMI, 0) = 0)
                        ORDER BY h.KAYITZAMANI DESC", conn))
                    using (var reader = TarihParametreleriniEkle(cmd).ExecuteReader())
                    {
                        // The int? casts with "as" give null for DBNull, and also for a column
                        // returned as another numeric type.
                        while (reader.Read())
                        {
                            // MusteriGosterim joins only the non-blank parts of code and title
                            // with " - ", so code "M01" with an empty title gives "M01".
                            hareketler.Add(new HareketOzeti
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                DepoId = reader["DEPOID"] as int?,
                                AdresId = reader["ADRESID"] as int?,
                                SeleId = reader["SELEID"] as int?,
                                SeleSayisi = reader["SELESAYISI"] as int?,
                                PaletId = reader["PALETID"] as int?,
                                TransPaletId = reader["TRANSPALETID"] as int?,
                                BolgeId = reader["BOLGEID"] as int?,
                                KaliteId = reader["KALITEID"] as int?,
                                MakineId = reader["MAKINEID"] as int?,
                                VardiyaId = reader["VARDIYAID"] as int?,
                                GgnLotNoId = reader["GGNLOTNOID"] as int?,
                                CesitId = reader["CESITID"] as int?,
                                UreticiId = reader["URETICIID"] as int?,
                                PlakaId = reader["PLAKAID"] as int?,
                                LojistikFirmaId = reader["LOJISTIKFIRMAID"] as int?,
                                PartiId = reader["PARTIID"] as int?,
                                Miktar = reader["MIKTAR"] != DBNull.Value ? Convert.ToDouble(reader["MIKTAR"]) : 0,
                                BelgeNo = reader["BELGENO"]?.ToString() ?? "",
                                Aciklama = reader["ACIKLAMA"]?.ToString() ?? "",
                                Aktarildi = reader["AKTARILDI"] != DBNull.Value && Convert.ToBoolean(reader["AKTARILDI"]),
                                Silindi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                StokKodu = reader["STOKKODU"]?.ToString() ?? "",
                                StokAdi = reader["STOKADI"]?.ToString() ?? "",
                                EtiketNumarasi = reader["ETIKETNUMARASI"]?.ToString() ?? "",
                                NetAgirlik = reader["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(reader["NETAGIRLIK"]) : 0,
                                Birim = reader["Birim"]?.ToString() ?? "ADET",
                                BrutAgirlik = reader["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(reader["BRUTAGIRLIK"]) : 0,
                                Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
                                SezonId = reader["SEZONID"] as int?,
                                MusteriGosterim = string.Join(" - ", new[] { reader["MusteriKodu"]?.ToString(), reader["MusteriUnvan"]?.ToString() }.Where(x => !string.IsNullOrWhiteSpace(x))),
                                MusteriId = reader["MUSTERIID"] as int?,
                                HareketSayisi = 1
                            });
                        }
                        // Replacing the collection, instead of clearing it, is what makes the
                        // setter recalculate totals and drops the grid selection's item from the
                        // list.
                        HareketOzetiListesi = new ObservableCollection<HareketOzeti>(hareketler);
                    }
                }
            }
            catch (Exception ex)
            {
                // The previous list and totals remain on screen when loading fails.
                StatusMessage = $"Hareket listesi yüklenemedi: {ex.Message}";
                return;
            }
        }

        /// <summary>
        /// Binds the date window as DateTime2 parameters on the given command and returns the same
        /// command so that the call can be chained before ExecuteReader.
        /// </summary>
        private SqlCommand TarihParametreleriniEkle(SqlCommand cmd)
        {
            // The backing fields are read at call time, so the window reflects the last
            // UygulaTarihFiltresi run or constructor default.
            cmd.Parameters.Add("@TarihBas", SqlDbType.DateTime2).Value = _tarihFiltreBaslangic;
            cmd.Parameters.Add("@TarihBit", SqlDbType.DateTime2).Value = _tarihFiltreBitis;
            return cmd;
        }

        /// <summary>
        /// Final check before printing or updating. A customer is mandatory, then BelgeNoDogrulama
        /// and the unit confirmation window (showing net and gross) must both pass. A checklist of
        /// ten fields then either passes silently when all are filled or opens a window where the
        /// user may continue anyway. Returns false if any step is declined.
        /// </summary>
        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            // ─── HAL: MÜŞTERİ ZORUNLULUĞU ──────────
            // Hal'da üretim her zaman müşteriye yapılır; müşteri seçilmeden
            // etiket basılmaz / kayıt güncellenmez.
            if (SeciliMusteri == null)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Müşteri Zorunlu",
                    "Lütfen üretim yapılacak Müşteriyi seçin.",
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }
            // BelgeNoDogrulama.KayitOncesiKontrol decides whether the document number is
            // acceptable and handles its own messaging.
            if (!BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo)) return false;
            // The user confirms the unit with the current net and gross shown; declining stops the
            // operation.
            if (!BirimOnayWindow.Onayla(SeciliBirim?.BirimKodu,
                    $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;
            // Each entry records a field name, whether it is filled and its display text; a
            // quantity of 0 is listed as missing with an empty value.
            var listesi = new ValidationOnayViewModel();
            listesi.Ekle("Miktar", Miktar > 0, Miktar > 0 ? Miktar.ToString("N2") : "");
            listesi.Ekle("Transpalet", SeciliTranspalet != null, SeciliTranspalet?.DisplayText ?? "");
            listesi.Ekle("Depo", SeciliDepo != null, SeciliDepo?.DisplayText ?? "");
            listesi.Ekle("Bölge", SeciliBolge != null, SeciliBolge?.DisplayText ?? "");
            listesi.Ekle("Kalite", SeciliKalite != null, SeciliKalite?.DisplayText ?? "");
            listesi.Ekle("Vardiya", SeciliVardiya != null, SeciliVardiya?.DisplayText ?? "");
            listesi.Ekle("Çeşit", SeciliCesit != null, SeciliCesit?.DisplayText ?? "");
            listesi.Ekle("GGN Lot No", SeciliGgnLotNo != null, SeciliGgnLotNo?.DisplayText ?? "");
            listesi.Ekle("Parti", SeciliParti != null, SeciliParti?.DisplayText ?? "");
            listesi.Ekle("Üretici", SeciliUretici != null, SeciliUretici?.DisplayText ?? "");

            // When every field is filled, no window is shown and the operation continues.
            if (listesi.TumuSeciliMi()) return true;

            // Eksik alan varsa kullanıcıdan devam onayı alınır
            var onayWindow = new ValidationOnayWindow
            {
                DataContext = listesi,
                Title = $"{islemAdi} - Alan Kontrolü"
            };
            // The checklist view model closes the window through this delegate after the user
            // decides.
            listesi.CloseWindow = () => onayWindow.Close();
            onayWindow.ShowDialog();
            // DevamEt holds the user's choice from the window, true to go on despite missing
            // fields.
            return listesi.DevamEt;
        }
    }
}
