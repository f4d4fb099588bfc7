/*
 * Drives weighed stock-entry screens. Lookup lists are read from SQL Server off the UI thread; the
 * user picks stock, unit, batch, warehouse and reference values; a gross weight is read from a
 * serial scale or typed in, and net is kept as gross minus pallet and pallet-jack tare. Saving
 * inserts a row into IXVONOR_HAREKETLER through IxvonorDbContext and refreshes a summary grid
 * filtered by document type, customer and document number. Picking a grid row loads it back into
 * the form for update. Subclasses supply the document type, titles and required fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Tüm STOK-GİRİŞ ekranlarının ortak formu/ViewModel'i: stok+depo+parti seç → TERAZİDEN OKU →
    /// net/brüt/dara hesaplanır → kayıt <c>IXVONOR_HAREKETLER</c>'e yazılır ve etiket önizlemesi açılır.
    /// Farklar: evrak tipi, etiket başlığı, zorunlu alanlar, varsayılan birim — alt sınıflardan
    /// <see cref="EvrakTipiDeger"/>/<see cref="EvrakTipiKodu"/> ve sanal özellikler ezilerek verilir.
    /// </summary>
    public abstract class StokGirisFormuViewModel : BaseViewModel
    {
        // -------------------- ALT SINIFLARIN VERDİĞİ --------------------
        /// <summary>Bu ekranın kaydının yazılacağı evrak tipi.</summary>
        protected abstract NorveliaVeLogoEvrakTipi EvrakTipiDeger { get; }
        /// <summary>Log/aksiyon için evrak tipi kodu.</summary>
        protected abstract string EvrakTipiKodu { get; }
        /// <summary>Ekran başlığı (örn. "BURADAN GİRENLER").</summary>
        public abstract string Baslik { get; }

        /// <summary>Etiket çıktısındaki başlık (evrak tipine göre).</summary>
        public virtual string EtiketBaslik => EtiketBaslikHelper.Baslik((int)EvrakTipiDeger);
        /// <summary>
        /// Subtitle shown under the screen title; subclasses may override it with their own
        /// wording.
        /// </summary>
        public virtual string AltBaslik => "Tartımlı stok girişi: stok + depo + parti seçip teraziden okuyun; palet/transpalet darası düşülerek net hesaplanır.";
        /// <summary>True ise belge no boş bırakılamaz.</summary>
        public virtual bool BelgeNoZorunlu => false;
        /// <summary>True ise açıklama boş bırakılamaz.</summary>
        public virtual bool AciklamaZorunlu => false;
        /// <summary>True ise müşteri seçimi zorunlu.</summary>
        public virtual bool MusteriZorunlu => false;
        /// <summary>True ise sezon seçimi zorunlu.</summary>
        public virtual bool SezonZorunlu => false;
        /// <summary>
        /// Caption for the description field, also reused as the warning title and message text
        /// when Dogrula finds a required description empty.
        /// </summary>
        public virtual string AciklamaEtiketi => "Açıklama";
        /// <summary>
        /// Caption for the customer picker; the default text marks the customer as optional,
        /// matching MusteriZorunlu defaulting to false.
        /// </summary>
        public virtual string MusteriEtiketi => "Müşteri (opsiyonel — boş = serbest)";
        /// <summary>Kaydet'te tek etiket yazdırılsın mı? Yeni akışta false: parça parça kaydedilir, etiket belge etiketiyle verilir.</summary>
        protected virtual bool SatirBazliEtiketBas => true;
        /// <summary>Kaydet düğme metni — yeni akışta "SATIRI KAYDET".</summary>
        public virtual string SatirKaydetButonMetni => "ETİKET YAZDIR";
        /// <summary>Stok seçilince varsayılan seçilecek birim kodu; null ise ilk birim seçilir.</summary>
        protected virtual string VarsayilanBirimKodu => null;

        // Stok (filtreli arama)
        private StokDto _seciliStok;
        /// <summary>
        /// Re-entrancy guard for the stock picker: while it is true, FiltreleStok returns at once,
        /// so writing the chosen item's text into the search box does not narrow StokList down to
        /// that one item.
        /// </summary>
        private bool _isFilteringStok;
        /// <summary>
        /// Full stock list loaded by LoadLookups; StokList is only a filtered view of it, rebuilt
        /// by FiltreleStok on every search change.
        /// </summary>
        private List<StokDto> _allStok = new List<StokDto>();
        public ObservableCollection<StokDto> StokList { get; } = new ObservableCollection<StokDto>();

        /// <summary>
        /// Backing field for the stock search text; Yeni writes it directly to clear the box
        /// without triggering a refilter.
        /// </summary>
        private string _stokArama;
        /// <summary>
        /// Selecting a stock copies its display text into the search box and, outside row loading,
        /// reloads that stock's units and batches synchronously on the calling thread.
        /// </summary>
        public StokDto SeciliStok
        {
            get { return _seciliStok; }
            set
            {
                _seciliStok = value; OnPropertyChanged("SeciliStok");
                // Skipped when the selection arrives while a filter pass is already running; the
                // flag is raised around the StokArama write so the setter's FiltreleStok call
                // returns early and the list stays as it was.
                if (value != null && !_isFilteringStok) { _isFilteringStok = true; StokArama = value.DisplayText; OnPropertyChanged("StokArama"); _isFilteringStok = false; }
                // During SatirSecildi this is skipped because SatirSecildi calls LoadBirimler and
                // LoadPartiler itself and then picks the stored unit and batch, so loading here
                // would only query twice.
                if (value != null && !_satirYukluyor)
                {
                    LoadBirimler(value.LogicalRef);
                    LoadPartiler(value.LogicalRef);
                }
            }
        }
        public string StokArama
        {
            get { return _stokArama; }
            // Only a real change in text raises the notification and refilters; assigning the same
            // string again does nothing.
            set { if (_stokArama != value) { _stokArama = value; OnPropertyChanged("StokArama"); FiltreleStok(); } }
        }

        /// <summary>
        /// Case-insensitive substring match on code or name: the search is trimmed and lowercased,
        /// and null codes or names count as empty. Example: typing " ab " searches for "ab", which
        /// matches code "AB-01" and a name containing "kab". A blank search restores all stocks,
        /// subject to the cap below.
        /// </summary>
        private void FiltreleStok()
        {
            if (_isFilteringStok || _allStok == null) return;
            var arama = StokArama?.Trim().ToLower();
            IEnumerable<StokDto> filtered = _allStok;
            if (!string.IsNullOrWhiteSpace(arama))
                filtered = _allStok.Where(s => (s.StokKodu ?? "").ToLower().Contains(arama) || (s.StokAdi ?? "").ToLower().Contains(arama));
            StokList.Clear();
            // At most 300 matches are shown; with 1000 stocks and an empty search only the first
            // 300 in _allStok order (stock code order) appear, so users must type to reach the
            // rest.
            foreach (var item in filtered.Take(300)) StokList.Add(item);
        }

        // Birimler (seçili stoğun birimleri)
        public ObservableCollection<StokBirimDto> Birimler { get; } = new ObservableCollection<StokBirimDto>();
        private StokBirimDto _seciliBirim;
        /// <summary>
        /// Set by LoadBirimler to the default or first unit, or by SatirSecildi to the stored unit;
        /// Dogrula requires it before saving.
        /// </summary>
        public StokBirimDto SeciliBirim { get { return _seciliBirim; } set { _seciliBirim = value; OnPropertyChanged("SeciliBirim"); } }

        // Parti
        public ObservableCollection<RefItem> Partiler { get; } = new ObservableCollection<RefItem>();
        private RefItem _seciliParti;
        /// <summary>
        /// Cleared by LoadPartiler outside row loading, so a batch must be picked again after each
        /// stock change; it is optional when saving.
        /// </summary>
        public RefItem SeciliParti { get { return _seciliParti; } set { _seciliParti = value; OnPropertyChanged("SeciliParti"); } }

        // Depo
        public ObservableCollection<DepoDto> Depolar { get; } = new ObservableCollection<DepoDto>();
        private DepoDto _seciliDepo;
        /// <summary>
        /// Required by Dogrula; Yeni does not reset it, so the warehouse stays selected across new
        /// entries.
        /// </summary>
        public DepoDto SeciliDepo { get { return _seciliDepo; } set { _seciliDepo = value; OnPropertyChanged("SeciliDepo"); } }

        // Referanslar (sezon/bölge/kalite/cins/üretici)
        public ObservableCollection<SezonDisplayItem> Sezonlar { get; } = new ObservableCollection<SezonDisplayItem>();
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Only required when a subclass sets SezonZorunlu; its display text is also copied into
        /// the Sezon column on save.
        /// </summary>
        public SezonDisplayItem SeciliSezon { get { return _seciliSezon; } set { _seciliSezon = value; OnPropertyChanged("SeciliSezon"); } }

        public ObservableCollection<RefItem> Bolgeler { get; } = new ObservableCollection<RefItem>();
        private RefItem _seciliBolge;
        /// <summary>
        /// Optional reference; stored as the id only, with null when nothing is chosen.
        /// </summary>
        public RefItem SeciliBolge { get { return _seciliBolge; } set { _seciliBolge = value; OnPropertyChanged("SeciliBolge"); } }

        public ObservableCollection<RefItem> Kaliteler { get; } = new ObservableCollection<RefItem>();
        private RefItem _seciliKalite;
        /// <summary>
        /// Optional reference; SatirSecildi clears it when the stored id is not in Kaliteler.
        /// </summary>
        public RefItem SeciliKalite { get { return _seciliKalite; } set { _seciliKalite = value; OnPropertyChanged("SeciliKalite"); } }

        public ObservableCollection<RefItem> Cesitler { get; } = new ObservableCollection<RefItem>();
        private RefItem _seciliCesit;
        /// <summary>
        /// Optional reference; matched against Cesitler by id when a row is loaded.
        /// </summary>
        public RefItem SeciliCesit { get { return _seciliCesit; } set { _seciliCesit = value; OnPropertyChanged("SeciliCesit"); } }

        public ObservableCollection<RefItem> Ureticiler { get; } = new ObservableCollection<RefItem>();
        private RefItem _seciliUretici;
        /// <summary>
        /// Producer selection; SatirSecildi may add an item to Ureticiler so a stored producer
        /// missing from the list can still be shown.
        /// </summary>
        public RefItem SeciliUretici { get { return _seciliUretici; } set { _seciliUretici = value; OnPropertyChanged("SeciliUretici"); } }

        // Palet / transpalet (dara)
        public ObservableCollection<AgirlikItem> Paletler { get; } = new ObservableCollection<AgirlikItem>();
        private AgirlikItem _seciliPalet;
        /// <summary>
        /// Changing the pallet recomputes tare and net at once through AgirlikDegisti, keeping
        /// gross fixed.
        /// </summary>
        public AgirlikItem SeciliPalet { get { return _seciliPalet; } set { _seciliPalet = value; OnPropertyChanged("SeciliPalet"); AgirlikDegisti(); } }

        public ObservableCollection<AgirlikItem> Transpaletler { get; } = new ObservableCollection<AgirlikItem>();
        private AgirlikItem _seciliTranspalet;
        /// <summary>
        /// Same as the pallet: a new pallet jack changes tare and therefore net, never gross.
        /// </summary>
        public AgirlikItem SeciliTranspalet { get { return _seciliTranspalet; } set { _seciliTranspalet = value; OnPropertyChanged("SeciliTranspalet"); AgirlikDegisti(); } }

        // Müşteri (opsiyonel)
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();
        /// <summary>
        /// Visible customer list; unlike StokList it is not capped, so a blank search shows every
        /// customer.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();
        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// Guard for the customer picker that works like _isFilteringStok: while true,
        /// FiltreleMusteri does nothing.
        /// </summary>
        private bool _isFilteringMusteri;
        private string _musteriArama;

        /// <summary>
        /// Selecting a customer syncs the search text and reloads the summary grid so it shows only
        /// that customer's rows; the reload task is started but not awaited, so the setter returns
        /// before the query finishes.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get { return _seciliMusteri; }
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged("SeciliMusteri");
                // The search text is written under the guard so the customer list is not filtered
                // down to the chosen entry.
                if (value != null && !_isFilteringMusteri) { _isFilteringMusteri = true; MusteriArama = value.DisplayText; OnPropertyChanged("MusteriArama"); _isFilteringMusteri = false; }
                // Satır forma yüklenirken özet yeniden sorgulanmasın.
                if (!_satirYukluyor) LoadHareketOzetiAsync();
            }
        }
        /// <summary>
        /// Each real change in text refilters MusteriList; SatirSecildi and MusteriTemizle write
        /// the field directly to avoid that.
        /// </summary>
        public string MusteriArama
        {
            get { return _musteriArama; }
            set { if (_musteriArama != value) { _musteriArama = value; OnPropertyChanged("MusteriArama"); FiltreleMusteri(); } }
        }
        private string _belgeNo;
        /// <summary>
        /// Each assignment, even of the same value, reloads the summary outside row loading,
        /// because the grid is filtered by the trimmed document number.
        /// </summary>
        public string BelgeNo
        {
            get { return _belgeNo; }
            set { _belgeNo = value; OnPropertyChanged("BelgeNo"); if (!_satirYukluyor) LoadHareketOzetiAsync(); }
        }
        /// <summary>
        /// Gross and net are kept in fields and written directly by each other's setters, so
        /// setting one never runs the other's setter and loops.
        /// </summary>
        private double _brutAgirlik;
        private double _netAgirlik;

        /// <summary>
        /// Setting gross derives net as max(0, gross − tare), rounded to three decimals. Example:
        /// gross 105.4 with pallet 20 and jack 5.25 gives tare 25.25 and net 80.15; gross 10 with
        /// the same tare gives net 0, not −15.25.
        /// </summary>
        public double BrutAgirlik
        {
            get { return _brutAgirlik; }
            set
            {
                _brutAgirlik = value;
                OnPropertyChanged("BrutAgirlik");
                // The net field is written directly instead of through NetAgirlik, whose setter
                // would recompute gross from net and undo the zero clamp.
                _netAgirlik = Math.Round(Math.Max(0, _brutAgirlik - Dara), 3);
                OnPropertyChanged("NetAgirlik");
                OnPropertyChanged("Dara");
                // Manuel brüt elle girilirse "terazi okundu" etiketi kaybolur.
                if (!TeraziOkuyor && !_satirYukluyor) TeraziOkundu = false;
            }
        }

        // Net düzenlenebilir: terazi okunca net = brüt − dara; elle düzeltilince brüt = net + dara
        public double NetAgirlik
        {
            // Reading returns the last derived or typed net; it is not recomputed from gross on
            // each read.
            get { return _netAgirlik; }
            // Setting net works backwards: gross = net + tare, rounded to three decimals, with no
            // clamp. Example: net 80 with tare 25.25 gives gross 105.25. A typed net also clears
            // TeraziOkundu, so the row is later saved as manual.
            set
            {
                _netAgirlik = value; OnPropertyChanged("NetAgirlik");
                _brutAgirlik = Math.Round(_netAgirlik + Dara, 3); OnPropertyChanged("BrutAgirlik");
                if (!TeraziOkuyor && !_satirYukluyor) TeraziOkundu = false;
            }
        }
        /// <summary>
        /// Zero when no pallet is selected, so tare can come from the pallet jack alone.
        /// </summary>
        public double PaletAgirlik => SeciliPalet?.Agirlik ?? 0;
        public double TranspaletAgirlik => SeciliTranspalet?.Agirlik ?? 0;
        /// <summary>
        /// Tare is the sum of both weights rounded to three decimals, e.g. 20 + 5.25 = 25.25; with
        /// neither selected it is 0 and net equals gross.
        /// </summary>
        public double Dara => Math.Round(PaletAgirlik + TranspaletAgirlik, 3);

        /// <summary>
        /// Called after either tare selection changes and after a row is loaded: gross stays as it
        /// is and net is recomputed. Example: gross 105.25 with tare 25.25 and net 80; switching
        /// the pallet from 20 to 30 makes tare 35.25 and net 70.
        /// </summary>
        private void AgirlikDegisti()
        {
            OnPropertyChanged("PaletAgirlik");
            OnPropertyChanged("TranspaletAgirlik");
            OnPropertyChanged("Dara");
            _netAgirlik = Math.Round(Math.Max(0, _brutAgirlik - Dara), 3);
            OnPropertyChanged("NetAgirlik");
        }
        /// <summary>
        /// Starts at 1; saving and the label both fall back to 1 when the value is zero or
        /// negative.
        /// </summary>
        private double _miktar = 1;
        public double Miktar { get { return _miktar; } set { _miktar = value; OnPropertyChanged("Miktar"); } }
        private string _aciklama;
        public string Aciklama { get { return _aciklama; } set { _aciklama = value; OnPropertyChanged("Aciklama"); } }

        // Terazi okuma durumu
        private bool _teraziOkuyor;
        /// <summary>
        /// True while a scale read runs; the setter asks WPF to re-query command states, because
        /// TeraziOkuCommand's can-execute check is !TeraziOkuyor.
        /// </summary>
        public bool TeraziOkuyor
        {
            get { return _teraziOkuyor; }
            set { _teraziOkuyor = value; OnPropertyChanged("TeraziOkuyor"); CommandManager.InvalidateRequerySuggested(); }
        }
        /// <summary>
        /// True when the current gross came from the scale; the insert stores its inverse as
        /// ManuelKayit, and typed weights clear it.
        /// </summary>
        private bool _teraziOkundu;
        public bool TeraziOkundu
        {
            get { return _teraziOkundu; }
            set { _teraziOkundu = value; OnPropertyChanged("TeraziOkundu"); CommandManager.InvalidateRequerySuggested(); }
        }

        // Hareket özeti (bu ekranın, bu müşteri+belge evrakındaki son kayıtları)
        public ObservableCollection<StokGirisSatiri> HareketOzeti { get; } = new ObservableCollection<StokGirisSatiri>();
        /// <summary>
        /// Backing field; LoadHareketOzetiAsync writes it directly when restoring a selection so
        /// the form is not reloaded.
        /// </summary>
        private StokGirisSatiri _seciliSatir;
        /// <summary>DataGrid'den seçilen satır; seçilince forma yüklenir (Güncelle hedefi).</summary>
        public StokGirisSatiri SeciliSatir
        {
            get { return _seciliSatir; }
            // A non-null row is loaded into the form; setting null only clears the grid selection
            // and leaves the form values as they are.
            set { _seciliSatir = value; OnPropertyChanged("SeciliSatir"); if (value != null) SatirSecildi(value); }
        }
        /// <summary>
        /// True only inside SatirSecildi. While set, setters skip summary reloads, default unit
        /// selection, batch clearing and clearing TeraziOkundu, so loading a row does not trigger
        /// the side effects meant for user edits.
        /// </summary>
        private bool _satirYukluyor;

        // Komutlar
        public ICommand EtiketYazdirCommand { get; }
        public ICommand GuncelleCommand { get; }
        public ICommand TeraziOkuCommand { get; }
        public ICommand PartiEkleCommand { get; }
        public ICommand YeniCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand BelgeEtiketiCommand { get; }

        /// <summary>
        /// Each command is wired to one action: saving needs a stock and a gross above zero, scale
        /// reading is disabled while a read runs, and the rest are always enabled and check their
        /// own preconditions.
        /// </summary>
        protected StokGirisFormuViewModel()
        {
            EtiketYazdirCommand = new RelayCommand(async () => await EtiketYazdirAsync(), () => SeciliStok != null && BrutAgirlik > 0);
            // No can-execute check: GuncelleAsync itself warns when no row is selected and
            // validates the form.
            GuncelleCommand = new RelayCommand(async () => await GuncelleAsync());
            TeraziOkuCommand = new RelayCommand(TerazidenOku, () => !TeraziOkuyor);
            PartiEkleCommand = new RelayCommand(PartiEkle);
            YeniCommand = new RelayCommand(Yeni);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            BelgeEtiketiCommand = new RelayCommand(BelgeEtiketiYazdir);
        }

        /// <summary>Bu evrak (belge + müşteri) grubundaki listelenen tüm kayıtları tek çıktıda gösterir.
        /// Liste <c>LoadHareketOzetiAsync</c>'teki filtreyle gelir — ekrandaki liste = etiket.</summary>
        private void BelgeEtiketiYazdir()
        {
            // Works on a snapshot of the grid rows as currently shown, so the document label holds
            // exactly the rows listed on screen.
            var satirlar = HareketOzeti?.ToList() ?? new List<StokGirisSatiri>();
            // With an empty grid, no preview opens and the user is told to enter items first.
            if (satirlar.Count == 0)
            {
                Uyar("Satır Yok", "Bu evrakta (müşteri + belge) listelenen ürün yok. Önce ürün girin, sonra belge etiketini yazdırın.");
                return;
            }
            // The grid is sorted newest first, so the first row is the most recent entry; its
            // document number, customer and warehouse are used only where the form field is empty.
            // Example: form document number blank and first row "A-12" gives a label for "A-12".
            var ilk = satirlar[0];
            var model = new IadeBelgeEtiketModel
            {
                Baslik = EtiketBaslik,
                BelgeNo = !string.IsNullOrWhiteSpace(BelgeNo) ? BelgeNo : ilk.BelgeNo,
                MusteriKodu = SeciliMusteri?.Kodu ?? ilk.MusteriKodu,
                MusteriUnvan = SeciliMusteri?.Unvan ?? ilk.MusteriUnvan,
                Depo = SeciliDepo?.DisplayText ?? ilk.Depo,
                Tarih = DateTime.Now,
                KullaniciAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi,
                KayitBilgisi = EtiketKayitBilgisi.Olustur(
                    CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi, DateTime.Now),
                Satirlar = satirlar.Select(s => new IadeBelgeSatir
                {
                    StokKodu = s.StokKodu,
                    StokAdi = s.StokAdi,
                    Parti = s.Parti,
                    Miktar = s.Miktar,
                    Birim = s.BirimKodu,
                    NetAgirlik = s.NetAgirlik
                }).ToList()
            };
            try
            {
                // The preview receives a factory that builds the visual rather than a finished
                // visual; any failure while showing it is reported as a warning instead of
                // propagating.
                EtiketOnizlemeWindow.Goster(() => IadeBelgeEtiketYazici.BuildVisual(model), EtiketBaslik, "İade Belge Etiketi " + model.BelgeNo);
                // Item count and total net come from the label model, which was built from the
                // grid snapshot.
                StatusMessage = string.Format("İade belge etiketi önizlemesi açıldı: {0} ürün, toplam {1:N2} kg net.", model.SatirSayisi, model.ToplamNet);
            }
            catch (Exception ex)
            {
                Uyar("Hata", "İade belge etiketi önizlemesi açılamadı: " + ex.Message);
            }
        }

        /// <summary>Kayıttaki üretici listede yoksa adını DB'den okuyup listeye ekler.
        /// Negatif id yerel üretici tablosunu, pozitif id cari kartı gösterir.</summary>
        private RefItem UreticiBulVeyaEkle(int? id)
        {
            // A null id means no producer; the method returns null without touching the list.
            if (!id.HasValue) return null;
            // An item already in Ureticiler is reused, so no database round trip happens for
            // producers loaded by LoadLookups.
            var mevcut = Ureticiler.FirstOrDefault(u => u.LogicalRef == id.Value);
            if (mevcut != null) return mevcut;
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // The sign of the id chooses the table: negative ids read a name from
                    // IXVONOR_URETICILER, positive ids read "CODE - DEFINITION_" from the firm's
                    // CLCARD table.
                    string sql = id.Value < 0
                        ? "SELECT ADI FROM IXVONOR_URETICILER WHERE LOGICALREF = @Ref"
                        : $"SELECT CODE + ' - ' + DEFINITION_ FROM LG_{FirmaNo}_CLCARD WHERE LOGICALREF = @Ref";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // The query uses the absolute value. Example: id −7 looks up row 7 in the
                        // local producer table, while the new item keeps −7 so later comparisons
                        // with the stored signed id still match.
                        cmd.Parameters.AddWithValue("@Ref", Math.Abs(id.Value));
                        var ad = cmd.ExecuteScalar() as string;
                        // A missing or blank name returns null, so the producer picker is left
                        // empty for that row.
                        if (string.IsNullOrWhiteSpace(ad)) return null;
                        var item = new RefItem { LogicalRef = id.Value, Ad = ad };
                        // Added to the bound list so the combo box can show it; it stays there
                        // until LoadLookups reloads the list.
                        Ureticiler.Add(item);
                        return item;
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Both values are read from the session on every use, so a firm or connection change in
        /// the session applies to the next query.
        /// </summary>
        private string ConnStr => CurrentUserSession.ConnectionString;
        /// <summary>
        /// The firm number is spliced into view and table names such as
        /// VIEW_IXVONOR_STOKLAR_{FirmaNo}; when the session has none, a fixed number is used
        /// instead.
        /// </summary>
        private int FirmaNo => CurrentUserSession.SeciliFirmaNo ?? 126;

        // ============================================================
        // LOOKUP YÜKLEME
        // ============================================================
        public override async Task LoadAsync()
        {
            // Lookups load on a pool thread first; the summary loads after, so lookup lists are
            // filled before a user can pick a grid row and have its ids matched.
            await Task.Run(() => LoadLookups());
            await LoadHareketOzetiAsync();
        }

        /// <summary>
        /// All queries share one connection and fill local lists; the bound collections are
        /// replaced only at the end on the UI thread. If any query throws, no collection changes
        /// and only the status message shows the error.
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                var stoklar = new List<StokDto>();
                var depolar = new List<DepoDto>();
                var sezonlar = new List<SezonDisplayItem>();
                var bolgeler = new List<RefItem>();
                var kaliteler = new List<RefItem>();
                var cesitler = new List<RefItem>();
                var ureticiler = new List<RefItem>();
                var musteriler = new List<MusteriDisplayItem>();
                var paletler = new List<AgirlikItem>();
                var transpaletler = new List<AgirlikItem>();

                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();

                    // Local helper: runs a query on the shared connection and hands each row to
                    // the callback; the reader is closed before the next query runs on the same
                    // connection.
                    void Oku(string sql, Action<SqlDataReader> ekle)
                    {
                        using (var cmd = new SqlCommand(sql, conn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read()) ekle(rd);
                    }

                    // Evrak tipine göre stok/müşteri/depo ek kriterleri; aktif kriter yoksa
                    // sorgular kriter eklenmeden çalışır.
                    string stokKriter = "", musteriKriter = "", depoKriter = "";
                    // Reads the newest active criteria row (highest LOGICALREF) for this document
                    // type; NULL columns are passed on as null. If the table or columns cannot be
                    // read, the catch below leaves the criteria empty and the queries run without
                    // them.
                    try
                    {
                        using (var kmd = new SqlCommand(
                            "SELECT TOP 1 STOKEKKRITER, MUSTERIEKKRITER, DEPOEKKRITER FROM IXVONOR_EVRAKTIPIKRITER WHERE EVRAKTIPI=@et AND ISNULL(AKTIF,1)=1 ORDER BY LOGICALREF DESC", conn))
                        {
                            kmd.Parameters.AddWithValue("@et", (int)EvrakTipiDeger);
                            using (var r = kmd.ExecuteReader())
                                if (r.Read())
                                {
                                    // Each stored clause goes through KriterGuvenlik.Temizle with
                                    // a context label and is later combined into the base query by
                                    // KriterGuvenlik.WhereEkle.
                                    stokKriter    = KriterGuvenlik.Temizle(r["STOKEKKRITER"] == DBNull.Value ? null : r["STOKEKKRITER"].ToString(), "EvrakTipiKriter.Stok");
                                    musteriKriter = KriterGuvenlik.Temizle(r["MUSTERIEKKRITER"] == DBNull.Value ? null : r["MUSTERIEKKRITER"].ToString(), "EvrakTipiKriter.Musteri");
                                    depoKriter    = KriterGuvenlik.Temizle(r["DEPOEKKRITER"] == DBNull.Value ? null : r["DEPOEKKRITER"].ToString(), "EvrakTipiKriter.DepoEkKriter");
                                }
                        }
                    }
                    catch { /* kriter tablosu/kolonu yoksa kriter boş */ }

                    // Stoklar
                    Oku(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{FirmaNo} ORDER BY STOKKODU", stokKriter), r => stoklar.Add(new StokDto
                    {
                        LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                        StokKodu = r["STOKKODU"]?.ToString(),
                        StokAdi = r["STOKADI"]?.ToString()
                    }));

                    // Depolar
                    Oku(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{FirmaNo} ORDER BY DEPONO", depoKriter), r => depolar.Add(new DepoDto
                    {
                        LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                        DepoNo = Convert.ToInt16(r["DEPONO"]),
                        DepoAdi = r["DEPOADI"]?.ToString()
                    }));

                    // Sezon
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", r => sezonlar.Add(new SezonDisplayItem
                    {
                        LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                        DisplayText = r["KODU"]?.ToString()
                    }));

                    // Bölge / Kalite / Cins
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_BOLGELER WHERE ISNULL(AKTIF,1) = 1 ORDER BY KODU", r => bolgeler.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    // Region, quality and variety lists treat a NULL AKTIF as active, while
                    // seasons require AKTIF and GORUNSUN both to be 1. These reference lists and
                    // the producer list take no document-type criteria; only stock, warehouse and
                    // customer queries do.
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_KALITEKODLARI WHERE ISNULL(AKTIF,1) = 1 ORDER BY KODU", r => kaliteler.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_CESITLER WHERE ISNULL(AKTIF,1) = 1 ORDER BY KODU", r => cesitler.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));

                    // Üretici (cari listesinden, "KODU - UNVAN")
                    Oku($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} ORDER BY UNVAN",
                        r => ureticiler.Add(new RefItem
                        {
                            LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                            Ad = $"{r["KODU"]} - {r["UNVAN"]}"
                        }));

                    // Müşteri (opsiyonel)
                    Oku(KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} ORDER BY UNVAN", musteriKriter), r => musteriler.Add(new MusteriDisplayItem
                    {
                        LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                        Kodu = r["KODU"]?.ToString(),
                        Unvan = r["UNVAN"]?.ToString()
                    }));

                    // Palet / transpalet (dara)
                    Oku("SELECT LOGICALREF, AGIRLIK FROM IXVONOR_PALETLER WHERE ISNULL(AKTIF,1) = 1 ORDER BY AGIRLIK", r => paletler.Add(new AgirlikItem
                    {
                        LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                        Agirlik = r["AGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["AGIRLIK"]) : 0
                    }));
                    // Pallet and pallet-jack lists are ordered by weight, and a NULL weight
                    // becomes 0, which adds nothing to tare.
                    Oku("SELECT LOGICALREF, AGIRLIK FROM IXVONOR_TRANSPALETLER WHERE ISNULL(AKTIF,1) = 1 ORDER BY AGIRLIK", r => transpaletler.Add(new AgirlikItem
                    {
                        LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                        Agirlik = r["AGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["AGIRLIK"]) : 0
                    }));
                }

                // ObservableCollections bound to the UI are changed on the dispatcher thread; the
                // whole swap happens in one Invoke, so the lists change together.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // StokList gets every stock here, without the 300-item cap, until the first
                    // search change runs FiltreleStok.
                    _allStok = stoklar; StokList.Clear(); foreach (var s in stoklar) StokList.Add(s);
                    Depolar.Clear(); foreach (var d in depolar) Depolar.Add(d);
                    Sezonlar.Clear(); foreach (var s in sezonlar) Sezonlar.Add(s);
                    Bolgeler.Clear(); foreach (var b in bolgeler) Bolgeler.Add(b);
                    Kaliteler.Clear(); foreach (var k in kaliteler) Kaliteler.Add(k);
                    Cesitler.Clear(); foreach (var c in cesitler) Cesitler.Add(c);
                    Ureticiler.Clear(); foreach (var u in ureticiler) Ureticiler.Add(u);
                    // The full customer list is kept in _allMusteri for filtering and shown whole
                    // at first.
                    _allMusteri = musteriler; MusteriList.Clear(); foreach (var m in musteriler) MusteriList.Add(m);
                    Paletler.Clear(); foreach (var p in paletler) Paletler.Add(p);
                    Transpaletler.Clear(); foreach (var tp in transpaletler) Transpaletler.Add(tp);
                    StatusMessage = "Hazır. Stok seçip teraziden okuyun.";
                });
            }
            catch (Exception ex)
            {
                // Set from the background thread because this catch runs inside the Task.Run
                // started by LoadAsync.
                StatusMessage = "Lookup yükleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread (the UI thread when called from the SeciliStok
        /// setter). Units come in SIRANO order; a failure is swallowed and the previous list stays.
        /// </summary>
        private void LoadBirimler(int stokId)
        {
            try
            {
                var list = new List<StokBirimDto>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand($"SELECT LOGICALREF, BIRIMKODU, SIRANO FROM VIEW_IXVONOR_STOKBIRIMLERI_{FirmaNo} WHERE STOKID = @s ORDER BY SIRANO", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", stokId);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(new StokBirimDto { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), BirimKodu = r["BIRIMKODU"]?.ToString() });
                    }
                }
                Birimler.Clear(); foreach (var b in list) Birimler.Add(b);
                // Outside row loading, the default unit is matched after trimming and ignoring
                // case. Example: VarsayilanBirimKodu "KG" matches a stored " kg"; with no match or
                // no default the first unit is chosen, and a stock with no units leaves the
                // selection null.
                if (!_satirYukluyor)
                {
                    // Varsayılan birim listede varsa onu, yoksa ilk birimi seç. Satır yüklemede dokunma.
                    var varsayilan = string.IsNullOrWhiteSpace(VarsayilanBirimKodu) ? null
                        : Birimler.FirstOrDefault(b => string.Equals(b.BirimKodu?.Trim(), VarsayilanBirimKodu, StringComparison.OrdinalIgnoreCase));
                    SeciliBirim = varsayilan ?? Birimler.FirstOrDefault();
                }
            }
            catch { }
        }

        /// <summary>
        /// Only active batches of the given stock, ordered by batch code; errors are swallowed and
        /// the previous list stays.
        /// </summary>
        private void LoadPartiler(int stokId)
        {
            try
            {
                var list = new List<RefItem>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // Partiler firmadan bağımsız IXVONOR_PARTILER tablosundan gelir.
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, PARTIKODU FROM IXVONOR_PARTILER WHERE STOKID = @s AND ISNULL(AKTIF,1) = 1 ORDER BY PARTIKODU", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", stokId);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["PARTIKODU"]?.ToString() });
                    }
                }
                Partiler.Clear(); foreach (var p in list) Partiler.Add(p);
                // A stock change clears the batch so a batch from the previous stock cannot stay
                // selected; during row loading SatirSecildi picks the stored batch instead.
                if (!_satirYukluyor) SeciliParti = null;
            }
            catch { }
        }

        /// <summary>Bu evrakın grubundaki (bu müşteri + belge) aktif hareketler.
        /// Asenkron: sorgu arka planda çalışır, UI donmaz.</summary>
        private async Task LoadHareketOzetiAsync()
        {
            try
            {
                // Form state is copied into locals before the pool-thread work starts, so the
                // query never reads bound properties off the UI thread.
                int oncekiHareketId = SeciliSatir?.HareketId ?? 0;
                int evrak = (int)EvrakTipiDeger;
                string connStr = ConnStr;
                int firmaNo = FirmaNo;
                int musteriId = SeciliMusteri?.LogicalRef ?? 0;
                string belge = BelgeNo?.Trim();
                var liste = await Task.Run(() =>
                {
                    var list = new List<StokGirisSatiri>();
                    string filtre = "";
                    // Filters are added only for values given. Example: customer 42 and document
                    // "A-1" add both conditions; customer 0 and a blank number list the newest 300
                    // entry rows of this document type regardless of customer.
                    if (musteriId > 0) filtre += " AND h.MUSTERIID = @m";
                    if (!string.IsNullOrWhiteSpace(belge)) filtre += " AND h.BELGENO = @b";
                    // Only entry rows (GIRISCIKISTIPI 'G') of this document type that are not
                    // deleted are listed, newest first. LEFT JOINs keep rows whose stock, batch,
                    // warehouse, season or customer has no match, with those names null.
                    string sql = $@"
                        SELECT TOP 300 h.LOGICALREF, h.ETIKETNUMARASI, h.TARIH, h.STOKID, h.BIRIMID, h.BIRIMKODU, h.MIKTAR,
                               h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.PARTIID, h.DEPOID, h.MUSTERIID, h.SEZONID,
                               h.BOLGEID, h.KALITEID, h.CESITID, h.URETICIID, h.PALETID, h.PALETAGIRLIK,
                               h.TRANSPALETID, h.TRANSPALETAGIRLIK, h.BELGENO, h.ACIKLAMA,
                               s.STOKKODU, s.STOKADI, p.PARTIKODU AS PARTI, d.DEPOADI, sez.KODU AS SEZON,
                               m.KODU AS MUSTERIKODU, m.UNVAN AS MUSTERIUNVAN
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} d ON h.DEPOID = d.LOGICALREF
                        LEFT JOIN IXVONOR_SEZONLAR sez ON h.SEZONID = sez.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON h.MUSTERIID = m.LOGICALREF
                        WHERE h.EVRAKTIPI = @e AND h.GIRISCIKISTIPI = 'G' AND ISNULL(h.SILINIDIMI,0) = 0{filtre}
                        ORDER BY h.LOGICALREF DESC";
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@e", evrak);
                            if (musteriId > 0) cmd.Parameters.AddWithValue("@m", musteriId);
                            if (!string.IsNullOrWhiteSpace(belge)) cmd.Parameters.AddWithValue("@b", belge);
                            using (var r = cmd.ExecuteReader())
                            {
                                // Each nullable column maps to null or 0 on DBNull, so the row can
                                // later be matched against lookup lists without conversion errors.
                                while (r.Read())
                                    list.Add(new StokGirisSatiri
                                    {
                                        HareketId = Convert.ToInt32(r["LOGICALREF"]),
                                        EtiketNumarasi = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                        Tarih = r["TARIH"] != DBNull.Value ? Convert.ToDateTime(r["TARIH"]) : null,
                                        StokId = r["STOKID"] != DBNull.Value ? Convert.ToInt32(r["STOKID"]) : 0,
                                        BirimId = r["BIRIMID"] != DBNull.Value ? Convert.ToInt32(r["BIRIMID"]) : null,
                                        BirimKodu = r["BIRIMKODU"]?.ToString(),
                                        Miktar = r["MIKTAR"] != DBNull.Value ? Convert.ToDouble(r["MIKTAR"]) : 0,
                                        NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                        BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                        Dara = r["DARA"] != DBNull.Value ? Convert.ToDouble(r["DARA"]) : 0,
                                        PartiId = r["PARTIID"] != DBNull.Value ? Convert.ToInt32(r["PARTIID"]) : null,
                                        DepoId = r["DEPOID"] != DBNull.Value ? Convert.ToInt32(r["DEPOID"]) : 0,
                                        MusteriId = r["MUSTERIID"] != DBNull.Value ? Convert.ToInt32(r["MUSTERIID"]) : null,
                                        SezonId = r["SEZONID"] != DBNull.Value ? Convert.ToInt32(r["SEZONID"]) : null,
                                        BolgeId = r["BOLGEID"] != DBNull.Value ? Convert.ToInt32(r["BOLGEID"]) : null,
                                        KaliteId = r["KALITEID"] != DBNull.Value ? Convert.ToInt32(r["KALITEID"]) : null,
                                        CesitId = r["CESITID"] != DBNull.Value ? Convert.ToInt32(r["CESITID"]) : null,
                                        UreticiId = r["URETICIID"] != DBNull.Value ? Convert.ToInt32(r["URETICIID"]) : null,
                                        PaletId = r["PALETID"] != DBNull.Value ? Convert.ToInt32(r["PALETID"]) : null,
                                        PaletAgirlik = r["PALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["PALETAGIRLIK"]) : 0,
                                        TransPaletId = r["TRANSPALETID"] != DBNull.Value ? Convert.ToInt32(r["TRANSPALETID"]) : null,
                                        TransPaletAgirlik = r["TRANSPALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["TRANSPALETAGIRLIK"]) : 0,
                                        BelgeNo = r["BELGENO"]?.ToString(),
                                        Aciklama = r["ACIKLAMA"]?.ToString(),
                                        StokKodu = r["STOKKODU"]?.ToString(),
                                        StokAdi = r["STOKADI"]?.ToString(),
                                        Parti = r["PARTI"]?.ToString(),
                                        Depo = r["DEPOADI"]?.ToString(),
                                        Sezon = r["SEZON"]?.ToString(),
                                        MusteriKodu = r["MUSTERIKODU"]?.ToString(),
                                        MusteriUnvan = r["MUSTERIUNVAN"]?.ToString()
                                    });
                            }
                        }
                    }
                    return list;
                });

                // Runs after the await, back on the calling context; the grid is rebuilt from the
                // new result.
                HareketOzeti.Clear();
                foreach (var item in liste) HareketOzeti.Add(item);
                // Yenilemeden sonra önceki seçili satır listede hâlâ varsa seçimi koru.
                if (oncekiHareketId > 0)
                {
                    // The previous row is re-selected by writing the field and raising the
                    // notification, bypassing the SeciliSatir setter so SatirSecildi does not
                    // reload the form over the user's edits.
                    var korunan = HareketOzeti.FirstOrDefault(x => x.HareketId == oncekiHareketId);
                    if (korunan != null)
                    {
                        _seciliSatir = korunan;
                        OnPropertyChanged("SeciliSatir");
                    }
                }
            }
            catch { /* özet listesi yardımcı; ekranı bozmasın */ }
        }

        // ============================================================
        // YENİ (formu sıfırla)
        // ============================================================
        private void MusteriTemizle()
        {
            // The selection and search text are cleared through their fields under the guard, so
            // the SeciliMusteri setter never runs and no summary reload starts; the guard is
            // lowered before filtering because FiltreleMusteri returns early while it is set.
            _isFilteringMusteri = true;
            _seciliMusteri = null;
            _musteriArama = "";
            OnPropertyChanged("SeciliMusteri");
            OnPropertyChanged("MusteriArama");
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        /// <summary>
        /// Same matching as FiltreleStok (trimmed, lowercased substring on code or title) but with
        /// no cap on the result count.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteri == null) return;
            var arama = MusteriArama?.Trim().ToLower();
            var filtered = string.IsNullOrWhiteSpace(arama)
                ? _allMusteri
                : _allMusteri.Where(m => (m.Kodu ?? "").ToLower().Contains(arama) || (m.Unvan ?? "").ToLower().Contains(arama));
            MusteriList.Clear();
            foreach (var m in filtered) MusteriList.Add(m);
        }

        /// <summary>
        /// Clears the form for a new entry; warehouse and season selections are kept.
        /// </summary>
        private void Yeni()
        {
            // The grid selection is cleared first, so the row's values are not loaded again while
            // the fields are being reset.
            SeciliSatir = null;
            // The stock is cleared through fields so the setter does not load units and batches;
            // FiltreleStok then restores the unfiltered list.
            _isFilteringStok = true; _seciliStok = null; _stokArama = ""; OnPropertyChanged("SeciliStok"); OnPropertyChanged("StokArama");
            _isFilteringStok = false;
            FiltreleStok();
            Birimler.Clear(); SeciliBirim = null;
            Partiler.Clear(); SeciliParti = null;
            SeciliBolge = null; SeciliKalite = null; SeciliCesit = null; SeciliUretici = null;
            SeciliPalet = null; SeciliTranspalet = null;
            // Gross 0 makes net 0 whatever the tare. Setting BelgeNo to "" reloads the summary for
            // the current customer; MusteriTemizle then clears the customer without another
            // reload.
            BrutAgirlik = 0; Miktar = 1; Aciklama = ""; BelgeNo = "";
            TeraziOkundu = false;
            MusteriTemizle();
            StatusMessage = "Yeni kayıt.";
        }

        /// <summary>Hareket özetinden seçilen satırı forma çek (Güncelle hedefi; alanlar serbest değiştirilebilir).</summary>
        private void SatirSecildi(StokGirisSatiri s)
        {
            // Raised before any field is set and lowered in finally, so an exception part way
            // through cannot leave setters suppressed.
            _satirYukluyor = true; // Belge No set'i özeti yeniden sorgulatmasın (zaten bu özet)
            try
            {
                // When the stored stock is not in the visible StokList (filtered out or beyond the
                // 300 cap), a new StokDto is built from the row's id, code and name so the form
                // can still show and save it.
                SeciliStok = StokList.FirstOrDefault(x => x.LogicalRef == s.StokId)
                             ?? new StokDto { LogicalRef = s.StokId, StokKodu = s.StokKodu, StokAdi = s.StokAdi };
                // Loaded here because the SeciliStok setter skips loading during row loading; with
                // the flag set, neither method picks a default unit or clears the batch.
                LoadBirimler(s.StokId);
                LoadPartiler(s.StokId);
                // Unit matched by code ignoring case; a code that no longer exists leaves the unit
                // null, and Dogrula then blocks saving.
                SeciliBirim = Birimler.FirstOrDefault(b => string.Equals(b.BirimKodu, s.BirimKodu, StringComparison.OrdinalIgnoreCase));
                // A null id becomes −1 so it matches no item and clears the selection instead of
                // keeping the previous row's value.
                SeciliParti = Partiler.FirstOrDefault(p => p.LogicalRef == (s.PartiId ?? -1));
                SeciliDepo = Depolar.FirstOrDefault(d => d.LogicalRef == s.DepoId);
                SeciliSezon = Sezonlar.FirstOrDefault(z => z.LogicalRef == (s.SezonId ?? -1));
                SeciliBolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == (s.BolgeId ?? -1));
                SeciliKalite = Kaliteler.FirstOrDefault(b => b.LogicalRef == (s.KaliteId ?? -1));
                SeciliCesit = Cesitler.FirstOrDefault(b => b.LogicalRef == (s.CesitId ?? -1));
                // The producer may need a database lookup, because ids from the local producer
                // table (negative) are not in the list loaded by LoadLookups.
                SeciliUretici = UreticiBulVeyaEkle(s.UreticiId);
                SeciliPalet = Paletler.FirstOrDefault(b => b.LogicalRef == (s.PaletId ?? -1));
                SeciliTranspalet = Transpaletler.FirstOrDefault(b => b.LogicalRef == (s.TransPaletId ?? -1));
                // The customer is set under the filter guard, so its search text is written
                // directly and the list is not narrowed; the setter's summary reload is skipped
                // because of _satirYukluyor.
                _isFilteringMusteri = true;
                SeciliMusteri = _allMusteri.FirstOrDefault(m => m.LogicalRef == (s.MusteriId ?? -1));
                _musteriArama = SeciliMusteri?.DisplayText ?? "";
                OnPropertyChanged("MusteriArama");
                _isFilteringMusteri = false;
                // Quantity falls back to 1 when the stored value is zero or negative.
                Miktar = s.Miktar > 0 ? s.Miktar : 1;
                BelgeNo = s.BelgeNo;
                Aciklama = s.Aciklama;
                // Pallet and jack are already set above, so the gross setter derives net using the
                // loaded tare.
                BrutAgirlik = s.BrutAgirlik;
                // A stored positive gross counts as read, so an untouched update does not turn the
                // row into a manual entry.
                TeraziOkundu = s.BrutAgirlik > 0;
                StatusMessage = $"Etiket {s.EtiketNumarasi} forma yüklendi (Güncelle ile düzeltebilirsiniz).";
            }
            finally
            {
                // AgirlikDegisti recomputes net from the loaded gross and the current tare; if a
                // stored pallet is no longer in the list, its weight drops out of the tare.
                _satirYukluyor = false;
                AgirlikDegisti(); // net/brüt/dara'yı yüklenen kayda göre güncelle
            }
        }

        // ============================================================
        // TERAZİDEN OKU (3 ardışık tutarlı okuma)
        // ============================================================
        private async void TerazidenOku()
        {
            // Weighing needs a stock first; without one only a warning is shown.
            if (SeciliStok == null)
            {
                BilgiMesajWindow.Goster("Stok Seçilmedi", "Tartım için önce stok seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // The port name comes from the user session; a blank one stops here with a status
            // message before the port is touched.
            string portName = CurrentUserSession.ComPortNumarasi;
            if (string.IsNullOrWhiteSpace(portName)) { StatusMessage = "Hata: KIOSK port numarası tanımlı değil."; return; }

            try
            {
                // Disables the read command until the finally block resets it, including after
                // open or read errors.
                TeraziOkuyor = true;
                StatusMessage = "Teraziden okunuyor...";

                await Task.Run(() =>
                {
                    var okumalar = new List<double>();
                    // Fixed line settings: 9600 baud, 8 data bits, one stop bit, no parity and no
                    // handshake. The 500 ms read timeout makes ReadLine throw when the scale goes
                    // silent, which ends the read with an error status.
                    var serialPort = new System.IO.Ports.SerialPort
                    {
                        PortName = portName,
                        Encoding = Encoding.ASCII,
                        BaudRate = 9600,
                        DataBits = 8,
                        StopBits = System.IO.Ports.StopBits.One,
                        Parity = System.IO.Ports.Parity.None,
                        ReadBufferSize = 4096,
                        Handshake = System.IO.Ports.Handshake.None,
                        ReadTimeout = 500
                    };

                    // An open failure reports the port name and error and returns from the
                    // pool-thread work; the outer finally still clears TeraziOkuyor.
                    try { if (!serialPort.IsOpen) serialPort.Open(); }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() => StatusMessage = "Hata: Teraziye bağlanılamadı (" + portName + ") - " + ex.Message);
                        return;
                    }

                    try
                    {
                        // At most 30 counted lines are tried. Blank lines skip the increment
                        // through continue, while lines that do not parse still count.
                        int maxDenemeSayisi = 30, okumaSayisi = 0;
                        while (okumaSayisi < maxDenemeSayisi)
                        {
                            string veri = serialPort.ReadLine();
                            if (string.IsNullOrWhiteSpace(veri)) continue;

                            double? agirlik = ParseTeraziDegeri(veri);
                            if (agirlik != null)
                            {
                                okumalar.Add(agirlik.Value);
                                // Keeps a sliding window of the last three weights by dropping the
                                // oldest.
                                if (okumalar.Count > 3) okumalar.RemoveAt(0);

                                // Son 3 okuma aynıysa (0.01 tolerans)
                                if (okumalar.Count == 3 &&
                                    Math.Abs(okumalar[0] - okumalar[1]) < 0.01 &&
                                    Math.Abs(okumalar[1] - okumalar[2]) < 0.01)
                                {
                                    // Stability needs each neighbouring pair within 0.01. Example:
                                    // 12.34, 12.345, 12.35 have differences 0.005 and 0.005, so
                                    // 12.35 is taken; 12.30, 12.32, 12.33 fail on the first pair
                                    // and reading goes on. The first and third values can differ
                                    // by almost 0.02.
                                    double sonuc = okumalar[2];
                                    // Bound properties are set on the UI thread because this code
                                    // runs inside Task.Run.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // 0 kg okuması kabul edilmez: 0 ile kaydedilmiş etiket/stok hatalı görünür.
                                        if (sonuc <= 0d)
                                        {
                                            TeraziOkundu = false;
                                            StatusMessage = "Terazi 0 kg okudu; tartım geçersiz.";
                                            BilgiMesajWindow.Goster("Geçersiz Tartım",
                                                "Teraziden 0 kg okundu; işleme devam edilemez.\n\nÜrünü teraziye yerleştirip 'Teraziden Oku' işlemini tekrarlayın.",
                                                BilgiMesajWindow.BilgiTipi.Uyari);
                                            return;
                                        }
                                        // Set while TeraziOkuyor is still true, so the BrutAgirlik
                                        // setter does not clear TeraziOkundu just before it is
                                        // set.
                                        BrutAgirlik = sonuc;
                                        TeraziOkundu = true;
                                        StatusMessage = $"Tartım: {sonuc:F2} kg (brüt). Net: {NetAgirlik:F2} kg";
                                    });
                                    // Leaves the loop after the first stable value, zero or not.
                                    // If 30 lines pass without three agreeing weights, the loop
                                    // ends with gross and status left unchanged.
                                    break;
                                }
                            }
                            okumaSayisi++;
                        }
                    }
                    catch (Exception ex) { Application.Current.Dispatcher.Invoke(() => StatusMessage = "Hata: " + ex.Message); }
                    finally { if (serialPort.IsOpen) serialPort.Close(); }
                });
            }
            finally { TeraziOkuyor = false; }
        }

        /// <summary>
        /// Splits a scale line on commas and parses the first space-separated token of the fourth
        /// field with the invariant culture. Example: "ST,GS,01,  12.345 kg" gives "12.345" and so
        /// 12.345.
        /// </summary>
        private double? ParseTeraziDegeri(string message)
        {
            try
            {
                var parts = message.Split(',');
                // Lines with fewer than four fields return null; a blank fourth field throws on
                // the token lookup, which is caught and also gives null.
                if (parts.Length >= 4)
                {
                    var valueStr = parts[3].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // TryParse uses the invariant culture, so the scale's dot decimal separator is
                    // read the same whatever the machine's culture settings are.
                    if (double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return value;
                }
            }
            catch { }
            // Null tells the caller to count the line as an attempt without adding a weight to the
            // window.
            return null;
        }

        // ============================================================
        // PARTİ EKLE
        // ============================================================
        private void PartiEkle()
        {
            // A batch belongs to a stock, so a stock is required before the dialog opens.
            if (SeciliStok == null)
            {
                BilgiMesajWindow.Goster("Stok Seçilmedi", "Parti eklemek için önce stok seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            try
            {
                // Modal dialog for the selected stock, owned by the currently active window when
                // there is one.
                var win = new PartiEkleWindow();
                var vm = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
                win.DataContext = vm;
                win.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                win.ShowDialog();
                // Diyalog kapanınca partileri yenile; girilen parti kodu listede varsa onu seç.
                string eklenenKod = vm.PartiKodu?.Trim();
                // Reloading clears the batch selection, which is then set only if a batch with the
                // entered code (ignoring case) exists.
                LoadPartiler(SeciliStok.LogicalRef);
                if (!string.IsNullOrWhiteSpace(eklenenKod))
                {
                    var sec = Partiler.FirstOrDefault(p => string.Equals(p.Ad, eklenenKod, StringComparison.OrdinalIgnoreCase));
                    if (sec != null)
                    {
                        SeciliParti = sec;
                        StatusMessage = "Parti '" + eklenenKod + "' eklendi/seçildi.";
                    }
                }
            }
            catch (Exception ex) { BilgiMesajWindow.Goster("Hata", "Parti eklenemedi: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari); }
        }

        // ============================================================
        // DOĞRULAMA (kaydet/güncelle ortak)
        // ============================================================
        private bool Dogrula()
        {
            if (SeciliStok == null) { Uyar("Stok Seçilmedi", "Önce stok seçin."); return false; }
            if (SeciliBirim == null) { Uyar("Birim Seçilmedi", "Birim seçin."); return false; }
            if (SeciliDepo == null) { Uyar("Depo Seçilmedi", "Hangi depoya giriş yapılacağını seçin."); return false; }
            // Written as !(x > 0) so zero, negatives and NaN are all rejected; net is already
            // clamped at zero when derived from gross.
            if (!(NetAgirlik > 0)) { Uyar("Net Ağırlık", "Net ağırlık 0'dan büyük olmalı (brüt − palet − transpalet)."); return false; }
            if (SezonZorunlu && SeciliSezon == null) { Uyar("Sezon Seçilmedi", "Sezon seçimi zorunludur."); return false; }
            if (MusteriZorunlu && SeciliMusteri == null) { Uyar("Müşteri Seçilmedi", "Müşteri seçimi zorunludur."); return false; }
            if (BelgeNoZorunlu && string.IsNullOrWhiteSpace(BelgeNo)) { Uyar("Belge No", "Belge No zorunludur."); return false; }
            // Format check delegated to BelgeNoDogrulama; Dogrula shows no message of its own for
            // this check, only returns false.
            if (!BelgeNoDogrulama.KayitOncesiKontrol(BelgeNo)) return false; // biçim denetimi
            if (AciklamaZorunlu && string.IsNullOrWhiteSpace(Aciklama)) { Uyar(AciklamaEtiketi, AciklamaEtiketi + " zorunludur."); return false; }
            return true;
        }

        /// <summary>
        /// Shorthand for a warning-style message box with a title and text.
        /// </summary>
        private static void Uyar(string b, string m) => BilgiMesajWindow.Goster(b, m, BilgiMesajWindow.BilgiTipi.Uyari);

        /// <summary>Ekrandaki tüm alanları hareket entity'sine yaz (insert ve update ortak).</summary>
        private void AlanlariUygula(IxvonorHareketler h, int kullaniciId, string kullaniciKodu)
        {
            h.StokId = SeciliStok.LogicalRef;
            h.BirimId = SeciliBirim.LogicalRef;
            h.BirimKodu = SeciliBirim.BirimKodu;
            // Same quantity fallback as the label: zero or negative is saved as 1.
            h.Miktar = Miktar > 0 ? Miktar : 1;
            h.GirisCikisTipi = "G";
            // Every row written from these screens is an entry ('G') with this screen's document
            // type, so LoadHareketOzetiAsync finds it again.
            h.EvrakTipi = EvrakTipiDeger;
            h.EvrakTipiAdi = EvrakTipiKodu;
            h.BelgeNo = BelgeNo;
            h.DepoId = SeciliDepo.LogicalRef;
            h.DepoNo = SeciliDepo.DepoNo;
            h.PartiId = SeciliParti?.LogicalRef;
            h.BolgeId = SeciliBolge?.LogicalRef;
            h.KaliteId = SeciliKalite?.LogicalRef;
            h.CesitId = SeciliCesit?.LogicalRef;
            // Üretici seçilmemişse ve kayıttaki üretici yerel üretici tablosundan (negatif id)
            // geliyorsa mevcut değer korunur.
            if (!(SeciliUretici == null && h.UreticiId < 0))
                h.UreticiId = SeciliUretici?.LogicalRef;
            // Customer and season follow the form exactly; clearing them in the form clears them
            // on update too.
            h.MusteriId = SeciliMusteri?.LogicalRef;
            h.SezonId = SeciliSezon?.LogicalRef;
            h.Sezon = SeciliSezon?.DisplayText;
            // Gross and net are stored as shown on the form, already rounded to three decimals by
            // the weight setters.
            h.NetAgirlik = NetAgirlik;
            h.BrutAgirlik = BrutAgirlik;
            // Orijinal net/brüt yalnız boşken yazılır.
            if (h.OrjNet == 0 || h.OrjBrut == 0) { h.OrjNet = NetAgirlik; h.OrjBrut = BrutAgirlik; }
            // Tare and both pallet weights are copied at save time, so later changes to pallet
            // weights do not alter stored rows.
            h.Dara = Dara;
            h.PaletId = SeciliPalet?.LogicalRef;
            h.PaletAgirlik = PaletAgirlik;
            h.TransPaletId = SeciliTranspalet?.LogicalRef;
            h.TransPaletAgirlik = TranspaletAgirlik;
            h.Aciklama = Aciklama;
            // The update time and user are written on insert as well as on update.
            h.GuncellemeZamani = DateTime.Now;
            h.GuncelleyenKullanici = kullaniciId;
        }

        /// <summary>Etiket önizleme/yazıcı modeli — formdaki güncel değerlerden.</summary>
        private BitmisUrunEtiketModel EtiketModel(long no)
        {
            // Builds the single-item label from the form at the moment it is called, not from the
            // saved entity.
            return new BitmisUrunEtiketModel
            {
                Baslik = EtiketBaslik,
                BelgeNo = BelgeNo,
                EtiketNo = no,
                StokKodu = SeciliStok.StokKodu,
                StokAdi = SeciliStok.StokAdi,
                Miktar = Miktar > 0 ? Miktar : 1,
                Birim = SeciliBirim.BirimKodu,
                NetAgirlik = NetAgirlik,
                BrutAgirlik = BrutAgirlik,
                Dara = Dara,
                Parti = SeciliParti?.Ad,
                Bolge = SeciliBolge?.Ad,
                Kalite = SeciliKalite?.Ad,
                Cesit = SeciliCesit?.Ad,
                Uretici = SeciliUretici?.Ad,
                Depo = SeciliDepo?.DisplayText,
                Sezon = SeciliSezon?.DisplayText,
                MusteriKodu = SeciliMusteri?.Kodu,
                MusteriUnvan = SeciliMusteri?.Unvan,
                Tarih = DateTime.Now,
                Aciklama = Aciklama,
                KullaniciAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi,
                KayitBilgisi = EtiketKayitBilgisi.Olustur(
                    CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi, DateTime.Now)
            };
        }

        // ============================================================
        // ETİKET YAZDIR (kayıt + etiket önizlemesi)
        // ============================================================
        private async Task EtiketYazdirAsync()
        {
            // 0 brüt ile kayıt ve etiket basımı engellenir.
            if (BrutAgirlik <= 0)
            {
                // Checked before Dogrula so a zero gross gets its own message instead of the
                // net-weight warning.
                BilgiMesajWindow.Goster("Geçersiz Ağırlık", "Brüt ağırlık 0 olamaz. Teraziden okuyun veya tartım değerini elle girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // After validation the user must confirm unit and weights in BirimOnayWindow;
            // cancelling there saves nothing.
            if (!Dogrula()) return;

            // ONAY PENCERESİ: birim + net/brüt onaylanmadan kayıt yok.
            if (!BirimOnayWindow.Onayla(SeciliBirim.BirimKodu, $"Net: {NetAgirlik:N2} kg   ·   Brüt: {BrutAgirlik:N2} kg"))
                return;

            try
            {
                // Cleared in finally, so a failed insert or log call still releases the busy
                // state.
                IsBusy = true;
                // With no logged-in user the row is saved with user id 0.
                int kullaniciId = CurrentUserSession.User?.LogicalRef ?? 0;
                string kullaniciKodu = CurrentUserSession.User?.KullaniciAdi;
                long yeniNo = 0;

                // IXVONOR_HAREKETLER insert; etiket numarası ortak sayaçtan (EtiketNoUretici) alınır.
                await Task.Run(() =>
                {
                    // The whole insert runs on a pool thread; the label number is taken first on
                    // its own short-lived SqlConnection from EtiketNoUretici.
                    using (var context = new IxvonorDbContext(ConnStr))
                    {
                        using (var scConn = new SqlConnection(ConnStr))
                        {
                            scConn.Open();
                            yeniNo = EtiketNoUretici.YeniNumara(scConn, null);
                        }
                        // New rows start unlocked, unsold and not deleted; ManuelKayit is true
                        // unless the gross came from the scale, and a missing session period falls
                        // back to "01".
                        var h = new IxvonorHareketler
                        {
                            EtiketNumarasi = yeniNo,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = kullaniciId,
                            KullaniciId = kullaniciId,
                            KullaniciKodu = kullaniciKodu,
                            Firmano = FirmaNo,
                            Donemno = CurrentUserSession.SeciliDonemNo ?? "01",
                            Tarih = DateTime.Now,
                            ManuelKayit = !TeraziOkundu,
                            Satisildi = false,
                            Silindimi = false,
                            Kilitli = false,
                            Aktarildi = true
                        };
                        // Form fields are applied after the fixed flags, so they share the same
                        // code path as updates.
                        AlanlariUygula(h, kullaniciId, kullaniciKodu);
                        context.Set<IxvonorHareketler>().Add(h);
                        // A save failure throws out of Task.Run into the catch below, and no log,
                        // preview or form reset happens.
                        context.SaveChanges();
                    }
                });

                // Aksiyon logu (ekran adıyla)
                LogServisi.Aksiyon(EvrakTipiKodu, "Ekleme", "IXVONOR_HAREKETLER", null, yeniNo,
                    $"{Baslik}: Stok {SeciliStok.StokKodu}, Net {NetAgirlik:N2} kg, Depo {SeciliDepo.DepoAdi}.");

                // Subclasses choose between a preview per saved row and collecting rows for one
                // document label via BelgeEtiketiCommand.
                if (SatirBazliEtiketBas)
                {
                    // Yalnız önizleme; baskı kullanıcı Yazdır'a basınca.
                    try { EtiketOnizlemeWindow.Goster(() => BitmisUrunEtiketYazici.BuildVisual(EtiketModel(yeniNo)), EtiketBaslik, $"Etiket {yeniNo}"); }
                    catch (Exception) { }
                    // Preview errors are swallowed, so the row stays saved and the status still
                    // reports the new label number.
                    StatusMessage = $"{Baslik} etiketi {yeniNo} oluşturuldu. (Net {NetAgirlik:N2} kg)";
                }
                else
                {
                    // Satır kaydedilir; tüm satırlar sonra belge etiketiyle tek çıktıda basılır.
                    StatusMessage = $"Satır kaydedildi (Etiket {yeniNo}, Net {NetAgirlik:N2} kg). Tüm satırları TEK çıktıda basmak için 'Belge Etiketi'ni kullanın.";
                }

                // The summary is reloaded first so the new row appears; then only quantity, gross,
                // selection and the read flag are reset, and stock, warehouse, customer and
                // document number stay for the next row of the same document.
                await LoadHareketOzetiAsync();
                Miktar = 1; BrutAgirlik = 0; SeciliSatir = null; TeraziOkundu = false;
            }
            catch (Exception ex) { Uyar("Hata", "Kayıt başarısız: " + ex.Message); }
            finally { IsBusy = false; }
        }

        // ============================================================
        // GÜNCELLE (seçili satır)
        // ============================================================
        private async Task GuncelleAsync()
        {
            // Updates target the row picked from the grid; its values were loaded into the form by
            // SatirSecildi.
            if (SeciliSatir == null) { Uyar("Satır Seçilmedi", "Güncellemek için listeden bir satır seçin."); return; }
            if (!Dogrula()) return;

            try
            {
                IsBusy = true;
                int kullaniciId = CurrentUserSession.User?.LogicalRef ?? 0;
                string kullaniciKodu = CurrentUserSession.User?.KullaniciAdi;
                // Row values are captured before the pool thread starts, since the grid may be
                // reloaded while it runs.
                var s = SeciliSatir;
                int hareketId = s.HareketId;
                long etiketNo = s.EtiketNumarasi;

                // ÖNCESİ (log fark karşılaştırması)
                var diff = new LogDiff();
                // Each call records a field with its loaded value and its form value; the list is
                // later written to the change log and its count reported.
                diff.Ekle("Stok", s.StokKodu, SeciliStok?.StokKodu);
                diff.Ekle("Birim", s.BirimKodu, SeciliBirim?.BirimKodu);
                diff.Ekle("Miktar", s.Miktar, Miktar);
                diff.Ekle("Depo", s.Depo, SeciliDepo?.DepoAdi);
                diff.Ekle("Parti", s.Parti, SeciliParti?.Ad);
                diff.Ekle("Sezon", s.Sezon, SeciliSezon?.DisplayText);
                diff.Ekle("Müşteri", s.MusteriGosterim, SeciliMusteri != null ? CariSevkOrtak.MusteriGoster(SeciliMusteri.Kodu, SeciliMusteri.Unvan) : "");
                diff.Ekle("Net", s.NetAgirlik, NetAgirlik);
                diff.Ekle("Brüt", s.BrutAgirlik, BrutAgirlik);
                diff.Ekle("Dara", s.Dara, Dara);
                diff.Ekle("Belge No", s.BelgeNo, BelgeNo);
                diff.Ekle("Açıklama", s.Aciklama, Aciklama);

                await Task.Run(() =>
                {
                    using (var context = new IxvonorDbContext(ConnStr))
                    {
                        // The entity is fetched again by id, so a row deleted meanwhile throws
                        // "Kayıt bulunamadı" and reaches the warning in the catch.
                        var h = context.Set<IxvonorHareketler>().FirstOrDefault(x => x.LogicalRef == hareketId)
                                ?? throw new Exception("Kayıt bulunamadı.");
                        // Locked, sold or deleted rows are refused before any field changes, and
                        // the exception message is shown to the user.
                        if (h.Kilitli || h.Satisildi || h.Silindimi)
                            throw new Exception("Bu kayıt kilitli/satılmış/silinmiş; güncellenemez.");
                        // Same field mapping as the insert, except that the original net and gross
                        // are kept once set.
                        AlanlariUygula(h, kullaniciId, kullaniciKodu);
                        context.SaveChanges();
                    }
                    // Değişiklik logu kayıt yazıldıktan sonra
                    LogServisi.Degisiklikler(EvrakTipiKodu, "IXVONOR_HAREKETLER", hareketId, etiketNo, diff.Liste,
                        $"Etiket {etiketNo} güncellendi ({diff.Liste.Count} alan).");
                });

                // Reports how many fields the diff recorded, or a plain confirmation when none
                // changed.
                StatusMessage = $"Etiket {etiketNo} güncellendi" + (diff.VarMi ? $" ({diff.Liste.Count} alan loglandı)." : ".");
                // After reloading, the selection is cleared so the grid does not keep pointing at
                // the updated row; the form keeps the updated values.
                await LoadHareketOzetiAsync();
                SeciliSatir = null; TeraziOkundu = false;
            }
            catch (Exception ex) { Uyar("Hata", "Güncelleme başarısız: " + ex.Message); }
            finally { IsBusy = false; }
        }
    }
}
