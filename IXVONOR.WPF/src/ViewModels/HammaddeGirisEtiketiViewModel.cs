/*
 * Builds, saves and prints a raw-material entry label from values handed in by the production
 * entry screen. The constructor copies every selection and weight into read-only fields, stamps
 * the date and a time-based batch number, and wires the print and cancel commands. Printing
 * branches on the operation mode. A new record is inserted in a transaction with a freshly issued
 * label number, an existing record is looked up by label number and overwritten, or nothing is
 * written and only the given number is used. Each path then sets the label number and QR image and
 * raises change notifications for the barcode bindings. The label visual is then built and sent to
 * the printer, and the window closes shortly after.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Hammadde giriş etiketi ViewModel
    /// Üretim girişi ekranındaki seçimleri alarak etiket önizlemesi gösterir ve kaydeder
    /// </summary>
    public class HammaddeGirisEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// Database context created in the constructor and used for every read and write here; the
        /// insert and update paths each open their own transaction on it.
        /// </summary>
        private readonly IxvonorDbContext _context;
        /// <summary>
        /// Values captured once from the entry screen; nothing in this class reassigns them after
        /// construction, so the preview and the saved record reflect what was passed in.
        /// </summary>
        private readonly StokDto _stok;
        private readonly double _miktar;
        private readonly IxvonorSeleler _sele;
        private readonly IxvonorTransPaletler _transpalet;
        private readonly IxvonorPaletler _palet;
        /// <summary>
        /// Weights are stored as given and none is recalculated here, so the caller must pass
        /// mutually consistent brut, net and tare values.
        /// </summary>
        private readonly double _seleAgirlik;
        private readonly double _transpaletAgirlik;
        private readonly double _paletAgirlik;
        private readonly double _brutAgirlik;
        private readonly double _netAgirlik;
        /// <summary>
        /// These feed OrjNet and OrjBrut on insert only; a value of zero or below falls back to the
        /// current net or brut weight.
        /// </summary>
        private readonly double _orjNet;
        private readonly double _orjBrut;
        private readonly string? _sezon;
        private readonly string? _aciklama;
        private readonly string? _belgeNo;

        // Tüm entity referansları - Üretim Girişi ekranından geliyor
        private readonly IxvonorAdresler? _depo;
        private readonly IxvonorBolgeler? _bolge;
        private readonly IxvonorKaliteKodlari? _kalite;
        private readonly IxvonorMakineler? _makine;
        private readonly IxvonorVardiyalar? _vardiya;
        private readonly IxvonorCesitler? _cesit;
        private readonly IxvonorGgnLotNolar? _ggnLotNo;
        private readonly IxvonorPartiler? _parti;
        private readonly MusteriDisplayItem? _uretici;
        private readonly IxvonorLojistikFirmasi? _lojistikFirma;
        private readonly IxvonorPlakalar? _plaka;
        /// <summary>
        /// Unit of the stock; its code backs Birim and its LogicalRef goes to BirimId, which
        /// becomes 0 when this is null.
        /// </summary>
        private readonly StokBirimDto? _birim;

        /// <summary>
        /// Not a constructor argument, so the caller must set it before printing for the colour
        /// reference to reach the record.
        /// </summary>
        public int? RenkId { get; set; }  // Sipariş Renk kaydından (üretim girişi bağlamı)
        /// <summary>
        /// Written to ManuelKayit on insert only; the update path leaves the stored flag as it was.
        /// </summary>
        private readonly bool _isManuelKayit;

        /// <summary>
        /// Chooses the branch in KaydetVeYazdir; defaults to YeniKayit.
        /// </summary>
        private readonly EtiketIslemModu _mod;
        /// <summary>
        /// Label number of an existing record; required by SadeceYazdir and Guncelle, ignored by
        /// YeniKayit.
        /// </summary>
        private readonly long? _mevcutEtiketNumarasi;

        private string? _partiNo;
        private DateTime _tarih;
        /// <summary>
        /// Null until a save, update or print-only path assigns it; once set, the barcode bindings
        /// become visible and a repeated YeniKayit print reuses it instead of inserting again.
        /// </summary>
        private long? _etiketNumarasi;
        private System.Windows.Media.ImageSource? _qrCodeImage;

        /// <summary>
        /// Display properties collapse a null source to an empty string so the label layout never
        /// receives null.
        /// </summary>
        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        /// <summary>
        /// SeleSayisi and Dara are plain settable properties without change notification; they are
        /// read at save and print time, so they must be set before the command runs.
        /// </summary>
        public int SeleSayisi { get; set; }
        public double Dara { get; set; }
        public double Miktar => _miktar;
        /// <summary>
        /// N0 formats with group separators and no decimal places, so 1234.6 shows as 1,235 under
        /// an en-US culture.
        /// </summary>
        public string MiktarDisplay => $"{Miktar:N0}";
        public double SeleAgirlik => _seleAgirlik;
        public double TranspaletAgirlik => _transpaletAgirlik;
        public double PaletAgirlik => _paletAgirlik;
        public double BrutAgirlik => _brutAgirlik;
        public double NetAgirlik => _netAgirlik;
        public string? Sezon => _sezon;
        public string Aciklama => _aciklama ?? "";
        public string BelgeNo => _belgeNo ?? "";

        // Ürün Detayı Alanları - Üretim Girişi ekranından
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
        /// Setting raises PropertyChanged so the preview refreshes; the constructor fills it with a
        /// timestamp-based value.
        /// </summary>
        public string? PartiNo
        {
            get => _partiNo;
            set { _partiNo = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Label and record date; both the insert and the update copy this value into the record's
        /// Tarih.
        /// </summary>
        public DateTime Tarih
        {
            get => _tarih;
            set { _tarih = value; OnPropertyChanged(); }
        }

        /// <summary>Kaydeden kullanıcı - Oturum açan kullanıcı</summary>
        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";

        /// <summary>Kayıt zamanı - Şu anki sistem saati</summary>
        public DateTime KayitZamani => DateTime.Now;

        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;

        /// <summary>
        /// New-record mode shows only a fixed caption; other modes show the current user and the
        /// clock time, re-read on every get.
        /// </summary>
        public string KayitBilgisi => IsYeniKayit
            ? "Yeni Kayıt"
            : $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";

        /// <summary>
        /// Shows placeholder text until a label number has been assigned.
        /// </summary>
        public string EtiketNumarasiDisplay => _etiketNumarasi.HasValue ? _etiketNumarasi.Value.ToString() : "Henüz atanamadı";

        public bool BarkodVisible => _etiketNumarasi.HasValue;
        public string BarkodEtiketNumarasi => _etiketNumarasi?.ToString() ?? "";
        /// <summary>
        /// Rebuilt on every read as a Code 39 barcode 44 units tall, giving a new element each
        /// time, which is why the save paths raise change notification for it.
        /// </summary>
        public FrameworkElement? BarkodGorseli =>
            _etiketNumarasi.HasValue
                ? Helpers.BarkodHelper.Code39(_etiketNumarasi.Value.ToString(), barHeight: 44)
                : null;
        /// <summary>
        /// Filled by GenerateQrCode; stays null if QR creation fails.
        /// </summary>
        public System.Windows.Media.ImageSource? QrCodeImage
        {
            get => _qrCodeImage;
            set { _qrCodeImage = value; OnPropertyChanged(); }
        }

        public ICommand YazdirCommand { get; }
        public ICommand IptalCommand { get; }
        /// <summary>
        /// Invoked after a print call that did not throw, before the delayed window close, so the
        /// owner can react to the save.
        /// </summary>
        public Action? OnKaydedildi { get; set; }

        /// <summary>
        /// All fields and the mode are assigned first, then Tarih and PartiNo are set through their
        /// properties so PropertyChanged fires, and the commands are created last.
        /// </summary>
        public HammaddeGirisEtiketiViewModel(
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
            string? sezon,
            string? aciklama,
            string? belgeNo,
            IxvonorAdresler? depo,
            IxvonorBolgeler? bolge,
            IxvonorKaliteKodlari? kalite,
            IxvonorMakineler? makine,
            IxvonorVardiyalar? vardiya,
            IxvonorCesitler? cesit,
            IxvonorGgnLotNolar? ggnLotNo,
            IxvonorPartiler? parti,
            MusteriDisplayItem? uretici,
            IxvonorLojistikFirmasi? lojistikFirma,
            IxvonorPlakalar? plaka,
            StokBirimDto? birim,
            bool isManuelKayit = true,
            EtiketIslemModu mod = EtiketIslemModu.YeniKayit,
            long? mevcutEtiketNumarasi = null)
        {
            // Oturum açan kullanıcının aktif dönemine bağlı yeni context — kullanıcı değiştiğinde eski context kullanılamaz
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _mod = mod;
            _mevcutEtiketNumarasi = mevcutEtiketNumarasi;
            _isManuelKayit = isManuelKayit;
            _stok = stok;
            _miktar = miktar;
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

            // Üretim girişi ekranından gelen değerler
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

            // Tarih and PartiNo come from separate DateTime.Now calls, so at a second boundary
            // PartiNo can be one second later than Tarih.
            Tarih = DateTime.Now;
            PartiNo = GeneratePartiNo();

            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Nothing to load; it only clears the busy flag and reports ready.
        /// </summary>
        public override Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fourteen digits of local time: four for the year, then two each for month, day, hour,
        /// minute and second; two windows opened in the same second get the same value.
        /// </summary>
        private string GeneratePartiNo()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Entry point of YazdirCommand. The mode switch produces the label number by inserting,
        /// updating or not touching the database, and the label is rendered and printed only after
        /// that succeeds. Any exception from either part lands in the catch, which reports it and
        /// leaves the window open.
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long etiketNo;

                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // If a number already exists from an earlier press, no second record is
                        // inserted and only the print is repeated.
                        etiketNo = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;

                    case EtiketIslemModu.SadeceYazdir:
                        // Without a stored number there is nothing to print, so it returns before
                        // rendering and the status message is the only feedback.
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "SadeceYazdir modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        etiketNo = _mevcutEtiketNumarasi.Value;
                        SadeceYazdir(etiketNo);
                        break;

                    // Writes the current screen values over the stored record before printing.
                    case EtiketIslemModu.Guncelle:
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "Guncelle modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        etiketNo = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;

                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // Etiket yazdır
                var labelVisual = EtiketGorseliOlustur(etiketNo);
                IXVONOR.WPF.Helpers.EtiketYaziciOrtak.Yazdir(labelVisual, $"Etiket {etiketNo}");

                StatusMessage = $"Etiket {etiketNo} yazdırıldı.";
                OnKaydedildi?.Invoke();

                // Pencereyi işlem sonrası biraz bekleterek kapat (kullanıcı mesajı görebilsin)
                Task.Delay(500).ContinueWith(_ =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = System.Windows.Application.Current.Windows
                            .OfType<IXVONOR.WPF.Views.HammaddeGirisEtiketiWindow>()
                            .FirstOrDefault();
                        window?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                // The status line shows the outer message, while the dialog shows the message of
                // GetBaseException, the innermost cause.
                StatusMessage = $"Kayıt hatası: {ex.Message}";
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster("İşlem Yapılamadı", ex.GetBaseException().Message, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Inserts one movement record and returns its label number; the number is requested inside
        /// the same transaction that holds the insert.
        /// </summary>
        private long YeniKayitVeYazdir()
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // Requested through the same context, so it runs within the open transaction.
                var etiketNo = EtiketNoUretici.YeniNumara(_context);

                // Nullable references stay null when nothing was selected, while StokId, BirimId,
                // DepoId and DepoNo fall back to 0. Vardiya is the shift code parsed as an
                // integer, 0 when absent or not numeric, so code "2" gives 2 and "A" gives 0.
                var hareket = new IxvonorHareketler
                {
                    // Kayıt Bilgileri - Sistem zamanı (KayitZamani) ve kullanıcı (KayitEdenKullanici - LogicalRef)
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0,
                    Tarih = Tarih,

                    // Stok Bilgileri
                    StokId = _stok?.LogicalRef ?? 0,
                    StokKodu = _stok?.StokKodu ?? "",
                    StokAdi = _stok?.StokAdi ?? "",
                    Miktar = _miktar,
                    BirimId = _birim?.LogicalRef ?? 0,
                    BirimKodu = Birim,

                    // Ağırlık Bilgileri
                    NetAgirlik = _netAgirlik,
                    BrutAgirlik = _brutAgirlik,
                    Dara = Dara,
                    OrjNet = _orjNet > 0 ? _orjNet : _netAgirlik,
                    OrjBrut = _orjBrut > 0 ? _orjBrut : _brutAgirlik,

                    // Üretim Girişi Ekranından Gelen Bilgiler
                    DepoId = _depo?.LogicalRef ?? 0,
                    DepoNo = _depo?.DepoNo ?? 0,
                    BolgeId = _bolge?.LogicalRef,
                    KaliteId = _kalite?.LogicalRef,
                    MakineId = _makine?.LogicalRef,
                    VardiyaId = _vardiya?.LogicalRef,
                    Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out var v) ? v : 0,
                    VardiyaKodu = _vardiya?.Kodu,
                    PlakaId = _plaka?.LogicalRef,

                    // Referanslar
                    SeleId = _sele?.LogicalRef,
                    PaletId = _palet?.LogicalRef,
                    TransPaletId = _transpalet?.LogicalRef,
                    SeleSayisi = SeleSayisi,
                    GgnLotNoId = _ggnLotNo?.LogicalRef,
                    CesitId = _cesit?.LogicalRef,
                    RenkId = RenkId,  // Sipariş Renk kaydından
                    UreticiId = _uretici?.LogicalRef,
                    PartiId = _parti?.LogicalRef,
                    PaletAgirlik = _paletAgirlik,
                    TransPaletAgirlik = _transpaletAgirlik,
                    LojistikFirmaId = _lojistikFirma?.LogicalRef,
                    LojistikFirmaKodu = _lojistikFirma?.Kodu,

                    // Kullanıcı ve Sezon Bilgileri
                    KullaniciId = CurrentUserSession.User?.LogicalRef,
                    KullaniciKodu = CurrentUserSession.User?.KullaniciAdi,
                    SezonId = ResolveSezonId(),
                    Sezon = _sezon,

                    // Evrak Bilgileri
                    GirisCikisTipi = "G",
                    NormalIade = (int)NormalIade.Normal,
                    EvrakTipi = NorveliaVeLogoEvrakTipi.HammaddeGiris,
                    EvrakTipiAdi = "HammaddeGiris",
                    ManuelKayit = _isManuelKayit,
                    Aktarildi = false,
                    Satisildi = false,
                    Silindimi = false,

                    // Açıklama ve Evrak No
                    Aciklama = _aciklama,
                    BelgeNo = _belgeNo,

                    // Diğer
                    EntegrasyonId = 1,
                    KioskId = 0,
                    IsEmriId = null,
                    IsEmriNo = null,
                    Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                    Donemno = "01",
                    EtiketNumarasi = etiketNo
                };

                _context.Set<IxvonorHareketler>().Add(hareket);
                // If SaveChanges throws, the entity is removed from the context so a later save on
                // this same context does not try to insert it again; the exception is then
                // rethrown to the outer catch for rollback.
                try { _context.SaveChanges(); }
                catch { _context.Set<IxvonorHareketler>().Remove(hareket); throw; }
                // Committed before touching UI state, so the label number is shown only after the
                // insert is committed.
                transaction.Commit();

                // Etiket numarası atandığı için barkod görünür hale gelsin
                _etiketNumarasi = etiketNo;
                // The QR holds the label number as text.
                GenerateQrCode(etiketNo.ToString());

                // These properties are computed from _etiketNumarasi, so they need explicit
                // notifications; the same four are raised in every path that assigns the number.
                OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                OnPropertyChanged(nameof(BarkodVisible));
                OnPropertyChanged(nameof(BarkodGorseli));
                OnPropertyChanged(nameof(BarkodEtiketNumarasi));

                StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {etiketNo}";
                // Audit entry with no row id, keyed by the label number.
                LogServisi.Aksiyon("HammaddeGiris", "Ekleme", "IXVONOR_HAREKETLER", null, etiketNo,
                    $"Hammadde giriş etiketi. Stok {StokKodu}, Net {_netAgirlik:N2} kg.");
                return etiketNo;
            }
            catch
            {
                // Reached for any failure, including the one rethrown from the SaveChanges guard.
                GuvenliRollback.Dene(transaction);
                throw;
            }
        }

        /// <summary>
        /// Maps the season code to its LogicalRef. A blank code returns null without a query, and a
        /// missing row or any query exception also returns null, so a season lookup problem does
        /// not stop the save.
        /// </summary>
        private int? ResolveSezonId()
        {
            if (string.IsNullOrWhiteSpace(_sezon)) return null;
            try
            {
                return _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Kodu == _sezon)
                    .Select(s => (int?)s.LogicalRef)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Print-only path with no transaction or query; it adopts the given number and refreshes
        /// the barcode and QR bindings.
        /// </summary>
        private void SadeceYazdir(long etiketNumarasi)
        {
            _etiketNumarasi = etiketNumarasi;
            GenerateQrCode(etiketNumarasi.ToString());

            OnPropertyChanged(nameof(EtiketNumarasiDisplay));
            OnPropertyChanged(nameof(BarkodVisible));
            OnPropertyChanged(nameof(BarkodGorseli));
            OnPropertyChanged(nameof(BarkodEtiketNumarasi));
            StatusMessage = $"Etiket {etiketNumarasi} yazdırılıyor (DB işlemi yok).";
        }

        /// <summary>
        /// Updates the newest non-deleted raw-material entry record carrying this label number and
        /// returns the number. Transferred or locked records are refused, and the audit log and UI
        /// updates happen only after commit.
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // When several records share a label number, ordering by LogicalRef descending
                // picks the most recently inserted one.
                var hareket = _context.Set<IxvonorHareketler>()
                    .Where(h => h.EtiketNumarasi == etiketNumarasi && h.EvrakTipi == NorveliaVeLogoEvrakTipi.HammaddeGiris && !h.Silindimi)
                    .OrderByDescending(h => h.LogicalRef)
                    .FirstOrDefault();

                // A missing record and a blocked record both throw InvalidOperationException,
                // whose message reaches the user through the dialog in KaydetVeYazdir.
                if (hareket == null)
                {
                    GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException($"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                }

                // Aktarildi is tested first, so a record that is both transferred and locked
                // reports the transfer message.
                if (hareket.Aktarildi || hareket.Kilitli)
                {
                    GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException(hareket.Aktarildi
                        ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                        : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                }

                // Orijinal ağırlıklar boşsa kayıttaki mevcut net/brüt ile doldurulur
                if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                {
                    // If either original is zero, both are filled from the stored net and brut
                    // before those are overwritten below, so a stored net of 500 becomes OrjNet
                    // 500 even when the new net is 480.
                    hareket.OrjNet = hareket.NetAgirlik;
                    hareket.OrjBrut = hareket.BrutAgirlik;
                }
                // Each mapped field is overwritten with the screen values, and references with no
                // current selection are set to null; insert-only fields such as ManuelKayit,
                // KayitZamani and the document type fields are left untouched.
                hareket.Tarih = Tarih;
                hareket.StokId = _stok?.LogicalRef ?? 0;
                hareket.StokKodu = _stok?.StokKodu ?? "";
                hareket.StokAdi = _stok?.StokAdi ?? "";
                hareket.Miktar = _miktar;
                hareket.BirimId = _birim?.LogicalRef ?? 0;
                hareket.BirimKodu = Birim;
                hareket.NetAgirlik = _netAgirlik;
                hareket.BrutAgirlik = _brutAgirlik;
                hareket.Dara = Dara;
                hareket.DepoId = _depo?.LogicalRef ?? 0;
                hareket.DepoNo = _depo?.DepoNo ?? 0;
                hareket.BolgeId = _bolge?.LogicalRef;
                hareket.KaliteId = _kalite?.LogicalRef;
                hareket.MakineId = _makine?.LogicalRef;
                hareket.VardiyaId = _vardiya?.LogicalRef;
                hareket.Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out var vg) ? vg : 0;
                hareket.VardiyaKodu = _vardiya?.Kodu;
                hareket.PlakaId = _plaka?.LogicalRef;
                hareket.SeleId = _sele?.LogicalRef;
                hareket.PaletId = _palet?.LogicalRef;
                hareket.TransPaletId = _transpalet?.LogicalRef;
                hareket.SeleSayisi = SeleSayisi;
                hareket.GgnLotNoId = _ggnLotNo?.LogicalRef;
                hareket.CesitId = _cesit?.LogicalRef;
                hareket.RenkId = RenkId;
                if (_uretici != null || (hareket.UreticiId ?? 0) >= 0)
                    hareket.UreticiId = _uretici?.LogicalRef;
                hareket.PartiId = _parti?.LogicalRef;
                hareket.PaletAgirlik = _paletAgirlik;
                hareket.TransPaletAgirlik = _transpaletAgirlik;
                hareket.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                hareket.LojistikFirmaKodu = _lojistikFirma?.Kodu;
                hareket.Sezon = _sezon;
                // Re-resolved on each update, so a blank or unknown season code sets SezonId to
                // null.
                hareket.SezonId = ResolveSezonId();
                hareket.Aciklama = _aciklama;
                hareket.BelgeNo = _belgeNo;
                // Update time and user go to their own columns; the creator fields set at insert
                // are not changed.
                hareket.GuncellemeZamani = DateTime.Now;
                hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                _context.SaveChanges();
                transaction.Commit();

                // Logged with the row id as well as the label number, unlike the insert log.
                LogServisi.Aksiyon("HammaddeGiris", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, etiketNumarasi,
                    $"Etiket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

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
        /// Any failure is swallowed and QrCodeImage keeps its previous value, null on first use, so
        /// printing still goes ahead.
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try
            {
                QrCodeImage = QrKodHelper.Olustur(text);
            }
            catch (Exception)
            {
                // QR üretilemezse etiket QR olmadan basılır
            }
        }

        /// <summary>Üretim etiketi görseli (kayıt/yazdır sonrası aynı çıktı)</summary>
        public FrameworkElement? EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            // An explicit argument wins over the stored number; with neither, the label is built
            // without a number.
            long? no = etiketNumarasi ?? _etiketNumarasi;
            // Uses the full name and falls back to the login name.
            string kullanici = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            // In update mode the footer names the current user as updater and leaves the creator
            // empty; otherwise the current user is shown as creator. Both use the clock at render
            // time, not the times stored on the record.
            string kayitMetin = _mod == EtiketIslemModu.Guncelle
                ? EtiketKayitBilgisi.Olustur(kaydeden: null, kayitZamani: null, guncelleyen: kullanici, guncellemeZamani: DateTime.Now)
                : EtiketKayitBilgisi.Olustur(kaydeden: kullanici, kayitZamani: DateTime.Now);

            // The header comes from the numeric value of the raw-material entry document type; the
            // other fields are the same display properties the preview binds to, so the printout
            // matches the preview.
            return UretimEtiketGorseli.BuildVisual(new UretimEtiketGorseli.Model
            {
                Baslik = EtiketBaslikHelper.Baslik((int)NorveliaVeLogoEvrakTipi.HammaddeGiris),

                EtiketNo = no,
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

                // Üretim girişi ekranından gelen alanlar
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

                KayitBilgisi = kayitMetin,
                QrImage = QrCodeImage
            });
        }

        /// <summary>
        /// Closes the first open window of this type without saving; nothing is written and
        /// OnKaydedildi is not raised.
        /// </summary>
        private void Iptal()
        {
            var window = System.Windows.Application.Current.Windows
                .OfType<IXVONOR.WPF.Views.HammaddeGirisEtiketiWindow>()
                .FirstOrDefault();
            window?.Close();
        }
    }
}
