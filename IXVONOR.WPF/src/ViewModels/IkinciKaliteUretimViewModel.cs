/*
 * Runs a WPF screen for weighing and labelling second-quality production. Picking a season reloads
 * stocks, producers, lookups and the season's open work orders. Picking a work order or stock
 * reloads its lots and units, proposes a tare and may set the crate count, and any change to
 * gross, quantity, tare, crates, pallet or pallet jack recomputes net. Gross comes from a serial
 * scale or is typed in, and printing hands the form to a label window whose save callback readies
 * the next pallet. A grid of saved movements, filtered by dates, season and customer, loads rows
 * back for update or deletion. The _isFiltering…, _isSetting… and _isLoading… flags stop setters
 * from reacting to assignments made by code.
 */
using IXVONOR.WPF.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using IXVONOR.Data.Context;
using IXVONOR.WPF.Views;
using IXVONOR.WPF.Services;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using System.Data.SqlClient;
using System.Text;
using IXVONOR.Services.Auth;
using IXVONOR.Core.Helpers;
using System.IO.Ports;
using System.Globalization;

namespace IXVONOR.WPF.ViewModels
{
    public class IkinciKaliteUretimViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Season code passed to the constructor. LoadSezonlar compares each season's code with it
        /// and marks the equal one as selected when the list first loads.
        /// </summary>
        private string _seciliSezonKodu;
        private string _stokArama;
        private DateTime _tarihFiltreBaslangic;
        private DateTime _tarihFiltreBitis;
        private string _seciliTarihFiltre;

        // Üretim İş Emri alanları
        private ObservableCollection<UretimIsEmriSatiri> _uretimIsEmirleri;
        private UretimIsEmriSatiri _seciliUretimIsEmri;
        /// <summary>
        /// Full work-order list of the current season as last read by LoadUretimIsEmirleri,
        /// completed rows included. UretimIsEmirleri is the filtered subset rebuilt from it by
        /// PartiFiltreUygula. The post-save warning looks rows up here, so it still finds an order
        /// that the filter now hides.
        /// </summary>
        private List<UretimIsEmriSatiri> _tumUretimIsEmirleri = new List<UretimIsEmriSatiri>();
        /// <summary>
        /// Ids of the work order last applied to the form by OnUretimIsEmriSecildi. The order,
        /// detail and customer ids hold null instead of 0 when the row has none. The label-saved
        /// callback reads _uretimIsEmriId to reselect the same order.
        /// </summary>
        private int? _uretimIsEmriId;
        private string _uretimIsEmriNo;
        private int? _uretimSiparisId;
        private int? _uretimSiparisDetayId;
        private int? _uretimMusteriId;
        /// <summary>
        /// Raised only while the label-saved callback reselects or clears a work order, so
        /// OnUretimIsEmriSecildi skips its planned-quantity pop-ups for that code-made selection.
        /// </summary>
        private bool _otomatikIsEmriSecim;

        // Üretilecek Stok alanları
        private StokDto _seciliStok;
        private double _miktar;
        private double _receteDara;
        private double _hesaplananDara;
        /// <summary>
        /// True once the tare has been typed by the user or restored from a saved movement. While
        /// it is true, DaraHesapla only refreshes ReceteDara and leaves HesaplananDara alone. A
        /// stock change and FormuTemizle clear it.
        /// </summary>
        private bool _daraManuelGirildi;
        /// <summary>
        /// Raised by DarayiKoddanAyarla for the length of one code-side tare assignment, so the
        /// HesaplananDara setter does not take that assignment for a manual entry.
        /// </summary>
        private bool _daraKoddanAyarlaniyor;
        private int _seleSayisi = 1;
        private IxvonorSeleler _seciliSele;
        private IxvonorTransPaletler _seciliTranspalet;
        private IxvonorPaletler _seciliPalet;
        private IxvonorRenkler _seciliRenk;
        private string _aciklama;
        private string _belgeNo;

        // Depo Bilgileri alanları
        private IxvonorAdresler _seciliDepo;
        private IxvonorBolgeler _seciliBolge;
        private string _bolgeArama;
        private bool _isFilteringBolgeler;

        // Ek Kalite Bilgileri alanları
        private IxvonorKaliteKodlari _seciliKalite;
        private IxvonorMakineler _seciliMakine;
        private IxvonorVardiyalar _seciliVardiya;
        private IxvonorCesitler _seciliCesit;
        private IxvonorGgnLotNolar _seciliGgnLotNo;
        private IxvonorLojistikFirmasi _seciliLojistikFirma;
        private IxvonorPlakalar _seciliPlaka;

        // Parti ve Üretici alanları
        private IxvonorPartiler _seciliParti;
        private MusteriDisplayItem _seciliUretici;
        private bool _isFilteringUreticiler;
        /// <summary>
        /// Blocks UreticiyeGoreGgnSec while LoadHareketToForm restores a movement's producer.
        /// Without it, the GGN restored from the same movement could be replaced or cleared.
        /// </summary>
        private bool _isSettingUreticiFromHareket;
        private string _ureticiArama;
        private string _plakaArama;
        private bool _isFilteringPlakalar;
        /// <summary>
        /// Raised while Stoklar is cleared and refilled. During that time the SeciliStok setter
        /// drops an incoming null and FiltreleStoklar returns at once.
        /// </summary>
        private bool _isFilteringStoklar;
        /// <summary>
        /// Marks a stock assignment made by code. For a non-null stock, the SeciliStok setter then
        /// neither reads the crate count nor copies the stock code into StokArama.
        /// </summary>
        private bool _isSettingStokFromHareket;
        /// <summary>
        /// True while a saved movement is copied into the form. Setters read it to skip the tare
        /// proposal, the crate-count lookup, the forced quantity for the PALET unit and the
        /// movement reload on a customer change.
        /// </summary>
        private bool _isLoadingHareketToForm;
        private StokBirimDto _seciliBirim;

        // Terazi Bilgileri alanları
        private double _brutAgirlik;
        private double _netAgirlik;
        private double _orjNet;
        private double _orjBrut;
        private bool _teraziOkuyor;
        /// <summary>
        /// Starts true and turns false only after a stable scale reading. Typing gross or net while
        /// no read is running sets it back to true. The value is handed to the label view model.
        /// </summary>
        private bool _isManuelKayit = true;
        private EtiketIslemModu _etiketIslemModu = EtiketIslemModu.YeniKayit;
        private long? _mevcutEtiketNumarasi;

        // Sezonlar ve Stoklar
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private ObservableCollection<StokDto> _stoklar;
        private ObservableCollection<MusteriDisplayItem> _ureticiler;

        // Depolar, Bölgeler ve Vardiyalar
        private ObservableCollection<IxvonorSeleler> _seleler;
        private ObservableCollection<IxvonorTransPaletler> _transpaletler;
        private ObservableCollection<IxvonorPaletler> _paletler;
        private ObservableCollection<IxvonorRenkler> _renkler = new ObservableCollection<IxvonorRenkler>();
        private ObservableCollection<IxvonorAdresler> _depolar;
        private ObservableCollection<IxvonorBolgeler> _bolgeler;
        private ObservableCollection<IxvonorKaliteKodlari> _kaliteler;
        private ObservableCollection<IxvonorMakineler> _makineler;
        private ObservableCollection<IxvonorVardiyalar> _vardiyalar;
        private ObservableCollection<IxvonorCesitler> _cesitler;
        private ObservableCollection<IxvonorGgnLotNolar> _ggnLotNolar;
        private ObservableCollection<IxvonorLojistikFirmasi> _lojistikFirmalari;
        private ObservableCollection<IxvonorPlakalar> _plakalar;

        // Parti ve Birim
        private ObservableCollection<IxvonorPartiler> _partiler;
        private ObservableCollection<StokBirimDto> _birimler;
        /// <summary>
        /// Time of the last print attempt. MinValue lets the very first press pass the three-second
        /// guard in EtiketYazdir.
        /// </summary>
        private DateTime _sonEtiketBasmaZamani = DateTime.MinValue;
        /// <summary>
        /// Unfiltered lists kept by the loaders so the search boxes can filter in memory without a
        /// database round trip. A null cache makes the matching filter method return without
        /// touching its list.
        /// </summary>
        private List<StokDto> _cachedStoklar;
        private List<MusteriDisplayItem> _cachedUreticiler;
        private List<IxvonorBolgeler> _cachedBolgeler;
        private List<IxvonorPlakalar> _cachedPlakalar;
        /// <summary>
        /// Lets the customer search text and the selected customer update each other without
        /// looping. While it is set, FiltreleMusteri returns and the SeciliMusteri setter does not
        /// rewrite MusteriArama.
        /// </summary>
        private bool _isFilteringMusteri;
        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// All customers from the last LoadMusteriler. MusteriList is the subset shown on screen
        /// after the search text is applied.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();
        private string _musteriArama;
        private bool _teraziOkundu;

        // Seçilen sipariş satırlarının detayı (UI bilgi amaçlı)
        public ObservableCollection<SiparisSatirDetay> SiparisSatirlari { get; } = new ObservableCollection<SiparisSatirDetay>();
        private string _siparisDetayOzet;

        public ObservableCollection<UretimIsEmriSatiri> UretimIsEmirleri
        {
            get => _uretimIsEmirleri;
            set { _uretimIsEmirleri = value; OnPropertyChanged(nameof(UretimIsEmirleri)); }
        }

        /// <summary>
        /// Every assignment, including null and a repeat of the same row, runs
        /// OnUretimIsEmriSecildi. That method loads the row into the form and reloads the movement
        /// grid.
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

        public string SiparisDetayOzet
        {
            get => _siparisDetayOzet;
            set { _siparisDetayOzet = value; OnPropertyChanged(nameof(SiparisDetayOzet)); }
        }

        // Parti filtresi (UI'dan tetiklenir)
        public ObservableCollection<string> PartiFiltreListesi { get; } = new ObservableCollection<string>(new[] { "(Tümü)" });
        private string _seciliPartiFiltre = "(Tümü)";
        public string SeciliPartiFiltre
        {
            get => _seciliPartiFiltre;
            set { _seciliPartiFiltre = value; OnPropertyChanged(nameof(SeciliPartiFiltre)); PartiFiltreUygula(); }
        }

        /// <summary>
        /// Rebuilds the visible work orders from _tumUretimIsEmirleri. It keeps rows that are not
        /// Tamamlandi and whose PartiNo equals the filter; an empty filter or "(Tümü)" keeps every
        /// open row. It runs through Dispatcher.Invoke so the background loader can call it, then
        /// reloads movements. Example: filter "P12" with rows P12 open, P12 Tamamlandi and P13 open
        /// shows only the first.
        /// </summary>
        private void PartiFiltreUygula()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string p = _seciliPartiFiltre;
                UretimIsEmirleri.Clear();
                foreach (var x in _tumUretimIsEmirleri.Where(x => !x.Tamamlandi && (string.IsNullOrEmpty(p) || p == "(Tümü)" || x.PartiNo == p)))
                    UretimIsEmirleri.Add(x);
                LoadHareketler();
            });
        }

        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                // The field is assigned before the loaders run because LoadStoklar,
                // LoadUreticiler, LoadLookupVerileri and LoadUretimIsEmirleri all read SeciliSezon
                // for season parameters and filters. Clearing the stock afterwards empties lots
                // and units and resets the tare for the new season.
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                LoadStoklar();
                LoadUreticiler();
                LoadLookupVerileri(); // Tüm lookup verilerini yükle
                _isSettingStokFromHareket = true;
                SeciliStok = null;
                _isSettingStokFromHareket = false;
                LoadUretimIsEmirleri(); // Sezon'a göre iş emirleri
            }
        }

        public string UreticiArama
        {
            get => _ureticiArama;
            set
            {
                // Filters only when the text really changes, so raising the same text again from
                // code does not rebuild the list. The region and plate search setters below follow
                // the same rule.
                if (_ureticiArama != value)
                {
                    _ureticiArama = value;
                    OnPropertyChanged(nameof(UreticiArama));
                    FiltreleUreticiler();
                }
            }
        }

        public string BolgeArama
        {
            get => _bolgeArama;
            set
            {
                if (_bolgeArama != value)
                {
                    _bolgeArama = value;
                    OnPropertyChanged(nameof(BolgeArama));
                    FiltreleBolgeler();
                }
            }
        }

        public string PlakaArama
        {
            get => _plakaArama;
            set
            {
                if (_plakaArama != value)
                {
                    _plakaArama = value;
                    OnPropertyChanged(nameof(PlakaArama));
                    FiltrelePlakalar();
                }
            }
        }

        public string StokArama
        {
            get => _stokArama;
            set
            {
                if (_stokArama != value)
                {
                    _stokArama = value;
                    OnPropertyChanged(nameof(StokArama));
                    // The SeciliStok setter also writes the chosen stock's code here. That runs
                    // FiltreleStoklar, which narrows Stoklar to the entries that contain that
                    // code.
                    FiltreleStoklar();
                }
            }
        }
        public bool IsManuelKayit
        {
            get => _isManuelKayit;
            set { _isManuelKayit = value; OnPropertyChanged(nameof(IsManuelKayit)); }
        }

        /// <summary>
        /// Holds YeniKayit or Guncelle. SelectedHareketOzeti switches it to Guncelle for rows with
        /// a positive label number, and the label view model receives it together with
        /// MevcutEtiketNumarasi.
        /// </summary>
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

        public string SeciliTarihFiltre
        {
            get => _seciliTarihFiltre;
            set
            {
                // The date commands pass the keys Bugun, Son2Gun, BuHafta and Son15Gun. Any other
                // text leaves the range unchanged but still reloads the movements.
                _seciliTarihFiltre = value;
                OnPropertyChanged(nameof(SeciliTarihFiltre));
                UygulaTarihFiltresi();
            }
        }

        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                // Each call is appended to the text log together with the guard flags, so the
                // order of code-made and user-made assignments can be traced afterwards.
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");
                // A bound selector can push null while its list is cleared and refilled. Dropping
                // that null keeps the current stock through a filter pass.
                if (_isFilteringStoklar && value == null)
                {
                    return; // Null setting during filtering - IGNORE
                }
                // A change is detected by LogicalRef, not by object identity. A fresh StokDto for
                // the same stock, as OnUretimIsEmriSecildi builds, keeps the manual tare flag and
                // skips the crate lookup.
                bool degisti = _seciliStok?.LogicalRef != value?.LogicalRef;
                if (degisti) _daraManuelGirildi = false; // Stok değişti; otomatik darayı yine dene
                // The crate count is read from the stock only for a real change to a non-null
                // stock made outside the flagged code paths.
                if (degisti && value != null && !_isSettingStokFromHareket && !_isLoadingHareketToForm)
                    SeleSayisiniStoktanAyarla(value.LogicalRef); // PAYDA4 kadar sele
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));
                // Set autocomplete text when stock is selected
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    StokArama = _seciliStok.StokKodu;
                    OnPropertyChanged(nameof(StokArama));
                }
                // Lots, units and the tare proposal depend on the new stock, so they reload after
                // the field changes. LoadBirimler selects the first unit, and that unit's setter
                // runs DaraHesapla once more.
                LoadPartiler();
                LoadBirimler();
                DaraHesapla(); // Stok değişince reçeteden dara öner
            }
        }


        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";
        /// <summary>
        /// Needs a LogicalRef above 1 and a non-blank code. A StokDto with ref 0 or 1, or a code
        /// typed without picking a list entry, counts as no stock. Printing, scale reading and
        /// StokVeDepoZorunluUyar depend on it.
        /// </summary>
        public bool IsStockSelected => SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        public double Miktar
        {
            get => _miktar;
            // Quantity is one of the net formula's inputs, so every change recomputes net. The
            // crate count, crate, pallet jack and pallet setters below do the same.
            set { _miktar = value; OnPropertyChanged(nameof(Miktar)); HesaplaAgirlik(); }
        }

        public int SeleSayisi
        {
            get => _seleSayisi;
            set { _seleSayisi = value; OnPropertyChanged(nameof(SeleSayisi)); HesaplaAgirlik(); }
        }

        public IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set { _seciliSele = value; OnPropertyChanged(nameof(SeciliSele)); HesaplaAgirlik(); }
        }

        public IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set { _seciliTranspalet = value; OnPropertyChanged(nameof(SeciliTranspalet)); HesaplaAgirlik(); }
        }

        public IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set { _seciliPalet = value; OnPropertyChanged(nameof(SeciliPalet)); HesaplaAgirlik(); }
        }

        public IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set { _seciliParti = value; OnPropertyChanged(nameof(SeciliParti)); }
        }

        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                // The recipe tare for the new unit is proposed first. Then quantity is forced to 1
                // for the PALET unit, compared after trimming and ignoring case. A movement being
                // loaded keeps its stored quantity.
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
                DaraHesapla(); // Birim seçilince reçeteden darayı göster
                // PALET birimi seçilince Miktar=1 zorunlu
                if (!_isLoadingHareketToForm && value != null
                    && string.Equals((value.BirimKodu ?? "").Trim(), "PALET", StringComparison.OrdinalIgnoreCase)
                    && Miktar != 1) Miktar = 1;
            }
        }

        // Reçeteden gelen dara (bilgi amaçlı; yoksa 0). Net hesabı Dara ile yapılır.
        public double ReceteDara
        {
            get => _receteDara;
            set { _receteDara = value; OnPropertyChanged(nameof(ReceteDara)); }
        }

        public double HesaplananDara
        {
            get => _hesaplananDara;
            set
            {
                // An equal value returns early, so neither the manual flag nor net is touched. Any
                // other value set outside DarayiKoddanAyarla marks the tare as manual, and later
                // DaraHesapla calls then stop overwriting it.
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // Kullanıcı elle değiştiriyorsa manuel kabul et; programatik ayarlamada dokunma
                if (!_daraKoddanAyarlaniyor) _daraManuelGirildi = true;
                OnPropertyChanged(nameof(HesaplananDara));
                HesaplaAgirlik(); // NET yeniden hesapla
            }
        }

        // Dara alanını (manuel bayrağı korunarak) koddan ayarla
        private void DarayiKoddanAyarla(double deger)
        {
            // The finally lowers the flag even if the setter's net recomputation throws. Otherwise
            // every later user edit would count as a code-side one and never mark the tare as
            // manual.
            _daraKoddanAyarlaniyor = true;
            try { HesaplananDara = deger; } finally { _daraKoddanAyarlaniyor = false; }
        }

        // Stok ve birime göre reçeteden dara öner
        private void DaraHesapla()
        {
            if (_isLoadingHareketToForm) return;      // kart yükleme: dara hareketten geldi, ezme
            // Without both a stock code and a unit code, the recipe tare is 0 and the working tare
            // also drops to 0 unless the user typed one. Example: a stock in unit KASA whose
            // recipe gives 2.5 sets ReceteDara to 2.5, and HesaplananDara to 2.5 only while
            // _daraManuelGirildi is false.
            string stok = SeciliStok?.StokKodu;
            string birim = SeciliBirim?.BirimKodu;
            if (string.IsNullOrWhiteSpace(stok) || string.IsNullOrWhiteSpace(birim))
            {
                ReceteDara = 0;
                if (!_daraManuelGirildi) DarayiKoddanAyarla(0);
                return;
            }

            double dara = UrunDaraHesaplayici.UrunDaraHesaplaLogoReceteden(stok, birim);
            ReceteDara = dara;
            if (!_daraManuelGirildi) DarayiKoddanAyarla(dara); // manuel değeri bozma
        }

        public ObservableCollection<IxvonorRenkler> Renkler
        {
            get => _renkler;
            set { _renkler = value; OnPropertyChanged(nameof(Renkler)); }
        }

        public IxvonorRenkler SeciliRenk
        {
            get => _seciliRenk;
            set { _seciliRenk = value; OnPropertyChanged(nameof(SeciliRenk)); }
        }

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

        public IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set { _seciliDepo = value; OnPropertyChanged(nameof(SeciliDepo)); }
        }

        public IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set
            {
                // Same null guard as SeciliStok: while FiltreleBolgeler or LoadLookupVerileri
                // refills Bolgeler, a null pushed by the selector is dropped.
                if (_isFilteringBolgeler && value == null)
                    return; // Null setting during filtering - IGNORE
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

        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set
            {
                // Each firm change reloads that firm's plates. A null firm empties the plate list
                // and its search cache.
                _seciliLojistikFirma = value;
                OnPropertyChanged(nameof(SeciliLojistikFirma));
                LoadPlakalar(); // Plakaları yükle
            }
        }

        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                if (_isFilteringPlakalar && value == null)
                    return; // Null setting during filtering - IGNORE
                _seciliPlaka = value;
                OnPropertyChanged(nameof(SeciliPlaka));
            }
        }

        public MusteriDisplayItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                if (_isFilteringUreticiler && value == null)
                    return; // Null setting during filtering - IGNORE
                // After the producer is stored, UreticiyeGoreGgnSec tries to match a GGN to it.
                // That step does nothing while a filter refills the producer list or a movement is
                // being loaded.
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                UreticiyeGoreGgnSec(); // GGN sayısına göre: tek → otomatik, çok → kullanıcı seçsin
            }
        }

        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // The search text is written through its field with _isFilteringMusteri raised.
                // MusteriList therefore keeps its contents instead of being filtered down to the
                // chosen customer's display text.
                if (value != null && !_isFilteringMusteri)
                {
                    // Arama metnini seçili müşteriyle eşitle (filtre tetiklenmeden)
                    _isFilteringMusteri = true;
                    _musteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
                // Movements are filtered by customer, so a new customer reloads the grid. During
                // LoadHareketToForm this reload is skipped, because the grid already holds the row
                // being loaded.
                if (!_isLoadingHareketToForm) LoadHareketler();
            }
        }

        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama == value) return;
                _musteriArama = value; OnPropertyChanged(nameof(MusteriArama));
                FiltreleMusteri();
            }
        }

        private void FiltreleMusteri()
        {
            // Matches a lowercase substring against code and title joined by a space; blank text
            // shows everything. Example: code "M001" with title "Ak Gida" gives "m001 ak gida". "1
            // ak" matches as one contiguous piece, while "ak m001" does not match.
            if (_isFilteringMusteri || _allMusteri == null) return;
            var arama = _musteriArama?.Trim().ToLowerInvariant();
            IEnumerable<MusteriDisplayItem> src = _allMusteri;
            if (!string.IsNullOrWhiteSpace(arama))
                src = _allMusteri.Where(m => (m.Kodu + " " + m.Unvan).ToLowerInvariant().Contains(arama));
            MusteriList.Clear();
            foreach (var m in src) MusteriList.Add(m);
        }

        /// <summary>Seçilen müşteriyi ve aramayı temizler → tüm müşteriler tekrar listelenir.</summary>
        private void MusteriTemizle()
        {
            // Raising the flag first stops the SeciliMusteri setter from writing the search text
            // and stops FiltreleMusteri mid-way. The closing FiltreleMusteri then runs with empty
            // text and lists every customer. Setting SeciliMusteri to null also reloads movements
            // without the customer filter.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            _musteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri)); OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri(); // seçim yokken tüm müşteriler tekrar yüklenir
        }

        private void LoadMusteriler()
        {
            try
            {
                var connString = CurrentUserSession.ConnectionString;
                // Returns with no change when there is no connection string. A null SeciliFirmaNo
                // falls back to 126 for the view suffix, as in the other loaders.
                if (string.IsNullOrWhiteSpace(connString)) return;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // Evrak tipi kriterindeki MÜŞTERİ ek kriteri (yoksa tüm müşteriler)
                string musEk = null;
                using (var con = new SqlConnection(connString))
                {
                    con.Open();
                    // ISNULL(AKTIF,1) treats a row with no AKTIF value as active. Of several
                    // active rows, the one with the highest LOGICALREF wins. A missing row or a DB
                    // null leaves musEk null.
                    using (var cmdP = new SqlCommand(
                        "SELECT TOP 1 MUSTERIEKKRITER FROM IXVONOR_EVRAKTIPIKRITER WHERE EVRAKTIPI=@et AND ISNULL(AKTIF,1)=1 ORDER BY LOGICALREF DESC", con))
                    {
                        cmdP.Parameters.AddWithValue("@et", (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim);
                        var o = cmdP.ExecuteScalar();
                        musEk = o == null || o == DBNull.Value ? null : o.ToString();
                    }
                    var liste = new List<MusteriDisplayItem>();
                    // The extra criterion is passed through KriterGuvenlik.Temizle and joined to
                    // the view query by KriterGuvenlik.WhereEkle before ORDER BY is added.
                    using (var cmd = new SqlCommand(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}",
                        KriterGuvenlik.Temizle(musEk, "IkinciKaliteUretim.MusteriEkKriter")) + " ORDER BY UNVAN", con))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            liste.Add(new MusteriDisplayItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Kodu = r["KODU"]?.ToString(), Unvan = r["UNVAN"]?.ToString() });
                    // The cache is replaced on the calling thread and the bound list through the
                    // dispatcher, because LoadAsync calls this method from a worker thread. Any
                    // failure leaves the previous customers in place without a message.
                    _allMusteri = liste;
                    Application.Current.Dispatcher.Invoke(() => { MusteriList.Clear(); foreach (var m in liste) MusteriList.Add(m); });
                }
            }
            catch (Exception) { /* sessiz */ }
        }

        /// <summary>
        /// Seçilen üreticinin GGN numaralarına göre GGN seçimi.
        /// Tek GGN → otomatik; çoksa → kullanıcı seçsin.
        /// </summary>
        private void UreticiyeGoreGgnSec()
        {
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket) return; // programatik seçim — GGN'e dokunma
            var ureticiKodu = _seciliUretici?.Kodu?.Trim();
            if (string.IsNullOrWhiteSpace(ureticiKodu) || GgnLotNolar == null) return;

            // Sınıflandırma + atama saf karar sınıfında (test edilebilir)
            var sonuc = GgnSecimKurali.Karar(GgnLotNolar, g => g.MusteriKodu, ureticiKodu, SeciliGgnLotNo,
                                             out var secim, out var eslesenler);
            // GgnSecimKurali.Karar classifies the GGN rows by MusteriKodu against the producer
            // code and the current GGN. UreticininGgnleriniOneAl is then applied to the same list
            // before any message is shown, and the multi-GGN message text refers to the list that
            // results.
            GgnSecimKurali.UreticininGgnleriniOneAl(GgnLotNolar, g => g.MusteriKodu, g => g.Kodu, ureticiKodu);

            // A result not handled here leaves the current GGN untouched. For several matches, the
            // selection is cleared and a pop-up lists each matching code with its description,
            // when present. Two rows G1 and G2 give a two-line list.
            switch (sonuc)
            {
                case GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = secim;
                    break;
                case GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    // Başka üreticiden kalma GGN seçili tutulmasın — sadece bu üreticinin GGN'lerinden seçilsin
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{ureticiKodu} üreticisinin {eslesenler.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    BilgiMesajWindow.Goster("GGN Seçin",
                        $"{ureticiKodu} - {_seciliUretici?.Unvan} üreticisinin {eslesenler.Count} GGN numarası var:\n\n" +
                        string.Join("\n", eslesenler.Select(g => "• " + g.Kodu + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) +
                        "\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                case GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
            }
        }

        public double BrutAgirlik
        {
            get => _brutAgirlik;
            // A gross change recomputes net. When no scale read is running, it also counts as a
            // manual entry. TerazidenOku sets gross while TeraziOkuyor is still true, so a scale
            // value does not mark the record as manual.
            set { _brutAgirlik = value; OnPropertyChanged(nameof(BrutAgirlik)); HesaplaAgirlik(); if (!TeraziOkuyor) IsManuelKayit = true; }
        }

        public double NetAgirlik
        {
            get => _netAgirlik;
            // Typing net works back to gross through HesaplaAgirlikTers. Both recalculations write
            // the other value's field directly, so net and gross do not keep recomputing each
            // other.
            set { _netAgirlik = value; OnPropertyChanged(nameof(NetAgirlik)); HesaplaAgirlikTers(); if (!TeraziOkuyor) IsManuelKayit = true; }
        }

        public double OrjNet
        {
            get => _orjNet;
            // Original weights of a label. EtiketYazdir passes them to the label view model only
            // when positive; otherwise the current net and gross are passed.
            set { _orjNet = value; OnPropertyChanged(nameof(OrjNet)); }
        }

        public double OrjBrut
        {
            get => _orjBrut;
            set { _orjBrut = value; OnPropertyChanged(nameof(OrjBrut)); }
        }

        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            // InvalidateRequerySuggested makes WPF check CanExecute again, which disables
            // TerazidenOkuCommand while a read runs and enables it afterwards. TeraziOkundu does
            // the same for any command that depends on it.
            set { _teraziOkuyor = value; OnPropertyChanged(nameof(TeraziOkuyor)); CommandManager.InvalidateRequerySuggested(); }
        }

        public bool TeraziOkundu
        {
            get => _teraziOkundu;
            set { _teraziOkundu = value; OnPropertyChanged(nameof(TeraziOkundu)); CommandManager.InvalidateRequerySuggested(); }
        }

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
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

        public ICommand TerazidenOkuCommand { get; }
        public ICommand EtiketYazdirCommand { get; }
        public ICommand GelismisStokAraCommand { get; }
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
        public ICommand MusteriTemizleCommand { get; }

        private ObservableCollection<HareketOzeti> _hareketOzetiListesi;
        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            // LoadHareketler replaces the whole collection rather than editing it, so this setter
            // is where the totals are refreshed. Item changes inside an existing collection do not
            // update them.
            set
            {
                _hareketOzetiListesi = value;
                OnPropertyChanged(nameof(HareketOzetiListesi));
                CalculateTotals();
            }
        }

        private HareketOzeti _selectedHareketOzeti;
        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set
            {
                // A non-null row is loaded into the form first, and then the mode is set. A label
                // number that parses as a positive long switches to Guncelle with that number; a
                // row without one keeps the current mode. A positive gross makes printing possible
                // again, and clearing the selection returns to YeniKayit.
                _selectedHareketOzeti = value;
                OnPropertyChanged(nameof(SelectedHareketOzeti));
                if (value != null)
                {
                    LoadHareketToForm(value);
                    // Etiket numarası varsa mod'u Guncelle'ye çek
                    if (long.TryParse(value.EtiketNumarasi, out long etkNo) && etkNo > 0)
                    {
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = etkNo;
                    }
                    TeraziOkundu = value.BrutAgirlik > 0; // Brüt varsa etiket basılabilir
                }
                else
                {
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    TeraziOkundu = false;
                }
            }
        }

        private double _toplamNetAgirlik;
        public double ToplamNetAgirlik { get => _toplamNetAgirlik; set { _toplamNetAgirlik = value; OnPropertyChanged(nameof(ToplamNetAgirlik)); } }

        private double _toplamBrutAgirlik;
        public double ToplamBrutAgirlik { get => _toplamBrutAgirlik; set { _toplamBrutAgirlik = value; OnPropertyChanged(nameof(ToplamBrutAgirlik)); } }

        /// <summary>
        /// Example: rows with net 100, 80 marked Silindi, and 50 give ToplamNetAgirlik 150. A null
        /// list sets both totals to 0.
        /// </summary>
        private void CalculateTotals()
        {
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }
            // Silinmiş etiketler toplama dahil edilmez
            ToplamNetAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.NetAgirlik);
            ToplamBrutAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.BrutAgirlik);
        }

        public IkinciKaliteUretimViewModel(string sezon)
        {
            // Only collections, commands and the default date range are set up here; nothing is
            // loaded until LoadAsync. Assigning HareketOzetiListesi runs CalculateTotals, which
            // starts both totals at 0.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _seciliSezonKodu = sezon;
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

            // The CanExecute lambdas read live properties. The scale command is blocked during a
            // read, printing needs a selected stock and a positive gross, and updating needs a
            // selected movement.
            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            GelismisStokAraCommand = new RelayCommand(GelismisStokAra);
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            BugunCommand = new RelayCommand(() => SeciliTarihFiltre = "Bugun");
            Son2GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son2Gun");
            BuHaftaCommand = new RelayCommand(() => SeciliTarihFiltre = "BuHafta");
            Son15GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son15Gun");
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            BolgeEkleCommand = new RelayCommand(() => TanimEkle("BOLGE"));
            KaliteEkleCommand = new RelayCommand(() => TanimEkle("KALITE"));
            CesitEkleCommand = new RelayCommand(() => TanimEkle("CESIT"));
            PartiEkleCommand = new RelayCommand(PartiEkle);
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(hareket => HareketSil(hareket));
            YeniKayitCommand = new RelayCommand(YeniKayit);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);

            // Default tarih aralığı: Bugün
            DateTime bugun = DateTime.Today;
            // The fields are written directly, giving today 00:00 to 23:59:59.9999999 without
            // running UygulaTarihFiltresi and its movement reload before anything has been loaded.
            _tarihFiltreBaslangic = bugun;
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }

        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Yükleniyor...";
            try
            {
                // Lookup'ları arka planda yükle (UI thread bloklanmaz)
                await Task.Run(() =>
                {
                    // These run on a worker thread, and each loader sends its collection changes
                    // through Dispatcher.Invoke. If the constructor's season code matches a
                    // season, LoadSezonlar's SeciliSezon assignment already runs the stock,
                    // producer, lookup and work-order loaders on the UI thread, and the calls that
                    // follow run them once more.
                    LoadSezonlar();
                    LoadStoklar();
                    LoadUreticiler();
                    LoadMusteriler();
                    LoadLookupVerileri();
                });
                // The movement grid loads after the await, back on the caller's context. Most
                // loaders catch their own exceptions, so only an exception that escapes them
                // reaches the catch below.
                LoadHareketOzeti();
                StatusMessage = "Hazır";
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

        private void LoadSezonlar()
        {
            try
            {
                // Background thread — UI thread bloklanmaz
                var connectionString = CurrentUserSession.ConnectionString;
                var sezonlar = new List<SezonDisplayItem>();
                using (var cont = new IxvonorDbContext(connectionString))
                {
                    // Only seasons with Aktif and Gorunsun set are listed, ordered by code. The
                    // one whose code equals the constructor's code is flagged IsSelected.
                    foreach (var s in cont.Set<IxvonorSezonlar>().Where(s => s.Aktif && s.Gorunsun).OrderBy(s => s.Kodu).ToList())
                    {
                        var item = new SezonDisplayItem { LogicalRef = s.LogicalRef, DisplayText = s.Kodu, IsSelected = false };
                        if (!string.IsNullOrWhiteSpace(_seciliSezonKodu) && s.Kodu == _seciliSezonKodu)
                            item.IsSelected = true;
                        sezonlar.Add(item);
                    }
                    // The list is swapped on the UI thread. Assigning SeciliSezon there runs the
                    // season-dependent loaders synchronously on that thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var it in sezonlar) Sezonlar.Add(it);
                        var selected = sezonlar.FirstOrDefault(s => s.IsSelected);
                        if (selected != null) SeciliSezon = selected; // Property: LoadLookupVerileri + LoadUretimIsEmirleri otomatik
                    });
                }
            }
            catch (Exception) { /* sessiz - ana UI'ı rahatsız etme */ }
        }

        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;
            // Clears IsSelected on every season before marking the chosen one, so only that season
            // carries the flag.
            foreach (var s in Sezonlar) s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon; // Property setter: LoadUretimIsEmirleri + LoadLookupVerileri + LoadStoklar otomatik
        }

        /// <summary>
        /// Seçili sezonun aktif iş emirlerini yükler (seçim kullanıcıya bırakılır).
        /// </summary>
        private void LoadUretimIsEmirleri()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                int? sezonId = SeciliSezon?.LogicalRef;
                // Without a season the visible list is emptied, but _tumUretimIsEmirleri and the
                // lot filter options keep their old contents. Movements are still reloaded.
                if (sezonId == null)
                {
                    // Sezon seçilmemiş — listeyi boşalt
                    System.Windows.Application.Current.Dispatcher.Invoke(() => UretimIsEmirleri.Clear());
                    LoadHareketler();
                    return;
                }

                using (var context = new IxvonorDbContext(connectionString))
                {
                    // Reads orders of this season that have Aktif set and both SevkiyatOnay and
                    // YuklemeTamamlandimi clear, newest first.
                    var ieler = context.Set<IxvonorIsEmri>()
                        .Where(x => x.Aktif && !x.SevkiyatOnay && !x.YuklemeTamamlandimi && x.SezonId == sezonId.Value)
                        .OrderByDescending(x => x.LogicalRef)
                        .ToList();

                    // Stok ve müşteri bilgilerini tek sorguda çek
                    var stokAdlariMap = new Dictionary<int, KeyValuePair<string, string>>();
                    var musteriBilgiMap = new Dictionary<int, KeyValuePair<string, string>>(); // musteriId -> (kodu, unvan)
                    // The whole stock and customer views are read once into dictionaries keyed by
                    // LOGICALREF, instead of one query per order. A later row with the same key
                    // overwrites an earlier one.
                    using (var con = new SqlConnection(connectionString))
                    {
                        con.Open();
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", con))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                stokAdlariMap[Convert.ToInt32(rdr["LOGICALREF"])] = new KeyValuePair<string, string>(
                                    rdr["STOKKODU"]?.ToString(), rdr["STOKADI"]?.ToString());
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", con))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                musteriBilgiMap[Convert.ToInt32(rdr["LOGICALREF"])] = new KeyValuePair<string, string>(
                                    rdr["KODU"]?.ToString(), rdr["UNVAN"]?.ToString());
                    }
                    // Sipariş no'larını tek sorguda map'le
                    var siparisNoMap = context.Set<IxvonorSiparisMaster>().ToList()
                        .ToDictionary(m => m.LogicalRef, m => m.FisNo);

                    // UretilenMiktarTablosu supplies each order's produced quantity. It is asked
                    // by order, stock, sales-order and order-detail ids.
                    var uretilenMap = Helpers.UretilenMiktarTablosu.Yukle(connectionString);

                    List<UretimIsEmriSatiri> list = new List<UretimIsEmriSatiri>();
                    foreach (var ie in ieler)
                    {
                        stokAdlariMap.TryGetValue(ie.StokId, out var stokBilgi);
                        string musteriKodu = "", musteriAdi = "";
                        // Customer code and title are filled only when the order has both a
                        // sales-order id and a customer id, and the customer is found in the view.
                        // Otherwise they stay empty.
                        if (ie.SiparisId != 0 && ie.MusteriId != 0 && musteriBilgiMap.TryGetValue(ie.MusteriId, out var mBilgi))
                        { musteriKodu = mBilgi.Key ?? ""; musteriAdi = mBilgi.Value ?? ""; }
                        // An order missing from siparisNoMap leaves siparisNo null, which becomes
                        // empty below. A SiparisId of 0 shows "Serbest" instead of an order
                        // number.
                        string siparisNo = ""; siparisNoMap.TryGetValue(ie.SiparisId, out siparisNo);
                        list.Add(new UretimIsEmriSatiri
                        {
                            IsEmriId = ie.LogicalRef,
                            IsEmriNo = ie.IsEmriNo,
                            SiparisId = ie.SiparisId,
                            SiparisDetayId = ie.SiparisDetayId,
                            MusteriId = ie.MusteriId,
                            MusteriKodu = ie.SiparisId != 0 ? (musteriKodu ?? "") : "",
                            StokId = ie.StokId,
                            StokKodu = stokBilgi.Key ?? "",
                            StokAdi = stokBilgi.Value ?? "",
                            MusteriAdi = ie.SiparisId != 0 ? (musteriAdi ?? "") : "",
                            SiparisNo = ie.SiparisId != 0 ? (siparisNo ?? "") : "Serbest",
                            Miktar = ie.Miktar,
                            UretilenMiktar = uretilenMap.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            PartiNo = ie.PartiNo,
                            BirimId = ie.BirimId,
                            BirimKodu = ie.BirimKodu
                        });
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // On the UI thread the new list replaces the full one. The lot options are
                        // rebuilt from distinct, non-blank PartiNo values of open orders, sorted.
                        // The previous filter is kept only if it is still offered; example: a
                        // previous "P7" with open lots P2 and P9 falls back to "(Tümü)". The
                        // filter goes into its field so the setter does not apply it, and
                        // PartiFiltreUygula then runs once.
                        _tumUretimIsEmirleri = list;
                        // Parti filtre seçeneklerini güncelle (benzersiz, boş olmayan)
                        string onceki = _seciliPartiFiltre;
                        PartiFiltreListesi.Clear();
                        PartiFiltreListesi.Add("(Tümü)");
                        foreach (var p in list.Where(x => !x.Tamamlandi).Select(x => x.PartiNo).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().OrderBy(p => p))
                            PartiFiltreListesi.Add(p);
                        _seciliPartiFiltre = PartiFiltreListesi.Contains(onceki) ? onceki : "(Tümü)";
                        OnPropertyChanged(nameof(SeciliPartiFiltre));
                        PartiFiltreUygula(); // tamamlanmamış + parti filtresine göre doldur
                    });
                }
                // Reloads movements after the refresh. PartiFiltreUygula above has already done
                // this once on the UI thread.
                LoadHareketler();
            }
            catch (Exception) { /* sessiz */ }
        }

        /// <summary>
        /// Seçilen iş emrini üretilecek olarak forma yükler (stok/birim/parti/sipariş id).
        /// </summary>
        private void OnUretimIsEmriSecildi()
        {
            var row = SeciliUretimIsEmri;
            // A null row clears the order lines and reloads movements. It keeps the stored
            // _uretim… ids and the stock already in the form.
            if (row == null)
            {
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";
                LoadHareketler();
                return;
            }

            // The stock is built from the row rather than looked up in Stoklar. The flag keeps
            // StokArama as it is and skips the setter's crate lookup, which the next line then
            // runs on its own.
            _isSettingStokFromHareket = true; // Programmatic select — filtering'i tetikleme
            SeciliStok = new StokDto { LogicalRef = row.StokId, StokKodu = row.StokKodu, StokAdi = row.StokAdi };
            _isSettingStokFromHareket = false;
            SeleSayisiniStoktanAyarla(row.StokId); // Stok seçimi sele sayısını belirler
            // The SeciliStok setter above refilled Birimler and Partiler synchronously, so the
            // order's unit and lot can be matched now. If either is not found, the automatic
            // choice made by those loaders stays. The lot is matched by trimmed code, ignoring
            // case.
            if (row.BirimId != null)
            {
                var birim = Birimler?.FirstOrDefault(b => b.LogicalRef == row.BirimId.Value);
                if (birim != null) SeciliBirim = birim;
            }
            if (!string.IsNullOrWhiteSpace(row.PartiNo))
            {
                var parti = Partiler?.FirstOrDefault(p => string.Equals(p.PartiKodu?.Trim(), row.PartiNo.Trim(), StringComparison.OrdinalIgnoreCase));
                if (parti != null) SeciliParti = parti;
            }

            _uretimIsEmriId = row.IsEmriId;
            _uretimIsEmriNo = row.IsEmriNo;
            // Zero ids are stored as null.
            _uretimSiparisId = row.SiparisId != 0 ? row.SiparisId : null;
            _uretimSiparisDetayId = row.SiparisDetayId != 0 ? row.SiparisDetayId : null;
            _uretimMusteriId = row.MusteriId != 0 ? row.MusteriId : null;

            LoadHareketler();
            LoadSiparisSatirlari(row);

            if (_otomatikIsEmriSecim) return; // Otomatik seçimde uyarı gösterme

            // These notices are information only. Example: planned 100 and produced 120 shows the
            // over-plan notice. Planned 100 and produced 100 shows the completion notice. A plan
            // of 0 with nothing produced shows neither.
            if (row.UretilenMiktar > row.Miktar)
            {
                BilgiMesajWindow.Goster("Planlanan Miktar Aşılıyor",
                    $"Bu iş emri için planlanan miktar aşılıyor.\n\n" +
                    $"Planlanan: {row.Miktar:N2}\n" +
                    $"Üretilen: {row.UretilenMiktar:N2}\n\n" +
                    "Üretime devam edebilirsiniz; bu yalnızca bir bilgilendirmedir.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
            else if (row.Miktar > 0 && row.UretilenMiktar == row.Miktar)
            {
                BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"Bu iş emri için planlanan miktar tamamlandı.\n\n" +
                    $"Planlanan: {row.Miktar:N2}\n" +
                    $"Üretilen: {row.UretilenMiktar:N2}",
                    BilgiMesajWindow.BilgiTipi.Basari);
            }
        }

        private void LoadSiparisSatirlari(UretimIsEmriSatiri row)
        {
            try
            {
                SiparisSatirlari.Clear();
                SiparisDetayOzet = "";
                // Returns with an empty list when neither the order id nor the detail id is
                // positive. When a detail id is present, the detail's SIPARISID selects the lines,
                // so all lines of that order are shown, not only the detail.
                if (row == null || (row.SiparisId <= 0 && row.SiparisDetayId <= 0)) return;

                var connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = new List<SiparisSatirDetay>();

                // DetayId varsa o detayın siparişi; yoksa sipariş id'si
                string whereClause = row.SiparisDetayId > 0
                    ? "(SELECT TOP 1 dd.SIPARISID FROM IXVONOR_SIPARISDETAY dd WHERE dd.LOGICALREF = @detay)"
                    : "@s";
                // Only the firm number and the fixed subquery text are built into the SQL. The ids
                // go in as parameters, and both are added every time even though each query text
                // uses one of them.
                string sql = $@"
                    SELECT d.LOGICALREF, s.STOKKODU, s.STOKADI, d.MIKTAR, b.BIRIMKODU, p.PARTIKODU, d.ACIKLAMA
                    FROM IXVONOR_SIPARISDETAY d
                    LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON d.STOKID = s.LOGICALREF
                    LEFT JOIN VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} b ON d.BIRIMID = b.LOGICALREF AND b.STOKID = d.STOKID
                    LEFT JOIN IXVONOR_PARTILER p ON d.PARTIID = p.LOGICALREF
                    WHERE d.SIPARISID = {whereClause} AND ISNULL(d.AKTIF,0) = 1
                    ORDER BY d.LOGICALREF";

                using (var con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (var cmd = new SqlCommand(sql, con))
                    {
                        cmd.Parameters.AddWithValue("@s", row.SiparisId);
                        cmd.Parameters.AddWithValue("@detay", row.SiparisDetayId);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            int si = 0;
                            while (rdr.Read())
                            {
                                si++;
                                list.Add(new SiparisSatirDetay
                                {
                                    SiraNo = si,
                                    StokKodu = rdr["STOKKODU"]?.ToString(),
                                    StokAdi = rdr["STOKADI"]?.ToString(),
                                    BirimKodu = rdr["BIRIMKODU"]?.ToString(),
                                    Miktar = rdr["MIKTAR"] != DBNull.Value ? Convert.ToDouble(rdr["MIKTAR"]) : 0,
                                    PartiNo = rdr["PARTIKODU"]?.ToString(),
                                    Aciklama = rdr["ACIKLAMA"]?.ToString(),
                                    MusteriGosterim = row.MusteriGosterim
                                });
                            }
                        }
                    }
                }
                foreach (var sat in list) SiparisSatirlari.Add(sat);

                // Example: three lines of 40, 50 and 30 give "… · 3 satır · Toplam 120.00", with
                // separators following the current culture.
                double toplam = list.Sum(x => x.Miktar);
                SiparisDetayOzet = $"{row.SiparisNo}  ·  {row.MusteriGosterim}  ·  {list.Count} satır  ·  Toplam {toplam:N2}";
            }
            catch (Exception) { /* UI'ı bozmamak için sessiz */ }
        }

        private void LoadStoklar()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var stoklar = new List<StokDto>();

                // Stok filtresi: seçili sezona ait parametredeki stok ek kriteri
                string stokEk = null;
                // With no season nothing is read, and Stoklar and its cache keep their previous
                // contents. The stock criterion comes from the active season parameter whose Kodu
                // equals the season text exactly, unlike the trimmed, case-insensitive match used
                // for depots.
                if (SeciliSezon != null)
                {
                    using (var ctxP = new IxvonorDbContext(connectionString))
                    {
                        var sparamLoad = ctxP.Set<IxvonorSezonParametreleri>().FirstOrDefault(sp =>
                            sp.Kodu == SeciliSezon.DisplayText && sp.EvrakTipi == NorveliaVeLogoEvrakTipi.IkinciKaliteUretim && sp.Aktif);
                        if (sparamLoad != null && !string.IsNullOrWhiteSpace(sparamLoad.StokEkKriter))
                            stokEk = KriterGuvenlik.Temizle(sparamLoad.StokEkKriter, "IkinciKaliteUretim.StokEkKriter"); // 3. taraf ham değer
                    }

                    using (var con = new SqlConnection(connectionString))
                    {
                        con.Open();
                        using (var cmd = new SqlCommand(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKADI", stokEk), con))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                stoklar.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString()
                                });
                            }
                        }
                        // The cache holds the season's full list. Search filtering starts from it,
                        // and the advanced search window receives it.
                        _cachedStoklar = stoklar;
                        _isFilteringStoklar = true; // Prevent StokArama set to null
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Stoklar.Clear();
                            foreach (var s in stoklar)
                                Stoklar.Add(s);
                        });
                        // The flag is lowered both here and in finally, so an exception during the
                        // refill does not leave stock selection changes blocked.
                        _isFilteringStoklar = false;
                    }
                }
            }
            catch (Exception) { /* sessiz */ }
            finally { _isFilteringStoklar = false; }
        }

        private void FiltreleUreticiler()
        {
            try
            {
                if (_isFilteringUreticiler) return;
                if (_cachedUreticiler == null) return;

                // Filtering is left to FuzzySearch over code, title and display text. A single hit
                // is selected automatically, but because the flag is raised by then, that
                // selection does not run the GGN matching in UreticiyeGoreGgnSec.
                var filtrelenmis = FuzzySearch.Search(
                    _cachedUreticiler,
                    UreticiArama,
                    u => u.Kodu ?? "",
                    u => u.Unvan ?? "",
                    u => u.DisplayText ?? ""
                );

                _isFilteringUreticiler = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();
                    foreach (var u in filtrelenmis)
                        Ureticiler.Add(u);

                    // Tam bir sonuç varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliUretici = filtrelenmis[0];
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Üretici filtreleme hatası: " + ex.Message;
            }
            finally { _isFilteringUreticiler = false; }
        }

        private void FiltreleBolgeler()
        {
            try
            {
                if (_isFilteringBolgeler) return;
                if (_cachedBolgeler == null) return;

                // Same pattern as the producer filter, over region code and name. The raised flag
                // makes SeciliBolge ignore the null that can arrive while the list is cleared.
                var filtrelenmis = FuzzySearch.Search(
                    _cachedBolgeler,
                    BolgeArama,
                    b => b.Kodu ?? "",
                    b => b.Adi ?? ""
                );

                _isFilteringBolgeler = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();
                    foreach (var b in filtrelenmis)
                        Bolgeler.Add(b);

                    // Tam bir sonuç varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliBolge = filtrelenmis[0];
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Bölge filtreleme hatası: " + ex.Message;
            }
            finally { _isFilteringBolgeler = false; }
        }

        private void FiltrelePlakalar()
        {
            try
            {
                if (_isFilteringPlakalar) return;
                if (_cachedPlakalar == null) return;

                // Case-insensitive substring match on code or description; blank text restores the
                // firm's whole plate list. Example: "ab 1" matches a plate coded "34 AB 123". A
                // single match is selected.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama)
                    ? _cachedPlakalar
                    : _cachedPlakalar
                        .Where(p => p.Kodu.ToLower().Contains(PlakaArama.ToLower()) ||
                                   (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower())))
                        .ToList();

                _isFilteringPlakalar = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();
                    foreach (var p in filtrelenmis)
                        Plakalar.Add(p);

                    // Tam bir sonuç varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                    {
                        SeciliPlaka = filtrelenmis[0];
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Plaka filtreleme hatası: " + ex.Message;
            }
            finally { _isFilteringPlakalar = false; }
        }

        /// <summary>
        /// Gelişmiş stok arama penceresini aç
        /// </summary>
        private void GelismisStokAra()
        {
            // The window searches the season's full cached stock list, or an empty list before any
            // load. It is owned by the active window when there is one, so it stays in front of
            // that window.
            var win = new Views.GelismisStokAramaWindow(_cachedStoklar ?? new List<StokDto>());
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (owner != null)
                win.Owner = owner;

            if (win.ShowDialog() == true && win.SeciliStok != null)
            {
                // Clearing the flag makes this assignment act like a user pick: the crate count is
                // read from the stock and its code is copied into StokArama.
                _isSettingStokFromHareket = false;
                SeciliStok = win.SeciliStok;
            }
        }

        private void FiltreleStoklar()
        {
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");
            if (_isFilteringStoklar) return;
            if (_cachedStoklar == null) return;

            List<StokDto> filtrelenmis;
            // Every space- or tab-separated word must appear somewhere in code plus name. Example:
            // "dom 5" matches "DOM001 Domates 5kg", because "dom001 domates 5kg" contains both
            // "dom" and "5".
            var arama = StokArama?.Trim().ToLower();
            if (string.IsNullOrWhiteSpace(arama))
            {
                filtrelenmis = _cachedStoklar;
            }
            else
            {
                // Çok kelimeli arama: tüm kelimeler stok kodu+adı içinde geçmeli
                var tokenlar = arama.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                filtrelenmis = _cachedStoklar
                    .Where(s => {
                        var metin = (s.StokKodu + " " + s.StokAdi).ToLower();
                        return tokenlar.All(t => metin.Contains(t));
                    })
                    .ToList();
            }

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");
            // Raised around the refill so a null pushed by the selector while Stoklar is cleared
            // does not reset the chosen stock.
            _isFilteringStoklar = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();
                foreach (var s in filtrelenmis)
                    Stoklar.Add(s);
            });
            _isFilteringStoklar = false;
            LogToFile($"[FiltreleStoklar] END");
        }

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

                int aktifFirmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var ureticiler = new List<MusteriDisplayItem>();

                using (var con = new SqlConnection(connectionString))
                {
                    con.Open();

                    // Producers come from the customer view, narrowed by the season's producer
                    // criterion. With no season or no criterion, UreticiEkKriteriOku returns null.
                    // A single producer is selected automatically, and the raised flag holds back
                    // GGN matching for that pick.
                    using (var cmd = new SqlCommand(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{aktifFirmaNo} ORDER BY UNVAN", UreticiEkKriteriOku()), con))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ureticiler.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }

                    _cachedUreticiler = ureticiler;
                    _isFilteringUreticiler = true; // Prevent SeciliUretici set to null
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();
                        foreach (var u in ureticiler)
                            Ureticiler.Add(u);

                        // Eğer sadece 1 üretici varsa seç
                        if (ureticiler.Count == 1)
                        {
                            SeciliUretici = ureticiler[0];
                        }

                        StatusMessage = $"{ureticiler.Count} üretici yüklendi";
                    });
                    _isFilteringUreticiler = false;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Üretici yükleme hatası: " + ex.Message;
            }
            finally { _isFilteringUreticiler = false; }
        }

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

                int aktifFirmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                // Depo filtresi: önce seçili sezonun parametresindeki depo ek kriteri (TRIM + büyük/küçük harf duyarsız eşleşme),
                // bulunamazsa evrak tipi kriterine geri dönülür
                string depoEk = null;
                // depoFiltreBilgi ends up in the status line. It shows the season code, how many
                // parameter rows exist for this document type and which depot criterion was used.
                string depoFiltreBilgi = "";
                if (SeciliSezon != null)
                {
                    string sezonKodu = (SeciliSezon.DisplayText ?? "").Trim();
                    using (var ctxP = new IxvonorDbContext(connectionString))
                    {
                        // Tüm parametreleri çek, C# tarafında TRIM + case-insensitive eşleştir
                        var sezUrtParams = ctxP.Set<IxvonorSezonParametreleri>()
                            .Where(sp => sp.EvrakTipi == NorveliaVeLogoEvrakTipi.IkinciKaliteUretim && sp.Aktif)
                            .ToList();

                        // The parameters are compared in memory after trimming and ignoring case;
                        // the first matching row with a non-blank DepoEkKriter is used. Example: a
                        // row with Kodu "S1 " matches season text "s1".
                        var sezUrt = sezUrtParams
                            .Where(sp => string.Equals((sp.Kodu ?? "").Trim(), sezonKodu, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault(sp => !string.IsNullOrWhiteSpace(sp.DepoEkKriter));
                        if (sezUrt != null) depoEk = KriterGuvenlik.Temizle(sezUrt.DepoEkKriter, "DepoEkKriter"); // 3. taraf ham değer

                        depoFiltreBilgi =
                            $"Sezon='{sezonKodu}', Uretim param sayısı={sezUrtParams.Count}, " +
                            $"Kriter={(string.IsNullOrWhiteSpace(depoEk) ? "YOK" : depoEk)}";
                    }
                }
                // Falls back to the newest active document-type criterion when the season gives no
                // depot criterion.
                if (string.IsNullOrWhiteSpace(depoEk))
                {
                    using (var ctxP = new IxvonorDbContext(connectionString))
                    {
                        var kriter = ctxP.EvrakTipiKriterler
                            .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim && x.Aktif)
                            .OrderByDescending(x => x.LogicalRef)
                            .FirstOrDefault();
                        if (kriter != null && !string.IsNullOrWhiteSpace(kriter.DepoEkKriter)) depoEk = KriterGuvenlik.Temizle(kriter.DepoEkKriter, "DepoEkKriter"); // 3. taraf ham değer
                    }
                }
                var depolar = new List<IxvonorAdresler>();
                using (var con = new SqlConnection(connectionString))
                {
                    con.Open();
                    // Depots are queried either way, but Depolar is filled only inside the season
                    // branch below. Without a season, the screen keeps its previous depots.
                    using (var cmd = new SqlCommand(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{aktifFirmaNo}" + " ORDER BY DEPOADI ASC", depoEk), con))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            depolar.Add(new IxvonorAdresler { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), DepoId = Convert.ToInt32(r["LOGICALREF"]), DepoNo = Convert.ToInt32(r["DEPONO"]), DepoAdi = r["DEPOADI"]?.ToString(), Code = r["DEPONO"]?.ToString(), Aktif = true });
                    }
                }

                // Sezon seçiliyse lookup'lar yüklenir (çeşit ve renk sezona göre filtrelenir)
                if (SeciliSezon != null)
                {
                    // All lookups are read in one context before the UI is touched. Çeşit and renk
                    // are limited to the selected season; the others only to rows with Aktif set.
                    using (var context = new IxvonorDbContext(connectionString))
                    {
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

                        var bolgeler = context.Set<IxvonorBolgeler>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        var kaliteler = context.Set<IxvonorKaliteKodlari>()
                            .Where(x => x.Aktif)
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

                        var renkler = context.Set<IxvonorRenkler>()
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

                        var plakalar = context.Set<IxvonorPlakalar>()
                            .Where(x => x.Aktif)
                            .OrderBy(x => x.Kodu)
                            .ToList();

                        // Üreticileri seçili firmanın müşteri görünümünden yükle
                        var allUreticiler = new List<MusteriDisplayItem>();
                        using (var con = new SqlConnection(connectionString))
                        {
                            con.Open();
                            using (var cmd = new SqlCommand(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{aktifFirmaNo} ORDER BY UNVAN", UreticiEkKriteriOku()), con))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    allUreticiler.Add(new MusteriDisplayItem
                                    {
                                        LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                        Kodu = reader["KODU"]?.ToString(),
                                        Unvan = reader["UNVAN"]?.ToString()
                                    });
                                }
                            }
                        }

                        // Cache for search filtering
                        _cachedBolgeler = bolgeler;
                        // Only the region cache is refreshed here. The producer and plate caches
                        // behind the search boxes come from LoadUreticiler and LoadPlakalar. The
                        // flags make the selection setters ignore nulls pushed while lists are
                        // cleared, and keep an automatic producer pick from running GGN matching.
                        _isFilteringBolgeler = true;
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Seleler.Clear();
                            foreach (var s in seleler)
                                Seleler.Add(s);
                            // Each list is replaced, and when it holds exactly one item that item
                            // is selected. With more items, the previous selection object stays
                            // assigned even if it is no longer in the new list.
                            if (seleler.Count == 1) SeciliSele = seleler[0];

                            Transpaletler.Clear();
                            foreach (var t in transpaletler)
                                Transpaletler.Add(t);
                            if (transpaletler.Count == 1) SeciliTranspalet = transpaletler[0];

                            Paletler.Clear();
                            foreach (var p in paletler)
                                Paletler.Add(p);
                            if (paletler.Count == 1) SeciliPalet = paletler[0];

                            Depolar.Clear();
                            foreach (var d in depolar)
                                Depolar.Add(d);
                            if (depolar.Count == 1) SeciliDepo = depolar[0]; // Otomatik seç

                            Bolgeler.Clear();
                            foreach (var b in bolgeler)
                                Bolgeler.Add(b);
                            if (bolgeler.Count == 1) SeciliBolge = bolgeler[0]; // Otomatik seç

                            Kaliteler.Clear();
                            foreach (var k in kaliteler)
                                Kaliteler.Add(k);
                            if (kaliteler.Count == 1) SeciliKalite = kaliteler[0]; // Otomatik seç

                            Vardiyalar.Clear();
                            foreach (var v in vardiyalar)
                                Vardiyalar.Add(v);
                            if (vardiyalar.Count == 1) SeciliVardiya = vardiyalar[0]; // Otomatik seç
                            // Saate göre şimdiki vardiya otomatik seçilir
                            var akilliVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                            // The clock-based shift from VardiyaYardimcisi overrides the
                            // single-item choice whenever it returns one.
                            if (akilliVardiya != null) SeciliVardiya = akilliVardiya;

                            Cesitler.Clear();
                            foreach (var c in cesitler)
                                Cesitler.Add(c);

                            Renkler.Clear();
                            foreach (var rr in renkler)
                                Renkler.Add(rr);

                            if (cesitler.Count == 1) SeciliCesit = cesitler[0]; // Otomatik seç

                            GgnLotNolar.Clear();
                            foreach (var g in ggnLotNolar)
                                GgnLotNolar.Add(g);
                            if (ggnLotNolar.Count == 1) SeciliGgnLotNo = ggnLotNolar[0]; // Otomatik seç

                            LojistikFirmalari.Clear();
                            foreach (var f in lojistikFirmalari)
                                LojistikFirmalari.Add(f);
                            // Selecting the only firm runs LoadPlakalar for it. The plate list is
                            // then refilled with every active plate just after, so that wider list
                            // is what remains on screen.
                            if (lojistikFirmalari.Count == 1) SeciliLojistikFirma = lojistikFirmalari[0]; // Otomatik seç

                            Plakalar.Clear();
                            foreach (var p in plakalar)
                                Plakalar.Add(p);
                            if (plakalar.Count == 1) SeciliPlaka = plakalar[0]; // Otomatik seç

                            Ureticiler.Clear();
                            foreach (var u in allUreticiler)
                                Ureticiler.Add(u);
                            if (allUreticiler.Count == 1) SeciliUretici = allUreticiler[0]; // Otomatik seç
                        });

                        _isFilteringBolgeler = false;
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;

                        StatusMessage = $"Depo: {depolar.Count} adet | {depoFiltreBilgi}";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Lookup yükleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Sadece lojistik firmalarını yeniler (manual tanım ekleme sonrasında)
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            // Refreshes only the firm list and selects nothing. A blank connection string or an
            // error leaves the list unchanged without a message; LoadGgnLotNolarOnly below behaves
            // the same way for GGN rows.
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                    return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LojistikFirmalari.Clear();
                        foreach (var l in lojistikFirmalari)
                            LojistikFirmalari.Add(l);
                    });
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        /// <summary>
        /// Sadece GGN/Lot numaralarını yeniler (manual tanım ekleme sonrasında)
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                    return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var ggnLotNolar = context.Set<IxvonorGgnLotNolar>()
                        .Where(x => x.Aktif)
                        .OrderBy(x => x.Kodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GgnLotNolar.Clear();
                        foreach (var g in ggnLotNolar)
                            GgnLotNolar.Add(g);
                    });
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        /// <summary>
        /// Seçili stoğa ait partileri yükle
        /// </summary>
        public void LoadPartiler()
        {
            try
            {
                // Lots are read for the selected stock's LogicalRef, active only, ordered by code.
                // A single lot is selected automatically; a null stock just empties the list.
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    var partiler = context.Set<IxvonorPartiler>()
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var p in partiler)
                            Partiler.Add(p);

                        if (partiler.Count == 1) SeciliParti = partiler[0]; // Otomatik seç
                    });
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        /// <summary>
        /// Seçili stoğun birimlerini yükle
        /// </summary>
        private void LoadBirimler()
        {
            try
            {
                // Units come from the firm's stock-unit view ordered by SIRANO, and the first one
                // is selected, which runs the tare proposal and the PALET rule through
                // SeciliBirim. When called on the UI thread, as from the SeciliStok setter, the
                // Invoke below runs at once, so callers can match units right afterwards.
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                var connectionString = CurrentUserSession.ConnectionString;
                int aktifFirmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();
                using (var con = new SqlConnection(connectionString))
                {
                    con.Open();
                    using (var cmd = new SqlCommand($"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO FROM VIEW_IXVONOR_STOKBIRIMLERI_{aktifFirmaNo} WHERE STOKID = @StokRef ORDER BY SIRANO ASC", con))
                    {
                        cmd.Parameters.AddWithValue("@StokRef", SeciliStok.LogicalRef);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                birimler.Add(new StokBirimDto
                                {
                                    LogicalRef = Convert.ToInt32(rd["LOGICALREF"]),
                                    StokId = Convert.ToInt32(rd["STOKID"]),
                                    StokKodu = rd["STOKKODU"]?.ToString(),
                                    StokAdi = rd["STOKADI"]?.ToString(),
                                    BirimKodu = rd["BIRIMKODU"]?.ToString(),
                                    Pay = Convert.ToDouble(rd["PAY"]),
                                    Payda = Convert.ToDouble(rd["PAYDA"]),
                                    SiraNo = Convert.ToInt32(rd["SIRANO"])
                                });
                            }
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Birimler.Clear();
                            foreach (var b in birimler)
                                Birimler.Add(b);

                            if (birimler.Count > 0) SeciliBirim = birimler[0]; // Otomatik seç
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        /// <summary>
        /// Seçili lojistik firmaya ait plakaları yükle
        /// </summary>
        public void LoadPlakalar()
        {
            try
            {
                // Plates are filtered by the firm's LogicalRef and kept as the PlakaArama cache. A
                // single plate is selected automatically.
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

                    _cachedPlakalar = plakalar;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var p in plakalar)
                            Plakalar.Add(p);

                        if (plakalar.Count == 1) SeciliPlaka = plakalar[0]; // Otomatik seç
                    });
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        private void UygulaTarihFiltresi()
        {
            DateTime bugun = DateTime.Today;

            // Each range ends at the last tick of today. Example on a Wednesday: DayOfWeek is 3,
            // so BuHafta starts on the Sunday three days back. Son2Gun covers yesterday and today,
            // and Son15Gun starts 14 days back, which with today makes 15 calendar days.
            switch (SeciliTarihFiltre)
            {
                case "Bugun":
                    _tarihFiltreBaslangic = bugun;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son2Gun":
                    _tarihFiltreBaslangic = bugun.AddDays(-1);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "BuHafta":
                    DateTime haftaBaslangici = bugun.AddDays(-(int)bugun.DayOfWeek);
                    _tarihFiltreBaslangic = haftaBaslangici;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son15Gun":
                    _tarihFiltreBaslangic = bugun.AddDays(-14);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
            }

            OnPropertyChanged(nameof(TarihFiltreBaslangic));
            OnPropertyChanged(nameof(TarihFiltreBitis));
            // The start and end dates are set and announced, and LoadHareketler filters by them
            // as well as by season and customer.
            LoadHareketOzeti();
        }

        private void LoadHareketOzeti()
        {
            LoadHareketler();
        }

        private async void TerazidenOku()
        {
            // A deleted label may not be reweighed. A stock and a positive quantity are required
            // before weighing, because net is computed from them.
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;

            // Tartım öncesi stok zorunlu: net hesabı için üretilecek stok bilinmeli
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Seçilmedi",
                    "Tartım yapmadan önce üretilecek stoğu (iş emrini) seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // KIOSK kullanıcısının tanımlı port numarasını al
                string portName = IXVONOR.Services.Auth.CurrentUserSession.ComPortNumarasi;
                // The port name comes from the logged-in user's session. Without one, the read
                // stops before any port is opened.
                if (string.IsNullOrWhiteSpace(portName))
                {
                    StatusMessage = "Hata: KIOSK port numarası tanımlı değil.";
                    TeraziOkuyor = false;
                    return;
                }

                await Task.Run(async () =>
                {
                    // Terazi bağlantısı - art arda 3 aynı ölçüm gelince kararlı kabul edilir
                    // 9600 Baud, 8 Data Bits, 1 Stop Bit, No Parity
                    var sonUcOlcum = new System.Collections.Generic.List<double>();

                    // The port is opened for each read with 9600 baud, 8 data bits, no parity, one
                    // stop bit and ASCII text. ReadTimeout of 500 ms limits each ReadLine.
                    SerialPort sp = new SerialPort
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
                        if (!sp.IsOpen)
                            sp.Open();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            BilgiMesajWindow.Goster("Terazi Bağlantı Hatası",
                                "Teraziye bağlanırken hata oluştu:\n\n" + ex.Message + "\n\nPort: " + portName + "\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = "Hata: Teraziye bağlanılamadı - " + ex.Message;
                            TeraziOkuyor = false;
                        });
                        return;
                    }

                    try
                    {
                        int denemeSayisi = 0;
                        // Up to 30 non-blank lines are examined, with a one-second pause after
                        // each one that does not complete a stable reading; a blank line is
                        // neither counted nor followed by a pause. A line that does not arrive
                        // within ReadTimeout makes ReadLine throw a TimeoutException, which the
                        // catch below turns into an error status, ending the read.
                        while (denemeSayisi < 30) // Maksimum 30 okuma (her biri sonrası 1 saniye)
                        {
                            string indata = sp.ReadLine();
                            if (!string.IsNullOrWhiteSpace(indata))
                            {
                                var agirlik = ParseTeraziDegeri(indata);
                                if (agirlik != null)
                                {
                                    // Readings form a sliding window of three. Example: 12.40,
                                    // 12.50, 12.50, 12.50 becomes stable at the fourth line, when
                                    // the window holds three values of 12.50. 12.50, 12.52, 12.50
                                    // is not stable, since the 0.02 steps exceed the 0.01 limit.
                                    // The last value of the window is used.
                                    sonUcOlcum.Add((double)agirlik);

                                    // Son 3 ölçümü tut
                                    if (sonUcOlcum.Count > 3)
                                        sonUcOlcum.RemoveAt(0);

                                    // 3 ölçüm de aynı ise kararlı
                                    if (sonUcOlcum.Count == 3 &&
                                        Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]) < 0.01 &&
                                        Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]) < 0.01)
                                    {
                                        // A stable value of zero or below is rejected and leaves
                                        // gross as it was. Only a positive value is written, and
                                        // IsManuelKayit is set to false after it so the reading
                                        // counts as a scale reading.
                                        double sonuc = sonUcOlcum[2];
                                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            if (sonuc <= 0)
                                            {
                                                // 0 kg okunduysa geçersiz tartım — etiket basılamaz
                                                TeraziOkundu = false;
                                                StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                BilgiMesajWindow.Goster("Geçersiz Tartım",
                                                    "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                    BilgiMesajWindow.BilgiTipi.Uyari);
                                                return;
                                            }
                                            BrutAgirlik = sonuc;
                                            IsManuelKayit = false;
                                            TeraziOkundu = true;
                                            StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                        });
                                        return;
                                    }
                                }
                                denemeSayisi++;
                                await Task.Delay(1000); // Her okuma sonrası 1 saniye bekle
                            }
                        }

                        // Sonuç alınamadı
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = "Hata: Tartım zaman aşımı.";
                        });
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = "Hata: " + ex.Message;
                        });
                    }
                    finally
                    {
                        // Closes the port however the loop ended: with a stable value, a timeout
                        // or an error.
                        if (sp.IsOpen)
                            sp.Close();
                    }
                });
            }
            finally
            {
                // Clears TeraziOkuyor after the worker finishes, which also covers the paths that
                // returned early inside it.
                TeraziOkuyor = false;
            }
        }

        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                var parts = message.Split(',');
                if (parts.Length >= 4)
                {
                    // Expects comma-separated fields with the weight at the start of the fourth,
                    // optionally followed by text after a space. Example: "A,B,C,  12.50 kg" gives
                    // "12.50" and so 12.5. Fewer than four fields, a blank fourth field (the index
                    // throws and is caught) or non-numeric text give null, which the caller skips.
                    string agirlik = parts[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // The value is parsed with the invariant culture, so a dot is always the
                    // decimal separator whatever the machine's culture settings.
                    if (double.TryParse(agirlik, NumberStyles.Float, CultureInfo.InvariantCulture, out double sonuc))
                        return sonuc;
                }
            }
            catch { }
            return null;
        }

        // SELENETHESABADAHIL sezon parametresinden okunur; sezon değişince yenilenir.
        private bool _seleNetHesabaDahil = true;
        /// <summary>
        /// Cache for SeleNetDahilMi: the flag value and the season ref it was read for.
        /// </summary>
        private int? _seleNetSezonRef = null;

        private bool SeleNetDahilMi()
        {
            // Returns true when no season is selected. The parameter is queried only when the
            // season ref differs from the cached one, so the frequent weight recalculations reuse
            // the answer. A missing row, a null value or a query error leaves true, and that is
            // cached as well. Example: season ref 5 with SELENETHESABADAHIL 0 returns false on
            // every call until another season is selected.
            int? sezRef = SeciliSezon?.LogicalRef;
            if (sezRef == null) return true;
            if (_seleNetSezonRef == sezRef) return _seleNetHesabaDahil;

            _seleNetHesabaDahil = true;
            try
            {
                using (var con = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI " +
                        "WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", con))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim);
                        object ret = cmd.ExecuteScalar();
                        if (ret != null && ret != DBNull.Value) _seleNetHesabaDahil = Convert.ToInt32(ret) == 1;
                    }
                }
            }
            catch (Exception) { /* sessiz — varsayılan: dahil */ }
            _seleNetSezonRef = sezRef;
            return _seleNetHesabaDahil;
        }

        // Sele net hesaba dahil değilse tek sele sayılır
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        // Seçili sezonun parametresindeki üretici ek kriteri (yoksa null)
        private string UreticiEkKriteriOku()
        {
            try
            {
                // Reads the newest active, non-empty URETICIEKKRITER for the trimmed season code
                // and this document type. No season or an error returns null, which LoadUreticiler
                // and LoadLookupVerileri pass on to WhereEkle.
                if (SeciliSezon == null) return null;
                using (var con = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI " +
                        "WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", con))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim);
                        return KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // Stok seçildiğinde sele sayısı stok tanımındaki PAYDA4 kadar olur.
        // Değer >0 ise atanır; görünümde kolon/kayıt yoksa veya 0 ise dokunulmaz.
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            try
            {
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (var con = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    con.Open();
                    // PAYDA4 is converted to double and truncated, so 4 gives 4 crates and 2.7
                    // gives 2. A value of 0, a null or a missing row leaves SeleSayisi unchanged.
                    // Setting SeleSayisi recomputes net.
                    using (var cmd = new SqlCommand($"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF = @Ref", con))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        if (payda4 > 0) SeleSayisi = (int)payda4;
                    }
                }
            }
            catch (Exception) { /* view/kolon yoksa sessiz — mevcut sele sayısı korunur */ }
        }

        private void HesaplaAgirlik()
        {
            // NET = BRÜT − DARA
            _netAgirlik = NetAgirlikHesabi.Net(BrutAgirlik, Miktar, HesaplananDara, EtkinSeleSayisi, SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(NetAgirlik));
        }

        private void HesaplaAgirlikTers()
        {
            // Net → brüt tersten: BRÜT = NET + DARA
            _brutAgirlik = NetAgirlikHesabi.Brut(NetAgirlik, Miktar, HesaplananDara, EtkinSeleSayisi, SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(BrutAgirlik));
        }

        /// <summary>
        /// Opens the quick-definition dialog for the given type with the season ref. All lookups
        /// are reloaded afterwards through the passed callback, and messages go to StatusMessage.
        /// </summary>
        private void TanimEkle(string tip) => Helpers.TanimHizliEkle.Ac(tip, SeciliSezon?.LogicalRef, LoadLookupVerileri, m => StatusMessage = m);

        /// <summary>
        /// GGN/Lot No ekleme penceresini açar; eklenen kayıt seçilir.
        /// </summary>
        private void GgnLotNoEkle()
        {
            try
            {
                // Üreticiyi yeni eklenecek GGN'in varsayılan müşterisi olarak taşı
                var win = new Views.GgnLotNoEkleWindow();
                // The current producer's code and title are given to the new GGN as defaults.
                // After the dialog closes, the lookups are reloaded in any case, and the new
                // record is then found by its ref in the refreshed list and selected.
                var vm = new GgnLotNoEkleViewModel(_seciliUretici?.Kodu, _seciliUretici?.Unvan);
                win.DataContext = vm;
                win.ShowDialog();

                LoadLookupVerileri();
                if (vm.SecilecekLogicalRef != null)
                {
                    // Yeni eklenen GGN'i seç
                    var secilen = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == vm.SecilecekLogicalRef.Value);
                    if (secilen != null) SeciliGgnLotNo = secilen;
                }
            }
            catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
        }

        private void PartiEkle()
        {
            try
            {
                // A stock is required because the new lot is tied to its ref and code. Lots are
                // reloaded afterwards whatever the dialog result.
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var win = new Views.PartiEkleWindow();
                var vm = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                win.DataContext = vm;
                win.ShowDialog();

                LoadPartiler();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void Kapat()
        {
            try
            {
                // Closes the first IkinciKaliteUretimWindow found among the application's open
                // windows.
                var window = System.Windows.Application.Current.Windows.OfType<Views.IkinciKaliteUretimWindow>().FirstOrDefault();
                window?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Kayıt öncesi zorunlu alan: Stok + Depo mutlaka seçilmiş olmalı.
        /// </summary>
        private bool StokVeDepoZorunluUyar()
        {
            // Returns true when the caller must stop, after showing the reason; false means both
            // checks passed. TartimZorunluUyar, IsEmriMiktarAsimiUyar and SeciliHareketSilindiUyar
            // use the same convention.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Zorunlu",
                    "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (SeciliDepo == null)
            {
                BilgiMesajWindow.Goster("Depo Zorunlu",
                    "Kayıt için bir depo seçmelisiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Miktar/ağırlık kayıt öncesi zorunlu alan — tartım yapılmadan etiket basılamasın.
        /// </summary>
        private bool TartimZorunluUyar()
        {
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi",
                    "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (BrutAgirlik <= 0)
            {
                BilgiMesajWindow.Goster("Geçersiz Ağırlık",
                    "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// İş emri kalan miktarını aşan etiket basılamasın.
        /// </summary>
        private bool IsEmriMiktarAsimiUyar()
        {
            // Without a selected work order nothing is checked. Example: with KalanMiktar 3, a
            // quantity of 4 is refused and 3 is allowed; a KalanMiktar of 0 or below refuses any
            // quantity.
            var ie = SeciliUretimIsEmri;
            if (ie == null) return false; // İş emrinden bağımsız üretim (serbest)
            if (ie.KalanMiktar <= 0)
            {
                BilgiMesajWindow.Goster("İş Emri Tamamlandı",
                    $"'{ie.IsEmriNo}' iş emri tamamlanmış (Plan: {ie.Miktar:N2} {ie.BirimKodu}, Üretilen: {ie.UretilenMiktar:N2}).\n\n" +
                    "Bu iş emrine yeni üretim yapılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (Miktar > ie.KalanMiktar)
            {
                BilgiMesajWindow.Goster("İş Emri Miktarı Aşılıyor",
                    $"'{ie.IsEmriNo}' iş emrinde kalan miktar {ie.KalanMiktar:N2} {ie.BirimKodu}.\n" +
                    $"Girilen miktar: {Miktar:N2}\n\n" +
                    "İş emri miktarı aşılamaz; en fazla kalan miktar kadar üretim yapabilirsiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        private bool SeciliHareketSilindiUyar(string islem)
        {
            // islem is the action name placed into the message text.
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                BilgiMesajWindow.Goster("Silinmiş Etiket",
                    "Bu etiket silinmiş; " + islem + " işlemi yapılamaz.\n\nSilinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        private void Guncelle()
        {
            if (SelectedHareketOzeti == null)
            {
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                BilgiMesajWindow.Goster("Kayıt Seçilmedi", "Lütfen güncellemek için Hareket Özeti listesinden bir kayıt seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // Checks run in order: a deleted row, stock and depot, then the customer, document
            // number, unit and field confirmation. Any refusal returns before the database is
            // touched.
            if (SeciliHareketSilindiUyar("güncelleme")) return;
            if (StokVeDepoZorunluUyar()) return;
            if (!ValidateAndConfirmAlanlar("Güncelle")) return;

            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // The row is read again by the selected movement's LogicalRef in a fresh
                    // context, so flags changed in the database since the grid loaded are taken
                    // into account.
                    var hareket = context.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);

                    if (hareket == null)
                    {
                        StatusMessage = "Hareket bulunamadı.";
                        BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.", BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Aktarılmış veya kilitli kayıt güncellenmez
                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        // Transferred (Aktarildi) or locked (Kilitli) rows are refused, with a
                        // message that names which of the two applies.
                        var neden = hareket.Aktarildi ? "Bu kayıt Logo'ya aktarılmış; güncellenemez." : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.";
                        BilgiMesajWindow.Goster("Kayıt Güncellenemez", neden, BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Orijinal ağırlıkları koru: sadece ilk kez veya 0 ise güncelle
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // Example: stored net 100 and gross 120 with both originals at 0 get
                        // OrjNet 100 and OrjBrut 120 before the new values are written. Once both
                        // originals are non-zero, later updates keep them.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.Dara = HesaplananDara; // Ekrandaki dara aktarılır
                    hareket.SeleSayisi = SeleSayisi;
                    // A quantity of 0 or below is stored as 1.
                    hareket.Miktar = Miktar > 0 ? Miktar : 1; // Miktar 0 ise 1 yap
                    // Stock, unit, customer, season, firm and plate fall back to the stored values
                    // when nothing is selected. Sele, palet, renk, bölge, kalite, vardiya id,
                    // transpalet, GGN, çeşit and parti are overwritten even with null. The
                    // producer id is replaced only when a producer is selected, or when the stored
                    // one is null or negative.
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    if (SeciliBirim?.BirimKodu != null)
                    {
                        hareket.BirimKodu = SeciliBirim.BirimKodu;
                    }
                    hareket.SeleId = SeciliSele?.LogicalRef;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik;
                    hareket.RenkId = SeciliRenk?.LogicalRef;

                    if (SeciliDepo != null)
                    {
                        hareket.DepoId = SeciliDepo.LogicalRef;
                        hareket.DepoNo = SeciliDepo.DepoNo;
                    }
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    hareket.KaliteId = SeciliKalite?.LogicalRef;

                    // Vardiya: ID + kod
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    if (SeciliVardiya?.Kodu != null)
                    {
                        // Example: code "2" stores 2 and code "A" stores 0. With no shift
                        // selected, VardiyaId becomes null while the stored code and number stay.
                        hareket.VardiyaKodu = SeciliVardiya.Kodu;
                        // Sayısal VARDIYA alanı: kod sayıysa o, değilse 0
                        hareket.Vardiya = int.TryParse(SeciliVardiya.Kodu, out int vardiyaKodu) ? vardiyaKodu : 0;
                    }

                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.CesitId = SeciliCesit?.LogicalRef;

                    // Üretici seçilmemişse eski id korunur
                    if (SeciliUretici != null || hareket.UreticiId == null || hareket.UreticiId < 0)
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    hareket.PartiId = SeciliParti?.LogicalRef;
                    hareket.MusteriId = SeciliMusteri?.LogicalRef ?? hareket.MusteriId;
                    hareket.SezonId = SeciliSezon?.LogicalRef ?? hareket.SezonId;
                    hareket.Sezon = SeciliSezon?.DisplayText ?? hareket.Sezon;
                    hareket.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef ?? hareket.LojistikFirmaId;
                    hareket.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu ?? hareket.LojistikFirmaKodu;
                    hareket.PlakaId = SeciliPlaka?.LogicalRef ?? hareket.PlakaId;
                    hareket.Aciklama = Aciklama;
                    hareket.BelgeNo = BelgeNo;

                    hareket.GuncellemeZamani = DateTime.Now;
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // SaveChanges writes the tracked changes. The action is then logged with the
                    // row's ref, label number, stock code and new net.
                    context.SaveChanges();
                    LogServisi.Aksiyon("IkinciKaliteUretim", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, hareket.EtiketNumarasi, $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

                    StatusMessage = "Hareket başarıyla güncellendi.";
                    BilgiMesajWindow.Goster("Güncellendi", "Kayıt başarıyla güncellendi.", BilgiMesajWindow.BilgiTipi.Basari);
                    // After saving, the grid reloads, the mode returns to YeniKayit and only the
                    // weighing fields are reset, so the next label can reuse the chosen lookups.
                    LoadHareketOzeti();
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Tartım alanlarını sıfırla; seçimler korunur
                    YazdirSonrasiHazirla();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Güncelleme hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Güncelleme Hatası", "Kayıt güncellenemedi:\n\n" + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }


        private void EtiketYazdir()
        {
            // Çift-tık koruması: 3 sn içinde ikinci basım atlanır
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // Example: presses at 0.0 s and 2.5 s print once, and a press at 3.1 s goes through.
            // The timestamp is updated before the checks, so a press that a check refuses also
            // starts a new three-second window.
            _sonEtiketBasmaZamani = DateTime.Now;

            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;
            if (StokVeDepoZorunluUyar()) return; // Stok / depo seçilmemişse kayıt girmesin
            if (TartimZorunluUyar()) return; // Miktar 0 veya brüt 0 ise etiket basma
            if (IsEmriMiktarAsimiUyar()) return; // Kalan miktarı aşan etiket basılamaz
            try
            {
                // Eksik alan onayı
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır")) return;

                // The label window gets a snapshot of the current form values. The original
                // weights are replaced by the current net and gross when they are not positive.
                var etiketWindow = new Views.IkinciKaliteUretimEtiketiWindow();
                var viewModel = new IkinciKaliteUretimEtiketiViewModel(
                    SeciliStok, Miktar, SeciliSele, SeciliTranspalet, SeciliPalet,
                    SeciliSele?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0, SeciliPalet?.Agirlik ?? 0,
                    BrutAgirlik, NetAgirlik, OrjNet > 0 ? OrjNet : NetAgirlik, OrjBrut > 0 ? OrjBrut : BrutAgirlik,
                    SeciliSezon?.DisplayText ?? "", Aciklama, BelgeNo,
                    SeciliDepo, SeciliBolge, SeciliKalite, null, SeciliVardiya, SeciliCesit,
                    SeciliGgnLotNo, SeciliParti, SeciliUretici, SeciliLojistikFirma, SeciliPlaka, SeciliBirim,
                    IsManuelKayit, EtiketIslemModu, MevcutEtiketNumarasi);

                // İkinci kalite üretimi iş emri/siparişten bağımsız kaydedilir
                viewModel.UretimIsEmriId = null;
                viewModel.UretimIsEmriNo = null;
                viewModel.UretimSiparisMasterId = null;
                viewModel.UretimSiparisDetayId = null;
                // The customer is taken from SeciliMusteri. Tare, crate count and colour are set
                // from the form after construction.
                viewModel.UretimMusteriId = SeciliMusteri?.LogicalRef; // Siparişten bağımsız müşteri
                viewModel.UretimSiparisNo = "";
                viewModel.UretimMusteriNo = SeciliMusteri?.Kodu ?? "";
                viewModel.UretimMusteriUnvan = SeciliMusteri?.Unvan ?? "";
                viewModel.Dara = HesaplananDara;
                viewModel.SeleSayisi = SeleSayisi;
                viewModel.RenkId = SeciliRenk?.LogicalRef;
                viewModel.RenkKodu = SeciliRenk?.Kodu ?? "";

                // Runs after the label window reports a save. The previous work-order id is
                // captured first, because LoadUretimIsEmirleri rebuilds the visible list, which
                // keeps only orders that are not Tamamlandi.
                viewModel.OnKaydedildi = () =>
                {
                    var oncekiIsEmriId = _uretimIsEmriId;
                    LoadUretimIsEmirleri();                      // İş emri listesi yeniden yüklenir
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;

                    if (oncekiIsEmriId.HasValue)
                    {
                        // Aynı iş emri listede hâlâ varsa uyarısız yeniden seç
                        var ayniIsEmri = UretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        if (ayniIsEmri != null)
                        {
                            // _otomatikIsEmriSecim suppresses the planned-quantity pop-ups for
                            // this reselection.
                            _otomatikIsEmriSecim = true;
                            SeciliUretimIsEmri = ayniIsEmri;
                            _otomatikIsEmriSecim = false;
                        }
                        else
                        {
                            // When the order is no longer listed, the selection and all stored
                            // order ids are cleared, so the next label is not tied to that order.
                            if (SeciliUretimIsEmri != null)
                            {
                                _otomatikIsEmriSecim = true;
                                SeciliUretimIsEmri = null;
                                _otomatikIsEmriSecim = false;
                            }
                            _uretimIsEmriId = null;
                            _uretimIsEmriNo = null;
                            _uretimSiparisId = null;
                            _uretimSiparisDetayId = null;
                            _uretimMusteriId = null;
                        }

                        // Kalan az ise kullanıcıyı uyar
                        var guncelIsEmri = _tumUretimIsEmirleri.FirstOrDefault(x => x.IsEmriId == oncekiIsEmriId.Value);
                        // Looked up in the full list, so an order that just became complete is
                        // still found. The low-remaining notice appears for KalanMiktar above 0
                        // and at most 3; for example 2.5 shows it, but 0 and 4 do not.
                        if (guncelIsEmri != null && guncelIsEmri.KalanMiktar > 0 && guncelIsEmri.KalanMiktar <= 3)
                            KalanUyariWindow.Goster(guncelIsEmri.KalanMiktar, guncelIsEmri.StokAdi, guncelIsEmri.BirimKodu);
                    }

                    // Miktar/terazi alanları sıradaki palet için hazır
                    Miktar = 1;
                    // Quantity returns to 1 and gross to 0, and the gross setter marks the entry
                    // as manual again. Net is zeroed through its field so HesaplaAgirlikTers does
                    // not recompute gross. SeleSayisi and all lookups stay. Clearing
                    // SelectedHareketOzeti also sets TeraziOkundu to false, and with gross 0 the
                    // print command is disabled until the next weighing.
                    BrutAgirlik = 0;
                    _netAgirlik = 0;
                    OnPropertyChanged(nameof(NetAgirlik));
                    OrjNet = 0;
                    OrjBrut = 0;
                    SelectedHareketOzeti = null;
                    StatusMessage = "Etiket kaydedildi. Sıradaki palet için hazır (stok ve iş emri seçili).";
                };

                etiketWindow.DataContext = viewModel;
                etiketWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void FormuTemizle()
        {
            // Resets every form field. Nulling stock and unit runs DaraHesapla with nothing to
            // look up, so the tare drops to 0. The shift is set from the clock instead of being
            // cleared.
            _daraManuelGirildi = false; // Yeni form → otomatik dara tekrar devreye girer
            // Yeni kayıt için tüm form alanlarını temizle
            SeciliStok = null;
            Miktar = 1;
            SeleSayisi = 1;
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            SeciliVardiya = Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar); // yeni form → şimdiki vardiya otomatik
            SeciliCesit = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            SeciliUretici = null;
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            BrutAgirlik = 0;
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// Kayıt sonrası sıradaki palet için miktar ve tartım alanlarını sıfırlar;
        /// stok, sele/transpalet/palet, üretici, GGN, parti vb. seçimler korunur.
        /// </summary>
        private void YazdirSonrasiHazirla()
        {
            // Unlike the label-saved callback, this also resets SeleSayisi to 1, while keeping
            // every lookup selection.
            Miktar = 1;
            SeleSayisi = 1;
            BrutAgirlik = 0;
            _netAgirlik = 0;
            OnPropertyChanged(nameof(NetAgirlik));
            OrjNet = 0;
            OrjBrut = 0;
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        private void YeniKayit()
        {
            // Yeni kayıt moduna geçerken tüm seçimleri temizle
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;

            // Tüm alanları temizle (seçimler ve metin girdileri)
            FormuTemizle();
            // The work order is cleared after the form. Through OnUretimIsEmriSecildi this empties
            // the order lines and reloads movements. The lookups that offer a single item are then
            // selected again, since FormuTemizle nulled them.
            SeciliUretimIsEmri = null;
            // Tek seçeneği olanları geri otomatik doldur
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

        private void LoadHareketler()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                var list = new List<HareketOzeti>();

                using (var con = new SqlConnection(connectionString))
                {
                    con.Open();
                    // Season and customer go into the SQL text as integer refs. The dates go in as
                    // DateTime2 parameters and are inclusive at both ends through BETWEEN.
                    string whereClause = "";
                    if (SeciliSezon != null)
                    {
                        whereClause += $" AND h.SEZONID = {SeciliSezon.LogicalRef}";
                    }
                    if (SeciliMusteri != null)
                    {
                        whereClause += $" AND h.MUSTERIID = {SeciliMusteri.LogicalRef}";
                    }
                    // Only EVRAKTIPI 14 rows are read, newest KAYITZAMANI first. A row is hidden
                    // when any row not marked deleted with GIRISCIKISTIPI 'C' carries the same
                    // label number.
                    whereClause += " AND h.TARIH BETWEEN @TarihBas AND @TarihBit";

                    // İptal (C) kaydı olan etiketler listelenmez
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
                            h.RENKID,
                            h.MUSTERIID,
                            m.KODU AS MusteriKodu,
                            m.UNVAN AS MusteriUnvan
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{CurrentUserSession.SeciliFirmaNo ?? 126} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{CurrentUserSession.SeciliFirmaNo ?? 126} m ON h.MUSTERIID = m.LOGICALREF
                        WHERE h.EVRAKTIPI = 14
                        {whereClause}
                        AND NOT EXISTS (
                            SELECT 1 FROM IXVONOR_HAREKETLER c
                            WHERE c.ETIKETNUMARASI = h.ETIKETNUMARASI
                              AND c.GIRISCIKISTIPI = 'C'
                              AND ISNULL(c.SILINIDIMI, 0) = 0)
                        ORDER BY h.KAYITZAMANI DESC", con))
                    {
                        cmd.Parameters.Add("@TarihBas", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBaslangic;
                        cmd.Parameters.Add("@TarihBit", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Nullable ids are read with "as int?", which gives null for a DB
                                // null. A missing unit shows as ADET, and the customer display
                                // joins the non-blank code and title with " - ".
                                list.Add(new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                    StokId = reader["STOKID"] != DBNull.Value ? Convert.ToInt32(reader["STOKID"]) : 0,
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
                                    RenkId = reader["RENKID"] as int?,
                                    SezonId = reader["SEZONID"] as int?,
                                    MusteriGosterim = string.Join(" - ", new[] { reader["MusteriKodu"]?.ToString(), reader["MusteriUnvan"]?.ToString() }.Where(x => !string.IsNullOrWhiteSpace(x))),
                                    MusteriId = reader["MUSTERIID"] as int?,
                                    HareketSayisi = 1,
                                });
                            }
                        }

                        // Replacing the collection runs the setter, which recomputes the totals.
                        HareketOzetiListesi = new ObservableCollection<HareketOzeti>(list);
                    }
                }
            }
            catch (Exception ex) { StatusMessage = "Hareket yükleme hatası: " + ex.Message; }
        }

        private void HareketSil(HareketOzeti hareket)
        {
            // Transferred and already deleted labels are refused before the confirmation dialog. A
            // return of 0 from HareketSilici.Sil is reported as a failed deletion and leaves the
            // grid as it is.
            if (hareket == null) return;
            if (hareket.Aktarildi)
            {
                BilgiMesajWindow.Goster("Silinemez", "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (hareket.Silindi)
            {
                BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (!OnayMesajWindow.Onayla("Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\nStok: {hareket.StokKodu} - {hareket.StokAdi}\nNet: {hareket.NetAgirlik:N2} kg\n\nBu işlem geri alınamaz.",
                "EVET, SİL"))
                return;

            if (IXVONOR.WPF.Helpers.HareketSilici.Sil(hareket.LogicalRef) == 0)
            {
                BilgiMesajWindow.Goster("Silme Hatası", "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            StatusMessage = "Etiket " + hareket.EtiketNumarasi + " silindi.";
            LoadHareketler();
        }

        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            // Müşteri zorunlu: hareketin MUSTERIID'si kayıt anında kullanılır
            if (SeciliMusteri == null)
            {
                BilgiMesajWindow.Goster("Müşteri Zorunlu", "Lütfen üretim yapılacak Müşteriyi seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }
            // Belge no kayıt öncesi kontrolü
            if (!BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo)) return false;
            // Birim farkındalık onayı
            if (!BirimOnayWindow.Onayla(SeciliBirim?.BirimKodu, $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;

            // The remaining fields are only checked for presence. If all are filled, no dialog
            // appears; otherwise the user sees the list, and DevamEt decides whether to go on with
            // the blanks.
            var model = new ValidationOnayViewModel();
            model.Ekle("Miktar", Miktar > 0, Miktar > 0 ? Miktar.ToString("N2") : "");
            model.Ekle("Sele/Kasa", SeciliSele != null, SeciliSele?.DisplayText ?? "");
            model.Ekle("Transpalet", SeciliTranspalet != null, SeciliTranspalet?.DisplayText ?? "");
            model.Ekle("Palet", SeciliPalet != null, SeciliPalet?.DisplayText ?? "");
            model.Ekle("Renk", SeciliRenk != null, SeciliRenk?.Kodu ?? "");
            model.Ekle("Depo", SeciliDepo != null, SeciliDepo?.DisplayText ?? "");
            model.Ekle("Bölge", SeciliBolge != null, SeciliBolge?.DisplayText ?? "");
            model.Ekle("Kalite", SeciliKalite != null, SeciliKalite?.DisplayText ?? "");
            model.Ekle("Vardiya", SeciliVardiya != null, SeciliVardiya?.DisplayText ?? "");
            model.Ekle("Çeşit", SeciliCesit != null, SeciliCesit?.DisplayText ?? "");
            model.Ekle("GGN Lot No", SeciliGgnLotNo != null, SeciliGgnLotNo?.DisplayText ?? "");
            model.Ekle("Parti", SeciliParti != null, SeciliParti?.DisplayText ?? "");
            model.Ekle("Üretici", SeciliUretici != null, SeciliUretici?.DisplayText ?? "");

            if (model.TumuSeciliMi()) return true;

            var window = new ValidationOnayWindow
            {
                DataContext = model,
                Title = islemAdi + " - Alan Kontrolü"
            };
            // The view model closes the window through this callback.
            model.CloseWindow = () => window.Close();
            window.ShowDialog();
            return model.DevamEt;
        }

        /// <summary>
        /// One grid row of a saved movement as read by LoadHareketler. It carries the lookup ids
        /// that LoadHareketToForm uses to restore the selections. HareketSayisi is 1 in every row
        /// built there.
        /// </summary>
        public class HareketOzeti
        {
            public string StokKodu { get; set; }
            public string StokAdi { get; set; }
            public string Birim { get; set; }
            public string EtiketNumarasi { get; set; }
            public double NetAgirlik { get; set; }
            public double BrutAgirlik { get; set; }
            public double Dara { get; set; }
            public int? RenkId { get; set; }
            public int HareketSayisi { get; set; }
            public bool Aktarildi { get; set; }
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
            // Müşteri filtresi için alanlar
            public string MusteriGosterim { get; set; }
            public int? MusteriId { get; set; }
        }


        private void LogToFile(string message)
        {
            // Appends a timestamped line to a text file in the application's base directory. Any
            // I/O error is swallowed, so logging does not interrupt the screen.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string logPath = System.IO.Path.Combine(baseDir, "HammaddeGirisLog.txt");
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string logLine = $"{timestamp} - {message}";
                System.IO.File.AppendAllText(logPath, logLine + Environment.NewLine);
            }
            catch (Exception) { /* sessiz */ }
        }

        private void LoadHareketToForm(HareketOzeti hareket)
        {
            // Held for the whole method so setters skip the tare proposal, the crate lookup, the
            // PALET quantity rule and the movement reload. The finally lowers it again.
            _isLoadingHareketToForm = true;
            try
            {
                LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
                LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");

                // 1. Hareketin sezonu farklıysa sezonu seç
                bool sezonDegisti = false;
                // The season is switched only when a season with exactly the same text exists and
                // differs from the current one. The SeciliSezon setter already reloads lookups,
                // and LoadLookupVerileri then runs once more.
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    var sezonItem = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    if (sezonItem != null && SeciliSezon != sezonItem)
                    {
                        foreach (var s in Sezonlar) s.IsSelected = false;
                        sezonItem.IsSelected = true;
                        SeciliSezon = sezonItem;
                        sezonDegisti = true;
                    }
                }

                // Sezon değişti → lookup listeleri yenilensin, seçimler aşağıda uygulanır
                if (sezonDegisti)
                {
                    LoadLookupVerileri();
                }

                // 2. Stok, birim, parti ve dara dispatcher üzerinden yüklenir
                if (Stoklar.Any())
                {
                    // The stock must already be in Stoklar. Its assignment is queued with
                    // BeginInvoke at Background priority, so it runs after this method returns and
                    // after finally has lowered _isLoadingHareketToForm; the lambda therefore
                    // raises the flag itself.
                    var stok = Stoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    if (stok != null)
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                _isLoadingHareketToForm = true;
                                try
                                {
                                    // The stock setter refills Birimler and Partiler
                                    // synchronously, so the stored unit (trimmed, ignoring case)
                                    // and lot can be matched right after it.
                                    _isSettingStokFromHareket = true;
                                    SeciliStok = stok;
                                    _isSettingStokFromHareket = false;

                                    // Birimi seç
                                    if (!string.IsNullOrWhiteSpace(hareket.Birim))
                                    {
                                        var birim = Birimler.FirstOrDefault(b => string.Equals(b.BirimKodu?.Trim(), hareket.Birim.Trim(), StringComparison.OrdinalIgnoreCase));
                                        if (birim != null)
                                            SeciliBirim = birim;
                                    }

                                    // Partiyi seç
                                    if (hareket.PartiId.HasValue && Partiler.Any())
                                    {
                                        var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                                        if (parti != null)
                                            SeciliParti = parti;
                                    }

                                    // Dara hareketten gelir
                                    ReceteDara = hareket.Dara;
                                    // The stock change cleared the manual tare flag, so the stored
                                    // tare is applied again and marked manual, which keeps later
                                    // proposals from replacing it.
                                    DarayiKoddanAyarla(hareket.Dara);
                                    _daraManuelGirildi = true; // Hareketin kaydedilmiş darası korunsun
                                }
                                finally { _isLoadingHareketToForm = false; }
                            })
                        );
                    }
                }

                // 3. Değerler ve lookup seçimleri
                Miktar = hareket.Miktar;
                // A null crate count becomes 0. Net is set before gross, and the gross setter then
                // recomputes net from gross, tare, quantity and crates, so the net shown is the
                // recomputed one.
                SeleSayisi = hareket.SeleSayisi.GetValueOrDefault();
                DarayiKoddanAyarla(hareket.Dara);
                _daraManuelGirildi = true;
                NetAgirlik = hareket.NetAgirlik;
                BrutAgirlik = hareket.BrutAgirlik;
                BelgeNo = hareket.BelgeNo;
                Aciklama = hareket.Aciklama;

                // Lookup'lardan seçim — listede yoksa mevcut seçim olduğu gibi bırakılır
                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null) SeciliDepo = depo;
                }

                // Both AdresId and BolgeId are looked up in Bolgeler. BolgeId is applied later, so
                // when both find a region, its region is the one kept.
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
                    var trans = Transpaletler.FirstOrDefault(t => t.LogicalRef == hareket.TransPaletId.Value);
                    if (trans != null) SeciliTranspalet = trans;
                }

                if (hareket.BolgeId.HasValue && Bolgeler.Any())
                {
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.BolgeId.Value);
                    if (bolge != null) SeciliBolge = bolge;
                }

                if (hareket.KaliteId.HasValue && Kaliteler.Any())
                {
                    if (Kaliteler.FirstOrDefault(k => k.LogicalRef == hareket.KaliteId.Value) is var kal && kal != null) SeciliKalite = kal;
                }

                if (hareket.VardiyaId.HasValue && Vardiyalar.Any())
                {
                    var vardiya = Vardiyalar.FirstOrDefault(v => v.LogicalRef == hareket.VardiyaId.Value);
                    if (vardiya != null) SeciliVardiya = vardiya;
                }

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

                if (hareket.RenkId.HasValue && Renkler.Any())
                {
                    var renk = Renkler.FirstOrDefault(r => r.LogicalRef == hareket.RenkId.Value);
                    if (renk != null) SeciliRenk = renk;
                }

                if (hareket.UreticiId.HasValue && Ureticiler.Any())
                {
                    // Programatik üretici seçimi GGN seçimini tetiklemesin
                    var ureticiVar = Ureticiler?.FirstOrDefault(u => u.LogicalRef == hareket.UreticiId.Value);
                    if (ureticiVar != null)
                    {
                        // The GGN was restored just above. The flag keeps the producer assignment
                        // from running GGN matching, which could replace or clear it.
                        _isSettingUreticiFromHareket = true;
                        try { SeciliUretici = ureticiVar; }
                        finally { _isSettingUreticiFromHareket = false; }
                    }
                }

                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    var lojistik = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistik != null) SeciliLojistikFirma = lojistik;
                }

                // Firma Plakalar'ı yeniden yükler, bu yüzden plaka firmadan sonra eşlenir
                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    if (plaka != null) SeciliPlaka = plaka;
                }

                // Seçili etiketin müşterisini müşteri listesinden seç
                if (hareket.MusteriId.HasValue && MusteriList.Any())
                {
                    // The customer is matched in the currently shown MusteriList, so a customer
                    // hidden by the search text is not selected.
                    var m = MusteriList.FirstOrDefault(x => x.LogicalRef == hareket.MusteriId.Value);
                    if (m != null) SeciliMusteri = m;
                }

                StatusMessage = "Hareket yüklendi: " + hareket.EtiketNumarasi;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // Lowered here for the synchronous part only. The queued stock assignment sets and
                // clears the flag on its own when it runs.
                _isLoadingHareketToForm = false;
            }
        }
    }
}
