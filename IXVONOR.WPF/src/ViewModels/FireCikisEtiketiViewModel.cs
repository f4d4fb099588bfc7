/*
 * Saves and prints a label for a waste exit stock movement from values chosen before this view
 * model is created. The constructor copies every selection into readonly fields, stamps Tarih and
 * a clock-based PartiNo, and wires the two commands. YazdirCommand runs KaydetVeYazdir, which
 * picks one of three paths by mode: insert a new movement under a freshly taken label number,
 * update the movement already holding a given number, or only print. It then builds the label
 * through EtiketGorseliOlustur, sends it to the printer, raises OnKaydedildi and closes the window
 * after half a second. _etiketNumarasi is the shared state: each successful path sets it and
 * refreshes the barcode bindings, and in new-record mode a set value makes a repeat print reuse
 * the number instead of inserting again.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Fire Cikis Etiketi ViewModel
    /// </summary>
    public class FireCikisEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// Opened in the constructor from the session connection string and kept for the lifetime
        /// of the view model; the insert, the update and the season lookup all run on this one
        /// context.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly StokDto _stok;
        private readonly double _miktar;
        private readonly IxvonorSeleler? _sele;
        private readonly IxvonorTransPaletler? _transpalet;
        private readonly IxvonorPaletler? _palet;
        private readonly double _seleAgirlik;
        private readonly double _transpaletAgirlik;
        private readonly double _paletAgirlik;
        private readonly double _brutAgirlik;
        private readonly double _netAgirlik;
        /// <summary>
        /// Original weights passed by the caller; on insert a value of zero or below falls back to
        /// the current net or gross weight.
        /// </summary>
        private readonly double _orjNet;
        private readonly double _orjBrut;
        private readonly string? _sezon;
        private readonly string? _aciklama;
        private readonly string? _belgeNo;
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
        private readonly StokBirimDto? _birim;
        /// <summary>
        /// Written to the ManuelKayit column on insert only; the update path leaves that column as
        /// stored.
        /// </summary>
        private readonly bool _isManuelKayit;
        /// <summary>
        /// Chooses the save path in KaydetVeYazdir and, in EtiketGorseliOlustur, which user slot of
        /// the printed record info is filled.
        /// </summary>
        private readonly EtiketIslemModu _mod;
        /// <summary>
        /// Required by the SadeceYazdir and Guncelle modes; when it is null those modes stop with a
        /// status message before touching the database or the printer.
        /// </summary>
        private readonly long? _mevcutEtiketNumarasi;

        private string _partiNo = string.Empty;
        private DateTime _tarih;
        /// <summary>
        /// Null until a save or print path succeeds. In YeniKayit mode a non-null value means the
        /// record is already inserted, so a second press prints again under the same number without
        /// inserting a duplicate.
        /// </summary>
        private long? _etiketNumarasi;
        private ImageSource? _qrCodeImage;

        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        /// <summary>
        /// Not set by the constructor, so SeleSayisi and Dara stay 0 unless the bound view writes
        /// them; both go into the stored record and SeleSayisi onto the label.
        /// </summary>
        public int SeleSayisi { get; set; }
        public double Dara { get; set; }
        public double Miktar => _miktar;
        /// <summary>
        /// N0 rounds to a whole number with culture group separators, e.g. 1234.6 shows as "1,235"
        /// under an English culture.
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
            set { _partiNo = value; OnPropertyChanged(); }
        }

        public DateTime Tarih
        {
            get => _tarih;
            set { _tarih = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// KayitZamani is read fresh on every access, so it is the current time and not the time
        /// the record was stored.
        /// </summary>
        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";
        public DateTime KayitZamani => DateTime.Now;

        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;

        /// <summary>
        /// New records show a fixed text; the other modes show the current user name and the
        /// current time in dd.MM.yyyy HH:mm form.
        /// </summary>
        public string KayitBilgisi => IsYeniKayit
            ? "Yeni Kayıt"
            : $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";

        /// <summary>
        /// These three properties and BarkodGorseli depend only on _etiketNumarasi, which is why
        /// every path that assigns it raises PropertyChanged for all four.
        /// </summary>
        public string EtiketNumarasiDisplay => _etiketNumarasi.HasValue ? _etiketNumarasi.Value.ToString() : "Henüz atanamadı";
        public bool BarkodVisible => _etiketNumarasi.HasValue;
        public string BarkodEtiketNumarasi => _etiketNumarasi?.ToString() ?? "";
        /// <summary>Kaydedildikten sonra Code39 standart barkod; kaydedilmemiş uyarı durumunda null (barkod gizlenir).</summary>
        public System.Windows.FrameworkElement? BarkodGorseli =>
            _etiketNumarasi.HasValue
                ? BarkodHelper.Code39(_etiketNumarasi.Value.ToString(), 44, 1.5)
                : null;
        /// <summary>
        /// Filled by GenerateQrCode; it stays null when generation fails, and the label is then
        /// built without a QR image.
        /// </summary>
        public ImageSource? QrCodeImage
        {
            get => _qrCodeImage;
            set { _qrCodeImage = value; OnPropertyChanged(); }
        }

        public ICommand YazdirCommand { get; }
        public ICommand IptalCommand { get; }
        /// <summary>
        /// Called after a successful print in any mode and before the window closes, so the caller
        /// can refresh its own data.
        /// </summary>
        public Action? OnKaydedildi { get; set; }

        public FireCikisEtiketiViewModel(
            StokDto stok,
            double miktar,
            IxvonorSeleler? sele,
            IxvonorTransPaletler? transpalet,
            IxvonorPaletler? palet,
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
            // Defaults to the opening time; the view may change it through binding, and the chosen
            // value is written to the record's Tarih.
            Tarih = DateTime.Now;

            // PartiNo appears only on the printed label; neither the insert nor the update writes
            // it to the record, which stores PartiId from _parti instead.
            PartiNo = GeneratePartiNo();

            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Nothing is loaded here because all data arrives through the constructor; this only
        /// resets the busy flag and status.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private string GeneratePartiNo()
        {
            // The format gives a 14-digit string down to the second, so two labels opened within
            // the same second get the same PartiNo.
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Any exception from a mode step or from printing lands in the catch below, so on failure
        /// nothing after the failing step runs and the window stays open for another try.
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long etiketNumarasi;

                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // The null-coalescing call inserts only on the first successful press;
                        // later presses reuse the stored number.
                        etiketNumarasi = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;

                    case EtiketIslemModu.SadeceYazdir:
                        // Reprinting needs an existing number because this mode never takes a new
                        // one.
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
                        // Keeps the existing number; GuncelleVeYazdir throws when no matching,
                        // unlocked record exists.
                        etiketNumarasi = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;

                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // Printing runs only after the chosen mode step has returned its number, so a
                // failed insert or update never produces a label.
                EtiketYaziciOrtak.Yazdir(EtiketGorseliOlustur(etiketNumarasi), $"Etiket {etiketNumarasi}");
                StatusMessage = $"Etiket {etiketNumarasi} yazdırıldı.";

                OnKaydedildi?.Invoke();

                // Pencereyi kapat
                System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
                {
                    // The Delay continuation does not run on the UI thread, so the window lookup
                    // and Close are marshalled through the dispatcher; the first open
                    // FireCikisEtiketiWindow is closed.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = System.Windows.Application.Current.Windows
                            .OfType<FireCikisEtiketiWindow>()
                            .FirstOrDefault();
                        window?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                // The dialog shows the innermost exception message, so a database error wrapped by
                // outer exceptions is shown by its own text.
                StatusMessage = $"Kayıt hatası: {ex.Message}";
                WPF.Views.BilgiMesajWindow.Goster(
                    "İşlem Yapılamadı",
                    ex.GetBaseException().Message,
                    WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>Yeni Etiket Kaydı: yeni etiket numarası alınır, yeni hareket INSERT.</summary>
        private long YeniKayitVeYazdir()
        {
            // The label number is taken inside the same transaction as the insert, so any failure
            // before Commit is rolled back together through the catch below.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var etiketNumarasi = EtiketNoUretici.YeniNumara(_context);

                // The record is marked as an exit ("C"), a normal Fire document, not exported and
                // not deleted. Vardiya holds the shift code parsed as an integer, so a code of "2"
                // stores 2 and a non-numeric code stores 0.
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
                    Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out int vardiya) ? vardiya : 0,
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

                    GirisCikisTipi = "C",
                    NormalIade = (int)Core.Enums.NormalIade.Normal,
                    EvrakTipi = Core.Enums.NorveliaVeLogoEvrakTipi.Fire,
                    EvrakTipiAdi = "Fire",

                    ManuelKayit = _isManuelKayit,
                    Aktarildi = false,
                    Satisildi = false,
                    Silindimi = false,

                    Aciklama = _aciklama,
                    BelgeNo = _belgeNo,
                    EntegrasyonId = 1,
                    KioskId = 0,

                    IsEmriId = null,
                    IsEmriNo = null,

                    Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                    Donemno = "01",

                    EtiketNumarasi = etiketNumarasi
                };

                // On a failed save the entity is removed from the shared context, so a later
                // SaveChanges on it, such as the next print attempt, does not try to insert it
                // again.
                _context.Set<IxvonorHareketler>().Add(hareket);
                try { _context.SaveChanges(); }
                catch { _context.Set<IxvonorHareketler>().Remove(hareket); throw; }

                // Committing before any UI state changes means _etiketNumarasi is set only once
                // the record is stored.
                transaction.Commit();

                _etiketNumarasi = etiketNumarasi;
                GenerateQrCode(etiketNumarasi.ToString());
                OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                OnPropertyChanged(nameof(BarkodVisible));
                OnPropertyChanged(nameof(BarkodGorseli));
                OnPropertyChanged(nameof(BarkodEtiketNumarasi));
                StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {etiketNumarasi}";
                // The audit entry is written after Commit, with no record id and the label number
                // as reference.
                LogServisi.Aksiyon("FireCikis", "Ekleme", "IXVONOR_HAREKETLER", null, etiketNumarasi,
                    $"Fire çıkış etiketi. Stok {StokKodu}, Net {_netAgirlik:N2} kg.");
                return etiketNumarasi;
            }
            catch
            {
                // Rolls back, then rethrows so KaydetVeYazdir shows the error and skips printing.
                GuvenliRollback.Dene(transaction);
                throw;
            }
        }

        // ═══════════════════════════════════════
        // MOD METODLARI
        // ═══════════════════════════════════════

        /// <summary>Sezon kodundan SezonId'yi DB'den çözer.</summary>
        private int? ResolveSezonId()
        {
            // A blank season code gives null without querying the database.
            if (string.IsNullOrWhiteSpace(_sezon)) return null;
            try
            {
                // A code with no match gives null, and any query exception is also turned into
                // null, so the season lookup alone never stops a save.
                return _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Kodu == _sezon)
                    .Select(s => (int?)s.LogicalRef)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>Sadece Yazdir modu: Veritabanına dokunmadan etiketi yazdirir.</summary>
        private void SadeceYazdir(long etiketNumarasi)
        {
            // No database access: the label is built from the constructor values together with the
            // existing number.
            _etiketNumarasi = etiketNumarasi;
            GenerateQrCode(etiketNumarasi.ToString());
            OnPropertyChanged(nameof(EtiketNumarasiDisplay));
            OnPropertyChanged(nameof(BarkodVisible));
            OnPropertyChanged(nameof(BarkodGorseli));
            OnPropertyChanged(nameof(BarkodEtiketNumarasi));
            StatusMessage = $"Etiket {etiketNumarasi} yazdırılıyor (DB işlemi yok).";
        }

        /// <summary>
        /// Guncelle modu: etiketNumarasi ile fire hareketini bulur,
        /// stok ve etiketi değiştirir. Aynı etiketNumarasi korunur (yeni numara alınmaz).
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // If several non-deleted Fire records share the number, the one with the highest
                // LogicalRef is updated.
                var hareket = _context.Set<IxvonorHareketler>()
                    .Where(h => h.EtiketNumarasi == etiketNumarasi
                             && h.EvrakTipi == Core.Enums.NorveliaVeLogoEvrakTipi.Fire
                             && !h.Silindimi)
                    .OrderByDescending(h => h.LogicalRef)
                    .FirstOrDefault();

                // Rollback runs here before throwing; the outer catch then runs it again on the
                // same transaction.
                if (hareket == null)
                {
                    GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException($"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                }

                // Records already exported or locked by vehicle loading are refused, and the
                // message names which of the two applies.
                if (hareket.Aktarildi || hareket.Kilitli)
                {
                    GuvenliRollback.Dene(transaction);
                    throw new InvalidOperationException(hareket.Aktarildi
                        ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                        : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                }

                // Eski net/brut yoksa bunu başlangıç değeri say.
                if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                {
                    // For example, a record with OrjNet 0, NetAgirlik 480 and BrutAgirlik 520 gets
                    // OrjNet 480 and OrjBrut 520 here, before the lines below overwrite the
                    // current weights, so the first weights survive the update.
                    hareket.OrjNet = hareket.NetAgirlik;
                    hareket.OrjBrut = hareket.BrutAgirlik;
                }

                hareket.Tarih = Tarih;

                // Almost every descriptive column is overwritten from this form, while creation
                // time, creator, label number, movement type and ManuelKayit keep their stored
                // values.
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
                hareket.Vardiya = _vardiya?.Kodu != null && int.TryParse(_vardiya.Kodu, out int vardiya) ? vardiya : 0;
                hareket.VardiyaKodu = _vardiya?.Kodu;
                hareket.PlakaId = _plaka?.LogicalRef;

                hareket.SeleId = _sele?.LogicalRef;
                hareket.PaletId = _palet?.LogicalRef;
                hareket.TransPaletId = _transpalet?.LogicalRef;
                hareket.SeleSayisi = SeleSayisi;
                hareket.GgnLotNoId = _ggnLotNo?.LogicalRef;
                hareket.CesitId = _cesit?.LogicalRef;
                // Üretici seçilmemişse kayıttaki mevcut üretici korunur.
                if (_uretici is null && hareket.UreticiId.HasValue && hareket.UreticiId.Value > 0)
                {
                    // Mevcut üretici korunuyor — güncelleme yapma
                }
                else
                {
                    // Reached when a producer is chosen or when the stored one is missing or not
                    // positive; with no producer chosen this writes null.
                    hareket.UreticiId = _uretici?.LogicalRef;
                }
                hareket.PartiId = _parti?.LogicalRef;

                hareket.PaletAgirlik = _paletAgirlik;
                hareket.TransPaletAgirlik = _transpaletAgirlik;
                hareket.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                hareket.LojistikFirmaKodu = _lojistikFirma?.Kodu;
                hareket.Sezon = _sezon;
                // The season id is looked up again from the code, so a code with no match clears
                // the stored SezonId.
                hareket.SezonId = ResolveSezonId();

                hareket.Aciklama = _aciklama;
                hareket.BelgeNo = _belgeNo;

                hareket.GuncellemeZamani = DateTime.Now;
                hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                _context.SaveChanges();

                transaction.Commit();

                // Unlike the insert log, this entry carries the updated record's LogicalRef as
                // well as the label number.
                LogServisi.Aksiyon("FireCikis", "Guncelleme", "IXVONOR_HAREKETLER", hareket.LogicalRef, etiketNumarasi,
                    $"Etiket güncellendi. Stok {hareket.StokKodu}, Net {_netAgirlik:N2} kg.");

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
        /// Any failure while building the QR image is swallowed, so a missing QR never blocks
        /// saving or printing.
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try
            {
                QrCodeImage = QrKodHelper.Olustur(text);
            }
            catch (Exception)
            {
                // QR kod oluşturulamazsa etiket QR kodsuz kalır.
            }
        }

        /// <summary>
        /// Public so the label can also be built for display; with no argument it uses
        /// _etiketNumarasi, which is null before any save, so the label then has no number.
        /// </summary>
        public System.Windows.FrameworkElement EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            var etNo = etiketNumarasi ?? _etiketNumarasi;
            var kullaniciAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            // In Guncelle mode the user and current time go into the third and fourth arguments
            // instead of the first and second; the other modes fill the first pair.
            var kayitSureci = _mod == EtiketIslemModu.Guncelle
                ? EtiketKayitBilgisi.Olustur(null, null, kullaniciAdi, DateTime.Now, false)
                : EtiketKayitBilgisi.Olustur(kullaniciAdi, DateTime.Now, null, null, false);

            var model = new WPF.Helpers.UretimEtiketGorseli.Model
            {
                Baslik = WPF.Helpers.EtiketBaslikHelper.Baslik(24),
                EtiketNo = etNo,
                StokKodu = StokKodu, StokAdi = StokAdi, PartiNo = PartiNo,
                MiktarDisplay = MiktarDisplay,
                SeleAgirlik = SeleAgirlik, SeleSayisi = SeleSayisi,
                TranspaletAgirlik = TranspaletAgirlik, PaletAgirlik = PaletAgirlik,
                BrutAgirlik = BrutAgirlik, NetAgirlik = NetAgirlik,
                Depo = Depo, Bolge = Bolge, Kalite = Kalite, Makine = Makine,
                Vardiya = Vardiya, Cesit = Cesit, GgnLotNo = GgnLotNo, Parti = Parti,
                Uretici = Uretici, LojistikFirma = LojistikFirma, Plaka = Plaka,
                Sezon = Sezon, Tarih = Tarih, BelgeNo = BelgeNo, Aciklama = Aciklama,
                KayitBilgisi = kayitSureci, QrImage = QrCodeImage
            };

            // The model reads the same display properties the view binds to, so the printed label
            // matches what the form shows, including the current QrCodeImage.
            return WPF.Helpers.UretimEtiketGorseli.BuildVisual(model);
        }

        /// <summary>
        /// Closes without saving; a record already inserted by an earlier print stays in the
        /// database.
        /// </summary>
        private void Iptal()
        {
            var window = System.Windows.Application.Current.Windows
                .OfType<FireCikisEtiketiWindow>()
                .FirstOrDefault();
            window?.Close();
        }
    }
}
