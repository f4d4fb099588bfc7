/*
 * Backs the window that records or reprints a second-quality production label as one stock
 * movement row. The constructor keeps every selected stock, weight, location and lookup value in
 * readonly fields, and stamps the date and batch number from the clock. YazdirCommand runs
 * KaydetVeYazdir, which branches on the mode. A new record inserts a row with a fresh label number
 * inside a transaction, an update rewrites the newest non-deleted row for the given number, and
 * print-only touches no database. Each branch sets _etiketNumarasi and the QR image, then the
 * label visual is built, printed and the window closed shortly after. One DbContext, created in
 * the constructor, serves the insert, the update and the season lookup.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;
using System.Windows;

namespace IXVONOR.WPF.ViewModels
{
    public class IkinciKaliteUretimEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// Created once per view model from the session connection string. The insert, the update
        /// and ResolveSezonId all work through this same instance, so entity tracking carries over
        /// between clicks.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly StokDto _stok;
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
        /// Original weights. On insert a value of zero or less falls back to the current net or
        /// gross weight, so 0 with a net of 480 stores 480.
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
        /// Written to the row's ManuelKayit column only when a new record is inserted; the update
        /// leaves the stored value alone.
        /// </summary>
        private readonly bool _isManuelKayit;
        /// <summary>
        /// Chooses the branch in KaydetVeYazdir. The SadeceYazdir and Guncelle modes both need
        /// _mevcutEtiketNumarasi and stop with a status message without it.
        /// </summary>
        private readonly EtiketIslemModu _mod;
        private readonly long? _mevcutEtiketNumarasi;

        private string _partiNo;
        private DateTime _tarih;
        /// <summary>
        /// Null until one of the save or print branches succeeds. It drives the number display,
        /// barcode visibility and barcode image. In new-record mode, a value here makes a later
        /// click reprint instead of inserting again.
        /// </summary>
        private long? _etiketNumarasi;
        private ImageSource _qrCodeImage;

        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        /// <summary>
        /// Plain property with no change notification; the caller sets it. It is copied to the row
        /// and to the printed label.
        /// </summary>
        public int SeleSayisi { get; set; }
        public double Miktar => _miktar;
        /// <summary>
        /// Rounds to a whole number with group separators in the current culture, so 1234.5 shows
        /// as 1,235 under an English culture.
        /// </summary>
        public string MiktarDisplay => _miktar.ToString("N0");
        public double SeleAgirlik => _seleAgirlik;
        public double TranspaletAgirlik => _transpaletAgirlik;
        public double PaletAgirlik => _paletAgirlik;
        public double BrutAgirlik => _brutAgirlik;
        public double NetAgirlik => _netAgirlik;
        public string Sezon => _sezon;
        public string Aciklama => _aciklama ?? "";
        public string BelgeNo => _belgeNo ?? "";
        /// <summary>
        /// Joins number and name, so DepoNo 3 and DepoAdi "Ana" give "3 - Ana"; an unselected depot
        /// gives an empty string.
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

        public string PartiNo
        {
            get => _partiNo;
            set { _partiNo = value; OnPropertyChanged(nameof(PartiNo)); }
        }

        public DateTime Tarih
        {
            get => _tarih;
            set { _tarih = value; OnPropertyChanged(nameof(Tarih)); }
        }

        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";
        /// <summary>
        /// Read from the clock on every access, so it is the moment of display, not a stored
        /// timestamp.
        /// </summary>
        public DateTime KayitZamani => DateTime.Now;
        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;
        /// <summary>
        /// A new record shows a fixed text. Other modes show the session user with the current
        /// time, not who saved the row.
        /// </summary>
        public string KayitBilgisi => IsYeniKayit
            ? "Yeni Kayıt"
            : $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";

        public string EtiketNumarasiDisplay => _etiketNumarasi.HasValue ? _etiketNumarasi.Value.ToString() : "Henüz atanamadı";
        public bool BarkodVisible => _etiketNumarasi.HasValue;
        public string BarkodEtiketNumarasi => (_etiketNumarasi?.ToString() ?? "");

        public FrameworkElement BarkodGorseli
        {
            get
            {
                if (!_etiketNumarasi.HasValue) return null;
                // Builds a new Code39 element on every read, so each PropertyChanged for
                // BarkodGorseli hands the view a fresh element.
                return BarkodHelper.Code39(_etiketNumarasi.Value.ToString(), 44, 1.5);
            }
        }

        public ImageSource QrCodeImage
        {
            get => _qrCodeImage;
            set { _qrCodeImage = value; OnPropertyChanged(nameof(QrCodeImage)); }
        }

        public ICommand YazdirCommand { get; }
        public ICommand IptalCommand { get; }
        /// <summary>
        /// Called after a successful print and before the delayed window close, so the caller can
        /// refresh its lists first.
        /// </summary>
        public Action OnKaydedildi { get; set; }

        // Üretim standart kaydı için opsiyonel alanlar (varsayılan: null/0)
        public int? UretimIsEmriId { get; set; }
        /// <summary>
        /// Production link fields, set by the caller after construction. The id and number fields
        /// are written to the row on insert and update. UretimMusteriNo and UretimMusteriUnvan only
        /// appear on the printed label.
        /// </summary>
        public string UretimIsEmriNo { get; set; }
        public int? UretimSiparisMasterId { get; set; }
        public int? UretimSiparisDetayId { get; set; }
        public int? UretimMusteriId { get; set; }
        public string UretimSiparisNo { get; set; }
        public string UretimMusteriNo { get; set; }
        public string UretimMusteriUnvan { get; set; }
        /// <summary>
        /// Tare weight, copied unchanged to the row; it stays 0 unless the caller sets it.
        /// </summary>
        public double Dara { get; set; } = 0;
        public int? RenkId { get; set; }
        public string RenkKodu { get; set; }
        /// <summary>
        /// Empty when no colour code was given, so the label never receives null.
        /// </summary>
        public string Renk => RenkKodu ?? "";

        public IkinciKaliteUretimEtiketiViewModel(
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
            // No connection is opened here; the queries and the transaction below open it when
            // they need it.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _mod = mod;
            _mevcutEtiketNumarasi = mevcutEtiketNumarasi;
            _isManuelKayit = isManuelKayit;
            _stok = stok;
            // Quantity of zero or less is replaced by 1, so 0 or -5 both become 1, and the row
            // never stores a non-positive amount.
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
            Tarih = DateTime.Now;
            // Fixed at construction and not refreshed when saving. The result is 14 digits: year,
            // month, day, hour in 24-hour form, minute and second. Two windows opened in the same
            // second get the same value.
            PartiNo = GeneratePartiNo();

            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Nothing to load, because every value arrived through the constructor; this only resets
        /// the busy flag and status.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private string GeneratePartiNo()
        {
            // Format: yyyyMMddHHmmss
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Shared entry point for all three modes. Each branch yields the label number; the common
        /// tail then prints, notifies and closes. An early return on a missing number skips
        /// printing entirely.
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long etiketNo;
                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // First click inserts a row; if the window is still open, later clicks
                        // reuse the stored number, so no duplicate row is written.
                        etiketNo = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;
                    case EtiketIslemModu.SadeceYazdir:
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "SadeceYazdir modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        etiketNo = _mevcutEtiketNumarasi.Value;
                        // Only updates the view state; the number is trusted as given and no row
                        // is checked.
                        SadeceYazdir(etiketNo);
                        break;
                    case EtiketIslemModu.Guncelle:
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "Guncelle modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        // Returns the same number it was given after the row is rewritten; any
                        // refusal arrives here as an exception.
                        etiketNo = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;
                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // The number is passed explicitly so the visual does not depend on _etiketNumarasi
                // having been set by this branch. Two copies are requested.
                EtiketYaziciOrtak.Yazdir(EtiketGorseliOlustur(etiketNo), $"Etiket {etiketNo}", kopya: 2);
                StatusMessage = $"Etiket {etiketNo} yazdırıldı.";

                OnKaydedildi?.Invoke();

                // Kısa süre bekle (kullanıcı mesajı görebilsin)
                System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
                {
                    // The delay continuation runs off the UI thread, and WPF windows can only be
                    // closed on the dispatcher thread. The first open window of this type is the
                    // one closed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = Application.Current.Windows.OfType<IkinciKaliteUretimEtiketiWindow>().FirstOrDefault();
                        window?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                // Any branch failure lands here. The status shows the top message, while the
                // dialog shows the innermost exception, which for Entity Framework is usually the
                // database error.
                StatusMessage = "Kayıt hatası: " + ex.Message;
                BilgiMesajWindow.Goster("İşlem Yapılamadı", ex.GetBaseException().Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Yeni etiket kaydı oluşturur, atomik üretilen etiket numarasını yazar,
        /// commit eder ve yeni numarayı döner.
        /// </summary>
        private long YeniKayitVeYazdir()
        {
            // The transaction covers both number generation and the insert. The number generator
            // receives this same context.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // Drawn before the row is built so it can be stored in EtiketNumarasi and returned
                // to the caller.
                var etiketNumarasi = Helpers.EtiketNoUretici.YeniNumara(_context);

                // The row is always an entry ("G"), normal (not a return) and of the
                // second-quality production type. A shift code of "2" stores Vardiya 2, while a
                // non-numeric code stores 0. Firmano falls back to 126 when no firm is selected,
                // and Donemno is always "01".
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
                    RenkId = RenkId,
                    OrjNet = _orjNet > 0 ? _orjNet : _netAgirlik,
                    OrjBrut = _orjBrut > 0 ? _orjBrut : _brutAgirlik,
                    DepoId = _depo?.LogicalRef ?? 0,
                    DepoNo = _depo?.DepoNo ?? 0,
                    BolgeId = _bolge?.LogicalRef,
                    KaliteId = _kalite?.LogicalRef,
                    MakineId = _makine?.LogicalRef,
                    VardiyaId = _vardiya?.LogicalRef,
                    Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out var vardiyaNo) ? vardiyaNo : 0,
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
                    EvrakTipi = NorveliaVeLogoEvrakTipi.IkinciKaliteUretim, // 14 Üretim
                    EvrakTipiAdi = "IkinciKaliteUretim",
                    ManuelKayit = _isManuelKayit,
                    Aktarildi = false,
                    Satisildi = false,
                    Silindimi = false,
                    Aciklama = _aciklama,
                    BelgeNo = _belgeNo,
                    EntegrasyonId = 1,
                    KioskId = 0,
                    // Üretim standart alanları
                    IsEmriId = UretimIsEmriId,
                    IsEmriNo = UretimIsEmriNo,
                    SiparisMasterId = UretimSiparisMasterId,
                    SiparisDetayId = UretimSiparisDetayId,
                    MusteriId = UretimMusteriId,
                    Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                    Donemno = "01",
                    EtiketNumarasi = etiketNumarasi,
                };

                // Adding then saving marks the entity as Added in the shared context.
                _context.Set<IxvonorHareketler>().Add(hareket);
                // When saving fails, the Added entity is removed from the set. Otherwise the
                // shared context would try to insert it again on the next SaveChanges.
                try { _context.SaveChanges(); }
                catch { _context.Set<IxvonorHareketler>().Remove(hareket); throw; }
                // Commit happens before any view state changes, so a failed commit leaves the
                // window showing no number.
                transaction.Commit();

                // Set only after the commit; if the insert fails the field stays null and the next
                // click attempts a fresh insert.
                _etiketNumarasi = etiketNumarasi;
                GenerateQrCode(etiketNumarasi.ToString());
                OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                OnPropertyChanged(nameof(BarkodVisible));
                OnPropertyChanged(nameof(BarkodGorseli));
                OnPropertyChanged(nameof(BarkodEtiketNumarasi));
                StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {etiketNumarasi}";
                // Logged with no row id and the label number, plus the stock code and net weight
                // to two decimals.
                LogServisi.Aksiyon("IkinciKaliteUretim", "Ekleme", "IXVONOR_HAREKETLER", null, etiketNumarasi,
                    $"İkinci kalite üretim etiketi. Stok {StokKodu}, Net {_netAgirlik:N2} kg.");
                return etiketNumarasi;
            }
            catch
            {
                // Rolls back, then rethrows so KaydetVeYazdir can show the error.
                Helpers.GuvenliRollback.Dene(transaction);
                throw;
            }
        }

        /// <summary>
        /// Maps the season code to its id. A blank code returns null without querying. An unknown
        /// code yields null through FirstOrDefault on the nullable projection. Any query error is
        /// also turned into null, so the save goes ahead without a season id.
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
        /// Print-only path: sets the same view state as a save but writes nothing, so the label
        /// shows the current form values for an existing number.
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
        /// Finds the newest matching row by highest LogicalRef, among rows with this number, the
        /// second-quality production type and not deleted. It overwrites that row inside a
        /// transaction.
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var mevcut = _context.Set<IxvonorHareketler>()
                    .Where(h => h.EtiketNumarasi == etiketNumarasi &&
                                h.EvrakTipi == NorveliaVeLogoEvrakTipi.IkinciKaliteUretim &&
                                !h.Silindimi)
                    .OrderByDescending(h => h.LogicalRef)
                    .FirstOrDefault();

                // No match rolls back and throws, and the message reaches the user through
                // KaydetVeYazdir.
                if (mevcut == null)
                {
                    Helpers.GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException($"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                }
                // Rows already transferred or locked in vehicle loading are refused, with a
                // message saying which case applied.
                if (mevcut.Aktarildi || mevcut.Kilitli)
                {
                    Helpers.GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException(mevcut.Aktarildi
                        ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                        : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                }

                // Keeps the first weights before they are overwritten. If either original is 0,
                // both take the current values, so OrjNet 0 with NetAgirlik 480 becomes 480.
                // NetAgirlik then receives the new weight below.
                if (mevcut.OrjNet == 0 || mevcut.OrjBrut == 0)
                {
                    mevcut.OrjNet = mevcut.NetAgirlik;
                    mevcut.OrjBrut = mevcut.BrutAgirlik;
                }

                // Overwrites the editable fields from the form. Creation time, creator, label
                // number, type, ManuelKayit and company fields keep their stored values.
                mevcut.Tarih = Tarih;
                mevcut.StokId = _stok?.LogicalRef ?? 0;
                mevcut.StokKodu = _stok?.StokKodu ?? "";
                mevcut.StokAdi = _stok?.StokAdi ?? "";
                mevcut.Miktar = _miktar;
                mevcut.BirimId = _birim?.LogicalRef ?? 0;
                mevcut.BirimKodu = Birim;
                mevcut.NetAgirlik = _netAgirlik;
                mevcut.BrutAgirlik = _brutAgirlik;
                mevcut.Dara = Dara;
                mevcut.RenkId = RenkId;
                mevcut.DepoId = _depo?.LogicalRef ?? 0;
                mevcut.DepoNo = _depo?.DepoNo ?? 0;
                mevcut.BolgeId = _bolge?.LogicalRef;
                mevcut.KaliteId = _kalite?.LogicalRef;
                mevcut.MakineId = _makine?.LogicalRef;
                mevcut.VardiyaId = _vardiya?.LogicalRef;
                mevcut.Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out var vardiyaNo) ? vardiyaNo : 0;
                mevcut.VardiyaKodu = _vardiya?.Kodu;
                mevcut.PlakaId = _plaka?.LogicalRef;
                mevcut.SeleId = _sele?.LogicalRef;
                mevcut.PaletId = _palet?.LogicalRef;
                mevcut.TransPaletId = _transpalet?.LogicalRef;
                mevcut.SeleSayisi = SeleSayisi;
                mevcut.GgnLotNoId = _ggnLotNo?.LogicalRef;
                mevcut.CesitId = _cesit?.LogicalRef;
                // Assigns whenever a producer is selected or the stored id is null or
                // non-negative; a null stored id counts as 0. Only a negative stored id with no
                // producer selected is kept.
                if (_uretici != null || (mevcut.UreticiId ?? 0) >= 0)
                    mevcut.UreticiId = _uretici?.LogicalRef;
                mevcut.PartiId = _parti?.LogicalRef;
                mevcut.PaletAgirlik = _paletAgirlik;
                mevcut.TransPaletAgirlik = _transpaletAgirlik;
                mevcut.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                mevcut.LojistikFirmaKodu = _lojistikFirma?.Kodu;
                mevcut.Sezon = _sezon;
                mevcut.SezonId = ResolveSezonId();
                mevcut.Aciklama = _aciklama;
                mevcut.BelgeNo = _belgeNo;
                mevcut.IsEmriId = UretimIsEmriId;
                mevcut.IsEmriNo = UretimIsEmriNo;
                mevcut.SiparisMasterId = UretimSiparisMasterId;
                mevcut.SiparisDetayId = UretimSiparisDetayId;
                mevcut.MusteriId = UretimMusteriId;
                // Update stamp; the creation stamp set on insert is left as it was.
                mevcut.GuncellemeZamani = DateTime.Now;
                mevcut.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                _context.SaveChanges();
                transaction.Commit();

                // Logged with the row id, unlike the insert log, using the values just saved.
                LogServisi.Aksiyon("IkinciKaliteUretim", "Guncelleme", "IXVONOR_HAREKETLER", mevcut.LogicalRef, etiketNumarasi,
                    $"Etiket güncellendi. Stok {mevcut.StokKodu}, Net {mevcut.NetAgirlik:N2} kg.");

                // Same view refresh as the insert, so the displayed barcode and QR match the
                // updated number.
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
                Helpers.GuvenliRollback.Dene(transaction);
                throw;
            }
        }

        /// <summary>
        /// Errors are swallowed, so a failed QR build keeps the previous image (null on first use)
        /// and the label prints without a new QR.
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try { QrCodeImage = QrKodHelper.Olustur(text); }
            catch (Exception) { }
        }

        // Kağıt etiketin görsel kopyası.
        public System.Windows.FrameworkElement EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            // An explicit number wins; otherwise the stored one is used, and it can be null before
            // any save.
            long? eno = etiketNumarasi ?? _etiketNumarasi;
            var operatorAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            // In update mode the operator is given as the updater; in every other mode the
            // operator is given as the creator. Both use the current time.
            string kayit = _mod == EtiketIslemModu.Guncelle
                ? Helpers.EtiketKayitBilgisi.Olustur(null, null, operatorAdi, DateTime.Now)
                : Helpers.EtiketKayitBilgisi.Olustur(operatorAdi, DateTime.Now, null, null);
            // Musteri joins number and title and trims. When both are null, string concatenation
            // gives " ", which trims to an empty string.
            return Helpers.UretimEtiketGorseli.BuildVisual(new Helpers.UretimEtiketGorseli.Model
            {
                Baslik = Helpers.EtiketBaslikHelper.Baslik(14),
                EtiketNo = eno, StokKodu = StokKodu, StokAdi = StokAdi, PartiNo = PartiNo,
                MiktarDisplay = MiktarDisplay, SeleAgirlik = SeleAgirlik, SeleSayisi = SeleSayisi,
                TranspaletAgirlik = TranspaletAgirlik, PaletAgirlik = PaletAgirlik, BrutAgirlik = BrutAgirlik,
                NetAgirlik = NetAgirlik, Depo = Depo, Bolge = Bolge, Kalite = Kalite, Makine = Makine, Vardiya = Vardiya,
                Cesit = Cesit, Renk = Renk, GgnLotNo = GgnLotNo, Parti = Parti, Uretici = Uretici,
                Musteri = (UretimMusteriNo + " " + UretimMusteriUnvan).Trim(), LojistikFirma = LojistikFirma, Plaka = Plaka,
                Sezon = Sezon, Tarih = Tarih, BelgeNo = BelgeNo, Aciklama = Aciklama,
                KayitBilgisi = kayit, QrImage = QrCodeImage
            });
        }

        /// <summary>
        /// Closes without saving; any number already assigned stays in the database, and
        /// OnKaydedildi is not called.
        /// </summary>
        private void Iptal()
        {
            var window = Application.Current.Windows.OfType<IkinciKaliteUretimEtiketiWindow>().FirstOrDefault();
            window?.Close();
        }
    }
}
