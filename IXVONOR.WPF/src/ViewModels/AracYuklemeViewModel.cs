/*
 * Drives the truck-loading screen. It lists shipment-approved work orders filtered by customer,
 * season, date and completion, shows the selected order's labels that are not yet loaded, and
 * keeps a right-hand list of pallets currently on the truck. Loading a label copies its 'G'
 * movement row into a new live 'C' row of type AracYerlestirme1 with the next address number.
 * Undoing soft-deletes that row and renumbers the rest, and saving locks the labels, marks the
 * work orders completed and opens the Loading Form. The truck is every live AracYerlestirme1 'C'
 * row whose order is approved and not completed, re-read after each change, so any instance on the
 * same database sees the same truck. LoadAsync must run first, because ListeleAsync and
 * UstBilgiSetEt select from the lookup lists it fills.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.WPF.Helpers;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Holds the screen's state as observable collections and notifying properties. Background
    /// queries run inside Task.Run on values captured beforehand, and their results are written to
    /// the collections after the await.
    /// </summary>
    public class AracYuklemeViewModel : BaseViewModel
    {
        private const int AracYuklemeTipi = (int)NorveliaVeLogoEvrakTipi.AracYerlestirme1;
        /// <summary>
        /// Lets only one YukleAsync run at a time. A second load waits until the first has saved
        /// and reloaded YuklenenPaletler, so its YuklenenPaletler.Count + 1 address comes after the
        /// first one's instead of repeating it.
        /// </summary>
        private readonly SemaphoreSlim _yukleKilidi = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Re-entrancy flag. While it is true, the SeciliMusteri setter does not copy text into
        /// MusteriArama and FiltreleMusteri returns at once, so programmatic changes to the search
        /// text do not re-filter the list.
        /// </summary>
        private bool _isFilteringMusteri;
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } = new ObservableCollection<MusteriDisplayItem>();
        /// <summary>
        /// Unfiltered customer list read by LoadMusteriList. MusteriList is rebuilt from it on
        /// every filter, so filtering needs no database round trip.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();

        private MusteriDisplayItem _seciliMusteri;
        private string _musteriArama;
        /// <summary>
        /// True only while LoadSezonlar refills Sezonlar, so a SeciliSezon change raised during
        /// that refill does not start ListeleAsync.
        /// </summary>
        private bool _sezonlarYukleniyor;
        /// <summary>
        /// Seasons shown as selectable items; SezonSec leaves exactly one of them with IsSelected
        /// set.
        /// </summary>
        public ObservableCollection<SezonDisplayItem> Sezonlar { get; set; } = new ObservableCollection<SezonDisplayItem>();
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// IsEmirleri, Etiketler and YuklenenPaletler back the three panels: listed orders, the
        /// selected order's loadable labels, and the pallets on the truck or on a completed order
        /// being viewed.
        /// </summary>
        public ObservableCollection<AracYuklemeIsEmri> IsEmirleri { get; set; } = new ObservableCollection<AracYuklemeIsEmri>();
        public ObservableCollection<YuklenebilirEtiket> Etiketler { get; set; } = new ObservableCollection<YuklenebilirEtiket>();
        public ObservableCollection<YuklenenPalet> YuklenenPaletler { get; set; } = new ObservableCollection<YuklenenPalet>();

        private AracYuklemeIsEmri _seciliIsEmri;
        /// <summary>
        /// True while the right panel shows a completed order's pallets read-only instead of the
        /// live truck. GeriAlAsync refuses to run then, and GeriAlAktif is its inverse.
        /// </summary>
        private bool _tamamlanmisGoruntuluyor;
        private bool _yuklenmisleriGoster;
        /// <summary>
        /// The default date window runs from one month before today up to today. ListeleAsync
        /// extends the end to the last tick of TarihBitis.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddMonths(-1);
        private DateTime _tarihBitis = DateTime.Today;

        /// <summary>
        /// When true, the firm and plate setters only store and notify, skipping the
        /// clear-and-reload of the dependent lists. UstBilgiSetEt and KaydetAsync raise it around
        /// code that fills or clears all three selections itself.
        /// </summary>
        private bool _cascadeGuard = false;
        private IxvonorLojistikFirmasi _seciliLojistikFirma;
        private IxvonorPlakalar _seciliPlaka;
        private IxvonorSoforler _seciliSofor;

        /// <summary>
        /// Cascade lists: Plakalar holds the plates of SeciliLojistikFirma and Soforler the drivers
        /// of SeciliPlaka. Both are emptied whenever the selection above them changes.
        /// </summary>
        public ObservableCollection<IxvonorLojistikFirmasi> LojistikFirmalar { get; set; } = new ObservableCollection<IxvonorLojistikFirmasi>();
        public ObservableCollection<IxvonorPlakalar> Plakalar { get; set; } = new ObservableCollection<IxvonorPlakalar>();
        public ObservableCollection<IxvonorSoforler> Soforler { get; set; } = new ObservableCollection<IxvonorSoforler>();

        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            // Choosing a customer writes its DisplayText into the search box with
            // _isFilteringMusteri raised, so the box shows the choice but the list is not narrowed
            // to it. It does not reload work orders; that waits for the next ListeleAsync.
            set { _seciliMusteri = value; OnPropertyChanged(nameof(SeciliMusteri));
                if (value != null && !_isFilteringMusteri) { _isFilteringMusteri = true; MusteriArama = value.DisplayText; OnPropertyChanged(nameof(MusteriArama)); _isFilteringMusteri = false; }
            }
        }

        public string MusteriArama
        {
            get => _musteriArama;
            // Equal text returns early, so a binding echo of the same value does not rebuild
            // MusteriList.
            set { if (_musteriArama == value) return; _musteriArama = value; OnPropertyChanged(nameof(MusteriArama)); FiltreleMusteri(); }
        }

        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                // A re-select of the same item returns here and does not list a second time.
                if (_seciliSezon == value) return;
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // No reload while seasons are being refilled or a listing is already running. In
                // the second case the running listing keeps the season it captured, and the new
                // one applies from the next listing.
                if (_sezonlarYukleniyor || Yukleniyor) return;
                _ = ListeleAsync();
            }
        }

        public AracYuklemeIsEmri SeciliIsEmri
        {
            get => _seciliIsEmri;
            // Selecting an order refreshes its labels and possibly the right panel. Both are async
            // void and compare their captured order with _seciliIsEmri after their query, so the
            // latest selection wins.
            set { _seciliIsEmri = value; OnPropertyChanged(nameof(SeciliIsEmri)); LoadEtiketler(); SagPaneliGuncelle(); }
        }

        public bool TamamlanmisGoruntuluyor
        {
            get => _tamamlanmisGoruntuluyor;
            // GeriAlAktif is computed from this field, so its change is raised here too.
            set { _tamamlanmisGoruntuluyor = value; OnPropertyChanged(nameof(TamamlanmisGoruntuluyor)); OnPropertyChanged(nameof(GeriAlAktif)); }
        }

        public bool GeriAlAktif => !_tamamlanmisGoruntuluyor;

        public bool YuklenmisleriGoster
        {
            get => _yuklenmisleriGoster;
            // Toggling reloads at once. If a listing is already running, ListeleAsync drops this
            // call and the running listing keeps the value it captured.
            set { _yuklenmisleriGoster = value; OnPropertyChanged(nameof(YuklenmisleriGoster)); _ = ListeleAsync(); }
        }

        /// <summary>
        /// The date setters do not reload. A new range takes effect on the next ListeleAsync, for
        /// example from ListeleCommand.
        /// </summary>
        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }

        /// <summary>
        /// These computed values read YuklenenPaletler, whose changes do not raise their
        /// notifications; YuklenenPaletleriDoldur raises them after each refill. Example: pallets
        /// with net 500 and 480 and pallet weight 25 each give YuklenenToplamNet 980 and
        /// YuklenenPaletDahilAgirlik 1030.
        /// </summary>
        public int YuklenenSayisi => YuklenenPaletler.Count;
        public double YuklenenToplamNet => YuklenenPaletler.Sum(p => p.NetAgirlik);
        public double YuklenenPaletDahilAgirlik => YuklenenPaletler.Sum(p => p.NetAgirlik + p.PaletAgirlik);
        /// <summary>
        /// Once any pallet is on the truck the header counts as locked, and the three Ekle methods
        /// return at once while UstBilgiKilitli is true.
        /// </summary>
        public bool UstBilgiKilitli => YuklenenPaletler.Count > 0;
        public bool UstBilgiAcik => YuklenenPaletler.Count == 0;
        public bool YuklemeBekliyor => YuklenenPaletler.Count > 0;

        public IxvonorLojistikFirmasi SeciliLojistikFirma
        {
            get => _seciliLojistikFirma;
            set
            {
                // Cascade: a new firm clears plate and driver and reloads plates for that firm.
                // Setting SeciliPlaka to null runs its own setter, which clears Soforler as well.
                _seciliLojistikFirma = value; OnPropertyChanged(nameof(SeciliLojistikFirma));
                if (_cascadeGuard) return;
                SeciliPlaka = null; SeciliSofor = null;
                Plakalar.Clear(); Soforler.Clear();
                // A null firm leaves both dependent lists empty.
                if (value != null) LoadPlakalar(value.LogicalRef);
            }
        }
        public IxvonorPlakalar SeciliPlaka
        {
            get => _seciliPlaka;
            set
            {
                // The same cascade one level down: a new plate clears the driver and loads only
                // the drivers whose PlakaId matches it.
                _seciliPlaka = value; OnPropertyChanged(nameof(SeciliPlaka));
                if (_cascadeGuard) return;
                SeciliSofor = null; Soforler.Clear();
                if (value != null) LoadSoforler(value.LogicalRef);
            }
        }
        /// <summary>
        /// End of the cascade; setting the driver loads nothing.
        /// </summary>
        public IxvonorSoforler SeciliSofor { get => _seciliSofor; set { _seciliSofor = value; OnPropertyChanged(nameof(SeciliSofor)); } }

        private string _statusMessage = "Hazır";
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }

        private bool _yukleniyor;
        /// <summary>
        /// Doubles as the re-entrancy flag of ListeleAsync and is read by the SeciliSezon setter.
        /// </summary>
        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        public ICommand ListeleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand YukleCommand { get; }
        public ICommand GeriAlCommand { get; }
        public ICommand LojistikFirmaEkleCommand { get; }
        public ICommand PlakaEkleCommand { get; }
        public ICommand SoforEkleCommand { get; }
        public ICommand KaydetCommand { get; }
        public ICommand LoadingFormCommand { get; }
        public ICommand SezonSecCommand { get; }

        public AracYuklemeViewModel()
        {
            // Commands forward to the private methods. Against repeated clicks, the async ones
            // rely on their own guards: Yukleniyor, _yukleKilidi and the Etiketler.Contains check.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            YukleCommand = new RelayCommand<YuklenebilirEtiket>(async (e) => await YukleAsync(e));
            GeriAlCommand = new RelayCommand<YuklenenPalet>(async (p) => await GeriAlAsync(p));
            LojistikFirmaEkleCommand = new RelayCommand(LojistikFirmaEkle);
            PlakaEkleCommand = new RelayCommand(PlakaEkle);
            SoforEkleCommand = new RelayCommand(SoforEkle);
            KaydetCommand = new RelayCommand(async () => await KaydetAsync());
            LoadingFormCommand = new RelayCommand(async () => await LoadingFormGosterAsync());
        }

        // ─── LOADING FORM ───
        // Yüklü paletleri Loading Form'da göster.
        private async Task LoadingFormGosterAsync()
        {
            // Checks the in-memory truck list first. The form itself is built from a fresh query,
            // which may still return no rows.
            if (YuklenenPaletler.Count == 0)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Yükleme Yok", "Görüntülenecek yüklü palet yok.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            try
            {
                string connStr = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                // A missing firm selection falls back to 126, as it does throughout this class.
                // The firm number becomes part of every view name built below.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

                // Eğer tamamlanmış yükleme görüntüleniyorsa esas alınacak iş emri:
                int? isEmriId = (TamamlanmisGoruntuluyor && _seciliIsEmri != null) ? _seciliIsEmri.IsEmriId : null;

                // Header text for the form comes from the current selections, preferring Unvan
                // over Kodu. When an order id is passed, LoadingFormVerisiAl replaces these with
                // the values stored on that order.
                string lojistik = _seciliLojistikFirma?.Unvan ?? _seciliLojistikFirma?.Kodu;
                string plaka = _seciliPlaka?.Kodu;
                string soforAd = _seciliSofor?.AdSoyad;
                string soforTc = _seciliSofor?.TcKimlikNo;

                // SQL'den satırları ve iş emri tarih bilgisini çek
                var formData = await Task.Run(() => LoadingFormVerisiAl(connStr, firmaNo, lojistik, plaka, soforAd, soforTc, isEmriId));
                // LoadingFormVerisiAl swallows its own errors, so a failed query shows up here as
                // an empty Satirlar list rather than an exception.
                if (formData == null || formData.Satirlar.Count == 0)
                {
                    IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Yükleme Yok", "Loading Form için satır bulunamadı.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                var w = new Views.LoadingFormWindow(formData);
                w.Show(); // modal değil
            }
            catch (Exception ex)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", "Loading Form açılamadı: " + ex.Message, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        // ─── DATA ───────────────────────────────────────────────

        public override async Task LoadAsync()
        {
            // The three lookups run synchronously before listing. LojistikFirmalar must be filled
            // first, because UstBilgiSetEt, reached from ListeleAsync, finds the stored firm by
            // searching that collection.
            LoadSezonlar();
            LoadMusteriList();
            LoadLojistikFirmalar();
            await ListeleAsync();
        }

        private void LoadSezonlar()
        {
            try
            {
                string cs = CurrentUserSession.ConnectionString;
                // With no connection string Sezonlar keeps its contents and no error is shown.
                if (string.IsNullOrWhiteSpace(cs)) return;
                List<SezonDisplayItem> liste;
                using (var ctx = new IxvonorDbContext(cs))
                {
                    // Only active seasons marked Gorunsun are offered. ToList runs the query
                    // before Select, so SezonDisplayItem is built in memory rather than translated
                    // to SQL.
                    liste = ctx.Set<IXVONOR.Core.Entities.IxvonorSezonlar>().Where(s => s.Aktif && s.Gorunsun)
                               .OrderBy(s => s.Kodu).ToList().Select(s => new SezonDisplayItem { LogicalRef = s.LogicalRef, DisplayText = s.Kodu, IsSelected = false }).ToList();
                }
                // The flag wraps Clear and the refill so that selection changes raised meanwhile
                // do not start a listing; the catch lowers it again if anything throws.
                _sezonlarYukleniyor = true; Sezonlar.Clear(); foreach (var s in liste) Sezonlar.Add(s); _sezonlarYukleniyor = false;
            }
            catch (Exception) { _sezonlarYukleniyor = false; }
        }

        private void SezonSec(SezonDisplayItem sezon)
        {
            // Null is ignored and leaves the current selection untouched.
            if (sezon == null) return;
            // Dokunulan buton hep tek başına seçili: yeni kart seçilince eski bırakılır
            foreach (var s in Sezonlar) s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon; // bu, ListeleAsync'i tetikler
        }
        /// <summary>
        /// Raises _isFilteringMusteri so that clearing the customer and the search text neither
        /// copies text nor filters at each step. It then filters once with empty text, which
        /// restores the full customer list. The work order list is not reloaded.
        /// </summary>
        private void MusteriTemizle() { _isFilteringMusteri = true; SeciliMusteri = null; MusteriArama = ""; OnPropertyChanged(nameof(SeciliMusteri)); OnPropertyChanged(nameof(MusteriArama)); _isFilteringMusteri = false; FiltreleMusteri(); }

        private void LoadMusteriList()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString)) return;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var all = new List<MusteriDisplayItem>();
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    // The view name carries the firm number, so each firm reads its own customer
                    // view. Rows come ordered by UNVAN, and a NULL KODU or UNVAN becomes an empty
                    // string through DBNull.ToString.
                    using (var cmd = new System.Data.SqlClient.SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", conn))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            all.Add(new MusteriDisplayItem { LogicalRef = Convert.ToInt32(reader["LOGICALREF"]), Kodu = reader["KODU"]?.ToString(), Unvan = reader["UNVAN"]?.ToString() });
                }
                // Both lists are replaced only after the whole read succeeds; a read error leaves
                // their earlier contents and reports nothing.
                _allMusteriList = all;
                MusteriList.Clear();
                foreach (var m in all) MusteriList.Add(m);
            }
            catch (Exception) { }
        }

        private void FiltreleMusteri()
        {
            // Skipped while a programmatic change is in progress, so MusteriTemizle and the
            // SeciliMusteri setter decide when filtering happens.
            if (_isFilteringMusteri || _allMusteriList == null) return;
            // Case-insensitive substring match against Kodu or Unvan after trimming. Example: " ab
            // " becomes "ab" and keeps a customer whose Kodu is "AB01"; blank text restores every
            // customer.
            string arama = MusteriArama?.Trim().ToLower();
            var filtered = !string.IsNullOrWhiteSpace(arama)
                ? _allMusteriList.Where(m => (m.Kodu ?? "").ToLower().Contains(arama) || (m.Unvan ?? "").ToLower().Contains(arama))
                : _allMusteriList;
            MusteriList.Clear(); foreach (var m in filtered) MusteriList.Add(m);
        }

        private void LoadLojistikFirmalar()
        {
            try
            {
                using (var ctx = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Only active firms, ordered by Kodu. On error the collection keeps what it
                    // had and nothing is reported.
                    var list = ctx.Set<IxvonorLojistikFirmasi>().Where(x => x.Aktif).OrderBy(x => x.Kodu).ToList();
                    LojistikFirmalar.Clear();
                    foreach (var item in list) LojistikFirmalar.Add(item);
                }
            }
            catch (Exception) { }
        }

        private void LoadPlakalar(int lojistikFirmaId)
        {
            try
            {
                using (var ctx = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Only the active plates of the given firm, ordered by Kodu.
                    var list = ctx.Set<IxvonorPlakalar>().Where(x => x.Aktif && x.LojistikId == lojistikFirmaId).OrderBy(x => x.Kodu).ToList();
                    Plakalar.Clear();
                    foreach (var item in list) Plakalar.Add(item);
                }
            }
            catch (Exception) { }
        }

        private void LoadSoforler(int plakaId)
        {
            try
            {
                using (var ctx = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Only the active drivers bound to the given plate, ordered by AdSoyad.
                    var list = ctx.Set<IxvonorSoforler>().Where(x => x.Aktif && x.PlakaId == plakaId).OrderBy(x => x.AdSoyad).ToList();
                    Soforler.Clear();
                    foreach (var item in list) Soforler.Add(item);
                }
            }
            catch (Exception) { }
        }

        private void LojistikFirmaEkle()
        {
            // While pallets are on the truck the header cannot change, so adding returns silently.
            if (UstBilgiKilitli) return;
            var s = IXVONOR.WPF.Views.IkiAlanGirisWindow.Goster("Yeni Lojistik Firma", "Kodu", "Ünvan", false, "TruckOutline");
            if (!s.Onaylandi) return;
            try
            {
                int yeniId;
                // With no signed-in user the record is saved with user id 0.
                int kullaniciId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                using (var ctx = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    // Unvan falls back to Kodu when the second field comes back null.
                    var yeni = new IxvonorLojistikFirmasi
                    {
                        Kodu = s.Deger1,
                        Unvan = s.Deger2 ?? s.Deger1,
                        Aktif = true,
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = kullaniciId
                    };
                    ctx.Set<IxvonorLojistikFirmasi>().Add(yeni);
                    ctx.SaveChanges();
                    // LogicalRef is read after SaveChanges, once the store has assigned the key,
                    // and is used to find the reloaded copy below.
                    yeniId = yeni.LogicalRef;
                }
                // Reload, then select: the assignment runs the cascade, which clears plate and
                // driver and loads the new firm's plates.
                LoadLojistikFirmalar();
                SeciliLojistikFirma = LojistikFirmalar.FirstOrDefault(x => x.LogicalRef == yeniId);
                StatusMessage = "Lojistik firma eklendi: " + s.Deger1;
            }
            catch (Exception ex)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", "Lojistik firma eklenemedi: " + ex.Message, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void PlakaEkle()
        {
            if (UstBilgiKilitli) return;
            // A plate is stored under the selected firm's LogicalRef, so a firm is required first.
            if (SeciliLojistikFirma == null)
            { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Önce Firma", "Plaka eklemek için önce lojistik firma seçin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            var s = IXVONOR.WPF.Views.IkiAlanGirisWindow.Goster("Yeni Plaka", "Plaka", "Açıklama", false, "CarOutline");
            if (!s.Onaylandi) return;
            try
            {
                int yeniId;
                int kullaniciId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                int lojId = SeciliLojistikFirma.LogicalRef;
                using (var ctx = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    var yeni = new IxvonorPlakalar
                    {
                        LojistikId = lojId,
                        Kodu = s.Deger1,
                        Aciklama = s.Deger2,
                        Aktif = true,
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = kullaniciId
                    };
                    ctx.Set<IxvonorPlakalar>().Add(yeni);
                    ctx.SaveChanges();
                    yeniId = yeni.LogicalRef;
                }
                // The list is reloaded for the firm id captured before the save. Selecting the new
                // plate then clears the driver and loads that plate's drivers.
                LoadPlakalar(lojId);
                SeciliPlaka = Plakalar.FirstOrDefault(x => x.LogicalRef == yeniId);
                StatusMessage = "Plaka eklendi: " + s.Deger1;
            }
            catch (Exception ex)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", "Plaka eklenemedi: " + ex.Message, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void SoforEkle()
        {
            if (UstBilgiKilitli) return;
            if (SeciliPlaka == null)
            { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Önce Plaka", "Şoför eklemek için önce plaka seçin.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            var s = IXVONOR.WPF.Views.IkiAlanGirisWindow.Goster("Yeni Şoför", "Ad Soyad", "TC Kimlik No", false, "AccountOutline");
            if (!s.Onaylandi) return;
            // The TC number is optional. If given, it must be exactly 11 characters and all
            // digits, so a 10-digit entry or one containing a space is rejected before any save.
            if (!string.IsNullOrWhiteSpace(s.Deger2))
            {
                if (s.Deger2.Length != 11 || !s.Deger2.All(char.IsDigit))
                { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Geçersiz TC", "TC Kimlik No 11 haneli ve sadece rakam olmalıdır.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            }
            try
            {
                int yeniId;
                int kullaniciId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                // The driver is stored under the selected plate, not directly under the firm.
                int pId = SeciliPlaka.LogicalRef;
                using (var ctx = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    var yeni = new IxvonorSoforler
                    {
                        PlakaId = pId,
                        AdSoyad = s.Deger1,
                        TcKimlikNo = s.Deger2,
                        Aktif = true,
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = kullaniciId
                    };
                    ctx.Set<IxvonorSoforler>().Add(yeni);
                    ctx.SaveChanges();
                    yeniId = yeni.LogicalRef;
                }
                // Reloading by plate id brings in the new driver, which is then selected.
                LoadSoforler(pId);
                SeciliSofor = Soforler.FirstOrDefault(x => x.LogicalRef == yeniId);
                StatusMessage = "Şoför eklendi: " + s.Deger1;
            }
            catch (Exception ex)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Hata", "Şoför eklenemedi: " + ex.Message, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        // Açıkta yüklenen kaydın üst bilgisini oku ve combolara set et
        private void UstBilgiSetEt()
        {
            try
            {
                int? lfId, plakaId, soforId;
                lfId = null; plakaId = null; soforId = null;
                using (var conn = new System.Data.SqlClient.SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Reads the firm, plate and driver ids stored on the work order of the oldest
                    // live truck row: the lowest LOGICALREF among AracYerlestirme1 'C' rows of
                    // approved, uncompleted orders. YukleAsync writes those ids onto the order, so
                    // a reopened screen shows the header the truck was loaded with.
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        @"SELECT TOP 1 ie.LOJISTIKFIRMAID, ie.PLAKAID, ie.SOFORID
                                FROM IXVONOR_HAREKETLER y
                                JOIN IXVONOR_ISEMIRLERI ie ON y.ISEMRIID = ie.LOGICALREF
                                WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0
                                  AND ie.SEVKIYATONAY = 1 AND ISNULL(ie.YUKLEMETAMAMLANDIMI,0) = 0
                                ORDER BY y.LOGICALREF", conn))
                    {
                        cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                // Each id may be NULL on the order; a NULL leaves that selection
                                // empty.
                                lfId = r["LOJISTIKFIRMAID"] != DBNull.Value ? Convert.ToInt32(r["LOJISTIKFIRMAID"]) : null;
                                plakaId = r["PLAKAID"] != DBNull.Value ? Convert.ToInt32(r["PLAKAID"]) : null;
                                soforId = r["SOFORID"] != DBNull.Value ? Convert.ToInt32(r["SOFORID"]) : null;
                            }
                        }
                    }
                }

                _cascadeGuard = true;  // Change handler'ı susturalım; sadece combolara doldurup display etmek istiyoruz
                // With the guard up, each list is loaded by hand in order: the firm from
                // LojistikFirmalar, then its plates, then that plate's drivers. An id missing from
                // the loaded list, such as an inactive record, leaves that selection null.
                SeciliLojistikFirma = lfId.HasValue ? LojistikFirmalar.FirstOrDefault(x => x.LogicalRef == lfId.Value) : null;
                Plakalar.Clear();
                if (lfId.HasValue) LoadPlakalar(lfId.Value);
                SeciliPlaka = plakaId.HasValue ? Plakalar.FirstOrDefault(x => x.LogicalRef == plakaId.Value) : null;
                Soforler.Clear();
                if (plakaId.HasValue) LoadSoforler(plakaId.Value);
                SeciliSofor = soforId.HasValue ? Soforler.FirstOrDefault(x => x.LogicalRef == soforId.Value) : null;
                // The catch lowers the guard too; otherwise later user selections would stop
                // cascading.
                _cascadeGuard = false;
            }
            catch (Exception) { _cascadeGuard = false; }
        }

        private async Task ListeleAsync()
        {
            // A call made while a listing runs returns at once and is not queued.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "İş emirleri yükleniyor...";
            try
            {
                // All inputs are captured before Task.Run, so the background query does not read
                // view model properties.
                string connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                int? seciliMusteriId = _seciliMusteri?.LogicalRef;
                bool yuklenmisGoster = YuklenmisleriGoster;
                DateTime bas = TarihBaslangic.Date;
                // The range ends at the last tick of TarihBitis's day. Example: the 1st to the
                // 10th becomes 1st 00:00 to 10th 23:59:59.9999999, so orders saved at any time on
                // the 10th are included.
                DateTime bit = TarihBitis.Date.AddDays(1).AddTicks(-1);
                int? sezonRef = SeciliSezon?.LogicalRef;

                // Used only when a season is selected; without one, the sezonRef == null test
                // already lets every order through. With a season, orders whose SezonId is null
                // are listed as well.
                int sezonIdFiltre = sezonRef ?? 0;
                var sonuc = await Task.Run(() =>
                {
                    var isList = new System.Collections.Generic.List<AracYuklemeIsEmri>();
                    List<Core.Entities.IxvonorIsEmri> ham;

                    using (var ctx = new IxvonorDbContext(connStr))
                    {
                        // Tarih/bayrak filtresi veritabanı tarafında
                        var q = ctx.Set<Core.Entities.IxvonorIsEmri>()
                                   .Where(x => x.Aktif && x.SevkiyatOnay
                                               && (yuklenmisGoster || !x.YuklemeTamamlandimi)
                                               && x.KayitZamani >= bas && x.KayitZamani <= bit
                                               && (sezonRef == null || x.SezonId == sezonIdFiltre || x.SezonId == null));

                        // A customer id of 0 counts as no customer filter.
                        if (seciliMusteriId.HasValue && seciliMusteriId.Value != 0)
                            q = q.Where(x => x.MusteriId == seciliMusteriId.Value);

                        // Newest orders come first.
                        ham = q.OrderByDescending(x => x.KayitZamani).ToList();

                        // The whole SiparisMaster table is read into a dictionary keyed by
                        // LogicalRef to turn each SiparisId into its FisNo.
                        var siparisFisNolari = ctx.Set<Core.Entities.IxvonorSiparisMaster>().ToList().ToDictionary(m => m.LogicalRef, m => m.FisNo);

                        // ref lookup'lar — Stoklar / Musteriler view'larından
                        var stokRefs = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<string, string>>();
                        using (var connX = new System.Data.SqlClient.SqlConnection(connStr))
                        {
                            connX.Open();
                            // The stock and customer views of the current firm are read in full
                            // into dictionaries keyed by LOGICALREF; a repeated key keeps the last
                            // row read.
                            using (var cmdS = new System.Data.SqlClient.SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", connX))
                            using (var rS = cmdS.ExecuteReader())
                                while (rS.Read()) stokRefs[Convert.ToInt32(rS["LOGICALREF"])] = new System.Collections.Generic.KeyValuePair<string, string>(rS["STOKKODU"]?.ToString(), rS["STOKADI"]?.ToString());

                            var musRefs = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<string, string>>();
                            using (var cmdM = new System.Data.SqlClient.SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", connX))
                            using (var rM = cmdM.ExecuteReader())
                                while (rM.Read()) musRefs[Convert.ToInt32(rM["LOGICALREF"])] = new System.Collections.Generic.KeyValuePair<string, string>(rM["KODU"]?.ToString(), rM["UNVAN"]?.ToString());

                            foreach (var ie in ham)
                            {
                                // An order whose stock or customer is not found gets an empty code
                                // and name instead of failing. Customer id 0 is never looked up.
                                var stok = stokRefs.TryGetValue(ie.StokId, out var sStok) ? sStok : new System.Collections.Generic.KeyValuePair<string, string>("", "");
                                var mus = (ie.MusteriId != 0 && musRefs.TryGetValue(ie.MusteriId, out var mm)) ? mm : new System.Collections.Generic.KeyValuePair<string, string>("", "");
                                // A missing FisNo, or a SiparisId of 0, yields an empty SiparisNo
                                // below.
                                siparisFisNolari.TryGetValue(ie.SiparisId, out var sipNo);

                                isList.Add(new AracYuklemeIsEmri
                                {
                                    IsEmriId = ie.LogicalRef,
                                    IsEmriNo = ie.IsEmriNo,
                                    MusteriKodu = mus.Key ?? "",
                                    MusteriAdi = mus.Value ?? "",
                                    StokKodu = stok.Key ?? "",
                                    StokAdi = stok.Value ?? "",
                                    SiparisNo = ie.SiparisId != 0 ? (sipNo ?? "") : "",
                                    PartiNo = ie.PartiNo,
                                    Planlanan = ie.Miktar,
                                    YuklemeTamamlandi = ie.YuklemeTamamlandimi
                                });
                            }
                        }
                    }

                    // The truck list is loaded in the same background task, so both panels refresh
                    // together.
                    var paletList = LoadYuklenenPaletlerSql(connStr, firmaNo);
                    return new { isList, paletList };
                });

                IsEmirleri.Clear();
                foreach (var x in sonuc.isList) IsEmirleri.Add(x);
                YuklenenPaletleriDoldur(sonuc.paletList);
                Etiketler.Clear();
                // The selection is cleared through the field, not the setter, so LoadEtiketler and
                // SagPaneliGuncelle do not run; only the binding is notified.
                _seciliIsEmri = null;
                OnPropertyChanged(nameof(SeciliIsEmri));
                // After a reload the right panel shows the live truck again, so view mode is
                // switched off.
                TamamlanmisGoruntuluyor = false;
                // With pallets on the truck, the header combos are refilled from the database.
                // With an empty truck they keep whatever is selected.
                if (YuklenenPaletler.Count > 0) UstBilgiSetEt();
                StatusMessage = $"{IsEmirleri.Count} sevkiyata hazır iş emri, TIR'da {YuklenenSayisi} palet.";
            }
            catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
            finally { Yukleniyor = false; }
        }

        /// <summary>
        /// Async void, started from the SeciliIsEmri setter and after failed loads or undos. It
        /// clears at once so the previous order's labels disappear while the query runs.
        /// </summary>
        private async void LoadEtiketler()
        {
            Etiketler.Clear();
            var ie = _seciliIsEmri;
            if (ie == null) return;
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = await Task.Run(() =>
                {
                    // Loadable labels are the order's live 'G' rows whose label number has no live
                    // AracYerlestirme1 'C' row anywhere. A label already on this or any other
                    // truck is left out.
                    string q = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.MIKTAR, h.BIRIMKODU, h.NETAGIRLIK, h.BRUTAGIRLIK,
                               p.PARTIKODU AS PARTINO, h.TARIH, s.STOKKODU, s.STOKADI
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                        WHERE h.ISEMRIID = @ie AND h.GIRISCIKISTIPI = 'G' AND ISNULL(h.SILINIDIMI,0) = 0
                          AND NOT EXISTS (SELECT 1 FROM IXVONOR_HAREKETLER y
                                          WHERE y.ETIKETNUMARASI = h.ETIKETNUMARASI AND y.EVRAKTIPI = @tip
                                            AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0)
                        ORDER BY h.ETIKETNUMARASI";
                    var result = new System.Collections.Generic.List<YuklenebilirEtiket>();
                    using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new System.Data.SqlClient.SqlCommand(q, conn))
                        {
                            cmd.Parameters.AddWithValue("@ie", ie.IsEmriId);
                            cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    result.Add(new YuklenebilirEtiket
                                    {
                                        HareketId = Convert.ToInt32(r["LOGICALREF"]),
                                        EtiketNumarasi = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                        StokKodu = r["STOKKODU"]?.ToString(),
                                        StokAdi = r["STOKADI"]?.ToString(),
                                        Miktar = r["MIKTAR"] != DBNull.Value ? Convert.ToDouble(r["MIKTAR"]) : 0,
                                        Birim = r["BIRIMKODU"]?.ToString(),
                                        NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                        BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                        PartiNo = r["PARTINO"]?.ToString(),
                                        Tarih = r["TARIH"] != DBNull.Value ? Convert.ToDateTime(r["TARIH"]) : null
                                    });
                        }
                    }
                    return result;
                });
                // Another order selected while the query ran loads its own labels.
                if (ie != _seciliIsEmri) return;
                // Cleared again because two calls for the same order can both pass the check
                // above, for example a selection followed by the reload after a failed YukleAsync.
                // Without it, their labels would be listed twice.
                Etiketler.Clear();
                foreach (var e in list) Etiketler.Add(e);
                StatusMessage = $"{ie.IsEmriNo}: {Etiketler.Count} yüklenebilir etiket.";
            }
            catch (Exception ex) { StatusMessage = "Etiket yükleme hatası: " + ex.Message; }
        }

        /// <summary>
        /// Reads the live truck: all live AracYerlestirme1 'C' rows whose work order is approved
        /// and not completed, across every order. Rows sort by ADRESKODU as a number, so "10"
        /// follows "9". A non-numeric address converts to NULL and sorts before the numbered ones,
        /// and LOGICALREF breaks ties.
        /// </summary>
        private List<YuklenenPalet> LoadYuklenenPaletlerSql(string connStr, int firmaNo)
        {
            var list = new List<YuklenenPalet>();
            string q = $@"
                SELECT y.LOGICALREF, y.ADRESKODU, y.ETIKETNUMARASI, y.NETAGIRLIK, y.BRUTAGIRLIK, y.PALETAGIRLIK, y.ISEMRINO,
                       s.STOKKODU, s.STOKADI
                FROM IXVONOR_HAREKETLER y
                LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON y.STOKID = s.LOGICALREF
                JOIN IXVONOR_ISEMIRLERI ie ON y.ISEMRIID = ie.LOGICALREF
                WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0
                  AND ie.SEVKIYATONAY = 1 AND ISNULL(ie.YUKLEMETAMAMLANDIMI,0) = 0
                ORDER BY TRY_CONVERT(INT, y.ADRESKODU), y.LOGICALREF";
            using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new System.Data.SqlClient.SqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new YuklenenPalet
                            {
                                HareketId = Convert.ToInt32(r["LOGICALREF"]),
                                AdresKodu = r["ADRESKODU"]?.ToString(),
                                EtiketNumarasi = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                PaletAgirlik = r["PALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["PALETAGIRLIK"]) : 0,
                                IsEmriNo = r["ISEMRINO"]?.ToString(),
                                StokKodu = r["STOKKODU"]?.ToString(),
                                StokAdi = r["STOKADI"]?.ToString()
                            });
                }
            }
            return list;
        }

        /// <summary>
        /// Refills the list and raises every value derived from it. Code that changes
        /// YuklenenPaletler should go through here, or the totals and lock flags go stale.
        /// </summary>
        private void YuklenenPaletleriDoldur(System.Collections.Generic.List<YuklenenPalet> liste)
        {
            YuklenenPaletler.Clear();
            foreach (var p in liste) YuklenenPaletler.Add(p);
            OnPropertyChanged(nameof(YuklenenSayisi));
            OnPropertyChanged(nameof(YuklenenToplamNet));
            OnPropertyChanged(nameof(YuklenenPaletDahilAgirlik));
            OnPropertyChanged(nameof(UstBilgiKilitli));
            OnPropertyChanged(nameof(UstBilgiAcik));
            OnPropertyChanged(nameof(YuklemeBekliyor));
        }

        /// <summary>
        /// Async void, started by the SeciliIsEmri setter. A completed order switches the panel to
        /// that order's pallets in view mode. Any other selection made while in view mode switches
        /// back to the live truck; otherwise the panel is left alone.
        /// </summary>
        private async void SagPaneliGuncelle()
        {
            // Connection, firm and selection are captured before any await, so the staleness
            // checks below compare against this selection.
            string connStr = CurrentUserSession.ConnectionString;
            int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
            var ie = _seciliIsEmri;
            try
            {
                if (ie != null && ie.YuklemeTamamlandi)
                {
                    int secId = ie.IsEmriId;
                    var list = await Task.Run(() => LoadIsEmriPaletleriSql(connStr, firmaNo, secId));
                    // A selection made while the query ran has its own refresh.
                    if (ie != _seciliIsEmri) return;
                    // View mode is set before the refill, so GeriAlAsync refuses undo for the
                    // pallets about to be shown.
                    TamamlanmisGoruntuluyor = true;
                    YuklenenPaletleriDoldur(list);
                    StatusMessage = $"{ie.IsEmriNo}: tamamlanmış yükleme detayı (görüntüleme) — {YuklenenSayisi} palet.";
                }
                else if (TamamlanmisGoruntuluyor)
                {
                    // Leaving view mode re-reads the live truck from the database rather than
                    // restoring an earlier copy.
                    var list = await Task.Run(() => LoadYuklenenPaletlerSql(connStr, firmaNo));
                    if (ie != _seciliIsEmri) return;
                    TamamlanmisGoruntuluyor = false;
                    YuklenenPaletleriDoldur(list);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same row shape as LoadYuklenenPaletlerSql, but selected by work order alone with no
        /// approval or completion filter. It therefore also returns the pallets of an order already
        /// completed.
        /// </summary>
        private System.Collections.Generic.List<YuklenenPalet> LoadIsEmriPaletleriSql(string connStr, int firmaNo, int isEmriId)
        {
            var list = new System.Collections.Generic.List<YuklenenPalet>();
            string q = $@"
                SELECT y.LOGICALREF, y.ADRESKODU, y.ETIKETNUMARASI, y.NETAGIRLIK, y.BRUTAGIRLIK, y.PALETAGIRLIK, y.ISEMRINO,
                       s.STOKKODU, s.STOKADI
                FROM IXVONOR_HAREKETLER y
                LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON y.STOKID = s.LOGICALREF
                WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0 AND y.ISEMRIID = @ie
                ORDER BY TRY_CONVERT(INT, y.ADRESKODU), y.LOGICALREF";
            using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new System.Data.SqlClient.SqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                    cmd.Parameters.AddWithValue("@ie", isEmriId);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new YuklenenPalet
                            {
                                HareketId = Convert.ToInt32(r["LOGICALREF"]),
                                AdresKodu = r["ADRESKODU"]?.ToString(),
                                EtiketNumarasi = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                PaletAgirlik = r["PALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["PALETAGIRLIK"]) : 0,
                                IsEmriNo = r["ISEMRINO"]?.ToString(),
                                StokKodu = r["STOKKODU"]?.ToString(),
                                StokAdi = r["STOKADI"]?.ToString()
                            });
                }
            }
            return list;
        }

        private async Task YukleAsync(YuklenebilirEtiket etiket)
        {
            // Guards, in order: a label and an order are required, completed orders are view-only,
            // and the full header of firm, plate and driver must be chosen.
            if (etiket == null || _seciliIsEmri == null) return;
            if (_seciliIsEmri.YuklemeTamamlandi)
            { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Tamamlanmış Yükleme", "Bu iş emrinin yüklemesi tamamlanmış; yalnızca görüntülenebilir, yeni yükleme yapılamaz.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            if (SeciliLojistikFirma == null || SeciliPlaka == null || SeciliSofor == null)
            { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Üst Bilgi Eksik", "Sağa yükleme yapabilmek için önce üst bölümden LOJİSTİK FİRMA, PLAKA ve ŞOFÖR seçmelisiniz.\n\nTanımlı değilse yanlarındaki + ikonuyla ekleyebilirsiniz.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            // The label must still be listed. A second click on the same label finds it already
            // removed and stops here.
            if (!Etiketler.Contains(etiket)) return;
            // Removed before the write so it cannot be clicked again. On failure, LoadEtiketler
            // re-reads the list and brings it back if it is still loadable.
            Etiketler.Remove(etiket);
            await _yukleKilidi.WaitAsync();
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int kullaniciId = CurrentUserSession.User?.LogicalRef ?? 0;
                string kullaniciKodu = CurrentUserSession.User?.KullaniciAdi;
                // The next address is one past the current truck count, read inside the lock.
                // Example: with three pallets loaded, the new row gets AdresKodu "4"; GeriAlAsync
                // keeps addresses contiguous, so the number stays free.
                int yeniAdres = YuklenenPaletler.Count + 1; // 1..N
                // Header values are captured before Task.Run, so the background code does not read
                // the view model.
                int lojistikFirmaId = SeciliLojistikFirma.LogicalRef;
                string lojistikFirmaKodu = SeciliLojistikFirma.Kodu;
                int plakaId = SeciliPlaka.LogicalRef;
                int soforId = SeciliSofor.LogicalRef;
                int isEmriId = _seciliIsEmri.IsEmriId;

                bool ok = await Task.Run(() =>
                {
                    using (var ctx = new IxvonorDbContext(connStr))
                    {
                        // The source row is re-read by id; if it no longer exists, the load
                        // reports failure.
                        var h = ctx.Set<IxvonorHareketler>().FirstOrDefault(x => x.LogicalRef == etiket.HareketId);
                        if (h == null) return false;
                        // Database-side duplicate check: a live AracYerlestirme1 'C' row for the
                        // same label, made from any screen, refuses the load.
                        if (ctx.Set<IxvonorHareketler>().Any(y => y.EtiketNumarasi == h.EtiketNumarasi && (int)y.EvrakTipi == AracYuklemeTipi && y.GirisCikisTipi == "C" && !y.Silindimi))
                            return false;
                        // The new 'C' row copies the source row's fields, with its own time, user,
                        // address, type and the chosen firm and plate. The driver is not stored on
                        // the row but on the work order below.
                        var c = new IxvonorHareketler
                        {
                            EtiketNumarasi = h.EtiketNumarasi,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = kullaniciId,
                            KullaniciId = kullaniciId,
                            KullaniciKodu = kullaniciKodu,
                            DepoId = h.DepoId, DepoNo = h.DepoNo, AdresId = h.AdresId, AdresKodu = (yeniAdres).ToString(),
                            StokId = h.StokId, PartiId = h.PartiId,
                            Tarih = DateTime.Now,
                            BirimId = h.BirimId, BirimKodu = h.BirimKodu, Miktar = h.Miktar,
                            GirisCikisTipi = "C", NormalIade = h.NormalIade,
                            EvrakTipi = NorveliaVeLogoEvrakTipi.AracYerlestirme1,
                            EvrakTipiAdi = "AracYerlestirme1",
                            EntegrasyonId = h.EntegrasyonId, KioskId = h.KioskId, FisNo = h.FisNo, BelgeNo = h.BelgeNo,
                            MusteriId = h.MusteriId, SiparisMasterId = h.SiparisMasterId, SiparisDetayId = h.SiparisDetayId,
                            IsEmriId = h.IsEmriId, IsEmriNo = h.IsEmriNo,
                            LojistikFirmaId = lojistikFirmaId,
                            LojistikFirmaKodu = lojistikFirmaKodu,
                            PlakaId = plakaId,
                            BolgeId = h.BolgeId, KaliteId = h.KaliteId, MakineId = h.MakineId, Vardiya = h.Vardiya, VardiyaId = h.VardiyaId, VardiyaKodu = h.VardiyaKodu,
                            SeleSayisi = h.SeleSayisi, SeleId = h.SeleId, GgnLotNoId = h.GgnLotNoId, CesitId = h.CesitId, UreticiId = h.UreticiId, RenkId = h.RenkId,
                            Aciklama = h.Aciklama, LogoFisNo = h.LogoFisNo, OrjNet = h.OrjNet, OrjBrut = h.OrjBrut,
                            NetAgirlik = h.NetAgirlik, BrutAgirlik = h.BrutAgirlik, Dara = h.Dara,
                            PaletId = h.PaletId, PaletAgirlik = h.PaletAgirlik, TransPaletId = h.TransPaletId, TransPaletAgirlik = h.TransPaletAgirlik,
                            ManuelKayit = h.ManuelKayit, Satisildi = h.Satisildi, Silindimi = false, Aktarildi = false,
                            AktarimId = h.AktarimId,
                            Firmano = h.Firmano, Donemno = h.Donemno, SezonId = h.SezonId, Sezon = h.Sezon,
                            StokKodu = h.StokKodu, StokAdi = h.StokAdi, MusteriKodu = h.MusteriKodu, MusteriUnvan = h.MusteriUnvan,
                            SiparisNo = h.SiparisNo, PartiNo = h.PartiNo
                        };
                        ctx.Set<IxvonorHareketler>().Add(c);
                        // On every load, the order's firm, plate and driver are overwritten with
                        // the current selection; UstBilgiSetEt reads them back from there.
                        var ie = ctx.Set<IxvonorIsEmri>().FirstOrDefault(x => x.LogicalRef == isEmriId);
                        if (ie != null) { ie.LojistikFirmaId = lojistikFirmaId; ie.PlakaId = plakaId; ie.SoforId = soforId; ie.GuncellemeZamani = DateTime.Now; ie.GuncelleyenKullanici = kullaniciId; }
                        // A single SaveChanges writes the new row and the order update together.
                        ctx.SaveChanges();
                        return true;
                    }
                });

                if (ok)
                {
                    int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                    // The truck is re-read from the database rather than the label being added
                    // locally, so addresses and totals match what was saved.
                    var list = await Task.Run(() => LoadYuklenenPaletlerSql(connStr, firmaNo));
                    YuklenenPaletleriDoldur(list);
                    StatusMessage = $"Etiket {etiket.EtiketNumarasi} TIR'a yüklendi (Adres {yeniAdres}).";
                    // Log — başarılı yükleme
                    IXVONOR.WPF.Services.LogServisi.Aksiyon("AracYukleme", "Yukleme", "IXVONOR_HAREKETLER", null, etiket.EtiketNumarasi, $"Etiket TIR'a yüklendi. Adres {yeniAdres}.");
                }
                else
                {
                    // Failure without an exception means a missing source row or a label already
                    // loaded. Reloading the labels shows them as the database now holds them.
                    StatusMessage = "Etiket yüklenemedi (zaten yüklenmiş olabilir).";
                    LoadEtiketler();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Yükleme hatası: " + ex.Message;
                LoadEtiketler();
            }
            finally { _yukleKilidi.Release(); }
        }

        private async Task GeriAlAsync(YuklenenPalet palet)
        {
            if (palet == null) return;
            // View mode shows a completed order, whose pallets cannot be undone.
            if (TamamlanmisGoruntuluyor)
            { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Geri Alınamaz", "Tamamlanmış yükleme yalnızca görüntülenebilir; palet geri alınamaz.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                int kullaniciId = CurrentUserSession.User?.LogicalRef ?? 0;
                bool ok = await Task.Run(() =>
                {
                    using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                    {
                        conn.Open();
                        // Soft-deletes this one row, but only while it is live, not KILITLI and
                        // its order is not completed. Zero affected rows means nothing changed,
                        // and the method reports failure.
                        using (var cmd = new System.Data.SqlClient.SqlCommand(
                            @"UPDATE IXVONOR_HAREKETLER
                                    SET SILINIDIMI = 1, ADRESKODU = NULL, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul
                                    WHERE LOGICALREF = @ref AND EVRAKTIPI = @tip AND GIRISCIKISTIPI = 'C'
                                      AND ISNULL(SILINIDIMI,0) = 0 AND ISNULL(KILITLI,0) = 0
                                      AND ISEMRIID IN (SELECT LOGICALREF FROM IXVONOR_ISEMIRLERI WHERE ISNULL(YUKLEMETAMAMLANDIMI,0) = 0)", conn))
                        {
                            cmd.Parameters.AddWithValue("@now", DateTime.Now);
                            cmd.Parameters.AddWithValue("@kul", kullaniciId);
                            cmd.Parameters.AddWithValue("@ref", palet.HareketId);
                            cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                            if (cmd.ExecuteNonQuery() <= 0) return false;
                        }
                        var hareketIds = new System.Collections.Generic.List<int>();
                        // Every remaining truck row is then read in current address order and
                        // renumbered 1..N, one UPDATE per row. Example: with addresses 1, 2, 3, 4
                        // and 2 undone, the rest become 1, 2, 3, so the next Count + 1 address is
                        // free.
                        using (var cmd2 = new System.Data.SqlClient.SqlCommand(
                            @"SELECT y.LOGICALREF FROM IXVONOR_HAREKETLER y
                                    JOIN IXVONOR_ISEMIRLERI ie ON y.ISEMRIID = ie.LOGICALREF
                                    WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0
                                      AND ie.SEVKIYATONAY = 1 AND ISNULL(ie.YUKLEMETAMAMLANDIMI,0) = 0
                                    ORDER BY TRY_CONVERT(INT, y.ADRESKODU), y.LOGICALREF", conn))
                        {
                            cmd2.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                            using (var rr = cmd2.ExecuteReader())
                                while (rr.Read())
                                    hareketIds.Add(Convert.ToInt32(rr["LOGICALREF"]));
                        }
                        int sira = 1;
                        foreach (var hid in hareketIds)
                        {
                            using (var cmd3 = new System.Data.SqlClient.SqlCommand(
                                "UPDATE IXVONOR_HAREKETLER SET ADRESKODU = @ad, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul WHERE LOGICALREF = @ref", conn))
                            {
                                cmd3.Parameters.AddWithValue("@ad", sira.ToString());
                                cmd3.Parameters.AddWithValue("@now", DateTime.Now);
                                cmd3.Parameters.AddWithValue("@kul", kullaniciId);
                                cmd3.Parameters.AddWithValue("@ref", hid);
                                cmd3.ExecuteNonQuery();
                            }
                            sira++;
                        }
                        return true;
                    }
                });

                if (ok)
                {
                    // Truck and labels are re-read, so the undone label shows as loadable again
                    // for the selected order.
                    var list = await Task.Run(() => LoadYuklenenPaletlerSql(connStr, firmaNo));
                    YuklenenPaletleriDoldur(list);
                    if (_seciliIsEmri != null) LoadEtiketler();
                    StatusMessage = $"Palet (etiket {palet.EtiketNumarasi}) geri alındı, adresler yeniden numaralandı.";
                    // Log — yükleme geri alındı
                    IXVONOR.WPF.Services.LogServisi.Aksiyon("AracYukleme", "GeriAl", "IXVONOR_HAREKETLER", null, palet.EtiketNumarasi, "Palet TIR'dan geri alındı, adresler yeniden numaralandı.");
                }
                else
                    StatusMessage = "Geri alınamadı (kilitli ya da yüklemesi tamamlanmış olabilir).";
            }
            catch (Exception ex) { StatusMessage = "Geri alma hatası: " + ex.Message; }
        }

        private async Task KaydetAsync()
        {
            // Nothing to finalise on an empty truck. The confirmation shows the count and the
            // total including pallet weight, and warns that the step cannot be undone.
            if (YuklenenPaletler.Count == 0)
            { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Yükleme Yok", "Kaydedilecek yüklü palet yok.", IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }
            if (!IXVONOR.WPF.Views.OnayMesajWindow.Onayla("Yüklemeyi Kaydet",
                $"TIR'a {YuklenenSayisi} palet yüklendi (Palet Dâhil: {YuklenenPaletDahilAgirlik:N2} kg).\n\n" +
                "Yükleme TAMAMLANACAK ve bundan sonra geri alınamayacaktır. Onaylıyor musunuz?", "EVET, KAYDET"))
                return;
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                int kullaniciId = CurrentUserSession.User?.LogicalRef ?? 0;
                // One timestamp serves as SEVKTARIHI on the orders and as the Loading Form date.
                DateTime sevkZamani = DateTime.Now;
                string lojistik = _seciliLojistikFirma?.Unvan ?? _seciliLojistikFirma?.Kodu;
                string plaka = _seciliPlaka?.Kodu;
                string soforAd = _seciliSofor?.AdSoyad;
                string soforTc = _seciliSofor?.TcKimlikNo;

                // Loading Form satırları iş emirleri tamamlanmadan ÖNCE alınır; sonrasında
                // LoadingFormVerisiAl içindeki SEVKIYATONAY/YUKLEMETAMAMLANDIMI filtreleri satırları eler
                var formData = await Task.Run(() => LoadingFormVerisiAl(connStr, firmaNo, lojistik, plaka, soforAd, soforTc));
                // The form date is set to the same shipment time written to SEVKTARIHI below.
                if (formData != null) formData.Tarih = sevkZamani;

                await Task.Run(() =>
                {
                    using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                    {
                        conn.Open();
                        // Rows are locked by label number, not by row id. Every live
                        // IXVONOR_HAREKETLER row carrying a loaded label gets KILITLI = 1,
                        // including that label's earlier 'G' rows. GeriAlAsync refuses locked
                        // rows, so this is what makes finalising irreversible.
                        using (var cmd = new System.Data.SqlClient.SqlCommand(
                            @"UPDATE IXVONOR_HAREKETLER
                                         SET KILITLI = 1, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul
                                         WHERE ETIKETNUMARASI IN (
                                             SELECT DISTINCT y.ETIKETNUMARASI FROM IXVONOR_HAREKETLER y
                                             JOIN IXVONOR_ISEMIRLERI ie ON y.ISEMRIID = ie.LOGICALREF
                                             WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0
                                               AND ie.SEVKIYATONAY = 1 AND ISNULL(ie.YUKLEMETAMAMLANDIMI,0) = 0)", conn))
                        {
                            cmd.Parameters.AddWithValue("@now", DateTime.Now);
                            cmd.Parameters.AddWithValue("@kul", kullaniciId);
                            cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                            cmd.ExecuteNonQuery();
                        }
                    }
                });

                // Marks completed every uncompleted order that has a live AracYerlestirme1 'C' row
                // and returns how many orders changed. After this, those rows no longer match the
                // truck query, so the truck reads empty.
                int acilanIsEmri = await Task.Run(() =>
                {
                    using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                    {
                        conn.Open();
                        // Sadece bu TIR'a yüklenen palet(lerin) bulunduğu iş emirlerini tamamla.
                        // Aksi halde başkasının başlamış-hazırlanıyor olan iş emrini de toplu tamamlardı.
                        using (var cmd = new System.Data.SqlClient.SqlCommand(
                            @"UPDATE IXVONOR_ISEMIRLERI
                                    SET YUKLEMETAMAMLANDIMI = 1, SEVKTARIHI = @sevk, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul
                                    WHERE ISNULL(YUKLEMETAMAMLANDIMI,0) = 0
                                      AND LOGICALREF IN (
                                          SELECT DISTINCT y.ISEMRIID FROM IXVONOR_HAREKETLER y
                                          WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0
                                            AND y.ISEMRIID IS NOT NULL)", conn))
                        {
                            cmd.Parameters.AddWithValue("@sevk", sevkZamani);
                            cmd.Parameters.AddWithValue("@now", DateTime.Now);
                            cmd.Parameters.AddWithValue("@kul", kullaniciId);
                            cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                            return cmd.ExecuteNonQuery();
                        }
                    }
                });
                // The form prepared before completion is shown only if it found rows.
                if (formData != null && formData.Satirlar.Count > 0)
                {
                    var w = new Views.LoadingFormWindow(formData);
                    w.Show();
                }
                StatusMessage = $"{acilanIsEmri} iş emri için yükleme tamamlandı. Loading Form açıldı.";
                // Log — yükleme tamamlandı / sevk edildi
                IXVONOR.WPF.Services.LogServisi.Aksiyon("AracYukleme", "Tamamla", "IXVONOR_ISEMIRLERI", null, null, $"{acilanIsEmri} iş emri için araç yükleme tamamlandı, sevk edildi.");

                // Header selections are cleared under the guard, so the setters do not reload the
                // plate and driver lists; those lists are emptied by hand. The listing then shows
                // an empty truck.
                _cascadeGuard = true;
                SeciliLojistikFirma = null; SeciliPlaka = null; SeciliSofor = null;
                Plakalar.Clear(); Soforler.Clear();
                _cascadeGuard = false;
                await ListeleAsync();
            }
            catch (Exception ex)
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Kayıt Hatası", "Yükleme kaydedilemedi: " + ex.Message, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
        /// <summary>
        /// Builds Loading Form data. Without isEmriId it reads the live truck; with it, that
        /// order's rows whatever their status, and the header and date are replaced by the values
        /// stored on the order. Errors are swallowed and whatever was filled so far is returned,
        /// never null.
        /// </summary>
        private Helpers.LoadingFormData LoadingFormVerisiAl(string connStr, int firmaNo, string lojistik, string plaka, string soforAd, string soforTc, int? isEmriId = null)
        {
            var formData = new Helpers.LoadingFormData
            {
                LojistikFirma = lojistik,
                Plaka = plaka,
                SoforAdSoyad = soforAd,
                SoforTc = soforTc,
                Tarih = DateTime.Now,
                // Loading Form footer'ı — kaydeden kullanıcı + kayıt zamanı
                KayitBilgisi = IXVONOR.WPF.Helpers.EtiketKayitBilgisi.Olustur(
                    IXVONOR.Services.Auth.CurrentUserSession.User?.AdiSoyadi ?? IXVONOR.Services.Auth.CurrentUserSession.User?.KullaniciAdi,
                    DateTime.Now, null, null, true)
            };
            try
            {
                var ieNolar = new System.Collections.Generic.HashSet<string>();
                var siparisIds = new System.Collections.Generic.HashSet<int>();
                var musteriIds = new System.Collections.Generic.HashSet<int>();
                // Row filter: either one order by id, or the approved, uncompleted orders that
                // make up the live truck.
                string ieFilter = isEmriId.HasValue ? "AND y.ISEMRIID = @ie" : "AND ie.SEVKIYATONAY = 1 AND ISNULL(ie.YUKLEMETAMAMLANDIMI,0) = 0";
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand($@"
                        SELECT y.ADRESKODU, y.ETIKETNUMARASI, y.NETAGIRLIK, y.ISEMRINO,
                               s.STOKKODU, s.STOKADI, b.KODU AS BOLGE, p.PARTIKODU AS PARTI, g.KODU AS GGNLOT,
                               ie.MUSTERIID, ie.SIPARISID
                        FROM IXVONOR_HAREKETLER y
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON y.STOKID = s.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER b ON y.BOLGEID = b.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON y.PARTIID = p.LOGICALREF
                        LEFT JOIN IXVONOR_GGNLOTNOLAR g ON y.GGNLOTNOID = g.LOGICALREF
                        JOIN IXVONOR_ISEMIRLERI ie ON y.ISEMRIID = ie.LOGICALREF
                        WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0
                          {ieFilter}
                        ORDER BY TRY_CONVERT(INT, y.ADRESKODU), y.LOGICALREF", conn))
                    {
                        cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                        if (isEmriId.HasValue) cmd.Parameters.AddWithValue("@ie", isEmriId.Value);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                // One form row per loaded pallet, in address order; a NULL label
                                // number or net weight becomes 0.
                                formData.Satirlar.Add(new Helpers.LoadingFormRow
                                {
                                    AdresKodu = r["ADRESKODU"]?.ToString(),
                                    EtiketNo = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                    NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                    StokKodu = r["STOKKODU"]?.ToString(),
                                    StokAdi = r["STOKADI"]?.ToString(),
                                    Bolge = r["BOLGE"]?.ToString(),
                                    Parti = r["PARTI"]?.ToString(),
                                    GgnLot = r["GGNLOT"]?.ToString()
                                });
                                // Order numbers, order ids and customer ids are gathered in sets,
                                // so each is listed once. Blank numbers and zero or NULL ids are
                                // skipped.
                                string ieNo = r["ISEMRINO"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(ieNo)) ieNolar.Add(ieNo);
                                if (r["SIPARISID"] != DBNull.Value) { int sp = Convert.ToInt32(r["SIPARISID"]); if (sp != 0) siparisIds.Add(sp); }
                                if (r["MUSTERIID"] != DBNull.Value) { int m = Convert.ToInt32(r["MUSTERIID"]); if (m != 0) musteriIds.Add(m); }
                            }
                    }
                    // Distinct order numbers are joined with ", " into one header field.
                    formData.IsEmriNolar = string.Join(", ", ieNolar);
                    if (siparisIds.Count > 0)
                    {
                        var fisList = new System.Collections.Generic.List<string>();
                        string inData = string.Join(",", siparisIds);
                        // The IN list is built from the collected integer ids. Order FisNo values
                        // are joined with ", ", and blank ones are dropped.
                        using (var cmd = new System.Data.SqlClient.SqlCommand("SELECT FISNO FROM IXVONOR_SIPARISMASTER WHERE LOGICALREF IN (" + inData + ")", conn))
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                string f = r["FISNO"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(f)) fisList.Add(f);
                            }
                        formData.SiparisNolar = string.Join(", ", fisList);
                    }
                    if (musteriIds.Count > 0)
                    {
                        // Only one customer from the set, the first one enumerated, fills the
                        // customer block, even when the rows span several customers.
                        int m0 = musteriIds.First();
                        using (var cmd = new System.Data.SqlClient.SqlCommand($"SELECT KODU, UNVAN, ADRES, IL, ILCE FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} WHERE LOGICALREF = @m", conn))
                        {
                            cmd.Parameters.AddWithValue("@m", m0);
                            using (var r = cmd.ExecuteReader())
                                if (r.Read())
                                {
                                    formData.MusteriKodu = r["KODU"]?.ToString();
                                    formData.MusteriUnvan = r["UNVAN"]?.ToString();
                                    formData.MusteriAdres = r["ADRES"]?.ToString();
                                    formData.MusteriIl = r["IL"]?.ToString();
                                    formData.MusteriIlce = r["ILCE"]?.ToString();
                                }
                        }
                    }
                    // In order mode, the header comes from the firm, plate and driver ids stored
                    // on the order and replaces the values passed in. SEVKTARIHI replaces the date
                    // when it is set.
                    if (isEmriId.HasValue)
                    {
                        using (var cmd = new System.Data.SqlClient.SqlCommand(
                            @"SELECT lf.UNVAN AS LOJISTIK, pl.KODU AS PLAKA, so.ADSOYAD AS SOFOR, so.TCKIMLIKNO AS TC, ie.SEVKTARIHI
                                     FROM IXVONOR_ISEMIRLERI ie
                                     LEFT JOIN IXVONOR_LOJISTIKFIRMASI lf ON ie.LOJISTIKFIRMAID = lf.LOGICALREF
                                     LEFT JOIN IXVONOR_PLAKALAR pl ON ie.PLAKAID = pl.LOGICALREF
                                     LEFT JOIN IXVONOR_SOFORLER so ON ie.SOFORID = so.LOGICALREF
                                     WHERE ie.LOGICALREF = @ie", conn))
                        {
                            cmd.Parameters.AddWithValue("@ie", isEmriId.Value);
                            using (var r = cmd.ExecuteReader())
                                if (r.Read())
                                {
                                    formData.LojistikFirma = r["LOJISTIK"]?.ToString();
                                    formData.Plaka = r["PLAKA"]?.ToString();
                                    formData.SoforAdSoyad = r["SOFOR"]?.ToString();
                                    formData.SoforTc = r["TC"]?.ToString();
                                    if (r["SEVKTARIHI"] != DBNull.Value) formData.Tarih = Convert.ToDateTime(r["SEVKTARIHI"]);
                                }
                        }
                    }
                }
            }
            catch (Exception) { }
            return formData;
        }

        // Sevkiyatı tamamlanmamış yüklü paletleri geri al (sil)
        public int TumunuGeriAlSync()
        {
            // Public and synchronous. Soft-deletes every row of the live truck in one UPDATE, with
            // no KILITLI condition and no renumbering, and returns the number of rows changed, or
            // 0 when anything fails.
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int kullaniciId = CurrentUserSession.User?.LogicalRef ?? 0;
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        @"UPDATE IXVONOR_HAREKETLER
                                SET SILINIDIMI = 1, ADRESKODU = NULL, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul
                                WHERE EVRAKTIPI = @tip AND GIRISCIKISTIPI = 'C' AND ISNULL(SILINIDIMI,0) = 0
                                  AND ISEMRIID IN (SELECT LOGICALREF FROM IXVONOR_ISEMIRLERI
                                                   WHERE SEVKIYATONAY = 1 AND ISNULL(YUKLEMETAMAMLANDIMI,0) = 0)", conn))
                    {
                        cmd.Parameters.AddWithValue("@now", DateTime.Now);
                        cmd.Parameters.AddWithValue("@kul", kullaniciId);
                        cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception) { return 0; }
        }
    }
}
