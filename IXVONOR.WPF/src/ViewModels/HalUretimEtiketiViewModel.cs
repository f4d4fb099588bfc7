/*
 * View model for a label window that takes stock, weights, container and lookup selections through
 * its constructor and shows them as display strings. On the print command it saves or updates one
 * IxvonorHareketler row and prints a label visual. KaydetVeYazdir chooses the path by
 * EtiketIslemModu: YeniKayit inserts a row under a new label number, Guncelle overwrites the
 * newest matching row, and SadeceYazdir only prints an existing number. Each path sets
 * _etiketNumarasi and refreshes the QR image before EtiketGorseliOlustur reads the properties, and
 * one IxvonorDbContext serves every query and transaction.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using DevExpress.Xpf.Grid;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Linq;
using System.Windows;
using QRCoder;
using System.Windows.Media;
using System.Threading.Tasks;
using IXVONOR.WPF.Services;
using System.Windows.Input;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class HalUretimEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// Created once in the constructor from the session connection string; every insert,
        /// update, season lookup and transaction in this view model uses this single instance.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly StokDto _stok;
        private readonly double _miktar;
        private readonly IxvonorSeleler _sele;
        private readonly IxvonorTransPaletler _transpalet;
        private readonly IxvonorPaletler _palet;
        private readonly EtiketIslemModu _mod;
        /// <summary>
        /// Label number passed in by the caller; the SadeceYazdir and Guncelle modes refuse to run
        /// without it, while YeniKayit ignores it.
        /// </summary>
        private readonly long? _mevcutEtiketNumarasi;
        private readonly double _seleAgirlik;
        private readonly double _transpaletAgirlik;
        private readonly double _paletAgirlik;
        private readonly double _brutAgirlik;
        private readonly double _netAgirlik;
        /// <summary>
        /// Original net and gross weights; on insert a value of zero or below is replaced by the
        /// current net or gross weight, and on update these are not written from here.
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
        private readonly bool _isManuelKayit;
        /// <summary>
        /// Stays null until a save or print path succeeds; the barcode, barcode text and number
        /// display properties all read it, and a non-null value makes a repeated YeniKayit press
        /// reuse the number instead of inserting again.
        /// </summary>
        private long? _etiketNumarasi;

        /// <summary>
        /// Null stock or unit yields an empty string, so bindings and the label never receive null.
        /// </summary>
        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        public int SeleSayisi { get; set; } = 0;
        public double Miktar => _miktar;
        public string MiktarDisplay => $"{Miktar:N0}";
        public double SeleAgirlik => _seleAgirlik;
        public double TranspaletAgirlik => _transpaletAgirlik;
        public double PaletAgirlik => _paletAgirlik;

        private string _partiNo;
        public string PartiNo
        {
            get => _partiNo;
            set { _partiNo = value; OnPropertyChanged(nameof(PartiNo)); }
        }

        private DateTime _tarih;
        public DateTime Tarih
        {
            get => _tarih;
            set { _tarih = value; OnPropertyChanged(nameof(Tarih)); }
        }

        public double BrutAgirlik => _brutAgirlik;
        public double NetAgirlik => _netAgirlik;
        public string Sezon => _sezon;
        public string Aciklama => _aciklama ?? "";
        public string BelgeNo => _belgeNo ?? "";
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
        /// <summary>
        /// Read from the session at each access, so it reflects the currently logged-in user rather
        /// than whoever created the row.
        /// </summary>
        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";
        /// <summary>
        /// Evaluated on each read, so KayitBilgisi shows the time of the read and not a stored save
        /// time.
        /// </summary>
        public DateTime KayitZamani => DateTime.Now;
        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;
        public string KayitBilgisi => IsYeniKayit
            ? "Yeni Kayıt"
            : $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";
        /// <summary>
        /// These four getters derive from _etiketNumarasi and raise no change events themselves,
        /// which is why every path that sets the number raises OnPropertyChanged for all four by
        /// name.
        /// </summary>
        public string EtiketNumarasiDisplay => _etiketNumarasi?.ToString() ?? "Henüz atanamadı";
        public bool BarkodVisible => _etiketNumarasi.HasValue;
        public string BarkodEtiketNumarasi => _etiketNumarasi?.ToString() ?? "";
        /// <summary>
        /// A new Code39 element is built on every read; null hides the barcode until a number
        /// exists.
        /// </summary>
        public FrameworkElement BarkodGorseli => _etiketNumarasi.HasValue
            ? BarkodHelper.Code39(_etiketNumarasi.Value.ToString())
            : null;
        public ImageSource QrCodeImage
        {
            get => _qrCodeImage;
            set { _qrCodeImage = value; OnPropertyChanged(nameof(QrCodeImage)); }
        }

        public ICommand YazdirCommand { get; }
        public ICommand IptalCommand { get; }

        /// <summary>
        /// Invoked after a successful print and before the window is scheduled to close, so a
        /// caller can refresh its list.
        /// </summary>
        public Action OnKaydedildi { get; set; }

        // Üretim ekranına özel ek alanlar.
        public int? UretimIsEmriId { get; set; }
        /// <summary>
        /// These values are copied into the row's work order, order and customer columns on insert
        /// and update, and some appear on the label; they are plain auto-properties, so the caller
        /// must set them before the print command runs.
        /// </summary>
        public string UretimIsEmriNo { get; set; }
        public int? UretimSiparisMasterId { get; set; }
        public int? UretimSiparisDetayId { get; set; }
        public int? UretimMusteriId { get; set; }
        public string UretimSiparisNo { get; set; }
        public string UretimMusteriNo { get; set; }
        public string UretimMusteriUnvan { get; set; }
        /// <summary>
        /// Set by the caller after construction; written to the Dara column on both insert and
        /// update but not used in any weight calculation here.
        /// </summary>
        public double Dara { get; set; }

        private ImageSource _qrCodeImage;

        public HalUretimEtiketiViewModel(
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
            // The context is owned by this view model and lives as long as it does, so state from
            // a failed save can remain tracked in it for the next attempt.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _mod = mod;
            _mevcutEtiketNumarasi = mevcutEtiketNumarasi;
            _isManuelKayit = isManuelKayit;
            _stok = stok;
            // A zero or negative quantity becomes 1, for example -3 turns into 1, so the row and
            // the label never carry a non-positive Miktar.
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
            // Assigned through the setters so the bound date and batch number fields receive
            // change notifications.
            Tarih = DateTime.Now;
            // A 14-digit timestamp down to the second, so two windows opened within the same
            // second get the same PartiNo.
            PartiNo = GeneratePartiNo();

            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Nothing is loaded asynchronously; all data arrives through the constructor, so this only
        /// clears the busy flag and sets a ready status.
        /// </summary>
        public override Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }

        private string GeneratePartiNo()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Single entry point of the print button: it gets a label number by mode, prints the label
        /// built from the current properties, notifies the caller and closes the window; any
        /// exception from the inner paths lands in the catch below and leaves the window open.
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long etiketNumarasi;

                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // After a successful insert _etiketNumarasi is set, so pressing print
                        // again reprints the same number instead of creating a second row.
                        etiketNumarasi = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;

                    case EtiketIslemModu.SadeceYazdir:
                        // A missing number aborts before any database work or printing, with only
                        // a status message and no dialog.
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "SadeceYazdir modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        etiketNumarasi = _mevcutEtiketNumarasi.Value;
                        SadeceYazdir(etiketNumarasi);
                        break;

                    case EtiketIslemModu.Guncelle:
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "Guncelle modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        // Returns the same number it was given once the update commits; a missing,
                        // transferred or locked row throws and skips printing.
                        etiketNumarasi = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;

                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // Etiket görselini yazdır
                EtiketYaziciOrtak.Yazdir(EtiketGorseliOlustur(etiketNumarasi), $"Etiket {etiketNumarasi}");
                // Reached only after printing returns without throwing, so this status replaces
                // any set by the mode method.
                StatusMessage = $"Etiket {etiketNumarasi} yazdırıldı.";

                OnKaydedildi?.Invoke();

                // The close runs after a 500 ms delay on a thread-pool continuation, so it must go
                // through the dispatcher to touch WPF windows; it closes the first open
                // HalUretimEtiketiWindow found, not necessarily the one bound to this instance.
                Task.Delay(500).ContinueWith(_ =>
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        var window = App.Current.Windows.OfType<Views.HalUretimEtiketiWindow>().FirstOrDefault();
                        window?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "Kayıt hatası: " + ex.Message;
                // The status line shows the outer exception message while the dialog shows the
                // innermost one, which for database errors is usually the provider's own message.
                Views.BilgiMesajWindow.Goster("İşlem Yapılamadı", ex.GetBaseException().Message, Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Inserts one movement row inside a transaction and returns its new label number; the view
        /// model's number and QR image change only after Commit, so a failure leaves them untouched
        /// and a later press tries a fresh insert.
        /// </summary>
        private long YeniKayitVeYazdir()
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // The number comes from EtiketNoUretici using the same context after the
                // transaction has begun.
                long yeniEtiketNo = EtiketNoUretici.YeniNumara(_context);

                // OrjNet and OrjBrut fall back to the current weights when not positive; Vardiya
                // stores the shift code as an integer when it parses, so "2" gives 2 while "A" or
                // a null shift gives 0; SezonId is looked up from the season code.
                var hareket = new IxvonorHareketler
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
                    Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out int vardiyaKod) ? vardiyaKod : 0,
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
                    NormalIade = (int)IXVONOR.Core.Enums.NormalIade.Normal,
                    EvrakTipi = IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.HalUretim,
                    EvrakTipiAdi = "HalUretim",
                    ManuelKayit = _isManuelKayit,
                    Aktarildi = false,
                    Satisildi = false,
                    Silindimi = false,
                    Aciklama = _aciklama,
                    BelgeNo = _belgeNo,
                    EntegrasyonId = 1,
                    KioskId = 0,
                    IsEmriId = UretimIsEmriId,
                    IsEmriNo = UretimIsEmriNo,
                    SiparisMasterId = UretimSiparisMasterId,
                    SiparisDetayId = UretimSiparisDetayId,
                    MusteriId = UretimMusteriId,
                    Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                    Donemno = "01",
                    EtiketNumarasi = yeniEtiketNo
                };

                // If SaveChanges throws, the entity is removed from the set so the long-lived
                // context does not try to insert the same row again on the next press.
                _context.Set<IxvonorHareketler>().Add(hareket);
                try { _context.SaveChanges(); }
                catch { _context.Set<IxvonorHareketler>().Remove(hareket); throw; }
                transaction.Commit();

                // Assigned only after Commit, so KaydetVeYazdir prints a number that is already
                // stored.
                _etiketNumarasi = yeniEtiketNo;
                GenerateQrCode(yeniEtiketNo.ToString());

                OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                OnPropertyChanged(nameof(BarkodVisible));
                OnPropertyChanged(nameof(BarkodGorseli));
                OnPropertyChanged(nameof(BarkodEtiketNumarasi));

                StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {yeniEtiketNo}";
                // The audit entry is written after Commit and passes no row id, only the label
                // number.
                LogServisi.Aksiyon("HalUretim", "Ekleme", "IXVONOR_HAREKETLER", null,
                    yeniEtiketNo, $"Hal üretim etiketi. Stok {StokKodu}, Net {_netAgirlik:N2} kg.");
                return yeniEtiketNo;
            }
            catch
            {
                GuvenliRollback.Dene(transaction);
                throw;
            }
        }

        /// <summary>
        /// SezonId çözme: Sezon kodundan IXVONOR_SEZONLAR tablosunda eşleşeni bul.
        /// Eşleşen kayıt yoksa NULL döndür.
        /// </summary>
        private int? ResolveSezonId()
        {
            // An empty or whitespace season code skips the query and stores null.
            if (string.IsNullOrWhiteSpace(_sezon))
                return null;

            // A query failure is swallowed and treated as no match, so a season lookup problem
            // never blocks saving the row.
            try
            {
                var sezon = _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Kodu == _sezon)
                    .Select(s => (int?)s.LogicalRef)
                    .FirstOrDefault();
                return sezon;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Changes no data; it only sets the number and QR image so the label can be rebuilt for an
        /// existing row.
        /// </summary>
        private void SadeceYazdir(long etiketNumarasi)
        {
            _etiketNumarasi = etiketNumarasi;
            GenerateQrCode(etiketNumarasi.ToString());

            OnPropertyChanged(nameof(EtiketNumarasiDisplay));
            OnPropertyChanged(nameof(BarkodVisible));
            OnPropertyChanged(nameof(BarkodGorseli));
            OnPropertyChanged(nameof(BarkodEtiketNumarasi));

            // KaydetVeYazdir overwrites this message once printing succeeds.
            StatusMessage = $"Etiket {etiketNumarasi} yazdırılıyor (DB işlemi yok).";
        }

        /// <summary>
        /// Loads the stored row for the given label number, overwrites its editable fields from the
        /// view model and saves within a transaction; creation fields such as KayitZamani,
        /// KayitEdenKullanici, EvrakTipi, Firmano and ManuelKayit are left as they were.
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // Several non-deleted HalUretim rows may share a label number; ordering by
                // LogicalRef descending picks the newest one.
                var mevcutHareket = _context.Set<IxvonorHareketler>()
                    .Where(h => h.EtiketNumarasi == etiketNumarasi
                        && h.EvrakTipi == IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.HalUretim
                        && !h.Silindimi)
                    .OrderByDescending(h => h.LogicalRef)
                    .FirstOrDefault();

                // The thrown message reaches the user through the catch in KaydetVeYazdir, and no
                // label is printed.
                if (mevcutHareket == null)
                {
                    GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException($"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                }

                // Rows already transferred to Logo or locked during vehicle loading are never
                // edited; the message tells which of the two conditions applied, checking transfer
                // first.
                if (mevcutHareket.Aktarildi || mevcutHareket.Kilitli)
                {
                    GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException(
                        mevcutHareket.Aktarildi
                            ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                            : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                }

                // OrjNet/OrjBrut: eski kayıtlarda 0 ise şuanki NET/BRUT ile doldur
                if (mevcutHareket.OrjNet == 0 || mevcutHareket.OrjBrut == 0)
                {
                    // If either original is zero both are replaced together, and this runs before
                    // NetAgirlik and BrutAgirlik are overwritten below, so the originals keep the
                    // weights stored before this edit: with stored Net 100, Brut 120 and OrjNet 0,
                    // the originals become 100 and 120 while Net takes the new value.
                    mevcutHareket.OrjNet = mevcutHareket.NetAgirlik;
                    mevcutHareket.OrjBrut = mevcutHareket.BrutAgirlik;
                }

                // From here every editable field is copied from the view model, so a lookup passed
                // in as null clears the stored id.
                mevcutHareket.Tarih = Tarih;
                mevcutHareket.StokId = _stok?.LogicalRef ?? 0;
                mevcutHareket.StokKodu = _stok?.StokKodu ?? "";
                mevcutHareket.StokAdi = _stok?.StokAdi ?? "";
                mevcutHareket.Miktar = _miktar;
                mevcutHareket.BirimId = _birim?.LogicalRef ?? 0;
                mevcutHareket.BirimKodu = Birim;
                mevcutHareket.NetAgirlik = _netAgirlik;
                mevcutHareket.BrutAgirlik = _brutAgirlik;
                mevcutHareket.Dara = Dara;
                mevcutHareket.DepoId = _depo?.LogicalRef ?? 0;
                mevcutHareket.DepoNo = _depo?.DepoNo ?? 0;
                mevcutHareket.BolgeId = _bolge?.LogicalRef;
                mevcutHareket.KaliteId = _kalite?.LogicalRef;
                mevcutHareket.MakineId = _makine?.LogicalRef;
                mevcutHareket.VardiyaId = _vardiya?.LogicalRef;
                mevcutHareket.Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out int vardiyaKod2) ? vardiyaKod2 : 0;
                mevcutHareket.VardiyaKodu = _vardiya?.Kodu;
                mevcutHareket.PlakaId = _plaka?.LogicalRef;
                mevcutHareket.SeleId = _sele?.LogicalRef;
                mevcutHareket.PaletId = _palet?.LogicalRef;
                mevcutHareket.TransPaletId = _transpalet?.LogicalRef;
                mevcutHareket.SeleSayisi = SeleSayisi;
                mevcutHareket.GgnLotNoId = _ggnLotNo?.LogicalRef;
                mevcutHareket.CesitId = _cesit?.LogicalRef;
                // The producer is overwritten unless no producer was passed and the stored id is
                // negative: stored -5 with none passed stays -5, stored 12 with none passed
                // becomes null, and a passed producer always replaces it.
                if (_uretici != null || !(mevcutHareket.UreticiId < 0)) mevcutHareket.UreticiId = _uretici?.LogicalRef;
                mevcutHareket.PartiId = _parti?.LogicalRef;
                mevcutHareket.PaletAgirlik = _paletAgirlik;
                mevcutHareket.TransPaletAgirlik = _transpaletAgirlik;
                mevcutHareket.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                mevcutHareket.LojistikFirmaKodu = _lojistikFirma?.Kodu;
                mevcutHareket.Sezon = _sezon;
                // The season id is resolved again from the current season code, so changing the
                // code also moves or clears the id.
                mevcutHareket.SezonId = ResolveSezonId();
                mevcutHareket.Aciklama = _aciklama;
                mevcutHareket.BelgeNo = _belgeNo;
                mevcutHareket.IsEmriId = UretimIsEmriId;
                mevcutHareket.IsEmriNo = UretimIsEmriNo;
                mevcutHareket.SiparisMasterId = UretimSiparisMasterId;
                mevcutHareket.SiparisDetayId = UretimSiparisDetayId;
                mevcutHareket.MusteriId = UretimMusteriId;
                mevcutHareket.GuncellemeZamani = DateTime.Now;
                mevcutHareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                // Changes are saved before Commit and the audit log is written only after Commit,
                // using the row's LogicalRef.
                _context.SaveChanges();
                transaction.Commit();

                LogServisi.Aksiyon("HalUretim", "Guncelleme", "IXVONOR_HAREKETLER", mevcutHareket.LogicalRef,
                    etiketNumarasi, $"Etiket güncellendi. Stok {mevcutHareket.StokKodu}, Net {mevcutHareket.NetAgirlik:N2} kg.");

                // The number and QR image are refreshed only after Commit, the same ordering used
                // by the insert path.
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

        /// <summary>
        /// On failure QrCodeImage keeps its previous value, null on first use, and the label is
        /// built without a QR code instead of failing.
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try
            {
                QrCodeImage = QrKodHelper.Olustur(text);
            }
            catch (Exception)
            {
                // QR kod oluşturulamazsa boş bırak
            }
        }

        /// <summary>
        /// Public so the window can also render the label; it falls back to _etiketNumarasi when no
        /// number is given. In Guncelle mode the footer shows the current user as updater,
        /// otherwise as creator, both stamped with the current time, so a SadeceYazdir reprint
        /// shows the printing user and time and not the stored ones.
        /// </summary>
        public FrameworkElement EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            var numara = etiketNumarasi ?? _etiketNumarasi;
            var kullanici = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            string kayitBilgisi = _mod == EtiketIslemModu.Guncelle
                ? EtiketKayitBilgisi.Olustur(kaydeden: null, kayitZamani: null, guncelleyen: kullanici, guncellemeZamani: DateTime.Now)
                : EtiketKayitBilgisi.Olustur(kaydeden: kullanici, kayitZamani: DateTime.Now, guncelleyen: null, guncellemeZamani: null);

            // The model is filled entirely from this view model's display properties, so they must
            // hold final values, including QrCodeImage, before this is called.
            return UretimEtiketGorseli.BuildVisual(new UretimEtiketGorseli.Model
            {
                Baslik = EtiketBaslikHelper.Baslik(20),
                SiparisNo = UretimSiparisNo,
                MusteriNo = UretimMusteriNo,
                MusteriUnvan = UretimMusteriUnvan,
                KutuParti = Parti,
                EtiketNo = numara,
                StokKodu = StokKodu,
                StokAdi = StokAdi,
                PartiNo = PartiNo,
                MiktarDisplay = MiktarDisplay,
                SeleAgirlik = SeleAgirlik,
                SeleSayisi = SeleSayisi,
                TranspaletAgirlik = TranspaletAgirlik,
                PaletAgirlik = PaletAgirlik,
                BrutAgirlik = BrutAgirlik,
                NetAgirlik = NetAgirlik,
                Depo = Depo,
                Bolge = Bolge,
                Kalite = Kalite,
                Makine = Makine,
                Vardiya = Vardiya,
                Cesit = Cesit,
                GgnLotNo = GgnLotNo,
                Parti = Parti,
                Uretici = Uretici,
                LojistikFirma = LojistikFirma,
                Plaka = Plaka,
                Sezon = Sezon,
                Tarih = Tarih,
                BelgeNo = BelgeNo,
                Aciklama = Aciklama,
                KayitBilgisi = kayitBilgisi,
                QrImage = QrCodeImage
            });
        }

        /// <summary>
        /// Closes the first open HalUretimEtiketiWindow without saving anything or invoking
        /// OnKaydedildi.
        /// </summary>
        private void Iptal()
        {
            var window = App.Current.Windows.OfType<Views.HalUretimEtiketiWindow>().FirstOrDefault();
            window?.Close();
        }
    }
}
