/*
 * Takes the selections and weights from an earlier screen, shows them on the production-label
 * window, and on the print command either inserts a new production movement row, updates the
 * existing row for a given label number, or only prints. The chosen mode decides the path. Each
 * path ends by setting _etiketNumarasi, regenerating the QR image and raising the barcode-related
 * properties by hand. Only after that does the shared flow render the label, send it to the
 * printer, invoke OnKaydedildi and schedule the window to close. Database work uses a context
 * owned by this view model and runs inside a transaction that is rolled back on any failure.
 */
using System;
using System.Linq;
using System.Data.Entity;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Üretim Etiketi ViewModel - Yeni Kayıt ekranı
    /// </summary>
    public class UretimEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// Opened in the constructor with the session connection string and owned by this view
        /// model. The insert, the update and the season lookup all run through this one instance,
        /// so rows the view model saved or loaded stay tracked here for its lifetime.
        /// </summary>
        private readonly IxvonorDbContext _context;
        
        // Kayıt parametreleri
        private readonly StokDto _stok;
        /// <summary>
        /// Never zero or negative, because the constructor replaces any quantity of 0 or less with
        /// 1. This value goes to Miktar on both insert and update and is shown on the label.
        /// </summary>
        private readonly double _miktar;
        private readonly IxvonorSeleler _sele;
        private readonly IxvonorTransPaletler _transpalet;
        private readonly IxvonorPaletler _palet;
        private readonly double _seleAgirlik;
        private readonly double _transpaletAgirlik;
        private readonly double _paletAgirlik;
        private readonly double _brutAgirlik;
        private readonly double _netAgirlik;
        /// <summary>
        /// On insert, an original of 0 or less falls back to the current weight: orjNet 0 with net
        /// 480 stores OrjNet 480. The update path ignores both fields and backfills originals from
        /// the stored row instead.
        /// </summary>
        private readonly double _orjNet;
        private readonly double _orjBrut;
        private readonly string _sezon;
        private readonly string _aciklama;
        private readonly string _belgeNo;
        private readonly IxvonorAdresler _depo;
        private readonly IxvonorBolgeler _bolge;
        private readonly IxvonorKaliteKodlari _kalite;
        private readonly IxvonorMakineler _makine;
        private readonly IxvonorVardiyalar _vardiya;
        private readonly IxvonorCesitler _cesit;
        private readonly IxvonorGgnLotNolar _ggnLotNo;
        private readonly IxvonorPartiler _parti;
        private readonly MusteriDisplayItem _uretici;
        private readonly IxvonorLojistikFirmasi _lojistikFirma;
        private readonly IxvonorPlakalar _plaka;
        private readonly StokBirimDto _birim;
        /// <summary>
        /// Written to ManuelKayit only when a new row is inserted; an update leaves that column as
        /// it was.
        /// </summary>
        private readonly bool _isManuelKayit;

        // İşlem modu ve mevcut etiket numarası
        private readonly EtiketIslemModu _mod;
        /// <summary>
        /// Required by the Guncelle and SadeceYazdir modes. When it is null in either mode,
        /// KaydetVeYazdir sets a status message and returns without touching the database or the
        /// printer.
        /// </summary>
        private readonly long? _mevcutEtiketNumarasi;	//Guncelle modunda açılan mevcut etiketin numarası.

        // Display properties
        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        
        /// <summary>
        /// Has no change notification. Whatever value is set before the print command runs is
        /// written to SeleSayisi on insert or update and printed on the label.
        /// </summary>
        public int SeleSayisi { get; set; }
        
        public double Miktar => _miktar;
        /// <summary>
        /// N0 rounds to a whole number and uses the current culture's group separator, so 1234.6 is
        /// shown as 1235 with that separator.
        /// </summary>
        public string MiktarDisplay => string.Format("{0:N0}", Miktar);
        
        public double SeleAgirlik => _seleAgirlik;
        public double TranspaletAgirlik => _transpaletAgirlik;
        public double PaletAgirlik => _paletAgirlik;
        public double BrutAgirlik => _brutAgirlik;
        public double NetAgirlik => _netAgirlik;
        
        public string Sezon => _sezon;
        public string Aciklama => _aciklama ?? "";
        public string BelgeNo => _belgeNo ?? "";
        /// <summary>
        /// Depot and producer are shown as a "number/code - name" pair; the other lookups show only
        /// their code.
        /// </summary>
        public string Depo => _depo != null ? $"{_depo.DepoNo} - {_depo.DepoAdi}" : "";
        public string Bolge => _bolge?.Kodu ?? "";
        public string Kalite => _kalite?.Kodu ?? "";
        public string Makine => _makine?.Kodu ?? "";
        public string Vardiya => _vardiya?.Kodu ?? "";
        public string Cesit => _cesit?.Kodu ?? "";
        public string GgnLotNo => _ggnLotNo?.Kodu ?? "";
        public string Parti => _parti?.PartiKodu ?? "";
        public string Uretici => _uretici != null ? $"{_uretici.Kodu} - {_uretici.Unvan}" : "";
        public string LojistikFirma => _lojistikFirma?.Kodu ?? "";
        public string Plaka => _plaka?.Kodu ?? "";
        
        // Editable properties
        private string _partiNo;
        /// <summary>
        /// Starts as the timestamp from GeneratePartiNo and can be edited. It is only passed to the
        /// printed label; neither the insert nor the update writes it to the row.
        /// </summary>
        public string PartiNo
        {
            get => _partiNo;
            set { _partiNo = value; OnPropertyChanged(nameof(PartiNo)); }
        }

        private DateTime _tarih;
        /// <summary>
        /// Set to the current time in the constructor. It is written to the row's Tarih on insert
        /// and update and printed on the label.
        /// </summary>
        public DateTime Tarih
        {
            get => _tarih;
            set { _tarih = value; OnPropertyChanged(nameof(Tarih)); }
        }

        // Kullanıcı bilgileri
        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";
        /// <summary>
        /// Evaluated on every read, so it returns the current clock time rather than a stored save
        /// time.
        /// </summary>
        public DateTime KayitZamani => DateTime.Now;
        
        /// <summary>
        /// Yeni kayıt mı yoksa güncelleme mi?
        /// </summary>
        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;

        /// <summary>
        /// Kayıt bilgisi (Kaydeden - Tarih)
        /// </summary>
        public string KayitBilgisi
        {
            get
            {
                if (IsYeniKayit)
                    return "Yeni Kayıt";

                // Shown only outside YeniKayit mode, as the user name plus the current time in
                // dd.MM.yyyy HH:mm format.
                return $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";
            }
        }

        // Etiket numarası
        private long? _etiketNumarasi;
        /// <summary>
        /// The backing field is null until a save or print path assigns a number, and it has no
        /// notifying setter. Each path therefore raises these dependent properties itself after
        /// assigning it.
        /// </summary>
        public string EtiketNumarasiDisplay => _etiketNumarasi.HasValue ? _etiketNumarasi.Value.ToString() : "Henüz atanamadı";
        public bool BarkodVisible => _etiketNumarasi.HasValue;

        /// <summary>Barkod için etiket numarası metni; numara yoksa boş string döner.</summary>
        public string BarkodEtiketNumarasi => _etiketNumarasi?.ToString() ?? "";

        /// <summary>
        /// Code 3/9 barkod görseli. Henüz numara atanmadıysa null döner.
        /// </summary>
        public FrameworkElement BarkodGorseli => _etiketNumarasi.HasValue
            ? IXVONOR.WPF.Helpers.BarkodHelper.Code39(_etiketNumarasi.Value.ToString(), 44, 1.5)
            : null;

        /// <summary>
        /// QR Code image
        /// </summary>
        private ImageSource _qrCodeImage;
        /// <summary>
        /// Filled by GenerateQrCode once a number is assigned. It stays at its previous value, null
        /// at first, if QR creation throws.
        /// </summary>
        public ImageSource QrCodeImage
        {
            get => _qrCodeImage;
            set { _qrCodeImage = value; OnPropertyChanged(nameof(QrCodeImage)); }
        }
        
        // Commands
        public ICommand YazdirCommand { get; }
        /// <summary>
        /// Both commands are created in the constructor. Yazdir runs the whole save-and-print flow;
        /// Iptal only closes the window, and nothing has been written to the database before
        /// printing.
        /// </summary>
        public ICommand IptalCommand { get; }

        /// <summary>
        /// Kayıt/yazdırma tamamlandıktan sonra tetiklenen olay.
        /// </summary>
        public System.Action OnKaydedildi { get; set; }

        // ─────────────────────────────────────────────────────────
        // İş Emri + Cari bağlamı (set edilirse etikete basılır + kayda yazılır)
        // ─────────────────────────────────────────────────────────
        public int?   UretimIsEmriId      { get; set; }
        /// <summary>
        /// Set these before the print command runs. The work-order id and number, the order master
        /// and detail ids and the customer id are written to the row on insert and update. The
        /// order number, customer number and customer title go only onto the printed label.
        /// </summary>
        public string UretimIsEmriNo      { get; set; }
        public int?   UretimSiparisMasterId { get; set; }
        public int?   UretimSiparisDetayId  { get; set; }
        public int?   UretimMusteriId     { get; set; }
        public string UretimSiparisNo     { get; set; }
        public string UretimMusteriNo     { get; set; }
        public string UretimMusteriUnvan  { get; set; }

        /// <summary>Kayda yazılacak dara (kg).</summary>
        public double Dara { get; set; }
        
        /// <summary>
        /// Constructor - Yeni Kayıt / Güncelleme
        /// </summary>
        public UretimEtiketiViewModel(
            StokDto stok,
            double miktar,
            IxvonorSeleler sele,
            IxvonorTransPaletler transpalet,
            IxvonorPaletler palet,
            double seleAgirlik,
            double transpaletAgirlik,
            double paletAgirlik,
            double brutAgirlik,
            double netAgirlik,
            double orjNet,
            double orjBrut,
            string sezon,
            string aciklama,
            string belgeNo,
            IxvonorAdresler depo,
            IxvonorBolgeler bolge,
            IxvonorKaliteKodlari kalite,
            IxvonorMakineler makine,
            IxvonorVardiyalar vardiya,
            IxvonorCesitler cesit,
            IxvonorGgnLotNolar ggnLotNo,
            IxvonorPartiler parti,
            MusteriDisplayItem uretici,
            IxvonorLojistikFirmasi lojistikFirma,
            IxvonorPlakalar plaka,
            StokBirimDto birim,
            bool isManuelKayit = true,
            EtiketIslemModu mod = EtiketIslemModu.YeniKayit,
            long? mevcutEtiketNumarasi = null)
        {
            // Oturumun bağlantı dizesiyle ayrı bir context açılır
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);

            // Every argument is stored as given except the quantity. No null checks are made here,
            // because the display properties and both save paths handle null selections
            // themselves.
            _mod = mod;
            _mevcutEtiketNumarasi = mevcutEtiketNumarasi;
            _isManuelKayit = isManuelKayit;
            _stok = stok;
            // Example: 0 or -5 becomes 1, while 2.5 stays 2.5.
            _miktar = miktar > 0 ? miktar : 1;
            _sele = sele;
            _transpalet = transpalet;
            _palet = palet;
            _seleAgirlik = seleAgirlik;
            _transpaletAgirlik = transpaletAgirlik;
            _paletAgirlik = paletAgirlik;
            _brutAgirlik = brutAgirlik;
            _netAgirlik = netAgirlik;
            _orjNet = orjNet;
            _orjBrut = orjBrut;
            _sezon = sezon;
            _aciklama = aciklama;
            _belgeNo = belgeNo;
            _depo = depo;
            _bolge = bolge;
            _kalite = kalite;
            _makine = makine;
            _vardiya = vardiya;
            _cesit = cesit;
            _ggnLotNo = ggnLotNo;
            _parti = parti;
            _uretici = uretici;
            _lojistikFirma = lojistikFirma;
            _plaka = plaka;
            _birim = birim;

            // Initialize editable properties
            Tarih = DateTime.Now;
            // Generated once per view model, so opening the window again produces a new value.
            PartiNo = GeneratePartiNo();

            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }
        
        /// <summary>
        /// Nothing is loaded: the constructor arguments already hold all data, so this only clears
        /// the busy flag and sets a ready status.
        /// </summary>
        public override Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Produces 14 digits running from year to second. Two windows opened within the same
        /// second therefore get the same value.
        /// </summary>
        private string GeneratePartiNo()
        {
            // PartiNo = sistem tarih-saat (yyyyMMddHHmmss)
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        
        /// <summary>
        /// Moda göre:
        ///  - YeniKayit  : INSERT + etiket aktar
        ///  - Guncelle   : etiket no'ya ait kaydi tekrar oku, UPDATE + etiket aktar
        ///  - SadeceYazdir: DB'ye tamamen dokunma, sadece etiket aktar
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long etiketNo;
                // Only the branches that complete without returning reach the shared
                // print-and-close steps below. Each early return leaves the window open with its
                // status message.
                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // If an earlier insert in this view model already assigned a number, that
                        // number is reused and no second row is inserted. A retry after a failure
                        // that happened after commit, such as a printing error, therefore only
                        // reprints.
                        etiketNo = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;
                    case EtiketIslemModu.SadeceYazdir:
                        if (_mevcutEtiketNumarasi == null)
                        {
                            StatusMessage = "SadeceYazdir modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        etiketNo = _mevcutEtiketNumarasi.Value;
                        // Sets display state only; the printed values come from the constructor
                        // arguments, not from the stored row.
                        SadeceYazdir(etiketNo);
                        break;
                    case EtiketIslemModu.Guncelle:
                        if (_mevcutEtiketNumarasi == null)
                        {
                            StatusMessage = "Guncelle modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        // Returns the same number it was given once the row has been updated and
                        // committed.
                        etiketNo = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;
                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // Printing happens after the database work has committed. A printer failure is
                // handled by the catch below while the row stays saved.
                EtiketYaziciOrtak.Yazdir(EtiketGorseliOlustur(etiketNo), $"Etiket {etiketNo}");
                StatusMessage = $"Etiket {etiketNo} yazdırıldı.";
                OnKaydedildi?.Invoke();

                // 0.5 saniye sonra pencereyi kapat (yazdırma işlemi tamamlansın diye)
                Task.Delay(500).ContinueWith(_ =>
                {
                    // The Delay continuation runs off the UI thread, so closing the window is
                    // marshalled to the application dispatcher. It closes the first open
                    // UretimEtiketiWindow found, if there is one.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = System.Windows.Application.Current.Windows
                            .OfType<Views.UretimEtiketiWindow>()
                            .FirstOrDefault();
                        window?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                // The status shows the top-level message, while the warning dialog shows the
                // innermost exception's message. That is typically the underlying database error
                // when Entity Framework wraps it.
                StatusMessage = $"Kayıt hatası: {ex.Message}";
                Views.BilgiMesajWindow.Goster(
                    "İşlem Yapılamadı",
                    ex.GetBaseException().Message,
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Yeni bir hareket kaydi insert eder + yazdirir.
        /// </summary>
        private long YeniKayitVeYazdir()
        {
            // EtiketNoUretici.YeniNumara is given this same context, so any database work it does
            // through that context runs inside this transaction together with the insert.
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    // Yeni etiket numarası al
                    var etiketNo = EtiketNoUretici.YeniNumara(_context);

                    // Required ids default to 0 and optional foreign keys stay null for empty
                    // selections. The shift number is parsed from the shift code: "2" gives 2,
                    // while "A" or a null code gives 0. The row is marked as an incoming ("G")
                    // normal production document that is not yet transferred, sold or deleted.
                    // Firmano falls back to a fixed number when the session has no selected firm.
                    var yeniHareket = new IxvonorHareketler
                    {
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0,
                        Tarih = Tarih,

                        StokId = _stok?.LogicalRef ?? 0,
                        StokKodu = _stok?.StokKodu ?? "",
                        StokAdi = _stok?.StokAdi ?? "",

                        Miktar = _miktar,
                        BirimId = _birim?.LogicalRef ?? 0,
                        BirimKodu = Birim,

                        NetAgirlik = _netAgirlik,
                        BrutAgirlik = _brutAgirlik,
                        Dara = Dara,
                        OrjNet = _orjNet > 0 ? _orjNet : _netAgirlik,
                        OrjBrut = _orjBrut > 0 ? _orjBrut : _brutAgirlik,

                        DepoId = _depo?.LogicalRef ?? 0,
                        DepoNo = _depo?.DepoNo ?? 0,
                        BolgeId = _bolge?.LogicalRef,
                        KaliteId = _kalite?.LogicalRef,
                        MakineId = _makine?.LogicalRef,
                        VardiyaId = _vardiya?.LogicalRef,
                        Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out int vNo) ? vNo : 0,
                        VardiyaKodu = _vardiya?.Kodu,
                        PlakaId = _plaka?.LogicalRef,
                        SeleId = _sele?.LogicalRef,
                        PaletId = _palet?.LogicalRef,
                        TransPaletId = _transpalet?.LogicalRef,
                        SeleSayisi = SeleSayisi,
                        GgnLotNoId = _ggnLotNo?.LogicalRef,
                        CesitId = _cesit?.LogicalRef,
                        UreticiId = _uretici?.LogicalRef,
                        PartiId = _parti?.LogicalRef,

                        PaletAgirlik = _paletAgirlik,
                        TransPaletAgirlik = _transpaletAgirlik,
                        LojistikFirmaId = _lojistikFirma?.LogicalRef,
                        LojistikFirmaKodu = _lojistikFirma?.Kodu,

                        KullaniciId = CurrentUserSession.User?.LogicalRef,
                        KullaniciKodu = CurrentUserSession.User?.KullaniciAdi,
                        SezonId = ResolveSezonId(),
                        Sezon = _sezon,

                        GirisCikisTipi = "G",
                        NormalIade = (int)NormalIade.Normal,
                        EvrakTipi = NorveliaVeLogoEvrakTipi.Uretim,
                        EvrakTipiAdi = "Uretim",

                        ManuelKayit = _isManuelKayit,
                        Aktarildi = false,
                        Satisildi = false,
                        Silindimi = false,

                        Aciklama = _aciklama,
                        BelgeNo = _belgeNo,
                        EntegrasyonId = 1,
                        KioskId = 0,

                        // Is emri + cari bagla (set edilmisse)
                        IsEmriId      = UretimIsEmriId,
                        IsEmriNo      = UretimIsEmriNo,
                        SiparisMasterId = UretimSiparisMasterId,
                        SiparisDetayId  = UretimSiparisDetayId,
                        MusteriId     = UretimMusteriId,

                        Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                        Donemno = "01",

                        EtiketNumarasi = etiketNo
                    };

                    _context.Set<IxvonorHareketler>().Add(yeniHareket);
                    // If SaveChanges fails, the entity is removed from the set so the context no
                    // longer holds it as Added. The rethrow then reaches the outer catch, which
                    // rolls the transaction back.
                    try { _context.SaveChanges(); }
                    catch { _context.Set<IxvonorHareketler>().Remove(yeniHareket); throw; }
                    transaction.Commit();

                    // The number is stored only after commit, so a failed insert leaves
                    // _etiketNumarasi null and the next print attempt tries a fresh insert.
                    _etiketNumarasi = etiketNo;
                    GenerateQrCode(etiketNo.ToString());

                    // Raised by hand because _etiketNumarasi has no notifying setter; without
                    // these calls the barcode area would keep showing no number.
                    OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                    OnPropertyChanged(nameof(BarkodVisible));
                    OnPropertyChanged(nameof(BarkodGorseli));
                    OnPropertyChanged(nameof(BarkodEtiketNumarasi));
                    StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {etiketNo}";
                    // Written after commit, with no row id and the label number as reference.
                    LogServisi.Aksiyon("Uretim", "Ekleme", "IXVONOR_HAREKETLER", null, etiketNo, $"İş emri üretim etiketi. Stok {this.StokKodu}, Net {this._netAgirlik:N2} kg.");
                    return etiketNo;
                }
                catch
                {
                    GuvenliRollback.Dene(transaction);
                    throw;
                }
            }
        }

        /// <summary>Seçili sezon koduna karşılık gelen sezon LogicalRef'i; bulunamazsa null.</summary>
        private int? ResolveSezonId()
        {
            // A blank season returns null without querying.
            if (string.IsNullOrWhiteSpace(_sezon)) return null;
            try
            {
                // Takes the first season whose code matches. For a nullable projection,
                // FirstOrDefault returns null when nothing matches. Exceptions also become null,
                // so a failed lookup leaves SezonId empty instead of stopping the insert or
                // update.
                return _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Kodu == _sezon)
                    .Select(s => (int?)s.LogicalRef)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// DB'ye dokunmadan, sadece mevcut etiket numarasını göstererek + yazdırarak.
        /// </summary>
        private void SadeceYazdir(long etiketNumarasi)
        {
            // No transaction and no query; only the label number, QR image and display state
            // change.
            _etiketNumarasi = etiketNumarasi;
            GenerateQrCode(etiketNumarasi.ToString());
            OnPropertyChanged(nameof(EtiketNumarasiDisplay));
            OnPropertyChanged(nameof(BarkodVisible));
            OnPropertyChanged(nameof(BarkodGorseli));
            OnPropertyChanged(nameof(BarkodEtiketNumarasi));
            StatusMessage = $"Etiket {etiketNumarasi} yazdırılıyor (DB işlemi yok).";
        }

        /// <summary>
        /// Mevcut etiket numarasına ait kaydı tekrar oku, ekrandaki alanlarla güncelle + yazdır.
        /// Yeni LOGICALREF üretmez; aynı satırı UPDATE eder.
        /// Aktarılmış/kilitlenmişse update yapmaz.
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
            // The lookup, the checks and the update share one transaction; every failure below
            // rolls it back before rethrowing.
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    // Only production rows that are not deleted qualify. If several rows share the
                    // number, the one with the highest LogicalRef is updated.
                    var h = _context.Set<IxvonorHareketler>()
                        .Where(x => x.EtiketNumarasi == etiketNumarasi
                                 && x.EvrakTipi == NorveliaVeLogoEvrakTipi.Uretim
                                 && !x.Silindimi)
                        .OrderByDescending(x => x.LogicalRef)
                        .FirstOrDefault();

                    // A missing row is rolled back and reported. The throw also passes through the
                    // catch below, which calls GuvenliRollback.Dene again before rethrowing.
                    if (h == null)
                    {
                        GuvenliRollback.Dene(transaction);
                        throw new InvalidOperationException($"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                    }

                    // A row that has been transferred or locked is refused; the transferred check
                    // decides the message first when both flags are set.
                    if (h.Aktarildi || h.Kilitli)
                    {
                        GuvenliRollback.Dene(transaction);
                        throw new InvalidOperationException(h.Aktarildi
                            ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                            : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                    }

                    // Orijinal net/brut en az 1 kez doldurulur
                    if (h.OrjNet == 0 || h.OrjBrut == 0)
                    {
                        // Originals are backfilled from the stored weights before those weights
                        // are overwritten, whenever either original is 0. Example: OrjNet 0,
                        // stored net 500, new net 480 gives OrjNet 500 and NetAgirlik 480. Both
                        // originals are replaced even when only one is 0.
                        h.OrjNet = h.NetAgirlik;
                        h.OrjBrut = h.BrutAgirlik;
                    }

                    // From here every editable column is overwritten from the constructor values,
                    // and a null selection clears the stored id. Creation fields, ManuelKayit, the
                    // label number and the status flags are left untouched.
                    h.Tarih = Tarih;

                    h.StokId = _stok?.LogicalRef ?? 0;
                    h.StokKodu = _stok?.StokKodu ?? "";
                    h.StokAdi = _stok?.StokAdi ?? "";

                    h.Miktar = _miktar;
                    h.BirimId = _birim?.LogicalRef ?? 0;
                    h.BirimKodu = Birim;

                    h.NetAgirlik = _netAgirlik;
                    h.BrutAgirlik = _brutAgirlik;
                    h.Dara = Dara;

                    h.DepoId = _depo?.LogicalRef ?? 0;
                    h.DepoNo = _depo?.DepoNo ?? 0;
                    h.BolgeId = _bolge?.LogicalRef;
                    h.KaliteId = _kalite?.LogicalRef;
                    h.MakineId = _makine?.LogicalRef;
                    h.VardiyaId = _vardiya?.LogicalRef;
                    h.Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out int vNo) ? vNo : 0;
                    h.VardiyaKodu = _vardiya?.Kodu;
                    h.PlakaId = _plaka?.LogicalRef;
                    h.SeleId = _sele?.LogicalRef;
                    h.PaletId = _palet?.LogicalRef;
                    h.TransPaletId = _transpalet?.LogicalRef;
                    h.SeleSayisi = SeleSayisi;
                    h.GgnLotNoId = _ggnLotNo?.LogicalRef;
                    h.CesitId = _cesit?.LogicalRef;
                    // The stored producer id is kept only when no producer is selected and the
                    // stored id is negative. Example: no producer with a stored -3 keeps -3, while
                    // no producer with a stored 7 clears it to null. When the stored id is null
                    // the comparison is false, so the selection is assigned.
                    if (!(_uretici == null && h.UreticiId < 0))
                        h.UreticiId = _uretici?.LogicalRef;
                    h.PartiId = _parti?.LogicalRef;

                    h.PaletAgirlik = _paletAgirlik;
                    h.TransPaletAgirlik = _transpaletAgirlik;
                    h.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                    h.LojistikFirmaKodu = _lojistikFirma?.Kodu;

                    h.Sezon = _sezon;
                    // Resolved again from the current season code, so changing the season also
                    // changes SezonId, or clears it if the code is not found.
                    h.SezonId = ResolveSezonId();
                    h.Aciklama = _aciklama;
                    h.BelgeNo = _belgeNo;

                    h.IsEmriId = UretimIsEmriId;
                    h.IsEmriNo = UretimIsEmriNo;
                    h.SiparisMasterId = UretimSiparisMasterId;
                    h.SiparisDetayId = UretimSiparisDetayId;
                    h.MusteriId = UretimMusteriId;

                    h.GuncellemeZamani = DateTime.Now;
                    // Update stamps are set, while the original creator and creation time on the
                    // row are kept.
                    h.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // A failure here goes to the catch below, which rolls the transaction back and
                    // rethrows.
                    _context.SaveChanges();
                    transaction.Commit();

                    // Logged after commit with the updated row's LogicalRef and the label number.
                    LogServisi.Aksiyon("Uretim", "Guncelleme", "IXVONOR_HAREKETLER", h.LogicalRef, etiketNumarasi, $"Etiket güncellendi. Stok {h.StokKodu}, Net {h.NetAgirlik:N2} kg.");
                    // The number is already known, so it is reassigned only to refresh the QR
                    // image and the barcode display before printing.
                    _etiketNumarasi = etiketNumarasi;
                    GenerateQrCode(etiketNumarasi.ToString());
                    OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                    OnPropertyChanged(nameof(BarkodVisible));
                    OnPropertyChanged(nameof(BarkodGorseli));
                    OnPropertyChanged(nameof(BarkodEtiketNumarasi));
                    StatusMessage = $"Kayıt başarıyla güncellendi. Etiket No: {etiketNumarasi}";
                    return etiketNumarasi;
                }
                catch
                {
                    GuvenliRollback.Dene(transaction);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// QR Code oluştur
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try
            {
                // Any exception is swallowed, so a missing QR image never stops the save or the
                // print; the label is printed with whatever QrCodeImage holds.
                QrCodeImage = IXVONOR.WPF.Helpers.QrKodHelper.Olustur(text);
            }
            catch (Exception)
            {
                // QR Code oluşturulamadıysa boş bırak
            }
        }
        
        private void Iptal()
        {
            // Closes the first open label window without any database work, because nothing is
            // written before the print command.
            var window = System.Windows.Application.Current.Windows
                .OfType<Views.UretimEtiketiWindow>()
                .FirstOrDefault();
            window?.Close();
        }

        /// <summary>
        /// Print için etiket tasarımı oluştur.
        /// </summary>
        public FrameworkElement EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            // An explicit argument wins; otherwise the current number is used. Both can be null
            // before any save, and the model then receives a null EtiketNo.
            long? eno = etiketNumarasi ?? _etiketNumarasi;

            // Yeni Kayıt veya Güncelleme için kayıt bilgisi
            var kaydeden = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            // Guncelle mode passes the user and current time as the second name/time pair;
            // YeniKayit and SadeceYazdir pass them as the first pair.
            var kayitBilgisi = _mod == EtiketIslemModu.Guncelle
                ? EtiketKayitBilgisi.Olustur(null, null, kaydeden, System.DateTime.Now, false)
                : EtiketKayitBilgisi.Olustur(kaydeden, System.DateTime.Now, null, null, false);

            // Built from the display properties, so empty selections print as blank text.
            // KutuParti and Parti both carry the lot code, and QrImage is the image regenerated by
            // the path that just ran.
            var model = new UretimEtiketGorseli.Model
            {
                Baslik        = EtiketBaslikHelper.Baslik((int)NorveliaVeLogoEvrakTipi.Uretim),
                IsEmriNo      = this.UretimIsEmriNo,
                SiparisNo     = this.UretimSiparisNo,
                MusteriNo     = this.UretimMusteriNo,
                MusteriUnvan  = this.UretimMusteriUnvan,
                KutuParti     = this.Parti,
                EtiketNo      = eno,
                StokKodu      = StokKodu,
                StokAdi       = StokAdi,
                PartiNo       = PartiNo,
                MiktarDisplay = MiktarDisplay,
                SeleAgirlik   = SeleAgirlik,
                SeleSayisi    = SeleSayisi,
                TranspaletAgirlik = TranspaletAgirlik,
                PaletAgirlik  = PaletAgirlik,
                BrutAgirlik   = BrutAgirlik,
                NetAgirlik    = NetAgirlik,
                Depo          = Depo,
                Bolge         = Bolge,
                Kalite        = Kalite,
                Makine        = Makine,
                Vardiya       = Vardiya,
                Cesit         = Cesit,
                GgnLotNo      = GgnLotNo,
                Parti         = Parti,
                Uretici       = Uretici,
                LojistikFirma = LojistikFirma,
                Plaka         = Plaka,
                Sezon         = Sezon,
                Tarih         = Tarih,
                BelgeNo       = BelgeNo,
                Aciklama      = Aciklama,
                KayitBilgisi  = kayitBilgisi,
                QrImage       = QrCodeImage
            };

            // Returns the element that KaydetVeYazdir passes to the printer helper. Because the
            // method is public, the same visual can be rebuilt without saving.
            return UretimEtiketGorseli.BuildVisual(model);
        }
    }
}
