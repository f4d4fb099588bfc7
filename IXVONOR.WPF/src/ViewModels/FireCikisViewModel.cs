/*
 * Runs a WPF screen that weighs fire-output items and prints labels for them. It loads seasons,
 * stocks, producers and lookup lists from SQL Server, partly through the EF context and partly
 * through raw SqlCommand queries against views whose names carry the firm number, and keeps the
 * rows in bound collections that the user picks from. A gross weight comes from a serial-port
 * scale or is typed in, and net weight is computed from it. The label window then saves and prints
 * the record. Picking a row in the movement grid copies it into the form and switches to update
 * mode, and Guncelle writes the form back to that record. The weight setters are linked: changing
 * brut, miktar, dara, sele count, palet or transpalet recomputes net, and typing net recomputes
 * brut.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;
using System.Data.SqlClient;

using IXVONOR.WPF.Services;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Holds all form state for the fire-output screen. It is built with a season code and filled
    /// by LoadAsync. Most setters raise a change notification and then start a load or a weight
    /// recalculation, so the order of assignments inside this class decides which values end up on
    /// screen.
    /// </summary>
    public class FireCikisViewModel : BaseViewModel
    {
        private readonly IXVONOR.Data.Context.IxvonorDbContext _context;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Season code passed to the constructor. LoadSezonlar compares it with each season's Kodu
        /// to mark which season starts out selected. If it is blank or matches nothing, no season
        /// is selected and the season-dependent loads do little.
        /// </summary>
        private string _seciliSezonKodu;

        private string _stokArama;
        private DateTime _tarihFiltreBaslangic;
        private DateTime _tarihFiltreBitis;
        /// <summary>
        /// Holds one of the keys "Bugun", "Son2Gun", "BuHafta" or "Son15Gun", which the date
        /// commands set and UygulaTarihFiltresi switches on. The two DateTime fields above hold the
        /// range that the movement queries use.
        /// </summary>
        private string _seciliTarihFiltre;

        /// <summary>
        /// Starts at 1, and both FormuTemizle and YazdirSonrasiHazirla put it back to 1.
        /// TerazidenOku and TartimZorunluUyar refuse to go on while it is 0 or negative.
        /// </summary>
        private double _miktar = 1;
        private bool _isManuelKayit = true;
        /// <summary>
        /// Starts at 1 and is reset to 1 by the clear methods. When a different stock is chosen,
        /// SeleSayisiniStoktanAyarla overwrites it with that stock's PAYDA4 value if that value is
        /// positive.
        /// </summary>
        private int _seleSayisi = 1;
        private bool _seleNetHesabaDahil = true; // SEZONPARAMETRELERI.SELENETHESABADAHIL
        /// <summary>
        /// While this equals the selected season's LogicalRef, SeleNetDahilMi returns the cached
        /// flag without a query. The initial null forces one read for the first season, and each
        /// season change causes one more read.
        /// </summary>
        private int? _seleNetSezonRef; // sele-net ayarının okunduğu sezon
        /// <summary>
        /// Starts at MinValue, so the first EtiketYazdir press is far past the 3-second window and
        /// is accepted. Each later press within 3 seconds of the previous one is dropped.
        /// </summary>
        private System.DateTime _sonEtiketBasmaZamani = System.DateTime.MinValue; // çift yazdırma koruması

        public SezonDisplayItem SeciliSezon
        {
            // Changing the season reloads the stocks, the producers and all lookups on whichever
            // thread does the assignment. There is no equality check, so assigning the same season
            // again repeats all three loads.
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // LoadStoklar must run first because LoadLookupVerileri and LoadUreticiler read
                // SeciliSezon. All three run inside the setter, so the new season's lists are in
                // place before the assignment returns.
                LoadStoklar();
                LoadUreticiler();
                LoadLookupVerileri();
            }
        }

        private string _ureticiArama;
        public string UreticiArama
        {
            get => _ureticiArama;
            set
            {
                // The equality check stops a refilter when the bound text box writes back the same
                // value, for example on focus change. A new value runs FiltreleUreticiler against
                // the cached producer list.
                if (_ureticiArama == value) return;
                _ureticiArama = value;
                OnPropertyChanged(nameof(UreticiArama));
                FiltreleUreticiler();
            }
        }

        private string _bolgeArama;
        public string BolgeArama
        {
            get => _bolgeArama;
            set
            {
                // Same guard as the producer search. A changed value refilters the cached region
                // list through FiltreleBolgeler.
                if (_bolgeArama == value) return;
                _bolgeArama = value;
                OnPropertyChanged(nameof(BolgeArama));
                FiltreleBolgeler();
            }
        }

        private string _plakaArama;
        public string PlakaArama
        {
            get => _plakaArama;
            set
            {
                // Same guard as the other searches. A changed value refilters the plates cached
                // for the current logistics firm through FiltrelePlakalar.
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
                // The SeciliStok setter also writes here. For example, choosing stock "ABC" sets
                // this text to "ABC", and FiltreleStoklar narrows Stoklar to items whose code or
                // name contains "abc". If only one item matches, it reselects that same stock;
                // because the LogicalRef is unchanged, the sele count is not reapplied.
                if (_stokArama == value) return;
                _stokArama = value;
                OnPropertyChanged(nameof(StokArama));
                FiltreleStoklar();
            }
        }

        public bool IsManuelKayit
        {
            // True by default and for typed weights. The BrutAgirlik and NetAgirlik setters set it
            // to true unless a scale read is in progress, and TerazidenOku sets it to false after
            // a stable reading. The value is handed to the label view model.
            get => _isManuelKayit;
            set
            {
                _isManuelKayit = value;
                OnPropertyChanged(nameof(IsManuelKayit));
            }
        }

        // KAYIT/GÜNCELLE - Etiket Mod
        private EtiketIslemModu _etiketIslemModu;
        public EtiketIslemModu EtiketIslemModu
        {
            // YeniKayit or Guncelle. SelectedHareketOzeti switches to Guncelle when the chosen row
            // carries a positive numeric label number, and the clear and post-save paths set it
            // back to YeniKayit. The label window receives this mode.
            get => _etiketIslemModu;
            set
            {
                _etiketIslemModu = value;
                OnPropertyChanged(nameof(EtiketIslemModu));
            }
        }

        // KAYIT/GÜNCELLE - Mevcut Etiket Numarası
        private long? _mevcutEtiketNumarasi;
        public long? MevcutEtiketNumarasi
        {
            // Label number of the row being updated. It is null in new-record mode and is passed
            // to the label window together with EtiketIslemModu.
            get => _mevcutEtiketNumarasi;
            set
            {
                _mevcutEtiketNumarasi = value;
                OnPropertyChanged(nameof(MevcutEtiketNumarasi));
            }
        }

        public DateTime TarihFiltreBaslangic
        {
            get => _tarihFiltreBaslangic;
            set
            {
                // Assigning here does not reload the grid. UygulaTarihFiltresi writes the backing
                // fields directly and then raises both notifications itself before reloading.
                _tarihFiltreBaslangic = value;
                OnPropertyChanged(nameof(TarihFiltreBaslangic));
            }
        }

        public DateTime TarihFiltreBitis
        {
            get => _tarihFiltreBitis;
            set
            {
                _tarihFiltreBitis = value;
                OnPropertyChanged(nameof(TarihFiltreBitis));
            }
        }

        public string SeciliTarihFiltre
        {
            get => _seciliTarihFiltre;
            set
            {
                // There is no equality check, so the same preset pressed twice recomputes the
                // range and queries again. An unknown key leaves the previous range in place but
                // still reloads the grid.
                _seciliTarihFiltre = value;
                OnPropertyChanged(nameof(SeciliTarihFiltre));
                UygulaTarihFiltresi();
            }
        }

        private StokDto _seciliStok;
        /// <summary>
        /// The _isFiltering flags are raised while a collection is cleared and refilled. The
        /// matching Secili setters ignore a null while the flag is up, because a bound selector can
        /// write null back when its items are removed. The _isSetting...FromHareket flags mark
        /// assignments made while a grid row is being loaded, so the usual side effects are
        /// skipped.
        /// </summary>
        private bool _isFilteringBolgeler;
        private bool _isFilteringUreticiler;
        private bool _isSettingUreticiFromHareket;
        private bool _isFilteringPlakalar;
        private bool _isFilteringStoklar;
        private bool _isSettingStokFromHareket;

        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                // Every assignment is logged to FireCikisLog.txt, including the flags that decide
                // whether it is ignored or its side effects are skipped.
                LogToFile($"[SeciliStok SET] value={value?.StokKodu ?? "null"}, _isFilteringStoklar={_isFilteringStoklar}, _isSettingStokFromHareket={_isSettingStokFromHareket}");

                // Drops the null that clearing Stoklar during a refill can produce, so the chosen
                // stock survives a reload or a search.
                if (_isFilteringStoklar && value == null)
                    return;

                // The old reference is taken before the overwrite so the code below can tell a
                // real stock change from a reselection of the same item.
                var eskiRef = _seciliStok?.LogicalRef;
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));
                // These three read-only properties are computed from SeciliStok, so they are
                // notified by hand here.
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));

                // UI'da stok kodu görünsün - TextBox Text'i güncelle
                if (_seciliStok != null && !_isSettingStokFromHareket)
                {
                    // Seçili stok kodunu arama kutusuna yaz
                    StokArama = _seciliStok.StokKodu;
                    // The StokArama setter returns early when the text is already equal. This
                    // extra notification makes the box show the code even in that case.
                    OnPropertyChanged(nameof(StokArama));
                }

                // Lots and units are reloaded for the new stock, or cleared when it is null.
                // LoadBirimler also preselects the first unit. After this, a stock whose ref
                // differs from the old one gets its sele count from the stock record, unless a
                // grid row is loading.
                LoadPartiler();
                LoadBirimler();

                // Stok seçildiğinde, o stoğun 4. payda'sı sele sayısıdır
                if (value != null && value.LogicalRef != eskiRef && !_isSettingStokFromHareket)
                    SeleSayisiniStoktanAyarla(value.LogicalRef);
            }
        }

        /// <summary>
        /// Both return an empty string, never null, when no stock is selected, so bindings have no
        /// null to show.
        /// </summary>
        public string MevcutStokKodu => SeciliStok?.StokKodu ?? "";
        public string MevcutStokAdi => SeciliStok?.StokAdi ?? "";

        /// <summary>
        /// Requires a LogicalRef above 1 and a non-blank code. A StokDto with ref 1 or a blank code
        /// counts as not selected, which disables EtiketYazdirCommand and stops both the scale read
        /// and saving.
        /// </summary>
        public bool IsStockSelected =>
            SeciliStok != null && SeciliStok.LogicalRef > 1 && !string.IsNullOrWhiteSpace(SeciliStok.StokKodu);

        public double Miktar
        {
            get => _miktar;
            set
            {
                // Each change recomputes net weight through HesaplaAgirlik, because miktar is one
                // of the helper's inputs.
                _miktar = value;
                OnPropertyChanged(nameof(Miktar));
                HesaplaAgirlik();
            }
        }

        private double _hesaplananDara;

        // Dara sele seçiminden otomatik gelir; elle de girilebilir.
        public double HesaplananDara
        {
            get => _hesaplananDara;
            set
            {
                // The equality check means a write of the same value neither marks the dara as
                // manual nor recalculates.
                if (_hesaplananDara == value) return;
                _hesaplananDara = value;
                // Any write that does not come through DarayiKoddanAyarla counts as typed by the
                // user. After that, sele changes no longer replace the dara until FormuTemizle or
                // LoadHareketToForm clears the flag.
                if (!_daraKoddanAyarlaniyor)
                    _daraManuelGirildi = true;      // kullanıcı elle girdi
                OnPropertyChanged(nameof(HesaplananDara));
                HesaplaAgirlik();
            }
        }

        /// <summary>Dara değerini kod'dan/arama ile ayarlar; elle girilmiş bir değeri BOZMAZ.</summary>
        private void DarayiKoddanAyarla(double deger)
        {
            // Once the user has typed a dara, picking another sele leaves it unchanged. Callers
            // that must write anyway, such as FormuTemizle and LoadHareketToForm, clear
            // _daraManuelGirildi first.
            if (_daraManuelGirildi) return;

            // The flag is raised so the HesaplananDara setter does not mark the value as manual.
            // The finally block lowers it again even if the recalculation throws.
            _daraKoddanAyarlaniyor = true;
            try   { HesaplananDara = deger; }
            finally { _daraKoddanAyarlaniyor = false; }
        }

        public int SeleSayisi
        {
            get => _seleSayisi;
            set
            {
                // There is no equality check, so each assignment recomputes net. Whether the count
                // actually enters the net formula depends on EtkinSeleSayisi.
                _seleSayisi = value;
                OnPropertyChanged(nameof(SeleSayisi));
                HesaplaAgirlik();
            }
        }

        private IxvonorSeleler _seciliSele;
        public IxvonorSeleler SeciliSele
        {
            get => _seciliSele;
            set
            {
                // The dara follows the chosen sele's Agirlik only while the user has not typed
                // one. For example, picking a sele with Agirlik 0.8 sets HesaplananDara to 0.8;
                // choosing null gives 0.
                _seciliSele = value;
                OnPropertyChanged(nameof(SeciliSele));
                DarayiKoddanAyarla(value?.Agirlik ?? 0);   // 1 sele = 1 kg dara
                HesaplaAgirlik();
            }
        }

        private IxvonorTransPaletler _seciliTranspalet;
        public IxvonorTransPaletler SeciliTranspalet
        {
            get => _seciliTranspalet;
            set
            {
                // The transpalet's Agirlik (0 when none) is one of the net-weight inputs, so every
                // change recalculates.
                _seciliTranspalet = value;
                OnPropertyChanged(nameof(SeciliTranspalet));
                HesaplaAgirlik();
            }
        }

        private IxvonorPaletler _seciliPalet;
        public IxvonorPaletler SeciliPalet
        {
            get => _seciliPalet;
            set
            {
                // The palet's Agirlik (0 when none) feeds the net calculation the same way as the
                // transpalet.
                _seciliPalet = value;
                OnPropertyChanged(nameof(SeciliPalet));
                HesaplaAgirlik();
            }
        }

        private IxvonorAdresler _seciliDepo;
        public IxvonorAdresler SeciliDepo
        {
            get => _seciliDepo;
            set
            {
                // A depot is required: StokVeDepoZorunluUyar blocks saving and printing while this
                // is null.
                _seciliDepo = value;
                OnPropertyChanged(nameof(SeciliDepo));
            }
        }

        private IxvonorBolgeler _seciliBolge;
        public IxvonorBolgeler SeciliBolge
        {
            get => _seciliBolge;
            set
            {
                // Ignores the null that FiltreleBolgeler or LoadLookupVerileri can cause while
                // rebuilding Bolgeler.
                if (_isFilteringBolgeler && value == null)
                    return;
                _seciliBolge = value;
                OnPropertyChanged(nameof(SeciliBolge));
            }
        }

        private IxvonorKaliteKodlari _seciliKalite;
        public IxvonorKaliteKodlari SeciliKalite
        {
            get => _seciliKalite;
            set
            {
                _seciliKalite = value;
                OnPropertyChanged(nameof(SeciliKalite));
            }
        }

        private IxvonorMakineler _seciliMakine;
        public IxvonorMakineler SeciliMakine
        {
            get => _seciliMakine;
            set
            {
                // This selection is stored but not sent anywhere: EtiketYazdir passes null for the
                // machine.
                _seciliMakine = value;
                OnPropertyChanged(nameof(SeciliMakine));
            }
        }

        private IxvonorVardiyalar _seciliVardiya;
        public IxvonorVardiyalar SeciliVardiya
        {
            get => _seciliVardiya;
            set
            {
                _seciliVardiya = value;
                OnPropertyChanged(nameof(SeciliVardiya));
            }
        }

        private IxvonorCesitler _seciliCesit;
        public IxvonorCesitler SeciliCesit
        {
            get => _seciliCesit;
            set
            {
                _seciliCesit = value;
                OnPropertyChanged(nameof(SeciliCesit));
            }
        }

        private IxvonorGgnLotNolar _seciliGgnLotNo;
        public IxvonorGgnLotNolar SeciliGgnLotNo
        {
            get => _seciliGgnLotNo;
            set
            {
                _seciliGgnLotNo = value;
                OnPropertyChanged(nameof(SeciliGgnLotNo));
            }
        }

        private IxvonorLojistikFirmasi _seciliLojistikFirma;
        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set
            {
                _seciliLojistikFirma = value;
                OnPropertyChanged(nameof(SeciliLojistikFirma));
                // Each change rebuilds Plakalar and the plate cache for the chosen firm. With
                // null, both are emptied.
                LoadPlakalar();
            }
        }

        private IxvonorPlakalar _seciliPlaka;
        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                // Ignores the null written while plates are being refiltered or reloaded, so the
                // chosen plate stays.
                if (_isFilteringPlakalar && value == null)
                    return;
                _seciliPlaka = value;
                OnPropertyChanged(nameof(SeciliPlaka));
            }
        }

        private IxvonorPartiler _seciliParti;
        public IxvonorPartiler SeciliParti
        {
            get => _seciliParti;
            set
            {
                _seciliParti = value;
                OnPropertyChanged(nameof(SeciliParti));
            }
        }

        private StokBirimDto _seciliBirim;
        public StokBirimDto SeciliBirim
        {
            get => _seciliBirim;
            set
            {
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
            }
        }

        private MusteriDisplayItem _seciliUretici;

        public MusteriDisplayItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                // The null guard protects the choice during producer refills. Every accepted
                // value, including null, then goes through the automatic GGN choice.
                if (_isFilteringUreticiler && value == null)
                    return;
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                UreticiyeGoreGgnSec();
            }
        }

        /// <summary>
        /// Üretici seçilince GGN Lot No otomatik seçilsin: tek GGN → o, birden çok → EN BAŞA (numara büyükten
        /// küçüğe sıralı, doğru olanı kendin seç) + uyarı, hiç GGN yok → temizle / eskisi kaldıysa da temizle.
        /// </summary>
        private void UreticiyeGoreGgnSec()
        {
            // Skips the automatic choice while the producer list is rebuilt and while a saved row
            // is loading, so a GGN stored on the record is not replaced.
            if (_isFilteringUreticiler || _isSettingUreticiFromHareket)
                return;

            // The producer code is trimmed before matching. With no producer code or no GGN list,
            // nothing is chosen or cleared.
            string kod = _seciliUretici?.Kodu?.Trim();
            if (string.IsNullOrWhiteSpace(kod) || GgnLotNolar == null)
                return;

            // Karar returns a decision and two out values: tek, the single match, and aday, the
            // candidate list that is counted and shown below.
            var karar = IXVONOR.Core.Helpers.GgnSecimKurali.Karar(
                GgnLotNolar, g => g.MusteriKodu, kod, SeciliGgnLotNo,
                out var tek, out var aday);

            // Listenin en başı = numara büyükten küçüğe (en büyük = en başta)
            IXVONOR.Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(
                GgnLotNolar, g => g.MusteriKodu, g => g.Kodu, kod);

            // Only the three cases below change the selection or the status. Any other decision
            // leaves SeciliGgnLotNo as it was.
            switch (karar)
            {
                case IXVONOR.Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = tek;
                    break;
                case IXVONOR.Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    // The GGN is cleared so the user must pick one of the candidates on purpose.
                    // The message lists each candidate code, with its description in brackets when
                    // it has one.
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{kod} üreticisinin {aday.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("GGN Seçin",
                        $"{kod} - {_seciliUretici?.Unvan} üreticisinin {aday.Count} GGN numarası var:\n\n" +
                        string.Join("\n", aday.Select(g => "• " + g.Kodu + (string.IsNullOrWhiteSpace(g.Aciklama) ? "" : "  (" + g.Aciklama + ")"))) +
                        "\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                case IXVONOR.Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;   // seçili GGN önceki üreticiye aitti
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
            }
        }

        private double _brutAgirlik;
        public double BrutAgirlik
        {
            get => _brutAgirlik;
            set
            {
                // A typed brut recomputes net, and IsManuelKayit becomes true. During a scale
                // read, TeraziOkuyor is still true when TerazidenOku assigns here, so that read
                // keeps IsManuelKayit false.
                _brutAgirlik = value;
                OnPropertyChanged(nameof(BrutAgirlik));
                HesaplaAgirlik();
                if (!TeraziOkuyor)
                    IsManuelKayit = true;
            }
        }

        private double _netAgirlik;
        public double NetAgirlik
        {
            get => _netAgirlik;
            set
            {
                // Typing net recomputes brut through HesaplaAgirlikTers. That method writes
                // _brutAgirlik directly instead of going through BrutAgirlik, so the two setters
                // never call each other in a loop.
                _netAgirlik = value;
                OnPropertyChanged(nameof(NetAgirlik));
                HesaplaAgirlikTers();
                if (!TeraziOkuyor)
                    IsManuelKayit = true;
            }
        }

        private double _orjNet;
        public double OrjNet
        {
            get => _orjNet;
            set
            {
                // Passed to the label window as the original net, which falls back to NetAgirlik
                // when this is 0. The clear methods reset it to 0, and LoadHareketToForm does not
                // fill it.
                _orjNet = value;
                OnPropertyChanged(nameof(OrjNet));
            }
        }

        private double _orjBrut;
        public double OrjBrut
        {
            get => _orjBrut;
            set
            {
                // The original brut for the label, which falls back to BrutAgirlik when this is 0.
                // It is reset the same way as OrjNet.
                _orjBrut = value;
                OnPropertyChanged(nameof(OrjBrut));
            }
        }

        private string _aciklama;
        public string Aciklama
        {
            get => _aciklama;
            set
            {
                _aciklama = value;
                OnPropertyChanged(nameof(Aciklama));
            }
        }

        private string _belgeNo;
        public string BelgeNo
        {
            get => _belgeNo;
            set
            {
                // BelgeNoDogrulama checks this before any save, and the field-check dialog lists
                // it as missing when blank.
                _belgeNo = value;
                OnPropertyChanged(nameof(BelgeNo));
            }
        }

        private bool _teraziOkuyor;
        public bool TeraziOkuyor
        {
            get => _teraziOkuyor;
            set
            {
                _teraziOkuyor = value;
                OnPropertyChanged(nameof(TeraziOkuyor));
                // Forces WPF to run CanExecute again, so TerazidenOkuCommand (enabled only when
                // not reading) turns off at the start of a read and back on at the end.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool _teraziOkundu;
        public bool TeraziOkundu
        {
            get => _teraziOkundu;
            set
            {
                _teraziOkundu = value;
                // True after a positive scale reading or when the loaded row has a positive brut.
                // A read of 0 or less, and each form reset, set it back to false.
                OnPropertyChanged(nameof(TeraziOkundu));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private ObservableCollection<SezonDisplayItem> _sezonlar;

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set
            {
                _sezonlar = value;
                OnPropertyChanged(nameof(Sezonlar));
            }
        }

        private ObservableCollection<StokDto> _stoklar;
        public ObservableCollection<StokDto> Stoklar
        {
            get => _stoklar;
            set
            {
                // Created once in the constructor. The loaders mostly Clear and Add into it so the
                // bound ComboBox keeps the same instance.
                _stoklar = value;
                OnPropertyChanged(nameof(Stoklar));
            }
        }

        /// <summary>
        /// The full stock list from the last LoadStoklar. FiltreleStoklar always filters this list,
        /// never the already-narrowed Stoklar.
        /// </summary>
        private List<StokDto> _cachedStoklar;

        private ObservableCollection<MusteriDisplayItem> _ureticiler;
        public ObservableCollection<MusteriDisplayItem> Ureticiler
        {
            get => _ureticiler;
            set
            {
                _ureticiler = value;
                OnPropertyChanged(nameof(Ureticiler));
            }
        }

        /// <summary>
        /// The unfiltered producers from LoadUreticiler, which FiltreleUreticiler searches.
        /// LoadLookupVerileri refills Ureticiler without updating this cache.
        /// </summary>
        private List<MusteriDisplayItem> _cachedUreticiler;

        // ✅ Lookup Koleksiyonları
        private ObservableCollection<IxvonorSeleler> _seleler;
        public ObservableCollection<IxvonorSeleler> Seleler
        {
            get => _seleler;
            set
            {
                // All lookup collections below are created in the constructor and refilled in
                // place by LoadLookupVerileri on the UI thread. Each setter only matters if a new
                // instance is assigned.
                _seleler = value;
                OnPropertyChanged(nameof(Seleler));
            }
        }

        private ObservableCollection<IxvonorTransPaletler> _transpaletler;
        public ObservableCollection<IxvonorTransPaletler> Transpaletler
        {
            get => _transpaletler;
            set
            {
                _transpaletler = value;
                OnPropertyChanged(nameof(Transpaletler));
            }
        }

        private ObservableCollection<IxvonorPaletler> _paletler;
        public ObservableCollection<IxvonorPaletler> Paletler
        {
            get => _paletler;
            set
            {
                _paletler = value;
                OnPropertyChanged(nameof(Paletler));
            }
        }

        private ObservableCollection<IxvonorAdresler> _depolar;
        public ObservableCollection<IxvonorAdresler> Depolar
        {
            get => _depolar;
            set
            {
                _depolar = value;
                OnPropertyChanged(nameof(Depolar));
            }
        }

        private ObservableCollection<IxvonorBolgeler> _bolgeler;
        public ObservableCollection<IxvonorBolgeler> Bolgeler
        {
            get => _bolgeler;
            set
            {
                _bolgeler = value;
                OnPropertyChanged(nameof(Bolgeler));
            }
        }

        /// <summary>
        /// The unfiltered regions from LoadLookupVerileri, which FiltreleBolgeler searches.
        /// </summary>
        private List<IxvonorBolgeler> _cachedBolgeler;

        private ObservableCollection<IxvonorKaliteKodlari> _kaliteler;
        public ObservableCollection<IxvonorKaliteKodlari> Kaliteler
        {
            get => _kaliteler;
            set
            {
                _kaliteler = value;
                OnPropertyChanged(nameof(Kaliteler));
            }
        }

        private ObservableCollection<IxvonorMakineler> _makineler;
        public ObservableCollection<IxvonorMakineler> Makineler
        {
            get => _makineler;
            set
            {
                _makineler = value;
                OnPropertyChanged(nameof(Makineler));
            }
        }

        private ObservableCollection<IxvonorVardiyalar> _vardiyalar;
        public ObservableCollection<IxvonorVardiyalar> Vardiyalar
        {
            get => _vardiyalar;
            set
            {
                _vardiyalar = value;
                OnPropertyChanged(nameof(Vardiyalar));
            }
        }

        private ObservableCollection<IxvonorCesitler> _cesitler;
        public ObservableCollection<IxvonorCesitler> Cesitler
        {
            get => _cesitler;
            set
            {
                _cesitler = value;
                OnPropertyChanged(nameof(Cesitler));
            }
        }

        private ObservableCollection<IxvonorGgnLotNolar> _ggnLotNolar;
        public ObservableCollection<IxvonorGgnLotNolar> GgnLotNolar
        {
            get => _ggnLotNolar;
            set
            {
                _ggnLotNolar = value;
                OnPropertyChanged(nameof(GgnLotNolar));
            }
        }

        private ObservableCollection<IxvonorLojistikFirmasi> _lojistikFirmalari;
        public ObservableCollection<IxvonorLojistikFirmasi> LojistikFirmalari
        {
            get => _lojistikFirmalari;
            set
            {
                _lojistikFirmalari = value;
                OnPropertyChanged(nameof(LojistikFirmalari));
            }
        }

        private ObservableCollection<IxvonorPlakalar> _plakalar;
        public ObservableCollection<IxvonorPlakalar> Plakalar
        {
            get => _plakalar;
            set
            {
                _plakalar = value;
                OnPropertyChanged(nameof(Plakalar));
            }
        }
        /// <summary>
        /// The plates of the currently selected logistics firm, set only by LoadPlakalar. It is
        /// null when no firm is selected, and then FiltrelePlakalar does nothing.
        /// </summary>
        private List<IxvonorPlakalar> _cachedPlakalar;

        private ObservableCollection<IxvonorPartiler> _partiler;
        public ObservableCollection<IxvonorPartiler> Partiler
        {
            get => _partiler;
            set
            {
                _partiler = value;
                OnPropertyChanged(nameof(Partiler));
            }
        }

        private ObservableCollection<StokBirimDto> _birimler;
        public ObservableCollection<StokBirimDto> Birimler
        {
            get => _birimler;
            set
            {
                _birimler = value;
                OnPropertyChanged(nameof(Birimler));
            }
        }

        private ObservableCollection<HareketOzeti> _hareketOzetiListesi;
        public ObservableCollection<HareketOzeti> HareketOzetiListesi
        {
            get => _hareketOzetiListesi;
            set
            {
                _hareketOzetiListesi = value;
                OnPropertyChanged(nameof(HareketOzetiListesi));
                // The loaders assign a new collection on each load, which is what brings the
                // totals up to date. Adding or removing items in the existing collection would not
                // recompute them.
                CalculateTotals();
            }
        }

        private HareketOzeti _selectedHareketOzeti;
        public HareketOzeti SelectedHareketOzeti
        {
            get => _selectedHareketOzeti;
            set
            {
                _selectedHareketOzeti = value;
                OnPropertyChanged(nameof(SelectedHareketOzeti));
                // A row selection copies the record into the form. When the row's label number
                // parses as a long greater than 0, the screen switches to update mode with that
                // number. For example, "1050" gives Guncelle with 1050, while "" leaves the mode
                // as it was.
                if (value != null)
                {
                    LoadHareketToForm(value);
                    // KAYIT/GÜNCELLE PATTERN - Etiket numarasını set et ve Güncelle moduna geç
                    if (long.TryParse(value.EtiketNumarasi, out long eskiEtiketNo) && eskiEtiketNo > 0)
                    {
                        EtiketIslemModu = EtiketIslemModu.Guncelle;
                        MevcutEtiketNumarasi = eskiEtiketNo;
                    }
                    // A row that already has a brut weight counts as weighed.
                    TeraziOkundu = value.BrutAgirlik > 0;
                }
                else
                {
                    // Clearing the selection, which FormuTemizle and YazdirSonrasiHazirla do,
                    // always returns the screen to new-record mode.
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    TeraziOkundu = false;
                }
            }
        }

        private double _toplamNetAgirlik;
        public double ToplamNetAgirlik
        {
            get => _toplamNetAgirlik;
            set
            {
                // Set only by CalculateTotals, from rows that are not deleted.
                _toplamNetAgirlik = value;
                OnPropertyChanged(nameof(ToplamNetAgirlik));
            }
        }

        private double _toplamBrutAgirlik;
        public double ToplamBrutAgirlik
        {
            get => _toplamBrutAgirlik;
            set
            {
                _toplamBrutAgirlik = value;
                OnPropertyChanged(nameof(ToplamBrutAgirlik));
            }
        }

        /// <summary>
        /// Of these, only three have CanExecute rules, set in the constructor: the scale read is
        /// off while reading, printing needs a selected stock and a positive brut, and update needs
        /// a selected grid row.
        /// </summary>
        public ICommand TerazidenOkuCommand { get; }
        public ICommand EtiketYazdirCommand { get; }
        public ICommand BugunCommand { get; }
        public ICommand Son2GunCommand { get; }
        public ICommand BuHaftaCommand { get; }
        public ICommand Son15GunCommand { get; }
        public ICommand SezonSecCommand { get; }
        public ICommand GgnLotNoEkleCommand { get; }
        public ICommand BolgeEkleCommand { get; }
        public ICommand KaliteEkleCommand { get; }
        public ICommand CesitEkleCommand { get; }
        public ICommand SeleEkleCommand { get; }
        public ICommand PartiEkleCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand HareketYenileCommand { get; }
        public ICommand HareketSilCommand { get; }
        public ICommand YeniKayitCommand { get; }

        private void LogToFile(string message)
        {
            try
            {
                // The log file sits next to the executable and each line starts with a millisecond
                // timestamp. Any I/O error is swallowed, so logging can never interrupt the
                // screen.
                string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FireCikisLog.txt");
                string logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                System.IO.File.AppendAllText(logPath, logLine + Environment.NewLine);
            }
            catch
            {
                // Ignore logging errors
            }
        }

        /// <summary>
        /// Copies a grid row into the form in a fixed order. First the season is set, which reloads
        /// the lookups so the stored IDs can be matched. The stock is assigned later through the
        /// dispatcher, then miktar, sele count, dara and weights are set, and then each lookup is
        /// matched by LogicalRef. A lookup whose ID is missing from its list keeps its previous
        /// selection. Any exception ends the copy and shows its message in the status line.
        /// </summary>
        private void LoadHareketToForm(HareketOzeti hareket)
        {
            try
            {
                LogToFile($"[LoadHareketToForm] Hareket seçildi: {hareket.EtiketNumarasi}, StokId: {hareket.StokId}, SeleId: {hareket.SeleId}, Sezon: {hareket.Sezon}");
                LogToFile($"[LoadHareketToForm] Koleksiyonlar - Stoklar:{Stoklar.Count}, Seleler:{Seleler.Count}, Paletler:{Paletler.Count}, Kaliteler:{Kaliteler.Count}, Cesitler:{Cesitler.Count}, Ureticiler:{Ureticiler.Count}");

                // SEZON - eksikse set et ve lookup'ları yenile
                bool sezonAyarlandi = false;
                if (!string.IsNullOrWhiteSpace(hareket.Sezon))
                {
                    // The stored season is matched by text against each item's DisplayText, which
                    // holds the season Kodu.
                    var sezonItem = Sezonlar.FirstOrDefault(s => s.DisplayText == hareket.Sezon);
                    // Only a different season is set, because assigning SeciliSezon reloads
                    // stocks, producers and lookups.
                    if (sezonItem != null && SeciliSezon != sezonItem)
                    {
                        // IsSelected'ları sıfırla
                        foreach (var s in Sezonlar)
                            s.IsSelected = false;
                        sezonItem.IsSelected = true;
                        SeciliSezon = sezonItem;
                        sezonAyarlandi = true;
                    }
                }

                // SEZON - ayarlandıysa lookup'ları SENKRON yenile
                if (sezonAyarlandi)
                {
                    // Runs on the calling thread, so the lookup collections matched below already
                    // hold the new season's rows.
                    LoadLookupVerileri();
                }

                // STOK - Stoklar koleksiyonu varsa SeciliStok özelliğini set et
                if (Stoklar.Any())
                {
                    // The stock is looked up in the current Stoklar, which may be narrowed by an
                    // earlier stock search. A stock filtered out of that list is not found and the
                    // selection does not change.
                    var stok = Stoklar.FirstOrDefault(s => s.LogicalRef == hareket.StokId);
                    if (stok != null)
                    {
                        // UI binding timing sorunlarını önle - ComboBox items'ları henüz render olmamış olabilir
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new System.Action(() =>
                            {
                                // The flag stops the stock setter from writing the code into the
                                // search box and from replacing the stored sele count with the
                                // stock's PAYDA4 value.
                                _isSettingStokFromHareket = true;
                                SeciliStok = stok;
                                _isSettingStokFromHareket = false;
                                // Lots were reloaded for this stock, so the saved lot is matched again.
                                if (hareket.PartiId.HasValue)
                                {
                                    var yeniParti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                                    if (yeniParti != null) SeciliParti = yeniParti;
                                }
                            }));
                    }
                }

                // Miktar
                Miktar = hareket.Miktar;

                // Sele Sayısı
                SeleSayisi = hareket.SeleSayisi ?? 0;

                // Dara - kayıttaki değeri yükle, ardından elle girilmiş say
                _daraManuelGirildi = false;
                // The manual flag is cleared first so the stored dara is written even if the user
                // had typed one before.
                DarayiKoddanAyarla(hareket.Dara);
                // Set to true right away so the sele matched further down does not overwrite the
                // stored dara with that sele's weight.
                _daraManuelGirildi = true;

                // Net/Brüt
                NetAgirlik = hareket.NetAgirlik;
                // Brut is assigned after net, so the net on screen is recomputed from the stored
                // brut using the miktar, sele count and dara loaded above. Net is computed again
                // as sele, palet and transpalet are matched below.
                BrutAgirlik = hareket.BrutAgirlik;

                // Belge/Açıklama
                BelgeNo = hareket.BelgeNo;
                Aciklama = hareket.Aciklama;

                // Lookup seçimleri - koleksiyon doluysa eşleşeni seç
                if (hareket.DepoId.HasValue && Depolar.Any())
                {
                    // Every lookup below follows the same rule: it is matched only when the ID is
                    // present and the collection is not empty, and a miss keeps the previous
                    // selection.
                    var depo = Depolar.FirstOrDefault(d => d.LogicalRef == hareket.DepoId.Value);
                    if (depo != null) SeciliDepo = depo;
                }

                // Both AdresId and BolgeId are matched against Bolgeler. The BolgeId match comes
                // later, so it wins when both are found.
                if (hareket.AdresId.HasValue && Bolgeler.Any())
                {
                    var bolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == hareket.AdresId.Value);
                    if (bolge != null) SeciliBolge = bolge;
                }

                if (hareket.SeleId.HasValue && Seleler.Any())
                {
                    var sele = Seleler.FirstOrDefault(s => s.LogicalRef == hareket.SeleId.Value);
                    // Because _daraManuelGirildi is already true, this sele selection does not
                    // change the dara loaded above.
                    if (sele != null) SeciliSele = sele;
                }

                if (hareket.PaletId.HasValue && Paletler.Any())
                {
                    var palet = Paletler.FirstOrDefault(p => p.LogicalRef == hareket.PaletId.Value);
                    if (palet != null) SeciliPalet = palet;
                }

                if (hareket.TransPaletId.HasValue && Transpaletler.Any())
                {
                    var transpalet = Transpaletler.FirstOrDefault(t => t.LogicalRef == hareket.TransPaletId.Value);
                    if (transpalet != null) SeciliTranspalet = transpalet;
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

                if (hareket.GgnLotNoId.HasValue && GgnLotNolar.Any())
                {
                    var ggnLotNo = GgnLotNolar.FirstOrDefault(g => g.LogicalRef == hareket.GgnLotNoId.Value);
                    // The stored GGN is set before the producer. The producer assignment below
                    // then skips its automatic GGN choice, so this value stays.
                    if (ggnLotNo != null) SeciliGgnLotNo = ggnLotNo;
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
                        // The flag stops the automatic GGN choice from replacing the GGN loaded
                        // just above.
                        _isSettingUreticiFromHareket = true;
                        SeciliUretici = uretici;
                        _isSettingUreticiFromHareket = false;
                    }
                }

                // Setting the logistics firm reloads Plakalar, so the plate is matched afterwards
                // against the rebuilt list.
                if (hareket.LojistikFirmaId.HasValue && LojistikFirmalari.Any())
                {
                    var lojistikFirma = LojistikFirmalari.FirstOrDefault(l => l.LogicalRef == hareket.LojistikFirmaId.Value);
                    if (lojistikFirma != null) SeciliLojistikFirma = lojistikFirma;
                }

                if (hareket.PlakaId.HasValue && Plakalar.Any())
                {
                    var plaka = Plakalar.FirstOrDefault(p => p.LogicalRef == hareket.PlakaId.Value);
                    // By this point Plakalar has been rebuilt for the firm matched above, so the
                    // stored plate is looked up among that firm's plates.
                    if (plaka != null) SeciliPlaka = plaka;
                }

                if (hareket.PartiId.HasValue && Partiler.Any())
                {
                    var parti = Partiler.FirstOrDefault(p => p.LogicalRef == hareket.PartiId.Value);
                    // The stock assignment is still queued, so Partiler may still hold the
                    // previous stock's lots. The queued action matches the lot again after those
                    // lots are loaded.
                    if (parti != null) SeciliParti = parti;
                }

                StatusMessage = $"Hareket yüklendi: {hareket.EtiketNumarasi}";
            }
            catch (Exception ex)
            {
                // Any exception stops the copy where it happened, so fields set before it keep the
                // row's values and the rest keep their earlier values.
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        private void CalculateTotals()
        {
            // A null list gives zero totals instead of an exception.
            if (HareketOzetiListesi == null)
            {
                ToplamNetAgirlik = 0;
                ToplamBrutAgirlik = 0;
                return;
            }

            // Silinmiş etiketler toplama katılmaz
            ToplamNetAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.NetAgirlik);
            ToplamBrutAgirlik = HareketOzetiListesi.Where(h => !h.Silindi).Sum(h => h.BrutAgirlik);
        }

        public FireCikisViewModel(string sezon)
        {
            // The season code is only stored here. Loading waits for LoadAsync.
            _context = new IXVONOR.Data.Context.IxvonorDbContext(CurrentUserSession.ConnectionString);
            _seciliSezonKodu = sezon;

            // Every collection is created before any command or load, so bindings and the loaders
            // never see null.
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

            TerazidenOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            // Printing is allowed only with a valid stock and a brut above 0. EtiketYazdir itself
            // checks more before it opens the label window.
            EtiketYazdirCommand = new RelayCommand(EtiketYazdir, () => IsStockSelected && BrutAgirlik > 0);
            // ✅ HAREKET YENİLE - DataGrid'i yenile
            HareketYenileCommand = new RelayCommand(LoadHareketler, null);
            // The four date commands only set the preset key. The SeciliTarihFiltre setter then
            // computes the range and reloads the grid.
            BugunCommand = new RelayCommand(() => SeciliTarihFiltre = "Bugun");
            Son2GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son2Gun");
            BuHaftaCommand = new RelayCommand(() => SeciliTarihFiltre = "BuHafta");
            Son15GunCommand = new RelayCommand(() => SeciliTarihFiltre = "Son15Gun");
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            GgnLotNoEkleCommand = new RelayCommand(GgnLotNoEkle);
            // The three quick-add commands share TanimEkle and differ only in the type key passed.
            BolgeEkleCommand = new RelayCommand(() => TanimEkle("BOLGE"));
            KaliteEkleCommand = new RelayCommand(() => TanimEkle("KALITE"));
            CesitEkleCommand = new RelayCommand(() => TanimEkle("CESIT"));
            SeleEkleCommand = new RelayCommand(SeleEkle);
            PartiEkleCommand = new RelayCommand(PartiEkle);
            GuncelleCommand = new RelayCommand(Guncelle, () => SelectedHareketOzeti != null);
            KapatCommand = new RelayCommand(Kapat);
            HareketYenileCommand = new RelayCommand(LoadHareketler);
            HareketSilCommand = new RelayCommand<HareketOzeti>(HareketSil);
            YeniKayitCommand = new RelayCommand(YeniKayit);

            var bugun = DateTime.Today;
            _tarihFiltreBaslangic = bugun;
            // The default range is today 00:00:00 through 23:59:59.9999999, one tick before
            // tomorrow. The fields are written directly so that construction does not start a
            // database query through UygulaTarihFiltresi.
            _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
            _seciliTarihFiltre = "Bugun";
        }

        public override async Task LoadAsync()
        {
            // IsBusy stays true until the finally block, whether loading succeeds or throws.
            IsBusy = true;
            StatusMessage = "Yükleniyor...";

            try
            {
                // The database reads run on a worker thread. When LoadSezonlar selects a season
                // through the dispatcher, the SeciliSezon setter already loads stocks, producers
                // and lookups there, and the three calls after it load them again.
                await Task.Run(() =>
                {
                    LoadSezonlar();
                    LoadStoklar();
                    LoadUreticiler();
                    LoadLookupVerileri();
                });
                // The grid is filled after the background work, using the default date range set
                // in the constructor.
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
                string connectionString = CurrentUserSession.ConnectionString;
                var result = new List<SezonDisplayItem>();

                using (var context = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                {
                    // Only seasons that are both active and visible are listed, ordered by code.
                    var sezonlar = context.Set<IxvonorSezonlar>()
                                       .Where(s => s.Aktif && s.Gorunsun)
                                       .OrderBy(s => s.Kodu)
                                       .ToList();

                    foreach (var sezon in sezonlar)
                    {
                        var item = new SezonDisplayItem
                        {
                            LogicalRef = sezon.LogicalRef,
                            DisplayText = sezon.Kodu,
                            IsSelected = false
                        };

                        // Parametreden gelen seçimi tespit et
                        if (!string.IsNullOrWhiteSpace(_seciliSezonKodu) &&
                            sezon.Kodu == _seciliSezonKodu)
                        {
                            item.IsSelected = true;
                        }

                        result.Add(item);
                    }

                    // Sezonlar is bound to the UI, so it is refilled on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var item in result)
                            Sezonlar.Add(item);

                        var seciliSezon = result.FirstOrDefault(s => s.IsSelected);
                        // When nothing matches, SeciliSezon stays null, and LoadStoklar and most
                        // of LoadLookupVerileri skip their work until the user picks a season.
                        if (seciliSezon != null)
                            SeciliSezon = seciliSezon;
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        private void SezonSec(SezonDisplayItem sezon)
        {
            // A null command argument is ignored. Otherwise the IsSelected flags are reset so
            // exactly one season is marked before the setter reloads the dependent lists.
            if (sezon == null) return;

            foreach (var s in Sezonlar)
                s.IsSelected = false;

            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }

        private void LoadStoklar()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                // When the session has no firm number, a fixed default is used. The number goes
                // into the view names in the queries below.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var stoklar = new List<StokDto>();
                string stokEkKriter = null;

                // Seçili sezonun stok ek kriterini oku.
                // Stoklar, SEZONPARAMETRELERI.STOKEKKRITER kolonuna sezonluk girilir;
                // boşsa tüm stoklar gelir.
                if (SeciliSezon != null)
                {
                    using (var context = new IXVONOR.Data.Context.IxvonorDbContext(connectionString))
                    {
                        // Looks for the active fire-type parameter row whose Kodu equals the
                        // season code. A blank or missing StokEkKriter leaves stokEkKriter null.
                        var sezonParametre = context.Set<IxvonorSezonParametreleri>()
                            .FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText &&
                                                   sp.EvrakTipi == NorveliaVeLogoEvrakTipi.Fire &&
                                                   sp.Aktif);
                        if (sezonParametre != null && !string.IsNullOrWhiteSpace(sezonParametre.StokEkKriter))
                            stokEkKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sezonParametre.StokEkKriter, "FireCikis.StokEkKriter"); // SEZONPARAMETRELERI.STOKEKKRITER


                    }
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        string stokQuery = $@"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKADI";
                        // The extra criterion, passed through KriterGuvenlik.Temizle, is combined
                        // with the base query by WhereEkle. With a null criterion the base query
                        // is handed over unchanged.
                        using (SqlCommand cmd = new SqlCommand(IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(stokQuery, stokEkKriter), conn))
                        {
                            using (SqlDataReader reader = cmd.ExecuteReader())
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
                        }

                        // The cache is replaced before the UI refill, so a search typed after this
                        // point filters the new list.
                        _cachedStoklar = stoklar;
                        // While this flag is up, clearing Stoklar cannot null SeciliStok. The
                        // auto-selection below also writes StokArama, but FiltreleStoklar returns
                        // at once, so the list is not refiltered here.
                        _isFilteringStoklar = true;
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Stoklar.Clear();
                            foreach (var stok in stoklar)
                                Stoklar.Add(stok);
                            
                            // Manuel filtreleme bloğu: Sadece 1 stok varsa otomatik seç
                            if (stoklar.Count == 1)
                            {
                                SeciliStok = stoklar[0];
                            }
                        });
                        _isFilteringStoklar = false;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block lowers the flag even if the query or the dispatcher call
                // throws.
                _isFilteringStoklar = false;
            }
        }

        // ✅ FILTER METODLARINI _isFilteringX = true OLMADAN ÖNCE TEST ET
        private void FiltreleUreticiler()
        {
            try
            {
                // Returns when a refill is already running, so setting the search text from inside
                // a refill cannot start a second filter.
                if (_isFilteringUreticiler)
                    return;
                    
                if (_cachedUreticiler == null)
                    return;

                // Matches the search text against Kodu, Unvan and DisplayText, using an empty
                // string for null fields.
                var filtrelenmis = IXVONOR.WPF.Helpers.FuzzySearch.Search(_cachedUreticiler, UreticiArama,
                    u => u.Kodu ?? "",
                    u => u.Unvan ?? "",
                    u => u.DisplayText ?? "");

                // The flag goes up only after the search, right before the collection changes, so
                // the null written during Clear is ignored.
                _isFilteringUreticiler = true;
                
                // ✅ UI THREAD'DE COLLECTION'I GÜNCELLE
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Ureticiler.Clear();
                    foreach (var uretici in filtrelenmis)
                        Ureticiler.Add(uretici);
                    // Manuel filtreleme bloğu: Sadece 1 üretici varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                        SeciliUretici = filtrelenmis[0];
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Üretici filtreleme hatası: {ex.Message}";
            }
            finally
            {
                // The flag is always lowered here, including after an exception or the early
                // returns above.
                _isFilteringUreticiler = false;
            }
        }

        private void FiltreleBolgeler()
        {
            try
            {
                if (_isFilteringBolgeler)
                    return;
                    
                if (_cachedBolgeler == null)
                    return;

                // The region search looks at Kodu and Adi.
                var filtrelenmis = IXVONOR.WPF.Helpers.FuzzySearch.Search(_cachedBolgeler, BolgeArama,
                    b => b.Kodu ?? "",
                    b => b.Adi ?? "");

                _isFilteringBolgeler = true;
                
                // ✅ UI THREAD'DE COLLECTION'I GÜNCELLE
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Bolgeler.Clear();
                    foreach (var bolge in filtrelenmis)
                        Bolgeler.Add(bolge);
                    // Manuel filtreleme bloğu: Sadece 1 bölge varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                        SeciliBolge = filtrelenmis[0];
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

        private void FiltrelePlakalar()
        {
            try
            {
                if (_isFilteringPlakalar)
                    return;
                    
                if (_cachedPlakalar == null)
                    return;

                // A blank search shows every cached plate. Otherwise the match is a lower-cased
                // substring of the plate code or its description; for example, "34ab" matches "34
                // AB 123" only if the spaces line up.
                var filtrelenmis = string.IsNullOrWhiteSpace(PlakaArama)
                    ? _cachedPlakalar
                    : _cachedPlakalar.Where(p =>
                        p.Kodu.ToLower().Contains(PlakaArama.ToLower()) ||
                        (p.Aciklama != null && p.Aciklama.ToLower().Contains(PlakaArama.ToLower()))).ToList();

                _isFilteringPlakalar = true;
                
                // ✅ UI THREAD'DE COLLECTION'I GÜNCELLE
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Plakalar.Clear();
                    foreach (var plaka in filtrelenmis)
                        Plakalar.Add(plaka);
                    // Manuel filtreleme bloğu: Sadece 1 plaka varsa otomatik seç
                    if (filtrelenmis.Count == 1)
                        SeciliPlaka = filtrelenmis[0];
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

        private void FiltreleStoklar()
        {
            LogToFile($"[FiltreleStoklar] START, _isFilteringStoklar={_isFilteringStoklar}, StokArama='{StokArama}'");

            // A call made while a load or filter holds the flag is ignored. This is what stops the
            // stock setter's write to StokArama from filtering again during LoadStoklar.
            if (_isFilteringStoklar)
            {
                return;
            }

            if (_cachedStoklar == null)
            {
                return;
            }

            // The search is trimmed and lower-cased, and stocks match on a substring of the code
            // or the name. A blank search restores the whole cached list.
            var arama = StokArama?.Trim().ToLower();
            var filtrelenmis = string.IsNullOrWhiteSpace(arama)
                ? _cachedStoklar
                : _cachedStoklar.Where(s =>
                    (s.StokKodu?.ToLower().Contains(arama) ?? false) ||
                    (s.StokAdi?.ToLower().Contains(arama) ?? false)).ToList();

            LogToFile($"[FiltreleStoklar] Filtrelenmiş count: {filtrelenmis.Count}, cached count: {_cachedStoklar.Count}");

            // This method has no try/finally, so the flag is lowered only on the normal path
            // below.
            _isFilteringStoklar = true;
            
            // ✅ UI THREAD'DE COLLECTION'I GÜNCELLE
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Stoklar.Clear();
                foreach (var stok in filtrelenmis)
                    Stoklar.Add(stok);
                // Manuel filtreleme bloğu: Sadece 1 stok varsa otomatik seç
                if (filtrelenmis.Count == 1)
                {
                    LogToFile("[FiltreleStoklar] Tek sonuç bulundu, SeciliStok set edilecek: " + filtrelenmis[0].StokKodu);
                    // UI'nin collection'ı yenilemesini bekle (DispatcherPriority.Background)
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            SeciliStok = filtrelenmis[0];
                        }));
                }
            });
            
            _isFilteringStoklar = false;
            LogToFile("[FiltreleStoklar] END");
        }

        private void LoadUreticiler()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;

                // Without a connection string, nothing is queried and the message is shown
                // instead.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var ureticiler = new List<MusteriDisplayItem>();

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // The producer query may be narrowed by the season's URETICIEKKRITER, read by
                    // UreticiEkKriteriOku. A null criterion leaves the query as written.
                    string query = IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle($@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", UreticiEkKriteriOku());

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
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
                    }

                    // The cache is set before the UI refill, so later producer searches filter
                    // this result.
                    _cachedUreticiler = ureticiler;
                    _isFilteringUreticiler = true;

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Ureticiler.Clear();
                        foreach (var uretici in ureticiler)
                            Ureticiler.Add(uretici);
                        // Manuel filtreleme bloğu: Sadece 1 üretici varsa otomatik seç
                        if (ureticiler.Count == 1)
                            SeciliUretici = ureticiler[0];
                        StatusMessage = $"{ureticiler.Count} üretici yüklendi";
                    });
                    _isFilteringUreticiler = false;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Üretici yükleme hatası: {ex.Message}";
            }
            finally
            {
                // The finally block lowers the flag even if the query throws.
                _isFilteringUreticiler = false;
            }
        }

        /// <summary>
        /// Fills every lookup list. The depot criterion comes first from the newest active
        /// fire-type operation criterion, and only if that is blank from the season parameter.
        /// Depots are always queried, but all UI refills, depots included, happen only when a
        /// season is selected. The lists are replaced on the UI thread under the filter flags, and
        /// each list with exactly one item is selected automatically.
        /// </summary>
        public void LoadLookupVerileri()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    StatusMessage = "Hata: Connection string boş";
                    return;
                }

                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string depoEkKriter = null;

                // Önce OPERASYON KRİTERİ TANIMLARI'ndan
                using (var context = new IxvonorDbContext(connectionString))
                {
                    // When several active rows exist for the type, the one with the highest
                    // LogicalRef is used.
                    var opKriter = context.EvrakTipiKriterler
                        .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.Fire && x.Aktif)
                        .OrderByDescending(x => x.LogicalRef)
                        .FirstOrDefault();

                    if (opKriter != null && !string.IsNullOrWhiteSpace(opKriter.DepoEkKriter))
                        depoEkKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(opKriter.DepoEkKriter, "DepoEkKriter");
                }

                // Operasyon kriteri yoksa seçili sezonun parametresinden oku
                if (SeciliSezon != null && string.IsNullOrWhiteSpace(depoEkKriter))
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        var sezonParametre = context.Set<IxvonorSezonParametreleri>()
                            .FirstOrDefault(sp => sp.Kodu == SeciliSezon.DisplayText &&
                                                   sp.EvrakTipi == NorveliaVeLogoEvrakTipi.Fire &&
                                                   sp.Aktif);
                        if (sezonParametre != null && !string.IsNullOrWhiteSpace(sezonParametre.DepoEkKriter))
                            depoEkKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sezonParametre.DepoEkKriter, "DepoEkKriter");
                    }
                }

                // Depolar VIEW'dan direkt SQL ile çek (Entity Framework 6 uyumlu)
                var depolar = new List<IxvonorAdresler>();
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string depolarQuery = IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle($@"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}" + @" ORDER BY DEPOADI ASC", depoEkKriter);
                    using (SqlCommand cmd = new SqlCommand(depolarQuery, conn))
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The view's LOGICALREF is stored as both LogicalRef and DepoId,
                                // and DEPONO as both a number and the Code text. Aktif is set to
                                // true by hand because the view has no such column.
                                depolar.Add(new IxvonorAdresler
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    DepoId = Convert.ToInt32(reader["LOGICALREF"]),
                                    DepoNo = Convert.ToInt32(reader["DEPONO"]),
                                    DepoAdi = reader["DEPOADI"]?.ToString(),
                                    Code = reader["DEPONO"]?.ToString(),
                                    Aktif = true
                                });
                            }
                        }
                    }
                }

                // Lookup verilerini EF6 ile çek
                if (SeciliSezon != null)
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // Seleler - EF6 ile
                        var seleler = context.Set<IxvonorSeleler>().Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();

                        // Transpaletler - EF6 ile
                        var transpaletler = context.Set<IxvonorTransPaletler>().Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();

                        // Paletler - EF6 ile
                        var paletler = context.Set<IxvonorPaletler>().Where(x => x.Aktif).OrderBy(x => x.Agirlik).ToList();

                        // Bolgeler - EF6 ile
                        var bolgeler = context.Set<IxvonorBolgeler>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Kaliteler - EF6 ile
                        var kaliteler = context.Set<IxvonorKaliteKodlari>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Vardiyalar - EF6 ile
                        var vardiyalar = context.Set<IxvonorVardiyalar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Cesitler - EF6 ile (SeciliSezon.LogicalRef filter)
                        var cesitler = context.Set<IxvonorCesitler>().Where(x => x.Aktif && x.SezonId == SeciliSezon.LogicalRef).OrderBy(x => x.Kodu).ToList();

                        // GgnLotNolar - EF6 ile
                        var ggnLotNolar = context.Set<IxvonorGgnLotNolar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // LojistikFirmalari - EF6 ile
                        var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Plakalar - EF6 ile
                        var plakalar = context.Set<IxvonorPlakalar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();

                        // Ureticiler - direkt SQL
                        var allUreticiler = new List<MusteriDisplayItem>();
                        // Producers are queried again here with the same criterion as
                        // LoadUreticiler, but _cachedUreticiler is not updated.
                        using (SqlConnection conn = new SqlConnection(connectionString))
                        {
                            conn.Open();
                            string ureticiQuery = IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle($@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}" + @" ORDER BY UNVAN", UreticiEkKriteriOku());
                            using (SqlCommand cmd = new SqlCommand(ureticiQuery, conn))
                            {
                                using (SqlDataReader reader = cmd.ExecuteReader())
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
                        }

                        // Only the region cache is refreshed here. The plates loaded below are all
                        // active plates of every firm, while _cachedPlakalar keeps what
                        // LoadPlakalar last stored.
                        _cachedBolgeler = bolgeler;

                        // The flags are raised before the refill so the null written during Clear
                        // is ignored, and the automatic selections trigger neither a filter nor
                        // the GGN choice.
                        _isFilteringBolgeler = true;
                        _isFilteringUreticiler = true;
                        _isFilteringPlakalar = true;
                        _isFilteringStoklar = true;

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Seleler
                            Seleler.Clear();
                            foreach (var s in seleler)
                                Seleler.Add(s);
                            // Manuel filtreleme bloğu: Sadece 1 sele varsa otomatik seç
                            if (seleler.Count == 1)
                                SeciliSele = seleler[0];

                            // Transpaletler
                            Transpaletler.Clear();
                            foreach (var tp in transpaletler)
                                Transpaletler.Add(tp);
                            // Manuel filtreleme bloğu: Sadece 1 tp varsa otomatik seç
                            if (transpaletler.Count == 1)
                                SeciliTranspalet = transpaletler[0];

                            // Paletler
                            Paletler.Clear();
                            foreach (var p in paletler)
                                Paletler.Add(p);
                            // Manuel filtreleme bloğu: Sadece 1 palet varsa otomatik seç
                            if (paletler.Count == 1)
                                SeciliPalet = paletler[0];

                            // Depolar
                            Depolar.Clear();
                            foreach (var d in depolar)
                                Depolar.Add(d);
                            // Manuel filtreleme bloğu: Sadece 1 depo varsa otomatik seç
                            if (depolar.Count == 1)
                                SeciliDepo = depolar[0];

                            // Bolgeler
                            Bolgeler.Clear();
                            foreach (var b in bolgeler)
                                Bolgeler.Add(b);
                            // Manuel filtreleme bloğu: Sadece 1 bölge varsa otomatik seç
                            if (bolgeler.Count == 1)
                                SeciliBolge = bolgeler[0];

                            // Kaliteler
                            Kaliteler.Clear();
                            foreach (var k in kaliteler)
                                Kaliteler.Add(k);
                            // Manuel filtreleme bloğu: Sadece 1 kalite varsa otomatik seç
                            if (kaliteler.Count == 1)
                                SeciliKalite = kaliteler[0];

                            // Vardiyalar
                            Vardiyalar.Clear();
                            foreach (var v in vardiyalar)
                                Vardiyalar.Add(v);
                            // Manuel filtreleme bloğu: Sadece 1 vardiya varsa otomatik seç
                            if (vardiyalar.Count == 1)
                                SeciliVardiya = vardiyalar[0];
                            // VARDİYA OTOMATİĞİ: bulunduğu saat aralığına gelen seçilir
                            {
                                // Runs after the single-item selection, so a non-null result from
                                // the current time wins over it.
                                var sv = IXVONOR.WPF.Helpers.VardiyaYardimcisi.SecVardiya(Vardiyalar);
                                if (sv != null) SeciliVardiya = sv;
                            }

                            // Cesitler
                            Cesitler.Clear();
                            foreach (var c in cesitler)
                                Cesitler.Add(c);
                            // Manuel filtreleme bloğu: Sadece 1 çeşit varsa otomatik seç
                            if (cesitler.Count == 1)
                                SeciliCesit = cesitler[0];

                            // GgnLotNolar
                            GgnLotNolar.Clear();
                            foreach (var g in ggnLotNolar)
                                GgnLotNolar.Add(g);
                            // Manuel filtreleme bloğu: Sadece 1 GGN varsa otomatik seç
                            if (ggnLotNolar.Count == 1)
                                SeciliGgnLotNo = ggnLotNolar[0];

                            // LojistikFirmalari
                            LojistikFirmalari.Clear();
                            foreach (var lf in lojistikFirmalari)
                                LojistikFirmalari.Add(lf);
                            // Manuel filtreleme bloğu: Sadece 1 lojistik firma varsa otomatik seç
                            if (lojistikFirmalari.Count == 1)
                                SeciliLojistikFirma = lojistikFirmalari[0];

                            // Plakalar
                            Plakalar.Clear();
                            foreach (var pl in plakalar)
                                Plakalar.Add(pl);
                            // Manuel filtreleme bloğu: Sadece 1 plaka varsa otomatik seç
                            if (plakalar.Count == 1)
                                SeciliPlaka = plakalar[0];

                            // Üreticiler
                            Ureticiler.Clear();
                            foreach (var u in allUreticiler)
                                Ureticiler.Add(u);
                            // Manuel filtreleme bloğu: Sadece 1 üretici varsa otomatik seç
                            if (allUreticiler.Count == 1)
                                SeciliUretici = allUreticiler[0];
                        });

                        // The flags are lowered after the dispatcher call returns, so every
                        // selection made inside it has already been handled.
                        _isFilteringBolgeler = false;
                        _isFilteringUreticiler = false;
                        _isFilteringPlakalar = false;
                        _isFilteringStoklar = false;

                        StatusMessage = $"Lookup verileri yüklendi: Seleler={seleler.Count}, Transpaletler={transpaletler.Count}, Paletler={paletler.Count}, Depolar={depolar.Count}, Bolgeler={bolgeler.Count}, Kaliteler={kaliteler.Count}";
                    }
                }
            }
            catch (Exception ex)
            {
                // The error ends the load, and collections that were not refilled keep their old
                // items.
                StatusMessage = $"Lookup yükleme hatası: {ex.Message}";
            }
        }

        /// <summary>
        /// Refreshes only the logistics firm list. Unlike LoadLookupVerileri, it makes no automatic
        /// selection and does not reload plates.
        /// </summary>
        public void LoadLojistikFirmalariOnly()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                    return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var lojistikFirmalari = context.Set<IxvonorLojistikFirmasi>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                    
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        LojistikFirmalari.Clear();
                        foreach (var lf in lojistikFirmalari)
                            LojistikFirmalari.Add(lf);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refreshes only the GGN list, with no automatic selection and no producer-based GGN
        /// choice.
        /// </summary>
        public void LoadGgnLotNolarOnly()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                    return;

                using (var context = new IxvonorDbContext(connectionString))
                {
                    var ggnLotNolar = context.Set<IxvonorGgnLotNolar>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                    
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        GgnLotNolar.Clear();
                        foreach (var g in ggnLotNolar)
                            GgnLotNolar.Add(g);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        public void LoadPartiler()
        {
            try
            {
                // With no stock there are no lots, so the list is emptied and SeciliParti keeps
                // whatever it held.
                if (SeciliStok == null)
                {
                    Partiler.Clear();
                    return;
                }

                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Lists the active lots of the selected stock ordered by lot code. A single
                    // lot is selected automatically; with more, the previous selection stays.
                    var partiler = context.Set<IxvonorPartiler>()
                        .Where(p => p.StokId == SeciliStok.LogicalRef && p.Aktif)
                        .OrderBy(p => p.PartiKodu)
                        .ToList();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Partiler.Clear();
                        foreach (var parti in partiler)
                            Partiler.Add(parti);

                        // Manuel filtreleme bloğu: Sadece 1 parti varsa otomatik seç
                        if (partiler.Count == 1)
                            SeciliParti = partiler[0];
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        private void LoadBirimler()
        {
            try
            {
                // Units belong to a stock, so no stock means an empty unit list.
                if (SeciliStok == null)
                {
                    Birimler.Clear();
                    return;
                }

                string connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var birimler = new List<StokBirimDto>();

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    string query = $@"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} WHERE STOKID = @StokRef ORDER BY SIRANO ASC";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // The stock reference is sent as a parameter, while the firm number is
                        // part of the view name.
                        cmd.Parameters.AddWithValue("@StokRef", SeciliStok.LogicalRef);

                        using (SqlDataReader reader = cmd.ExecuteReader())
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

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Birimler.Clear();
                            foreach (var birim in birimler)
                                Birimler.Add(birim);

                            // İlk birim (SIRANO'ya göre) varsayılan seçilir
                            if (birimler.Count > 0)
                                SeciliBirim = birimler[0];
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void LoadPlakalar()
        {
            try
            {
                // With no firm selected, both the list and the cache are emptied, and
                // FiltrelePlakalar then returns early.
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

                    // The cache holds only this firm's plates, so PlakaArama searches within the
                    // chosen firm.
                    _cachedPlakalar = plakalar;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Plakalar.Clear();
                        foreach (var plaka in plakalar)
                            Plakalar.Add(plaka);

                        if (plakalar.Count == 1)
                            SeciliPlaka = plakalar[0];
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        private void UygulaTarihFiltresi()
        {
            DateTime bugun = DateTime.Today;

            // BuHafta starts on Sunday, because DayOfWeek counts Sunday as 0; on a Wednesday (3)
            // the start is three days back. Son2Gun covers yesterday and today, and Son15Gun
            // covers today plus the 14 days before it. Every preset ends at today
            // 23:59:59.9999999.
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
                    var gun = (int)bugun.DayOfWeek;
                    var haftanBaslangici = bugun.AddDays(-gun);
                    _tarihFiltreBaslangic = haftanBaslangici;
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
                case "Son15Gun":
                    _tarihFiltreBaslangic = bugun.AddDays(-14);
                    _tarihFiltreBitis = bugun.AddDays(1).AddTicks(-1);
                    break;
            }

            OnPropertyChanged(nameof(TarihFiltreBaslangic));
            OnPropertyChanged(nameof(TarihFiltreBitis));
            // The grid is reloaded for the new range, with no season filter.
            LoadHareketOzeti();
        }

        /// <summary>
        /// Fills the grid with every movement of EVRAKTIPI 24 dated within the filter range, newest
        /// entry first, for all seasons. Each row is mapped to a HareketOzeti, and the new
        /// collection is assigned on the UI thread, which also recomputes the totals. Any failure
        /// leaves the grid as it was.
        /// </summary>
        private void LoadHareketOzeti()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                var hareketler = new List<HareketOzeti>();

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Sezon filtresi kullanılmıyor - her zaman tüm kayıtlar gösterilir
                    string sezonFilter = "";

                    string query = string.Format(@"
                        SELECT h.LOGICALREF, h.STOKID, h.DEPOID, h.ADRESID, h.SELEID, h.SELESAYISI, h.DARA,
                            h.PALETID, h.TRANSPALETID, h.BOLGEID, h.KALITEID, h.MAKINEID, h.VARDIYAID, h.GGNLOTNOID,
                            h.CESITID, h.URETICIID, h.PLAKAID, h.LOJISTIKFIRMAID, h.PARTIID, h.MIKTAR, h.BELGENO, h.ACIKLAMA,
                            h.AKTARILDI, h.SILINIDIMI, h.SEZON, s.STOKKODU, s.STOKADI, h.BIRIMKODU AS Birim, h.ETIKETNUMARASI, h.NETAGIRLIK, h.BRUTAGIRLIK
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{0} s ON h.STOKID = s.LOGICALREF
                        WHERE h.EVRAKTIPI = 24 AND h.TARIH BETWEEN @Baslangic AND @Bitis {1}
                        ORDER BY h.KAYITZAMANI DESC",
                        CurrentUserSession.SeciliFirmaNo ?? 126, sezonFilter);

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@Baslangic", TarihFiltreBaslangic);
                        // Sent as DateTime2 because a plain datetime parameter would be rounded to
                        // SQL Server datetime precision, turning 23:59:59.9999999 into the next
                        // midnight.
                        cmd.Parameters.Add("@Bitis", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
                        if (SeciliStok != null)
                            cmd.Parameters.AddWithValue("@StokId", SeciliStok.LogicalRef);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A nullable ID read with "as int?" becomes null for DBNull, and
                                // also for any value not boxed as int. A deleted flag stored as
                                // DBNull counts as not deleted, and a null unit text becomes
                                // "ADET".
                                var hareket = new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                    StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                    DepoId = reader["DEPOID"] as int?,
                                    AdresId = reader["ADRESID"] as int?,
                                    SeleId = reader["SELEID"] as int?,
                                    SeleSayisi = reader["SELESAYISI"] as int?,
                                    Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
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
                                    Miktar = Convert.ToDouble(reader["MIKTAR"] ?? 0),
                                    BelgeNo = reader["BELGENO"]?.ToString() ?? "",
                                    Aciklama = reader["ACIKLAMA"]?.ToString() ?? "",
                                    Aktarildi = Convert.ToBoolean(reader["AKTARILDI"] ?? false),
                                    Silindi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                    Sezon = reader["SEZON"]?.ToString() ?? "",
                                    StokKodu = reader["STOKKODU"]?.ToString() ?? "",
                                    StokAdi = reader["STOKADI"]?.ToString() ?? "",
                                    EtiketNumarasi = reader["ETIKETNUMARASI"]?.ToString() ?? "",
                                    NetAgirlik = Convert.ToDouble(reader["NETAGIRLIK"] ?? 0),
                                    Birim = reader["Birim"]?.ToString() ?? "ADET",
                                    BrutAgirlik = Convert.ToDouble(reader["BRUTAGIRLIK"] ?? 0),
                                    HareketSayisi = 1
                                };
                                hareketler.Add(hareket);
                            }
                        }

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // A new collection goes through the setter, which recomputes the
                            // totals.
                            HareketOzetiListesi = new ObservableCollection<HareketOzeti>(hareketler);
                            OnPropertyChanged(nameof(HareketOzetiListesi));
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private async void TerazidenOku()
        {
            // A deleted selected row cannot be reweighed. A stock and a positive miktar are also
            // required before the port is opened.
            if (SeciliHareketSilindiUyar("teraziden okuma")) return;

            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Seçilmedi", "Tartım yapmadan önce tartacağınız stoğu seçmelisiniz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Tartım yapmadan önce 0'dan büyük bir miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                // The port name comes from the user session. Without one, the read stops before
                // the port is touched.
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
                    // The scale is read as 9600 baud, 8 data bits, no parity and 1 stop bit, in
                    // ASCII. ReadLine throws TimeoutException when no complete line arrives within
                    // 500 ms, and the catch below reports that in the status line.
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
                        if (!sp.IsOpen)
                            sp.Open();
                    }
                    catch (Exception ex)
                    {
                        // Errors are reported through the dispatcher because this code runs on a
                        // worker thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            BilgiMesajWindow.Goster("Terazi Bağlantı Hatası",
                                "Teraziye bağlanırken hata oluştu:\n\n" + ex.Message + "\n\nPort: " + portName +
                                "\n\nLütfen terazinin açık olduğunu ve bağlantı kablolarının takılı olduğunu kontrol edin.",
                                BilgiMesajWindow.BilgiTipi.Uyari);
                            StatusMessage = "Hata: Teraziye bağlanılamadı - " + ex.Message;
                            TeraziOkuyor = false;
                        });
                        return;
                    }

                    try
                    {
                        int denemeSayisi = 0;
                        // Allows up to 30 non-blank lines with a 1-second pause after each one.
                        // Lines that do not parse still count toward the 30. Blank lines count for
                        // nothing and get no pause.
                        while (denemeSayisi < 30)
                        {
                            string satir = sp.ReadLine();
                            if (!string.IsNullOrWhiteSpace(satir))
                            {
                                double? deger = ParseTeraziDegeri(satir);
                                if (deger.HasValue)
                                {
                                    sonUcOlcum.Add(deger.Value);
                                    // Only the last three readings are kept. Each new value pushes
                                    // out the oldest.
                                    if (sonUcOlcum.Count > 3)
                                        sonUcOlcum.RemoveAt(0);

                                    // Son üç ölçüm sabitse tartım tamam
                                    if (sonUcOlcum.Count == 3 &&
                                        Math.Abs(sonUcOlcum[0] - sonUcOlcum[1]) < 0.01 &&
                                        Math.Abs(sonUcOlcum[1] - sonUcOlcum[2]) < 0.01)
                                    {
                                        // Three readings that each differ by less than 0.01 from
                                        // the previous one count as stable, and the newest is
                                        // used. For example, 12.40, 12.45, 12.40 keeps waiting,
                                        // while 12.40, 12.40, 12.40 is accepted as 12.40.
                                        double sonuc = sonUcOlcum[2];
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // A stable reading of 0 or less is rejected. The brut
                                            // stays unchanged and TeraziOkundu becomes false.
                                            if (sonuc <= 0)
                                            {
                                                TeraziOkundu = false;
                                                StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                                BilgiMesajWindow.Goster("Geçersiz Tartım",
                                                    "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                    BilgiMesajWindow.BilgiTipi.Uyari);
                                                return;
                                            }
                                            // TeraziOkuyor is still true here, so the BrutAgirlik
                                            // setter does not set the manual flag; the next line
                                            // then makes it false.
                                            BrutAgirlik = sonuc;
                                            IsManuelKayit = false;
                                            TeraziOkundu = true;
                                            StatusMessage = $"Tartım tamamlandı: {sonuc:F2} kg";
                                        });
                                        // Returning from the worker delegate ends the read. The
                                        // finally block closes the port.
                                        return;
                                    }
                                }
                                denemeSayisi++;
                                await Task.Delay(1000);
                            }

                            // Reached on the 30th counted line without a stable reading. The brut
                            // stays unchanged.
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
                            StatusMessage = "Hata: " + ex.Message;
                        });
                    }
                    finally
                    {
                        // The port is closed on every path once it was opened, so the next read
                        // can open it again.
                        if (sp.IsOpen)
                            sp.Close();
                    }
                });
            }
            finally
            {
                // Clearing the flag here re-enables the read command once the worker finishes.
                TeraziOkuyor = false;
            }
        }

        /// <summary>
        /// Returns the first token of the fourth comma-separated field, or null when the line does
        /// not have that shape. For "A,B,C, 12.50 kg" it returns 12.50. The value is parsed with
        /// the invariant culture, so the decimal separator is a dot.
        /// </summary>
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                // Ağırlık virgülle ayrılmış 4. alandadır
                var parcalar = message.Split(',');
                // A line with fewer than four comma-separated fields gives null. A fourth field
                // that is blank makes the token array empty, and the index exception is caught, so
                // that also gives null.
                if (parcalar.Length >= 4 &&
                    double.TryParse(parcalar[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double deger))
                    return deger;
            }
            catch
            {
            }
            return null;
        }

        private void HesaplaAgirlik()
        {
            // Writes the backing field directly, so neither IsManuelKayit nor the reverse
            // calculation is triggered. EtkinSeleSayisi may cost one database query the first time
            // for each season.
            _netAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Net(BrutAgirlik, Miktar, HesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(NetAgirlik));
        }

        /// <summary>Sele sayısı net hesaba dahil mi (sezon parametresi, sezon başına bir kez okunur).</summary>
        private bool SeleNetDahilMi()
        {
            // With no season, the sele count always counts toward net.
            int? sezonRef = SeciliSezon?.LogicalRef;
            if (!sezonRef.HasValue)
                return true;

            if (_seleNetSezonRef == sezonRef)
                return _seleNetHesabaDahil;

            // The flag is reset to true before the query, so a missing row or a failed query
            // leaves it true. Either way, the result is cached for this season and not read again.
            _seleNetHesabaDahil = true;
            try
            {
                using (SqlConnection conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Reads the newest active fire-type parameter row for the trimmed season code.
                    // The setting counts as on only when it casts to 1.
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.Fire);
                        object sonuc = cmd.ExecuteScalar();
                        if (sonuc != null && sonuc != DBNull.Value)
                            _seleNetHesabaDahil = Convert.ToInt32(sonuc) == 1;
                    }
                }
            }
            catch (Exception)
            {
            }

            _seleNetSezonRef = sezonRef;
            return _seleNetHesabaDahil;
        }

        /// <summary>
        /// When the season turns the setting off, the net helper receives 1 instead of the real
        /// count. For example, SeleSayisi 5 is passed as 1.
        /// </summary>
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        private string UreticiEkKriteriOku()
        {
            try
            {
                // Without a season there is no producer criterion, and the query runs without one.
                if (SeciliSezon == null)
                    return null;

                using (SqlConnection conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Only rows with a non-empty criterion are considered, and the newest one
                    // wins. No row gives a null criterion after Temizle.
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.Fire);
                        return IXVONOR.WPF.Services.KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter");
                    }
                }
            }
            catch (Exception)
            {
                // A failed read also means no extra criterion, so every producer from the view is
                // listed.
                return null;
            }
        }

        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            try
            {
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (SqlConnection conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // PAYDA4 comes from the stock view, with 0 used when the column is NULL.
                    using (SqlCommand cmd = new SqlCommand($"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{firmaNo} WHERE LOGICALREF = @Ref", conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        // A missing stock row makes ExecuteScalar return null, which is taken as
                        // 0.
                        double payda4 = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        // Only a positive value is applied, cut to an integer: 12.0 gives 12 and
                        // 2.7 gives 2. Zero leaves SeleSayisi unchanged.
                        if (payda4 > 0)
                            SeleSayisi = (int)payda4;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void HesaplaAgirlikTers()
        {
            // Works out brut from the typed net with the same inputs as HesaplaAgirlik. The
            // backing field is written directly, so the BrutAgirlik setter, with its own
            // recalculation and manual flag, is bypassed.
            _brutAgirlik = IXVONOR.Core.Helpers.NetAgirlikHesabi.Brut(NetAgirlik, Miktar, HesaplananDara, EtkinSeleSayisi,
                SeciliPalet?.Agirlik ?? 0, SeciliTranspalet?.Agirlik ?? 0);
            OnPropertyChanged(nameof(BrutAgirlik));
        }

        private void TanimEkle(string tip)
        {
            // The quick-add dialog receives the season ref, LoadLookupVerileri to reload lists
            // after an add, and a callback that writes its messages to the status line.
            IXVONOR.WPF.Helpers.TanimHizliEkle.Ac(tip, SeciliSezon?.LogicalRef, LoadLookupVerileri, m =>
            {
                StatusMessage = m;
            });
        }

        /// <summary>
        /// Set by any HesaplananDara write made outside DarayiKoddanAyarla, and cleared by
        /// FormuTemizle and at the start of loading a row's dara.
        /// </summary>
        private bool _daraManuelGirildi = false; // Kullanıcı darayı elle değiştirdi mi?
        private bool _daraKoddanAyarlaniyor = false; // HesaplananDara'yı kod ayarlıyor

        /// <summary>
        /// Stok listeden seçilmeden ve depo seçilmeden kayıt/yazdırma yapılamaz.
        /// </summary>
        private bool StokVeDepoZorunluUyar()
        {
            // Returns true when the action must stop. Callers return at once on true.
            if (!IsStockSelected)
            {
                BilgiMesajWindow.Goster("Stok Zorunlu", "Kayıt için listeden VAR OLAN bir stok seçmelisiniz (elle yazılıp seçilmeyen kod kabul edilmez).", BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (SeciliDepo == null)
            {
                BilgiMesajWindow.Goster("Depo Zorunlu", "Kayıt için bir depo seçmelisiniz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>Miktar ve brüt ağırlık sıfır/negatif olarak kaydedilemez.</summary>
        private bool TartimZorunluUyar()
        {
            // Returns true to block. It is checked before printing only; Guncelle does not call
            // it.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Etiket yazdırmadan önce 0'dan büyük bir miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            if (BrutAgirlik <= 0)
            {
                BilgiMesajWindow.Goster("Geçersiz Ağırlık", "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seçili hareket silinmişse kullanıcıya gösterilir ve işlem yapılmaz.
        /// </summary>
        private bool SeciliHareketSilindiUyar(string islem)
        {
            // Returns true and warns when the selected grid row is deleted. With no selection,
            // nothing is blocked.
            if (SelectedHareketOzeti != null && SelectedHareketOzeti.Silindi)
            {
                BilgiMesajWindow.Goster(
                    "Silinmiş Etiket",
                    $"Bu etiket silinmiş; {islem} işlemi yapılamaz.\n\nSilinmiş bir etiket güncellenemez, yeniden tartılamaz veya yazdırılamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the form back to the selected movement. The checks run in order: a selected row,
        /// the row not deleted, stock and depot present, then document number, unit and field
        /// confirmation. The record is then loaded by LogicalRef and refused if it is transferred
        /// or locked. On success it is saved, logged and reloaded, and the form returns to
        /// new-record mode.
        /// </summary>
        private void Guncelle()
        {
            if (SelectedHareketOzeti == null)
            {
                BilgiMesajWindow.Goster("Kayıt Seçilmedi", "Güncellenecek hareket seçilmedi. Listeden bir hareket seçip tekrar deneyin.", BilgiMesajWindow.BilgiTipi.Uyari);
                StatusMessage = "Lütfen güncellemek için bir hareket seçin.";
                return;
            }
            if (SeciliHareketSilindiUyar("güncelleme")) return;
            if (StokVeDepoZorunluUyar()) return;
            if (!ValidateAndConfirmAlanlar("Güncelle")) return;

            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // The record is read fresh, so a row deleted or changed since the grid loaded
                    // is caught here.
                    var hareket = context.Set<IxvonorHareketler>().FirstOrDefault(h => h.LogicalRef == SelectedHareketOzeti.LogicalRef);
                    if (hareket == null)
                    {
                        BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Güncellenecek hareket veritabanında bulunamadı. Liste yenilenip tekrar deneyin.", BilgiMesajWindow.BilgiTipi.Uyari);
                        StatusMessage = "Hareket bulunamadı.";
                        return;
                    }

                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        BilgiMesajWindow.Goster(
                            "Kayıt Güncellenemez",
                            hareket.Aktarildi
                                ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                                : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // ORJ = terazi ölçümü — bir kez kaydedilir.
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // The first time either original weight is 0, the stored net and brut are
                        // copied before being overwritten. For example, a record at net 20 and
                        // brut 22 gets OrjNet 20 and OrjBrut 22, and later updates keep them.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    // Stock, unit and depot keep their stored values when nothing is selected,
                    // while most other lookup IDs are overwritten, with null when not selected.
                    hareket.StokId = SeciliStok?.LogicalRef ?? hareket.StokId;
                    hareket.StokKodu = SeciliStok?.StokKodu ?? hareket.StokKodu;
                    hareket.StokAdi = SeciliStok?.StokAdi ?? hareket.StokAdi;
                    hareket.Miktar = Miktar;
                    hareket.SeleSayisi = SeleSayisi;
                    hareket.Dara = HesaplananDara;
                    hareket.BirimId = SeciliBirim?.LogicalRef ?? hareket.BirimId;
                    hareket.BirimKodu = SeciliBirim?.BirimKodu ?? hareket.BirimKodu;
                    hareket.NetAgirlik = NetAgirlik;
                    hareket.BrutAgirlik = BrutAgirlik;
                    hareket.PaletAgirlik = SeciliPalet?.Agirlik ?? 0;
                    hareket.TransPaletAgirlik = SeciliTranspalet?.Agirlik ?? 0;
                    hareket.DepoId = SeciliDepo?.LogicalRef ?? hareket.DepoId;
                    hareket.DepoNo = SeciliDepo?.DepoNo ?? hareket.DepoNo;
                    hareket.BolgeId = SeciliBolge?.LogicalRef;
                    hareket.KaliteId = SeciliKalite?.LogicalRef;
                    hareket.VardiyaId = SeciliVardiya?.LogicalRef;
                    // The numeric shift is parsed from the shift code. A non-numeric code or no
                    // shift stores 0.
                    hareket.Vardiya = SeciliVardiya?.Kodu != null && int.TryParse(SeciliVardiya.Kodu, out var v) ? v : 0;
                    hareket.VardiyaKodu = SeciliVardiya?.Kodu;
                    hareket.CesitId = SeciliCesit?.LogicalRef;
                    hareket.GgnLotNoId = SeciliGgnLotNo?.LogicalRef;
                    hareket.PartiId = SeciliParti?.LogicalRef;
                    // Üretici seçilmemişse kayıttaki negatif üretici ref'i korunur
                    if (!(SeciliUretici == null && hareket.UreticiId < 0))
                        hareket.UreticiId = SeciliUretici?.LogicalRef;
                    hareket.SeleId = SeciliSele?.LogicalRef;
                    hareket.PaletId = SeciliPalet?.LogicalRef;
                    hareket.TransPaletId = SeciliTranspalet?.LogicalRef;
                    hareket.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef;
                    hareket.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu;
                    hareket.PlakaId = SeciliPlaka?.LogicalRef;
                    hareket.SezonId = SeciliSezon?.LogicalRef;
                    hareket.Sezon = SeciliSezon?.DisplayText;
                    hareket.Aciklama = Aciklama;
                    hareket.BelgeNo = BelgeNo;
                    hareket.GuncellemeZamani = DateTime.Now;
                    // 0 is stored when the session has no user.
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // The action log and the grid reload run only after a successful save. An
                    // exception goes to the catch below and the form stays as it is.
                    context.SaveChanges();

                    // LOG KUTUSU — kim, hangi etikete, ne yaptı
                    IXVONOR.WPF.Services.LogServisi.Aksiyon(
                        "FireCikis", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, hareket.EtiketNumarasi,
                        $"Hareket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

                    StatusMessage = "Hareket başarıyla güncellendi.";
                    // Reloads with the date filter but no season filter, through the same loader
                    // as the date presets.
                    LoadHareketOzeti();

                    // Ekranı yeni kayıt için serbest bırak
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // The whole form is cleared, so the next weighing starts empty apart from the
                    // lookup lists and the time-based shift.
                    FormuTemizle();
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Güncelleme Hatası", "Kayıt güncellenemedi:\n\n" + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
                StatusMessage = "Güncelleme hatası: " + ex.Message;
            }
        }

        private void GgnLotNoEkle()
        {
            try
            {
                var window = new GgnLotNoEkleWindow();
                // The dialog is given the current producer's code and title, which may be null.
                var viewModel = new GgnLotNoEkleViewModel(_seciliUretici?.Kodu, _seciliUretici?.Unvan);
                window.DataContext = viewModel;
                window.ShowDialog();

                // Refresh lookup data to include new GGN Lot No
                LoadLookupVerileri();

                // Newly added GGN Lot No is selected in the combobox immediately
                if (viewModel.SecilecekLogicalRef.HasValue)
                {
                    // The new GGN is selected only if the dialog reports its ref and the ref
                    // exists in the reloaded list.
                    var yeniGgn = GgnLotNolar?.FirstOrDefault(g => g.LogicalRef == viewModel.SecilecekLogicalRef.Value);
                    if (yeniGgn != null) SeciliGgnLotNo = yeniGgn;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void SeleEkle()
        {
            try
            {
                var window = new SeleEditView();
                var viewModel = new SeleEditViewModel();
                window.DataContext = viewModel;
                window.ShowDialog();

                // Refresh lookup data to include new Sele
                LoadLookupVerileri();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        private void PartiEkle()
        {
            try
            {
                // Lots belong to a stock, so the dialog needs one. Without it, only a status
                // message is shown.
                if (SeciliStok == null)
                {
                    StatusMessage = "Hata: Önce bir stok seçmelisiniz.";
                    return;
                }

                var window = new PartiEkleWindow();
                var viewModel = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                window.DataContext = viewModel;
                window.ShowDialog();

                // Only the lot list is reloaded; a single lot is then selected automatically.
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
                // Closes the first open FireCikisWindow. With none open, nothing happens.
                var window = System.Windows.Application.Current.Windows
                    .OfType<FireCikisWindow>()
                    .FirstOrDefault();
                window?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        // Kayıt öncesi kontrol: belge no, birim onayı ve alan kontrolü.
        // Eksik alan varsa kullanıcıya listelenir; devam etmek için onay gerekir.
        private bool ValidateAndConfirmAlanlar(string islemAdi)
        {
            // Three stages, in order: document number check, unit confirmation showing net and
            // brut, then the field check. A false from either of the first two stops the action
            // before the field check.
            if (!IXVONOR.WPF.Services.BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo)) return false;
            if (!BirimOnayWindow.Onayla(SeciliBirim?.BirimKodu,
                    $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return false;
            var ctx = new ValidationOnayViewModel();

            var miktarOk = Miktar > 0;
            // A miktar of 0 or less is listed as missing with an empty value; otherwise it is
            // shown with two decimals.
            ctx.Ekle("Miktar", miktarOk, miktarOk ? Miktar.ToString("N2") : "");
            ctx.Ekle("Sele", SeciliSele != null, SeciliSele?.DisplayText ?? "");
            ctx.Ekle("Transpalet", SeciliTranspalet != null, SeciliTranspalet?.DisplayText ?? "");
            ctx.Ekle("Palet", SeciliPalet != null, SeciliPalet?.DisplayText ?? "");
            ctx.Ekle("Depo", SeciliDepo != null, SeciliDepo?.DisplayText ?? "");
            ctx.Ekle("Bölge", SeciliBolge != null, SeciliBolge?.DisplayText ?? "");
            ctx.Ekle("Kalite", SeciliKalite != null, SeciliKalite?.DisplayText ?? "");
            ctx.Ekle("Vardiya", SeciliVardiya != null, SeciliVardiya?.DisplayText ?? "");
            ctx.Ekle("Çeşit", SeciliCesit != null, SeciliCesit?.DisplayText ?? "");
            ctx.Ekle("GGN Lot No", SeciliGgnLotNo != null, SeciliGgnLotNo?.DisplayText ?? "");
            ctx.Ekle("Parti", SeciliParti != null, SeciliParti?.DisplayText ?? "");
            ctx.Ekle("Üretici", SeciliUretici != null, SeciliUretici?.DisplayText ?? "");
            ctx.Ekle("Lojistik Firma", SeciliLojistikFirma != null, SeciliLojistikFirma?.DisplayText ?? "");
            ctx.Ekle("Plaka", SeciliPlaka != null, SeciliPlaka?.DisplayText ?? "");
            ctx.Ekle("Belge No", !string.IsNullOrWhiteSpace(BelgeNo), BelgeNo ?? "");

            // When every field is filled, no dialog is shown and the action goes ahead.
            if (ctx.TumuSeciliMi())
                return true;

            var window = new IXVONOR.WPF.Views.ValidationOnayWindow
            {
                DataContext = ctx,
                Title = islemAdi + " - Alan Kontrolü"
            };
            // The view model closes the window through this delegate, and DevamEt tells the caller
            // whether to continue.
            ctx.CloseWindow = () => window.Close();
            window.ShowDialog();
            return ctx.DevamEt;
        }

        private void EtiketYazdir()
        {
            // Çift yazdırma koruması: 3 sn içinde ikinci basış yok sayılır
            if ((DateTime.Now - _sonEtiketBasmaZamani).TotalSeconds < 3) return;
            // The time is recorded before the checks, so even an attempt blocked by a warning
            // opens a new 3-second window.
            _sonEtiketBasmaZamani = DateTime.Now;

            // Silinmiş etiket yazdırılamaz
            if (SeciliHareketSilindiUyar("etiket yazdırma")) return;

            // Stok ve depo zorunlu
            if (StokVeDepoZorunluUyar()) return;

            // Miktar ve brüt ağırlık 0'dan büyük olmalı
            if (TartimZorunluUyar()) return;
            try
            {
                // The document, unit and field confirmation runs last, after the stock, depot and
                // weight checks.
                if (!ValidateAndConfirmAlanlar("Etiket Yazdır")) return;
                var window = new FireCikisEtiketiWindow();
                // The label view model gets a copy of the current form: brut and net, the original
                // weights (falling back to the current ones when 0), every selection, the manual
                // flag and the record mode. The machine is passed as null.
                var viewModel = new FireCikisEtiketiViewModel(
                    SeciliStok,                      // Stok parametresi
                    Miktar,                          // Miktar
                    SeciliSele,                      // SeciliSele (Agirlik/DisplayText property'leri var)
                    SeciliTranspalet,                // SeciliTranspalet (Agirlik/DisplayText property'leri var)
                    SeciliPalet,                     // SeciliPalet (Agirlik/DisplayText property'leri var)
                    (SeciliSele?.Agirlik ?? 0),      // SeleAgirlik
                    (SeciliTranspalet?.Agirlik ?? 0), // TranspaletAgirlik
                    (SeciliPalet?.Agirlik ?? 0),     // PaletAgirlik
                    BrutAgirlik,                     // BrutAgirlik
                    NetAgirlik,                      // NetAgirlik
                    (OrjNet > 0 ? OrjNet : NetAgirlik), // OrjNet
                    (OrjBrut > 0 ? OrjBrut : BrutAgirlik), // OrjBrut
                    SeciliSezon?.DisplayText ?? "",  // Sezon
                    Aciklama,                        // Aciklama
                    BelgeNo,                         // BelgeNo
                    SeciliDepo,                      // SeciliDepo
                    SeciliBolge,                     // SeciliBolge
                    SeciliKalite,                    // SeciliKalite
                    null,                            // SeciliMakine
                    SeciliVardiya,                   // SeciliVardiya
                    SeciliCesit,                     // SeciliCesit
                    SeciliGgnLotNo,                  // SeciliGgnLotNo
                    SeciliParti,                     // SeciliParti
                    SeciliUretici,                   // SeciliUretici (MusteriDisplayItem)
                    SeciliLojistikFirma,             // SeciliLojistikFirma
                    SeciliPlaka,                     // SeciliPlaka
                    SeciliBirim,                     // SeciliBirim
                    IsManuelKayit,                   // IsManuelKayit
                    this.EtiketIslemModu,            // etiketIslemModu
                    this.MevcutEtiketNumarasi        // mevcutEtiketNumarasi
                );

                // Dara ve SeleSayisi'ni set et (kullanıcı elle değiştirmiş olabilir)
                viewModel.Dara = HesaplananDara;
                // Dara and sele count are set after construction because the constructor takes
                // neither.
                viewModel.SeleSayisi = SeleSayisi;

                // ViewModel'e callback ayarla - yazdırma sonrası hareket listesini yenile
                viewModel.OnKaydedildi = () =>
                {
                    // Günlük hareketler listesini yenile
                    LoadHareketler();
                    // This refresh uses LoadHareketler, which filters by the selected season as
                    // well as the date range.
                    StatusMessage = "Etiket kaydedildi ve günlük hareketler listesi güncellendi.";

                    // Yeni etiket kaydı için formu hazırla
                    EtiketIslemModu = EtiketIslemModu.YeniKayit;
                    MevcutEtiketNumarasi = null;
                    // Unlike FormuTemizle, this keeps the stock, lookups and dara for the next
                    // label.
                    YazdirSonrasiHazirla();
                };

                window.DataContext = viewModel;
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        // Formu tamamen temizler; lookup koleksiyonları korunur.
        private void FormuTemizle()
        {
            // The manual flag is cleared first so the zero dara is written. The sele set to null
            // below writes 0 again through the same path.
            _daraManuelGirildi = false;
            DarayiKoddanAyarla(0);   // formu temizle → dara sıfırlanır
            // Assigning a null stock is not ignored, because no filter is running. It empties the
            // lot and unit lists; the stock search text keeps its last value.
            SeciliStok = null;
            Miktar = 1;
            SeleSayisi = 1;
            SeciliSele = null;
            SeciliTranspalet = null;
            SeciliPalet = null;
            SeciliDepo = null;
            SeciliBolge = null;
            SeciliKalite = null;
            // The shift is set from the current time, not cleared.
            SeciliVardiya = VardiyaYardimcisi.SecVardiya(Vardiyalar);
            SeciliCesit = null;
            SeciliGgnLotNo = null;
            SeciliParti = null;
            SeciliUretici = null;
            SeciliLojistikFirma = null;
            SeciliPlaka = null;
            SeciliBirim = null;
            Aciklama = "";
            BelgeNo = "";
            // Brut and net are zeroed through their setters, which sets IsManuelKayit to true.
            BrutAgirlik = 0;
            NetAgirlik = 0;
            OrjNet = 0;
            OrjBrut = 0;
            // Clearing the grid selection also puts the screen back into new-record mode.
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// Etiket başarıyla yazdırıldıktan sonra yeni etiket basmaya hazır hale getirir.
        /// SEZON, DEPO, GGN LOT NO, PARTİ, ÜRETİCİ, LOJİSTİĞİ KORUR — günlük tartım
        /// hızını artırır.
        /// </summary>
        private void YazdirSonrasiHazirla()
        {
            // Only the per-weighing values are reset. Stock, dara, sele, palet, depot and every
            // other selection stay for the next label.
            Miktar = 1;
            SeleSayisi = 1;
            BrutAgirlik = 0;
            // Net is zeroed through its backing field so the NetAgirlik setter does not recompute
            // brut from it.
            _netAgirlik = 0;
            OnPropertyChanged(nameof(NetAgirlik));
            OrjNet = 0;
            OrjBrut = 0;
            SelectedHareketOzeti = null;
            TeraziOkundu = false;
        }

        /// <summary>
        /// KAYIT/GÜNCELLE PATTERN - YENİ KAYIT moda tam geçiş.
        /// EtiketIslemModu = YeniKayit ayarlanır + form sıfırlanır.
        /// </summary>
        private void YeniKayit()
        {
            EtiketIslemModu = EtiketIslemModu.YeniKayit;
            MevcutEtiketNumarasi = null;
            // FormuTemizle empties every selection first; the single-option lists below then get
            // their only item back.
            FormuTemizle();

            // Tek seçenekli lookup'ları otomatik doldur (DEPO/SELE/TRANSPALET/PALET/BOLGE/KALITE/
            // VARDIYA/CESIT/GGNLOTNO/LOJISTIK/PLAKA/URETICI).
            if (Depolar.Count == 1) SeciliDepo = Depolar[0];
            // Selecting the only sele sets the dara to its weight, because the manual flag was
            // just cleared.
            if (Seleler.Count == 1) SeciliSele = Seleler[0];
            if (Transpaletler.Count == 1) SeciliTranspalet = Transpaletler[0];
            if (Paletler.Count == 1) SeciliPalet = Paletler[0];
            if (Bolgeler.Count == 1) SeciliBolge = Bolgeler[0];
            if (Kaliteler.Count == 1) SeciliKalite = Kaliteler[0];
            if (Vardiyalar.Count == 1) SeciliVardiya = Vardiyalar[0];
            if (Cesitler.Count == 1) SeciliCesit = Cesitler[0];
            if (GgnLotNolar.Count == 1) SeciliGgnLotNo = GgnLotNolar[0];
            // Selecting the only firm reloads plates for that firm, so the plate check below looks
            // at that firm's plates.
            if (LojistikFirmalari.Count == 1) SeciliLojistikFirma = LojistikFirmalari[0];
            if (Plakalar.Count == 1) SeciliPlaka = Plakalar[0];
            if (Ureticiler.Count == 1) SeciliUretici = Ureticiler[0];

            StatusMessage = "Yeni kayıt moduna geçildi.";
        }

        /// <summary>
        /// Same row mapping as LoadHareketOzeti, but it filters by SEZONID when a season is
        /// selected and also reads that column. The collection is assigned on the calling thread,
        /// not through the dispatcher. The refresh command and the post-print callback use this
        /// loader, while the date presets, updates and deletes use LoadHareketOzeti.
        /// </summary>
        private void LoadHareketler()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                var hareketler = new List<HareketOzeti>();

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Sezon seçiliyse o sezonun hareketleri
                    string sezonFilter = SeciliSezon != null ? "AND h.SEZONID = @SezonId" : "";

                    string query = string.Format(@"
                        SELECT 
                            h.LOGICALREF,
                            h.STOKID,
                            h.DEPOID,
                            h.ADRESID,
                            h.SELEID,
                            h.SELESAYISI,
                            h.DARA,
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
                            h.SEZON,
                            s.STOKKODU,
                            s.STOKADI,
                            h.BIRIMKODU AS Birim,
                            h.ETIKETNUMARASI,
                            h.NETAGIRLIK,
                            h.BRUTAGIRLIK
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{0} s ON h.STOKID = s.LOGICALREF
                        WHERE h.EVRAKTIPI = 24
                        AND h.TARIH BETWEEN @Baslangic AND @Bitis
                        {1}
                        ORDER BY h.KAYITZAMANI DESC",
                        CurrentUserSession.SeciliFirmaNo ?? 126, sezonFilter);

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // Both bounds are sent as DateTime2 so the end-of-day tick is not rounded
                        // up to the next midnight.
                        cmd.Parameters.Add("@Baslangic", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBaslangic;
                        cmd.Parameters.Add("@Bitis", System.Data.SqlDbType.DateTime2).Value = TarihFiltreBitis;
                        if (SeciliSezon != null)
                            cmd.Parameters.AddWithValue("@SezonId", SeciliSezon.LogicalRef);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var hareket = new HareketOzeti
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"] ?? 0),
                                    StokId = Convert.ToInt32(reader["STOKID"] ?? 0),
                                    DepoId = reader["DEPOID"] as int?,
                                    AdresId = reader["ADRESID"] as int?,
                                    SeleId = reader["SELEID"] as int?,
                                    SeleSayisi = reader["SELESAYISI"] as int?,
                                    Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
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
                                    Miktar = Convert.ToDouble(reader["MIKTAR"] ?? 0),
                                    BelgeNo = reader["BELGENO"]?.ToString() ?? "",
                                    Aciklama = reader["ACIKLAMA"]?.ToString() ?? "",
                                    Aktarildi = Convert.ToBoolean(reader["AKTARILDI"] ?? false),
                                    Silindi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                    StokKodu = reader["STOKKODU"]?.ToString() ?? "",
                                    StokAdi = reader["STOKADI"]?.ToString() ?? "",
                                    EtiketNumarasi = reader["ETIKETNUMARASI"]?.ToString() ?? "",
                                    NetAgirlik = Convert.ToDouble(reader["NETAGIRLIK"] ?? 0),
                                    Birim = reader["Birim"]?.ToString() ?? "ADET",
                                    BrutAgirlik = Convert.ToDouble(reader["BRUTAGIRLIK"] ?? 0),
                                    Sezon = reader["SEZON"]?.ToString() ?? "",
                                    SezonId = reader["SEZONID"] as int?,
                                    HareketSayisi = 1
                                };
                                hareketler.Add(hareket);
                            }
                        }

                        // Assigning a new collection recomputes the totals through the setter.
                        HareketOzetiListesi = new ObservableCollection<HareketOzeti>(hareketler);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void HareketSil(HareketOzeti hareket)
        {
            // A transferred or already deleted row is refused before any confirmation is shown.
            if (hareket == null) return;

            // Aktarılmış hareket silinemez
            if (hareket.Aktarildi)
            {
                BilgiMesajWindow.Goster("Silinemez", "Aktarılmış (LOGO'ya gönderilmiş) etiket silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // İkinci basışa karşı erken kapı
            if (hareket.Silindi)
            {
                BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // Nothing is deleted unless the user confirms in the dialog.
            bool onay = OnayMesajWindow.Onayla(
                "Etiket Sil",
                $"'{hareket.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\n" +
                $"Stok: {hareket.StokKodu} - {hareket.StokAdi}\n" +
                $"Net: {hareket.NetAgirlik:N2} kg\n\n" +
                "Bu işlem geri alınamaz.",
                "EVET, SİL");

            if (!onay) return;

            // Deletion goes through HareketSilici. Only Basarisiz is reported as a failure, and then
            // the list is not reloaded.
            if (HareketSilici.Sil(hareket.LogicalRef) != SilmeSonucu.Basarisiz)
            {
                StatusMessage = $"Etiket {hareket.EtiketNumarasi} silindi.";
                // The grid reload runs without the season filter.
                LoadHareketOzeti();
            }
            else
            {
                BilgiMesajWindow.Goster("Silme Hatası", "Etiket silinemedi (aktarılmış veya zaten silinmiş olabilir).", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// One grid row, also used to copy a record back into the form. The loaders always set
        /// HareketSayisi to 1. The IDs are nullable because the columns can be NULL, and Silindi
        /// drives the totals and the deleted-row checks.
        /// </summary>
        public class HareketOzeti
        {
            public string StokKodu { get; set; }
            public string StokAdi { get; set; }
            public string Birim { get; set; }
            public string EtiketNumarasi { get; set; }
            public double NetAgirlik { get; set; }
            public double BrutAgirlik { get; set; }
            public int HareketSayisi { get; set; }
            public bool Aktarildi { get; set; }
            public bool Silindi { get; set; }
            public int LogicalRef { get; set; }
            public int StokId { get; set; }
            public int? DepoId { get; set; }
            public int? AdresId { get; set; }
            public int? SeleId { get; set; }
            public int? SeleSayisi { get; set; }
            public double Dara { get; set; }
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
        }
    }
}
